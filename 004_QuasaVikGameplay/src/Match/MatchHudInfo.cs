using System;
using System.Globalization;

namespace QuasaVik.Gameplay.Match
{
    /// Idempotent HUD facts for a match.
    ///
    /// The pre-match countdown and the match timer both need a number on the reliable per-match
    /// channel once a second, and "every second" alone cannot decide what to send: people join and
    /// leave, the authority hands over (host migration), and a client can receive a snapshot late
    /// and out of order. Each key therefore names the thing being announced, not the time of the
    /// announcement: the whole countdown is one announcement (its start point plus its total), and
    /// the match timer is one announcement per second of the match. A rehydration with the same key
    /// changes nothing; the first delivery places the badge and starts its local ticking.
    public struct MatchHudInfo
    {
        public const int TimerWarningSeconds = 30;

        /// Identifies the countdown clock this value belongs to. A field, not a property, so the
        /// BufferSerializer can move the value (it is structurally serializable).
        public int TimerKey;
        public string TimerText;
        public bool TimerWarning;

        /// false when the announcement removes the badge (elimination, late join, a new match).
        public bool BadgeVisible;
        public int BadgeKey;
        public string BadgeText;

        /// <summary>
        /// Keys of -1 mark "no announcement", so any real key differs from this default.
        /// </summary>
        public static MatchHudInfo None => new MatchHudInfo { TimerKey = -1, TimerText = "--:--", BadgeKey = -1 };

        /// Whole seconds of a remaining/elapsed interval, rounded UP and never negative: at zero
        /// remaining the display reads 00:00. Sub-millisecond tolerance keeps the rounding
        /// deterministic when a few float32 round-trips across the wire shift a value under a
        /// second boundary (16.001 must read 17, the countdown's 16.0 must stay 16).
        public static int CeilSeconds(double seconds)
        {
            // NaN, zero and negative intervals all read 00:00, so a stale or garbled timestamp
            // never shows a negative clock.
            if (double.IsNaN(seconds) || seconds <= 0d) return 0;
            // Saturates instead of letting the cast overflow into a negative int.
            if (seconds >= int.MaxValue) return int.MaxValue;
            // Subtracting one microsecond keeps an exact 16.0 at 16 while 16.001 still rounds up
            // to 17.
            return (int)Math.Ceiling(seconds - 1e-6);
        }

        /// MM:SS, minutes unbounded beyond two digits ("100:05"), never negative.
        public static string MinutesSeconds(int totalSeconds)
        {
            // Clamps negatives to zero so the display can never show a minus sign.
            if (totalSeconds < 0) totalSeconds = 0;
            // Invariant culture keeps digits ASCII on every server locale; 6005 seconds formats as
            // "100:05".
            return (totalSeconds / 60).ToString("00", CultureInfo.InvariantCulture)
                 + ":" + (totalSeconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
