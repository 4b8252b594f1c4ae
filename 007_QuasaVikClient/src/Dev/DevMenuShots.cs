using System;
using System.Collections;
using System.IO;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.UI;
using QuasaVik.Core;
using QuasaVik.Gameplay.Crafting;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuasaVik.Client.Dev
{
    /// <summary>
    /// Photographs the pause panel screen by screen with ScreenCapture.CaptureScreenshot, taken by the
    /// client itself.
    ///
    /// Dev builds only, and only when the launch carries -devMenuShots DIR. Dedicated servers and
    /// headless clients never create this object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevMenuShots : MonoBehaviour
    {
        private const string LogCategory = "Dev";

        /// <summary>Output directory for the photographs.</summary>
        private const string KeyDir = "devMenuShots";

        /// <summary>Seconds the local avatar has to stay alive before the menu photographs start.</summary>
        private const string KeyDelay = "devMenuShotsDelay";

        /// <summary>Quit once every photograph is on disk.</summary>
        private const string KeyQuit = "screenshotQuit";

        /// <summary>Leave the match at the end of the run and photograph the screen that follows.</summary>
        private const string KeyLeave = "devMenuShotsLeave";

        /// <summary>Also photograph the lobby, the inventory and, when one is spawned, the crafting
        /// station.</summary>
        private const string KeyPanels = "devMenuShotsPanels";

        private string m_Directory;
        private bool m_Quit;
        private bool m_Leave;
        private bool m_Panels;
        private float m_Delay = 6f;

        // Seconds each screen is given to settle before its photograph.
        private const float StepSeconds = 1.5f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateIfRequested()
        {
            var launch = LaunchArguments.Current;
            if (!launch.HasKey(KeyDir))
            {
                return;
            }
            // Release builds ignore the flag even when it is given.
            if (!Debug.isDebugBuild)
            {
                GqLog.Info(LogCategory, "-devMenuShots ignored: development builds only.");
                return;
            }
            // A key given without a value is ignored silently.
            if (launch.IsDedicatedServer || ClientContext.IsHeadless
                || !launch.TryGetString(KeyDir, out var directory))
            {
                return;
            }

            var holder = new GameObject("DevMenuShots");
            DontDestroyOnLoad(holder);
            var shots = holder.AddComponent<DevMenuShots>();
            // Resolved once here so later relative paths cannot depend on a changed working
            // directory.
            shots.m_Directory = Path.GetFullPath(directory);
            if (launch.TryGetFloat(KeyDelay, out var delay))
            {
                // Negative delays are treated as zero.
                shots.m_Delay = Mathf.Max(0f, delay);
            }
            shots.m_Quit = launch.HasKey(KeyQuit);
            shots.m_Leave = launch.HasKey(KeyLeave);
            shots.m_Panels = launch.HasKey(KeyPanels);
        }

        private IEnumerator Start()
        {
            // Creates the output directory and any missing parents; succeeds if it already exists.
            Directory.CreateDirectory(m_Directory);

            // The lobby is photographed first, before the wait for a live avatar.
            if (m_Panels)
            {
                yield return LobbyShot();
            }

            // Photograph only once the local avatar exists, is alive and the pause view is up, and
            // has stayed so for the configured delay.
            var aliveSince = -1f;
            // Runs until the condition holds; the run never times out if no avatar appears.
            for (;;)
            {
                var avatar = PlayerAvatar.Local;
                var alive = avatar != null && avatar.IsSpawned && avatar.IsAlive.Value
                    && PauseView.Instance != null;
                if (alive)
                {
                    if (aliveSince < 0f)
                    {
                        // Unscaled time keeps the delay running while the game is paused.
                        aliveSince = Time.unscaledTime;
                    }
                    else if (Time.unscaledTime - aliveSince >= m_Delay)
                    {
                        break;
                    }
                }
                else
                {
                    // Death or despawn restarts the delay from zero.
                    aliveSince = -1f;
                }
                yield return null;
            }

            // Read again after the wait; the loop ensured it is not null at the moment it broke.
            var pause = PauseView.Instance;
            var inventory = InventoryView.Instance;

            // Inventory and crafting station are photographed before the pause pages.
            if (m_Panels && inventory != null)
            {
                yield return Shot(() => inventory.Open(), "inventory");

                // Use whichever station is actually spawned.
                CraftingStation station = null;
                foreach (var candidate in CraftingStation.All)
                {
                    if (candidate != null && candidate.IsSpawned)
                    {
                        station = candidate;
                        break;
                    }
                }
                if (station != null)
                {
                    yield return Shot(() => inventory.OpenCrafting(station), "crafting");
                }
                else
                {
                    GqLog.Info(LogCategory, "Menu shots: no spawned crafting station, crafting.png skipped.");
                }
                // Closed before the pause pages, which are photographed separately.
                inventory.Close();
            }

            yield return Shot(() =>
            {
                pause.ShowPage(PausePage.Menu);
            }, "pause-menu");

            yield return Shot(() =>
            {
                pause.ShowPage(PausePage.Settings);
                pause.Settings?.SelectTab(SettingsTab.Controls);
            }, "settings-controls");

            yield return Shot(() =>
            {
                pause.Settings?.SelectTab(SettingsTab.Audio);
            }, "settings-audio");

            yield return Shot(() =>
            {
                pause.Settings?.SelectTab(SettingsTab.Video);
            }, "settings-video");

            yield return Shot(() =>
            {
                pause.Settings?.SelectTab(SettingsTab.Feel);
            }, "settings-feel");

            yield return Shot(() =>
            {
                pause.Settings?.SelectTab(SettingsTab.Video);
                // The confirm preview is given the current unscaled time, so it starts counting
                // from this photograph.
                pause.Settings?.ShowDisplayConfirmPreview(Time.unscaledTime);
            }, "settings-video-confirm");

            yield return Shot(() =>
            {
                pause.ShowPage(PausePage.ConfirmLeave);
            }, "pause-confirm-leave");

            yield return Shot(() =>
            {
                pause.ShowPage(PausePage.ConfirmQuit);
            }, "pause-confirm-quit");

            // Closed before the optional leave step, which reopens the confirm page.
            pause.ShowPage(PausePage.Closed);
            GqLog.Info(LogCategory, "Menu shots done.");

            if (m_Leave)
            {
                // Leave through the same confirm page the player uses.
                yield return Shot(() => pause.ShowPage(PausePage.ConfirmLeave), "pause-confirm-leave-final");
                pause.Leave();

                // Waits at most 15 s for the Bootstrap scene and a disconnect, then continues
                // regardless.
                var until = Time.unscaledTime + 15f;
                while (Time.unscaledTime < until
                    && (SceneManager.GetActiveScene().name != "Bootstrap"
                        || ClientContext.IsClientConnected))
                {
                    yield return null;
                }
                // One settle before the photograph of the screen after leaving.
                yield return new WaitForSecondsRealtime(2f);
                GqLog.Info(
                    LogCategory,
                    "Menu shots: left the match, scene=" + SceneManager.GetActiveScene().name
                    + " connected=" + ClientContext.IsClientConnected);
                // Capturing at end of frame includes the fully rendered UI.
                yield return new WaitForEndOfFrame();
                var path = Path.Combine(m_Directory, "after-leave.png");
                ScreenCapture.CaptureScreenshot(path);
                GqLog.Info(LogCategory, "Menu shot " + path);
            }

            if (m_Quit)
            {
                // One settle, so the final file is complete before the process exits.
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
            }
        }

        /// <summary>
        /// Waits for the lobby scene and for the lobby list to hold this client's own entry, settles,
        /// then photographs the lobby screen.
        /// </summary>
        private IEnumerator LobbyShot()
        {
            var giveUpAt = Time.unscaledTime + 15f;
            // After 15 s the lobby is photographed anyway, whatever is on screen.
            while (Time.unscaledTime < giveUpAt)
            {
                var lobby = LobbyManager.Instance;
                if (SceneManager.GetActiveScene().name == "Lobby"
                    && lobby != null && lobby.IsSpawned
                    && ClientContext.Network != null
                    && lobby.TryGetEntry(ClientContext.Network.LocalClientId, out var entry))
                {
                    yield return new WaitForSecondsRealtime(StepSeconds);
                    break;
                }
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            var path = Path.Combine(m_Directory, "lobby.png");
            ScreenCapture.CaptureScreenshot(path);
            GqLog.Info(LogCategory, "Menu shot " + path);

            // Outside bot and auto-ready launches, mark the local player ready once the photograph
            // has been taken.
            var launch = LaunchArguments.Current;
            var ownLobby = LobbyManager.Instance;
            // Bot and auto-ready launches ready up on their own, so the request is skipped for
            // them.
            if (!launch.IsBot && !launch.AutoReady && ownLobby != null && ownLobby.IsSpawned)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                ownLobby.RequestReady(true);
            }
        }

        private IEnumerator Shot(Action show, string name)
        {
            // Without a pause view the step is skipped and no file is written.
            if (PauseView.Instance == null)
            {
                yield break;
            }
            show.Invoke();
            // Let the switched screen settle before capturing it.
            yield return new WaitForSecondsRealtime(StepSeconds);
            // CaptureScreenshot writes the file later, which is why the run waits again before
            // quitting.
            yield return new WaitForEndOfFrame();
            var path = Path.Combine(m_Directory, name + ".png");
            ScreenCapture.CaptureScreenshot(path);
            GqLog.Info(LogCategory, "Menu shot " + path);
        }
    }
}
