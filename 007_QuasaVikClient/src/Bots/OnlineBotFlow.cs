using System;
using QuasaVik.Online;

namespace QuasaVik.Client.Bots
{
    /// <summary>
    /// How a draining online bot run ended. Filled in as the session winds down; <see cref="None"/>
    /// until then, so the runner can tell "still going" from "done and why".
    /// </summary>
    public enum OnlineBotVerdict : byte
    {
        /// <summary>The run is still going.</summary>
        None,

        /// <summary><see cref="OnlineBotFlow.Matches"/> completed rounds were observed.</summary>
        MatchesDone,

        /// <summary>No round resolved for <see cref="OnlineBotFlow.IdleQuitSeconds"/> from the hub.</summary>
        IdleTimeout,

        /// <summary>Login, queueing or an explicit stop ended the run before the quota.</summary>
        Stopped,
    }

    /// <summary>
    /// Pure rules for the live online bot — kept free of Unity so they can be tested without a
    /// runtime. Counts rounds, applies the idle quit, and records why a run stopped.
    /// </summary>
    public sealed class OnlineBotFlow
    {
        /// <summary>
        /// How long to keep the client alive after an intentional sign-out so the connection can
        /// close cleanly.
        /// </summary>
        public const float SignOutDrainSeconds = 20f;

        /// <summary>Fallback stop reasons used when the reported one is not a safe token.</summary>
        public const string ReasonLoginFailed = "login_failed";
        /// <summary>
        /// These fallbacks apply only when the reported code fails SafeReason.
        /// </summary>
        public const string ReasonQueueFailed = "queue_failed";
        public const string ReasonUnknown = "unknown";

        /// <summary>Longest accepted reason token; anything longer is not a canonical code.</summary>
        private const int MaxReasonLength = 64;

        /// <summary>The only end reasons that count a round as played.</summary>
        private static readonly string[] s_MatchEndReasons =
        {
            "match_over",
            "requeued",
            "match_failed",
            "left",
        };

        /// <summary>
        /// -1 marks that the idle clock is not running; Tick starts it on the next idle frame.
        /// </summary>
        private float m_IdleSince = -1f;

        public OnlineBotFlow(int matches, float idleQuitSeconds)
        {
            // The quota is at least one round, so zero or negative settings still play once.
            Matches = Math.Max(1, matches);
            // NaN would fail every comparison and never time out, so it maps to the one-second
            // floor.
            IdleQuitSeconds = float.IsNaN(idleQuitSeconds) ? 1f : Math.Max(1f, idleQuitSeconds);
        }

        /// <summary>The <c>online.matches</c> quota.</summary>
        public int Matches { get; }

        /// <summary>Sustained in-hub idleness that ends the run; clamped to at least one second.</summary>
        public float IdleQuitSeconds { get; }

        /// <summary>Counted rounds so far.</summary>
        public int Played { get; private set; }

        /// <summary>How the run ended; <see cref="OnlineBotVerdict.None"/> while it is still running.</summary>
        public OnlineBotVerdict Verdict { get; private set; }

        /// <summary>The canonical stop reason, or <c>null</c> when it ended by its own rules.</summary>
        public string StopReason { get; private set; }

        /// <summary>Whether a verdict is in.</summary>
        public bool IsFinished => Verdict != OnlineBotVerdict.None;

        /// <summary>Whether a match end reason is one a round is counted for.</summary>
        public static bool CountsAsMatch(string reason)
        {
            // The comparison is ordinal and case-sensitive; null matches no entry.
            return Array.IndexOf(s_MatchEndReasons, reason) >= 0;
        }

        /// <summary>Whether a session state is a signed-in one.</summary>
        public static bool CountsAsSignedIn(OnlineSessionState status)
        {
            return status == OnlineSessionState.Hub
                || status == OnlineSessionState.Joining
                || status == OnlineSessionState.InMatch;
        }

        /// <summary>
        /// Whether a stopped run should wait for the game server connection to close before the
        /// process exits.
        /// </summary>
        public static bool ShouldDrainAfterSignOut(OnlineBotVerdict verdict, bool running, bool connectedToGameServer)
        {
            // Only a Stopped run drains; a quota or idle ending exits without waiting on the
            // connection.
            return verdict == OnlineBotVerdict.Stopped && running && connectedToGameServer;
        }

        /// <summary>True when a drain should be abandoned because the connection is already down or the bounded wait elapsed.</summary>
        public static bool IsDrainOver(bool connectedToGameServer, float now, float drainSince)
        {
            // The drain is bounded at 20 s even if the connection never reports closed.
            return !connectedToGameServer || now - drainSince >= SignOutDrainSeconds;
        }

