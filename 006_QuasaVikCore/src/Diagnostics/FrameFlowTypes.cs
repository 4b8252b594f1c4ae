/*
 * Frame-pacing diagnostics data: a per-segment record with a frame-time summary, GC and focus
 * counters, issue flags, and up to three noted long frames.
 */
using System;

namespace QuasaVik.Core.Diagnostics
{
    /// <summary>
    /// Issues are bit values in an int, so one segment can carry several at once, e.g.
    /// Short|FightGc = 9.
    /// </summary>
    [Flags]
    public enum FrameFlowIssues : int
    {
        None = 0,
        Short = 1,
        AvgFps = 2,
        Low1Fps = 4,
        FightGc = 8,
    }

    public struct FrameFlowLongFrame
    {
        public float Ms;
        public float AtSeconds;
        public bool Gc;
    }

    public struct FrameFlowSegment
    {
        public string Label;
        public int Occurrence;
        public bool InMatch;
        public bool Fight;
        public bool IsWindow;
        public FrameTimeSummary Stats;
        public int SettleFrames;
        public double SettleMaxMs;
        public int Dropped;
        public double WallSeconds;
        public int GcCollections;
        public long GcAllocBytes;
        public long HeapBytes;
        public FrameFlowIssues Issues;
        public bool Gated;
        public int LongFrames;
        public int LongFocused;
        public int UnfocusedFrames;
        public int FocusLosses;
        public long StartUtcTicks;
        /// <summary>
        /// Long0 to Long2 are three inline fields rather than an array, so the struct holds them
        /// without a separate heap allocation.
        /// </summary>
        public FrameFlowLongFrame Long0;
        public FrameFlowLongFrame Long1;
        public FrameFlowLongFrame Long2;
    }

    public struct FrameTimeSummary
    {
        public int Frames;
        public double Seconds;
        public double AvgFps;
        public double Low1Fps;
        public double Low01Fps;
        public double MedianMs;
        public double P99Ms;
        public double MaxMs;
        public int OverThreshold;
    }
}
