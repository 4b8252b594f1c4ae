using System;

namespace QuasaVik.Core.Config
{
    /// <summary>
    /// The one place a duration in seconds or a rate in hertz becomes a tick count, so
    /// no two sites can compute two answers.
    /// </summary>
    public static class TickMath
    {
        /// <summary>
        /// Seconds are floats, so widened to double they sit a hair off the value they
        /// mean - 0.1f * 60 comes out just above 6, and a bare ceil would return 7.
        /// Subtracting this epsilon before the ceil snaps such answers back to the
        /// intended integer; it is far below any tick interval.
        /// </summary>
        private const double Epsilon = 1e-4;

        /// <summary>
        /// Seconds to ticks. NEVER returns less than 1: a zero is a footgun in a
        /// snapshot or keepalive divisor.
        /// </summary>
        /// <param name="seconds">The duration the asset says</param>
        /// <param name="tickRate">The runner's clock</param>
        /// <returns>At least 1</returns>
        public static int Ticks(float seconds, int tickRate)
        {
            // NaN and non-positive durations give 1. Infinity is handled by the cap below.
            if (float.IsNaN(seconds) || seconds <= 0f) { return 1; }
            // Example: 0.1f at 60 Hz is about 6.0000001, minus 1e-4 is about 5.9999, and the
            // ceiling is 6. A tick rate of 0 or below is treated as 1.
            double ticks = Math.Ceiling((double)seconds * Math.Max(1, tickRate) - Epsilon);
            // The cap is checked before the cast, because casting an out-of-range double to int
            // has no defined value.
            if (ticks >= int.MaxValue) { return int.MaxValue; }
            return ticks < 1d ? 1 : (int)ticks;
        }

        /// <summary>
        /// A rate in hertz to a tick interval by the same rounding. NEVER returns less
        /// than 1: a runner whose clock arrived as zero tick rate still serializes
        /// every tick instead of dividing by zero.
        /// </summary>
        /// <param name="rateHz">The rate the asset says</param>
        /// <param name="tickRate">The runner's clock</param>
        /// <returns>At least 1</returns>
        public static int IntervalTicks(float rateHz, int tickRate)
            => float.IsNaN(rateHz) || float.IsInfinity(rateHz) || rateHz <= 0f ? 1 : Ticks(1f / rateHz, tickRate);

        /// <summary>
        /// Ticks to seconds at the rate those ticks were counted with.
        /// </summary>
        /// <param name="ticks">The count</param>
        /// <param name="tickRate">The same clock the count was computed against</param>
        /// <returns>Seconds</returns>
        public static float Seconds(int ticks, int tickRate)
            => ticks / (float)Math.Max(1, tickRate);
    }
}
