using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// Resolves a claimed view time to the instant the server validates
    /// against: unwrapped onto the live clock and clamped to the allowed
    /// rewind window.
    /// </summary>
    public static class CombatTiming
    {
        /// <summary>
        /// Absolute time → clamped view time: a future-dated or over-old
        /// claim is pulled onto [now - tolerance - rewind, now]. Named so
        /// the ±tolerance boundary band is unit-pinned in both directions.
        /// </summary>
        public static double Clamp(
            double viewTime, double now, float interpolationDelay, float maxRewind)
        {
            // NaN and future claims both resolve to now; a future claim is not rejected here.
            if (double.IsNaN(viewTime) || viewTime > now) return now;
            // Negative or NaN delays count as zero. Example: now 100, delay 0.1, rewind 0.5 gives
            // floor 99.4, so a claim of 99.0 becomes 99.4.
            double floor = now - NonNegative(interpolationDelay) - NonNegative(maxRewind);
            return viewTime < floor ? floor : viewTime;
        }

        /// <summary>
        /// The whole per-request resolver: unwrap the claimed offset onto
        /// the live clock, clamp it, and report whether it named a time
        /// beyond the future tolerance.
        /// The server calls this once per request needing a view origin.
        /// </summary>
        public static double ResolveViewTime(uint viewTimeMs, double now,
            float interpolationDelay, float maxRewind, float futureTolerance, out bool inFuture)
        {
            double unwrapped = CombatWire.UnwrapViewTime(viewTimeMs, now);
            // The future flag is computed on the unwrapped value before clamping, so it can be set
            // even though the returned time is clamped to now.
            inFuture = unwrapped > now + NonNegative(futureTolerance);
            return Clamp(unwrapped, now, interpolationDelay, maxRewind);
        }

        private static float NonNegative(float value)
            => float.IsNaN(value) || value < 0f ? 0f : value;
    }
}