        /// <summary>Whether a finished round should be followed by a new one from the hub.</summary>
        public static bool ShouldPlayAgain(
            bool requested,
            bool finished,
            int played,
            int matches,
            bool canPlayAgain)
        {
            // played + 1 counts the round that just finished, e.g. with a quota of 3 and 1 already
            // played, 2 < 3 still allows one more.
            return requested && !finished && played + 1 < matches && canPlayAgain;
        }

        /// <summary>
        /// Admits only safe lower_snake tokens; anything else becomes <paramref name="fallback"/>.
        /// Uppercase is intentionally rejected.
        /// </summary>
        public static string SafeReason(string reason, string fallback = ReasonUnknown)
        {
            // An empty, null or over-64-character reason is replaced by the fallback before any
            // character is scanned.
            if (string.IsNullOrEmpty(reason) || reason.Length > MaxReasonLength)
            {
                return fallback;
            }

            for (int i = 0; i < reason.Length; i++)
            {
                char c = reason[i];
                // Only lowercase ASCII letters, digits and underscore pass, so the returned token
                // can go straight into a log line.
                bool safe = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!safe)
                {
                    return fallback;
                }
            }

            return reason;
        }

        /// <summary>
        /// One round ended and the avatar is back in the hub, with whatever the server reported
        /// as <paramref name="reason"/>. Returns the verdict, which is
        /// <see cref="OnlineBotVerdict.MatchesDone"/> once the quota is reached.
        /// </summary>
        public OnlineBotVerdict OnReturnedToHub(string reason)
        {
            // The first verdict sticks; later events cannot overwrite it.
            if (IsFinished)
            {
                return Verdict;
            }

            if (!CountsAsMatch(reason))
            {
                // Unexpected pop to the hub: stop rather than queueing in a loop.
                return Stop(reason);
            }

            Played++;
            // A counted round clears the idle clock so hub idleness is measured from this return.
            m_IdleSince = -1f;
            if (Played >= Matches)
            {
                // The verdict is set only when the quota is reached; before that it stays None and
                // the run continues.
                Verdict = OnlineBotVerdict.MatchesDone;
            }

            return Verdict;
        }

        /// <summary>Reconnect retries ran out — ends the run regardless of the quota.</summary>
        public OnlineBotVerdict OnGaveUp(string code)
        {
            if (!IsFinished)
            {
                return Stop(code);
            }

            return Verdict;
        }

        /// <summary>Signing out also ends an automated run.</summary>
        public OnlineBotVerdict OnSignedOut(string reason)
        {
            if (!IsFinished)
            {
                return Stop(reason);
            }

            return Verdict;
        }

        /// <summary>Sign-in failed; ends the run.</summary>
        public OnlineBotVerdict OnLoginFailed(string code)
        {
            if (IsFinished)
            {
                return Verdict;
            }

            // Login failure sets the fields directly because its fallback differs from Stop's
            // generic one.
            Verdict = OnlineBotVerdict.Stopped;
            StopReason = SafeReason(code, ReasonLoginFailed);
            return Verdict;
        }

        /// <summary>Queue startup failed or the accepted queue turned stale before a round started.</summary>
        public OnlineBotVerdict OnQueueFailed(string code)
        {
            if (IsFinished)
            {
                return Verdict;
            }

            Verdict = OnlineBotVerdict.Stopped;
            StopReason = SafeReason(code, ReasonQueueFailed);
            return Verdict;
        }

        /// <summary>
        /// Advances the idle clock once per frame. Anything but idling in the hub resets it;
        /// idling for <see cref="IdleQuitSeconds"/> ends the run.
        /// </summary>
        public OnlineBotVerdict Tick(float now, bool idleInHub)
        {
            if (IsFinished)
            {
                return Verdict;
            }

            if (!idleInHub)
            {
                m_IdleSince = -1f;
                return Verdict;
            }

            // The first idle frame only starts the clock; the timeout compares against the time of
            // that frame.
            if (m_IdleSince < 0f)
            {
                m_IdleSince = now;
                return Verdict;
            }

            if (now - m_IdleSince >= IdleQuitSeconds)
            {
                Verdict = OnlineBotVerdict.IdleTimeout;
            }

            return Verdict;
        }

        private OnlineBotVerdict Stop(string reason)
        {
            Verdict = OnlineBotVerdict.Stopped;
            // The unknown fallback is used here, so an unsafe reason still yields a Stopped
            // verdict with a token.
            StopReason = SafeReason(reason);
            return Verdict;
        }
    }
}
