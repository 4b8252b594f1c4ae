// Stand-in for the client's objects in the project's scene files: each view a GameObject with a UIDocument (its
// shipped UXML, its sorting order) and the view after it, the online session in Bootstrap, and the match scene's
// presentation and camera. A dedicated server gets no online session; only a presenting process (ClientContext)
// gets views, presentation and the camera.
using System;
using System.IO;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Combat;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.UI;
using QuasaVik.Core.Items;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    public static class ClientScenes
    {
        /// <summary> One of the client's shipped UXML files, beside the player. </summary>
        public static VisualTreeAsset Uxml(string name) =>
            VisualTreeAsset.Load(Path.Combine(AppContext.BaseDirectory, "UI", "Uxml", name + ".uxml"));

        /// <summary> A view: a GameObject named like its UXML with the UIDocument, then the view component. </summary>
        public static T View<T>(string uxml, float sortingOrder = 0f) where T : UiDocumentView
        {
            var go = new GameObject(uxml);
            var document = go.AddComponent<UIDocument>();
            document.visualTreeAsset = Uxml(uxml);
            document.sortingOrder = sortingOrder;
            return go.AddComponent<T>();
        }

        /// <summary> Bootstrap's client objects: the online session, the main menu, hub, sign-in and reconnect views. </summary>
        public static OnlineSession BuildBootstrap(BackendSettings backendSettings)
        {
            OnlineSession session = null;
            if (!ClientContext.IsDedicatedServer)
            {
                session = new GameObject("OnlineSession").AddComponent<OnlineSession>();
                Scenes.SetField(session, "backendSettings", backendSettings);
            }
            if (!ClientContext.ShouldPresent)
            {
                return session;
            }
            View<MainMenuView>("MainMenu");
            var hub = View<HubView>("Hub");
            Scenes.SetField(hub, "partySlotTemplate", Uxml("HubPartySlot"));
            Scenes.SetField(hub, "friendRowTemplate", Uxml("HubFriendRow"));
            View<LoginView>("Login", 10f);
            View<ReconnectModal>("Reconnect", 20f);
            return session;
        }

        /// <summary> A staging scene's lobby view. </summary>
        public static void BuildLobby()
        {
            if (ClientContext.ShouldPresent)
            {
                Scenes.SetField(View<LobbyView>("Lobby"), "rowTemplate", Uxml("LobbyPlayerRow"));
            }
        }

        /// <summary>
        /// A match scene's HUD, nameplates, inventory, results and pause views, combat feel, zone wall, camera, the
        /// characters' fill light and the development art preview (of the given pickup and chest models).
        /// </summary>
        public static void BuildMatch(DataAssets data, GameObject[] pickups, GameObject[] chests)
        {
            if (!ClientContext.ShouldPresent)
            {
                return;
            }
            View<HudView>("Hud");
            var nameplates = new GameObject("Nameplates");
            nameplates.AddComponent<UIDocument>().sortingOrder = -1f;
            nameplates.AddComponent<NameplateOverlay>();
            View<InventoryView>("Inventory", 10f);
            View<ResultsView>("Results", 20f);
            View<PauseView>("Pause", 30f);

            var combat = new GameObject("CombatPresentation").AddComponent<CombatPresentation>();
            Scenes.SetField(combat, "feelConfig", data.Load<CombatFeelConfig>("CombatFeelConfig"));
            Scenes.SetField(combat, "itemDatabase", data.Load<ItemDatabase>("ItemDatabase"));
            new GameObject("ZoneBoundary").AddComponent<ZoneBoundaryPresenter>();

            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<ThirdPersonCameraRig>();
            camera.AddComponent<FirstPersonViewModel>();
            camera.AddComponent<AudioListener>();

            var fill = new GameObject("CharacterFill");
            CharacterFill.ConfigureLight(fill.AddComponent<Light>(), CharacterFill.DefaultIntensity);
            fill.AddComponent<CharacterFill>();
            var preview = new GameObject("DevArtPreview").AddComponent<DevArtPreview>();
            Scenes.SetField(preview, "pickups", pickups);
            Scenes.SetField(preview, "chests", chests);
        }
    }
}
