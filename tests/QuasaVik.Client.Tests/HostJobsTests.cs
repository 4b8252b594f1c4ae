/*
 * Drives a whole host session through its UI, with a fresh HostWorld for each test. Each test
 * clicks or drags UI elements by name. It then steps simulated frames with RunUntil until the
 * lobby, inventory, match controller or player loop reaches the state it expects. The wait fails
 * the test if its budget of simulated seconds runs out first.
 */
using System;
using System.Linq;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.UI;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Match;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.Tests
{
    /// <summary>The lobby and match screens of a host (-mode host), with one server bot to play against.</summary>
    public class HostJobsTests
    {
        /// <summary>
        /// True only when the lobby has an entry for this client and that entry is marked ready; a
        /// client with no entry reads as not ready.
        /// </summary>
        static bool LocalReady() =>
            LobbyManager.Instance.TryGetEntry(NetworkManager.Singleton.LocalClientId, out var entry) && entry.ready;

        [Fact]
        public void ReadyInTheLobbyMarksThePlayerReady()
        {
            using var world = new HostWorld();
            Assert.False(LocalReady());

            Assert.True(UiInput.Click("ready-toggle"));

            // The ready flag reaches the lobby entry on a later frame, so the test polls for up to
            // 5 simulated seconds, 100 frames of 0.05 s each.
            Assert.True(HostWorld.RunUntil(LocalReady, 5f));
            // One more frame lets the player list redraw from the changed entry before its text is
            // read.
            HostWorld.Frame();
            Assert.Contains("Ready", UiTreeText.Print(UiInput.Find("player-list")));
        }

        [Fact]
        public void DraggingAnItemInTheInventoryMovesIt()
        {
            using var world = new HostWorld();
            UiInput.Click("ready-toggle");
            // Readying up starts the match. The wait ends once the local inventory exists and the
            // camera follows the avatar, within 60 simulated seconds.
            Assert.True(HostWorld.RunUntil(() => PlayerInventory.Local != null && ThirdPersonCameraRig.Active.Mode == CameraRigMode.Follow, 60f));
            Assert.Equal(PlayerAvatar.Local, ThirdPersonCameraRig.Active.Target);
            PlayerInventory inventory = PlayerInventory.Local;
            ushort networkId = 1;
            Assert.NotNull(inventory.Catalog.Get(networkId));
            // ServerTryGive returns the amount it could not place, so 0 means the single item went
            // in.
            Assert.Equal(0, inventory.ServerTryGive(networkId, 1, LedgerSource.DevGrant));
            HostWorld.Frame();
            // The source is the first filled storage slot and the target is the first empty slot
            // in the backpack range.
            int from = Enumerable.Range(0, InventoryLayout.StorageSize).First(s => !inventory.GetSlot(s).IsEmpty);
            int to = Enumerable.Range(InventoryLayout.BackpackStart, InventoryLayout.BackpackSize).First(s => inventory.GetSlot(s).IsEmpty);

            // The view is opened and given a frame so the inv-slot-N elements exist before the
            // drag looks them up.
            InventoryView.Instance.Open();
            HostWorld.Frame();
            Assert.True(UiInput.Drag("inv-slot-" + from, "inv-slot-" + to), UiTreeText.Print());

            // The move is applied on a later frame, so the test waits for the target slot to hold
            // the item before checking that the source emptied.
            Assert.True(HostWorld.RunUntil(() => inventory.GetSlot(to).itemId == networkId, 5f));
            Assert.True(inventory.GetSlot(from).IsEmpty);
        }

        [Fact]
        public void TheMatchAnnouncementsShowOnTheHud()
        {
            using var world = new HostWorld();
            UiInput.Click("ready-toggle");

            // Passes once a match controller is active, its stage is Running and the announcement
            // label shows non-empty text.
            Assert.True(HostWorld.RunUntil(() => MatchControllerBase.Active != null && MatchControllerBase.Active.Stage.Value == MatchStage.Running
                && UiInput.Find("announcement-label") is Label { text.Length: > 0 }, 60f), UiTreeText.Print());
        }

        [Fact]
        public void AProfiledCaptureQuitsWhereTheProfilerIsUnavailable()
        {
            // Here the test only waits for the player loop to record a quit request, allowing up
            // to 600 simulated seconds.
            using var world = new HostWorld("-perfCapture", "1", "-perfDelay", "0", "-perfProfile", "profile.raw", "-perfQuit");
            UiInput.Click("ready-toggle");

            // The engine stand-in has no profiler; the capture's settle and window run on the real clock.
            Assert.True(HostWorld.RunUntil(() => PlayerLoopDriver.QuitRequested, 600f));
        }
    }
}
