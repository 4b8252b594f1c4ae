using System;

namespace QuasaVik.Core.Diagnostics
{
    /// <summary>Baseline statistics: fixed-bin histogram for enqueued and delivered
    /// duration. Unbounded trace retention would make the test itself the allocating system.</summary>
    public sealed class DurationHistogram
    {
        /// <summary>
        /// Bin i covers [i·BinMs, (i+1)·BinMs).
        /// </summary>
        public const double DefaultBinMs = 0.010; // 10 us per bin.
        public const int DefaultBins = 8192;      // 0.01 .. 81.92 ms; longer durations land in the last bin.
        /// <summary>
        /// Fixed at construction; Record never allocates.
        /// </summary>
        private readonly int[] m_Bins;
        public DurationHistogram(int bins = DefaultBins, double binMs = DefaultBinMs)
        {
            if (bins < 1) throw new ArgumentOutOfRangeException(nameof(bins));
            if (!(binMs > 0) || double.IsInfinity(binMs)) throw new ArgumentOutOfRangeException(nameof(binMs));
            m_Bins = new int[bins]; BinMs = binMs;
        }
        public double BinMs { get; }
        public double RangeMs => BinMs * m_Bins.Length;
        public long Count { get; private set; }
        public double SumMs { get; private set; }
        public double MaxMs { get; private set; }
        public double MeanMs => Count > 0 ? SumMs / Count : 0;
        public void Record(double ms)
        {
            // NaN and negative durations are recorded as 0, so they still add to Count.
            if (double.IsNaN(ms) || ms < 0) ms = 0;
            // The cast can overflow for huge ratios, which the Min below catches for the last bin.
            int i = ms >= RangeMs ? m_Bins.Length - 1 : (int)(ms / BinMs);
            m_Bins[Math.Min(i, m_Bins.Length - 1)]++; Count++; SumMs += ms; if (ms > MaxMs) MaxMs = ms;
        }
        public double Percentile(double percentile)
        {
            if (Count == 0) return 0;
            // percentile is a fraction: 0.99 over 200 samples gives rank 198; the clamp keeps the
            // rank within 1..Count.
            long rank = Math.Max(1, Math.Min(Count, (long)Math.Ceiling(percentile * Count)));
            long seen = 0;
            for (int i = 0; i < m_Bins.Length; i++) {
                seen += m_Bins[i];
                // Returns the bin's upper edge, capped at MaxMs so it never overstates the largest
                // sample.
                if (seen >= rank) return Math.Min(MaxMs, (i + 1) * BinMs);
            }
            return MaxMs;
        }
        public void Reset() { Array.Clear(m_Bins, 0, m_Bins.Length); Count = 0; SumMs = 0; MaxMs = 0; }
    }

    public struct FrameFlowThresholds
    {
        /// <summary>
        /// MaxFightGc is a count of collections allowed; <see cref="Target"/> allows none.
        /// </summary>
        public double MinAvgFps, MinLow1Fps; public int MinFrames, MaxFightGc;
        public static FrameFlowThresholds Target => new() { MinAvgFps = 240, MinLow1Fps = 165, MinFrames = 600, MaxFightGc = 0 };
    }
}
