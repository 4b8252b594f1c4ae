using QuasaVik.Contracts.Api;
using QuasaVik.Client.Audio;
using QuasaVik.Core;
using QuasaVik.Networking;
using QuasaVik.Online;
using UnityEngine;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// "Match found" alert for the player waiting in the Arena queue: the one-shot sound
    /// <see cref="GameSound.MatchFound"/> and, when the game window is not focused, a taskbar
    /// flash of the OS window. The alert fires once per match id. A real client whose game
    /// window IS focused gets no flash: the player is already there and the loud cue would be
    /// noise.
    ///
    /// Bot clients never flash. The development override (DevTaskbarFlash launch argument)
    /// forces the flash even for bots / focused windows so the code path is exercisable in
    /// development. Processes that present no UI install nothing.
    /// </summary>
    public static class MatchFoundAlert
    {
        private const string LogCategory = "UI";

        // A MatchFoundEvent is latest full state: a repeat delivery of the
        // same match id must not double the cue.
        private static System.Guid s_LastAlerted;

        private static bool s_Installed;

        // Kept so the connection can be dropped on a domain reload (Unity does not reset static
        // state when entering Play Mode and a stale handler would pile up on the next run).
        private static System.Action<MatchFoundEvent> s_Handler;

        /// <summary>True when this MatchFoundEvent carries a match no alert has fired for yet.</summary>
        public static bool ShouldAlert(System.Guid lastAlerted, System.Guid matchId)
        {
            // An empty match id never alerts, and the same id twice in a row alerts once.
            return matchId != System.Guid.Empty && matchId != lastAlerted;
        }

        /// <summary>
        /// What one MatchFound event should do with the taskbar flash (the sound always plays
        /// for a new match). Only a real, non-bot client whose window is not focused flashes;
        /// the development override flashes unconditionally.
        /// </summary>
        public static FlashDecision Decide(bool focused, bool isBot, bool devForce)
        {
            // The development override wins over both the bot and the focus checks.
            if (devForce) return FlashDecision.Flash;
            if (isBot) return FlashDecision.SkipBot;
            return focused ? FlashDecision.SkipFocused : FlashDecision.Flash;
        }

        // Short log tokens for the flash decision.
        public static string FlashText(FlashDecision decision)
        {
            if (decision == FlashDecision.Flash) return "flash";
            // Any decision other than Flash or SkipFocused is reported as "bot".
            return decision == FlashDecision.SkipFocused ? "focused" : "bot";
        }

        // Short log token for the window result: unsupported (no window / editor),
        // none (requested but the OS call failed), found (a flash was requested).
        public static string WindowText(bool supported, bool flashed)
        {
            if (!supported) return "unsupported";
            return flashed ? "found" : "none";
        }

        // A fresh connection per Play-in-Editor session: drop the handler a domain reload would
        // otherwise have left behind (the static event survives it).
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Removes the handler left by the previous Play-mode run before the flag is reset, so
            // Install does not add a second copy.
            if (s_Installed && s_Handler != null)
                OnlineSession.MatchFoundReceived -= s_Handler;
            s_Installed = false;
            s_LastAlerted = System.Guid.Empty;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Processes that present nothing (batch, headless server) install nothing.
            if (s_Installed || !QuasaVik.Client.Presentation.ClientContext.ShouldPresent) return;
            // The delegate is created once and reused so the same instance can later be removed
            // from the event.
            s_Handler ??= OnMatchFound;
            OnlineSession.MatchFoundReceived += s_Handler;
            s_Installed = true;
        }

        private static void OnMatchFound(MatchFoundEvent found)
        {
            if (found == null || !ShouldAlert(s_LastAlerted, found.MatchId)) return;
            // Recorded before the sound and flash so a throw further down still stops a repeat
            // alert for this match.
            s_LastAlerted = found.MatchId;

            // One-shot UI sound (SFX bus).
            GameAudio.Play(GameSound.MatchFound);

            LaunchArguments launch = LaunchArguments.Current;
            FlashDecision decision = Decide(Application.isFocused, launch.IsBot, launch.DevTaskbarFlash);
            bool supported = TaskbarFlash.IsSupported;
            bool flashed = false;
            // The flash is attempted only when decided and supported; "found" in the log means the
            // OS call reported success.
            if (decision == FlashDecision.Flash && supported)
            {
                try
                {
                    flashed = TaskbarFlash.Flash();
                }
                catch (System.Exception ex)
                {
                    // Defensive: a failure of the native call must never crash the alert path.
                    // Log type name only (coding-standards anti-leak).
                    GqLog.Warn(LogCategory, "Match found alert: taskbar flash failed (" + ex.GetType().Name + ").");
                }
            }
            // Flash/window tokens make a missing flash diagnosable from the log.
            GqLog.Info(LogCategory, "Match found alert sound=1 flash=" + FlashText(decision)
                + " window=" + WindowText(supported, flashed));
        }
    }
}
