/*
 * Shows a rejoin prompt based on the online session's state. Each Refresh re-evaluates ShouldShow
 * and hides the modal whenever any condition fails. When a different match starts being shown, the
 * per-match state resets: show time, auto-fire flag and cached label values. Labels are rewritten
 * only when their whole-second value changes. Both the timer and the button reconnect through the
 * session's Joiner, and m_CancelledMatch remembers the one match the player dismissed.
 */
using System;
using System.Globalization;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    // Rejoin prompt: appears whenever the player's match is still live and they are not connected to it.
    // After AutoReconnectSeconds of being shown it fires the reconnect once; "RECONNECT" fires it immediately
    // and "Cancel" dismisses the prompt for that match only.
    public sealed class ReconnectModal : UiDocumentView
    {
        public const float AutoReconnectSeconds = 3f;
        public const string PromptText = "Your match is still running";

        private const string LogCategory = "UI";

        VisualElement m_ModalRoot;
        Label m_TitleLabel;
        Label m_AutoLabel;
        Button m_ReconnectButton;
        Button m_CancelButton;
        /// <summary>
        /// Mirrors the current visibility so SetHidden touches the UI only on a change; OnBind sets
        /// it false so its SetHidden(true) really hides.
        /// </summary>
        bool m_Hidden;
        /// <summary>
        /// int.MinValue forces the first label write, since real values are never negative.
        /// </summary>
        int m_LastRemaining = int.MinValue;
        Guid m_ShownMatch;
        /// <summary>
        /// Only one dismissed match is remembered; cancelling another one replaces it.
        /// </summary>
        Guid m_CancelledMatch;
        float m_ShownAt;
        bool m_AutoFired;
        int m_LastAuto = int.MinValue;

        protected override void OnBind(VisualElement root)
        {
            m_ModalRoot = UiElements.Require<VisualElement>(root, "reconnect-root", nameof(ReconnectModal));
            m_TitleLabel = UiElements.Require<Label>(root, "reconnect-title-label", nameof(ReconnectModal));
            m_AutoLabel = UiElements.Require<Label>(root, "reconnect-auto-label", nameof(ReconnectModal));
            m_ReconnectButton = UiElements.Require<Button>(root, "reconnect-button", nameof(ReconnectModal));
            m_CancelButton = UiElements.Require<Button>(root, "reconnect-cancel-button", nameof(ReconnectModal));
            if (m_ReconnectButton != null) m_ReconnectButton.clicked += OnReconnectClicked;
            if (m_CancelButton != null) m_CancelButton.clicked += OnCancelClicked;
            UiElements.SetText(m_TitleLabel, PromptText);
            root.pickingMode = PickingMode.Ignore;
            m_Hidden = false;
            m_LastRemaining = int.MinValue;
            m_LastAuto = int.MinValue;
            SetHidden(true);
        }

        protected override void OnUnbind()
        {
            if (m_ReconnectButton != null) m_ReconnectButton.clicked -= OnReconnectClicked;
            if (m_CancelButton != null) m_CancelButton.clicked -= OnCancelClicked;
            m_ModalRoot = null;
            m_TitleLabel = null;
            m_AutoLabel = null;
            m_ReconnectButton = null;
            m_CancelButton = null;
        }

        protected override void Refresh()
        {
            OnlineSession session = OnlineSession.Instance;
            Contracts.Api.ActiveMatch match = null;
            bool show = false;
            DateTime utcNow = DateTime.UtcNow;
            // The prompt is considered only in the Hub, with an active session, no client
            // connection and both Joiner and State present.
            if (session != null && session.IsActive && session.Status == OnlineSessionState.Hub
                && !QuasaVik.Client.Presentation.ClientContext.IsClientConnected
                && session.Joiner != null && session.State != null)
            {
                match = session.State.ActiveMatch;
                show = match != null && ShouldShow(match, session.Joiner.IsModalSuppressed(match.MatchId),
                    session.Joiner.CurrentMatchId, match.MatchId == m_CancelledMatch, utcNow);
            }

            if (!show)
            {
                // Clearing the shown match means a later reappearance counts as new and restarts
                // the auto-reconnect countdown.
                m_ShownMatch = Guid.Empty;
                SetHidden(true);
                return;
            }
            if (m_ShownMatch != match.MatchId)
            {
                m_ShownMatch = match.MatchId;
                m_ShownAt = Time.unscaledTime;
                m_AutoFired = false;
                m_LastRemaining = int.MinValue;
                m_LastAuto = int.MinValue;
            }
            SetHidden(false);

            // Example: 125 seconds left makes the button read "RECONNECT (2:05)".
            int remaining = RemainingSeconds(match.RejoinDeadline, utcNow);
            if (remaining != m_LastRemaining)
            {
                m_LastRemaining = remaining;
                if (m_ReconnectButton != null)
                {
                    m_ReconnectButton.text = "RECONNECT (" + MinutesSeconds(remaining) + ")";
                }
            }

            float elapsed = Time.unscaledTime - m_ShownAt;
            // Example: after 0.4 s, ceil(2.6) = 3 gives "Reconnecting in 3..."; after 2.1 s it
            // shows 1; from 3 s on it shows "Reconnecting...".
            int auto = Mathf.Max(0, Mathf.CeilToInt(AutoReconnectSeconds - elapsed));
            if (auto != m_LastAuto)
            {
                m_LastAuto = auto;
                UiElements.SetText(m_AutoLabel, auto > 0
                    ? "Reconnecting in " + auto.ToString(CultureInfo.InvariantCulture) + "..."
                    : "Reconnecting...");
            }
            // Fires once per shown match, because m_AutoFired is reset only when a different match
            // becomes shown.
            if (!m_AutoFired && elapsed >= AutoReconnectSeconds)
            {
                m_AutoFired = true;
                Reconnect(session, match.MatchId);
            }
        }

        /// <summary>
        /// Requires a joinable match whose rejoin deadline exists and is still ahead of utcNow
        /// after AsUtc, that is neither suppressed nor cancelled, and a Joiner that has no current
        /// match.
        /// </summary>
        public static bool ShouldShow(Contracts.Api.ActiveMatch match, bool suppressed,
            Guid? joinerMatchId, bool cancelled, DateTime utcNow) =>
            match != null && match.CanJoin && match.RejoinDeadline.HasValue
            && !suppressed && !cancelled && !joinerMatchId.HasValue
            && HubPartyStrip.AsUtc(match.RejoinDeadline.Value) > utcNow;

        // Whole seconds left until the deadline, rounded up.
        public static int RemainingSeconds(DateTime? deadline, DateTime utcNow)
        {
            if (!deadline.HasValue)
            {
                return 0;
            }
            double seconds = (HubPartyStrip.AsUtc(deadline.Value) - utcNow).TotalSeconds;
            // Example: 61.2 s gives 62, and a past deadline gives 0; the Math.Min clamp keeps the
            // int cast in range.
            return seconds <= 0.0 ? 0 : (int)Math.Min(int.MaxValue, Math.Ceiling(seconds));
        }

        public static string MinutesSeconds(int totalSeconds)
        {
            // Negative input clamps to 0, giving "0:00"; 5 gives "0:05" and 3600 gives "60:00".
            int s = Math.Max(0, totalSeconds);
            return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private void OnReconnectClicked()
        {
            OnlineSession session = OnlineSession.Instance;
            // Guid.Empty means no match is shown, so the click does nothing.
            if (session != null && m_ShownMatch != Guid.Empty)
            {
                m_AutoFired = true;
                Reconnect(session, m_ShownMatch);
            }
        }

        private void OnCancelClicked()
        {
            // Setting m_AutoFired blocks the timer at once; the next Refresh sees the match as
            // cancelled and keeps the modal hidden.
            m_CancelledMatch = m_ShownMatch;
            m_AutoFired = true;
            SetHidden(true);
        }

        private static void Reconnect(OnlineSession session, Guid matchId)
        {
            if (session.Joiner == null)
            {
                return;
            }
            QuasaVik.Core.GqLog.Info(LogCategory, "Reconnect requested from the reconnect prompt.");
            session.Joiner.Join(matchId);
        }

        private void SetHidden(bool hidden)
        {
            if (hidden == m_Hidden)
            {
                return;
            }
            m_Hidden = hidden;
            // Falls back to the document root when the modal root element was not found.
            UiElements.SetVisible(m_ModalRoot ?? Root, !hidden);
        }
    }
}
