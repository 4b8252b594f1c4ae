using System;

namespace QuasaVik.Core.Diagnostics
{
    public static class FrameTimeStats
    {
        /// <summary>
        /// 165 fps instantaneous frame budget in milliseconds.
        /// </summary>
        public const float Budget165FpsMs = 6.060606f;

        /// <summary>
        /// Nearest-rank index at a percentile of a sorted set:
        /// CEIL(percentile * count) - 1, clamped to the set.
        /// </summary>
        public static int NearestRank(int count, double percentile)
        {
            if (count <= 0)
                return 0;
            // Example: 0.99 of 250 gives rank 248, index 247. A percentile of 0 gives index -1,
            // which clamps to 0.
            int rank = (int)Math.Ceiling(percentile * count);
            int index = rank - 1;
            return index < 0 ? 0 : index >= count ? count - 1 : index;
        }

        // Mean of the `fraction` slowest frames (at least one) over an
        // ascending set.
        private static double MeanOfSlowest(float[] sorted, int count, double fraction)
        {
            // Example: 250 frames at 1% gives floor(2.5) = 2 slowest frames; below 100 frames only
            // the single slowest counts.
            int n = Math.Max(1, (int)Math.Floor(count * fraction));
            double total = 0.0;
            for (int i = count - n; i < count; i++)
                total += sorted[i];
            return total / n;
        }

        private static double ToFps(double ms)
        {
            // A zero mean, as from all-zero samples, reports 0 fps rather than infinity.
            return ms > 0.0 ? 1000.0 / ms : 0.0;
        }

        /// <summary>
        /// Summary over the first count frame times. Sorts them ascending in
        /// place (one sort, zero allocation); near-zero frames still count
        /// as frames.
        /// </summary>
        /// <remarks>
        /// NaN, infinite and negative samples are clamped to 0 ms, in the
        /// array as well, before sorting.
        /// </remarks>
        public static FrameTimeSummary Compute(
            float[] framesMs, int count, float thresholdMs)
        {
            var summary = default(FrameTimeSummary);
            if (framesMs == null)
                return summary;
            // Count is clamped to the array, so an oversized count cannot read past it.
            count = Math.Max(0, Math.Min(count, framesMs.Length));
            if (count == 0)
                return summary;
            double total = 0.0;
            int over = 0;
            for (int i = 0; i < count; i++)
            {
                float ms = framesMs[i];
                if (float.IsNaN(ms) || float.IsInfinity(ms) || ms < 0f)
                {
                    // Corrupt samples count as zero-time frames.
                    ms = 0f;
                    framesMs[i] = 0f;
                }
                total += ms;
                if (ms > thresholdMs)
                    over++;
            }
            // Sorting after the clamp keeps every value comparable; the caller's array order is
            // lost.
            Array.Sort(framesMs, 0, count);
            summary.Frames = count;
            summary.Seconds = total / 1000.0;
            // All-zero frames give 0 fps, not a divide by zero.
            summary.AvgFps = total > 0.0 ? count / summary.Seconds : 0.0;
            summary.Low1Fps = ToFps(MeanOfSlowest(framesMs, count, 0.01));
            summary.Low01Fps = ToFps(MeanOfSlowest(framesMs, count, 0.001));
            // For an even count this takes the lower middle value. Example: 4 frames give index 1.
            summary.MedianMs = framesMs[(count - 1) / 2];
            summary.P99Ms = framesMs[NearestRank(count, 0.99)];
            summary.MaxMs = framesMs[count - 1];
            summary.OverThreshold = over;
            return summary;
        }
    }
}
