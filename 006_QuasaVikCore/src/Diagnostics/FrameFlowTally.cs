using System;
using System.Globalization;
using System.Text;

namespace QuasaVik.Core.Diagnostics
{
    /// <summary>
    /// Pure segment tally behind the frame-flow reporter: one flow phase
    /// label is one segment, its frame times are summarized with
    /// FrameTimeStats, and finished segments are evaluated against the
    /// thresholds. Unity-free. All storage is presized; Record allocates
    /// nothing.
    /// </summary>
    public sealed class FrameFlowTally
    {
        /// <summary>
        /// Frames whose time since Begin is below this are settle frames: counted apart and kept
        /// out of the statistics and the long-frame and focus counters.
        /// </summary>
        public const double DefaultSettleSeconds = 1.0;
        /// <summary>
        /// The refill window spans this many seconds either side of the mark, so the default gives
        /// a 10 second segment.
        /// </summary>
        public const double DefaultWindowHalfSeconds = 5.0;
        /// <summary>
        /// Occurrence table size: once 32 distinct labels are held, every further new label reports
        /// occurrence 1.
        /// </summary>
        public const int MaxLabels = 32;
        public const string RefillWindowLabel = "refill";
        public const string LobbyLabel = "Lobby";
        public const string LoadingLabel = "Loading";
        public const string BootLabel = "boot";

        /// <summary>A frame of 50 ms or longer is a hitch (<= 20 fps instant).</summary>
        public const float LongFrameMs = 50f;

        // Sample storage, presized; overflow only shrinks the sample
        // (counted as dropped), never a counter.
        private readonly float[] m_Frames;
        /// <summary>
        /// Work buffer for the window statistics, sized like the ring because at most every ring
        /// sample lands in one window; FrameTimeStats.Compute sorts it in place.
        /// </summary>
        private readonly float[] m_WindowScratch;

        // Monotonic ring for the window query, independent of segments, so
        // a new label cannot reset it.
        private readonly double[] m_RingTime;
        private readonly float[] m_RingMs;
        private readonly int[] m_RingGc;
        private readonly bool[] m_RingFocused;

        /// <summary>
        /// Held as a copy for Close; later changes to the caller's value do not reach this tally.
        /// </summary>
        private readonly FrameFlowThresholds m_Thresholds;
        private readonly string[] m_Labels = new string[MaxLabels];
        private readonly int[] m_Occurrences = new int[MaxLabels];
        private int m_LabelCount;
        private int m_RingHead;
        private int m_RingCount;

        // The open segment.
        private bool m_Open;
        private string m_Label;
        private int m_Occurrence;
        private bool m_InMatch;
        private double m_Start;
        private int m_GcStart;
        private int m_Count;
        private int m_Dropped;
        private int m_SettleFrames;
        private double m_SettleMax;
        private int m_PvpFrames;
        private int m_AllFrames;
        private long m_AllocBytes;
        private bool m_AllocKnown;
        private long m_StartUtcTicks;
        private int m_LongFrames;
        private int m_LongFocused;
        private int m_UnfocusedFrames;
        private int m_FocusLosses;
        // The segment's three worst focused hitches.
        private LongestFrames m_Longest;
        /// <summary>
        /// Starts true so that a first unfocused sample already counts as one focus loss.
        /// </summary>
        private bool m_LastFocused = true;

        // Run totals for the final flow total line.
        private int m_LastGc;
        /// <summary>
        /// False until the first Record; before that the GC-moved check compares against the open
        /// segment's start count instead.
        /// </summary>
        private bool m_HasLastGc;
        private int m_TotalUnfocused;
        private int m_TotalFocusLosses;
        private int m_Segments;
        private long m_GatedFrames;
        private double m_GatedSeconds;
        private int m_GcTotal;
        private int m_FightGc;
        /// <summary>
        /// Positive infinity means no evaluable gated segment yet; FormatTotal prints 0 in that
        /// case.
        /// </summary>
        private double m_WorstLow1 = double.PositiveInfinity;
        private string m_WorstLabel;
        private int m_FailedCount;
        private readonly StringBuilder m_Failed = new StringBuilder();
        private readonly StringBuilder m_Short = new StringBuilder();

        // Window derivation state.
        private double m_UtcAnchorNow;
        /// <summary>
        /// Zero means no segment has arrived with a clock, and window starts print as "-".
        /// </summary>
        private long m_UtcAnchorTicks;
        private bool m_WindowArmed;
        private double m_WindowAt;

        public FrameFlowTally(
            int segmentCapacity,
            int windowCapacity,
            FrameFlowThresholds thresholds,
            double settleSeconds = DefaultSettleSeconds,
            double windowHalfSeconds = DefaultWindowHalfSeconds)
        {
            // At least one slot keeps m_Frames usable; a zero window capacity is allowed and turns
            // the ring and refill window off.
            if (segmentCapacity < 1)
                throw new ArgumentOutOfRangeException("segmentCapacity");
            if (windowCapacity < 0)
                throw new ArgumentOutOfRangeException("windowCapacity");
            m_Frames = new float[segmentCapacity];
            m_WindowScratch = new float[windowCapacity];
            m_RingTime = new double[windowCapacity];
            m_RingMs = new float[windowCapacity];
            m_RingGc = new int[windowCapacity];
            m_RingFocused = new bool[windowCapacity];
            m_Thresholds = thresholds;
            // Negative durations clamp to zero, so a zero settle time puts every frame into the
            // statistics.
            SettleSeconds = Math.Max(0.0, settleSeconds);
            WindowHalfSeconds = Math.Max(0.0, windowHalfSeconds);
        }

        public double SettleSeconds { get; }
        public double WindowHalfSeconds { get; }
        public bool HasSegment
        {
            get { return m_Open; }
        }
        public string CurrentLabel
        {
            get { return m_Open ? m_Label : null; }
        }
        public int FailedCount
        {
            get { return m_FailedCount; }
        }
        public int Segments
        {
            get { return m_Segments; }
        }
        public bool WindowPending
        {
            get { return m_WindowArmed; }
        }
        public int TotalUnfocusedFrames
        {
            get { return m_TotalUnfocused; }
        }
        public int TotalFocusLosses
        {
            get { return m_TotalFocusLosses; }
        }

        /// <summary>
        /// One segment is one phase, and a return to a label counts as a
        /// fresh occurrence.
        /// </summary>
        public static string LabelFor(
            string phaseName, string sceneName, bool isStagingScene, bool isMatchScene, bool sceneLoading = false)
        {
            // Loading wins over everything, including a known phase name.
            if (sceneLoading)
                return LoadingLabel;
            if (phaseName != null)
                return phaseName.Length > 0 && phaseName != "None" ? phaseName : LoadingLabel;
            if (isStagingScene)
                return LobbyLabel;
            // A match scene with no phase name is still in its load.
            if (isMatchScene)
                return LoadingLabel;
            return string.IsNullOrEmpty(sceneName) ? BootLabel : "scene:" + sceneName;
        }

        /// <summary>
        /// True on a non-loading segment outside a match once a match has
        /// been seen.
        /// </summary>
        public static bool IsReturnAfterMatch(string label, bool inMatch, bool seenMatch)
        {
            // Loading segments between a match and the lobby do not count as a return.
            return seenMatch && !inMatch && !string.IsNullOrEmpty(label) && label != LoadingLabel;
        }

        /// <summary>
        /// True for segments the thresholds gate on. Loading, boot and
        /// generic scene fallbacks are informational only.
        /// </summary>
        public static bool IsGatedLabel(string label)
        {
            return !string.IsNullOrEmpty(label)
                && label != LoadingLabel
                && label != BootLabel
                && !label.StartsWith("scene:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks a segment against the thresholds: too few frames is Short;
        /// otherwise average fps, 1% low fps and GC collections during a
        /// fight.
        /// </summary>
        public static FrameFlowIssues Evaluate(in FrameFlowSegment s, in FrameFlowThresholds t)
        {
            // MinFrames below 1 is raised to 1, so a segment with zero frames is always Short and
            // never compared against fps limits, whose values would be 0 there.
            if (s.Stats.Frames < Math.Max(1, t.MinFrames))
                return FrameFlowIssues.Short;
            var issues = FrameFlowIssues.None;
            if (s.Stats.AvgFps < t.MinAvgFps)
                issues |= FrameFlowIssues.AvgFps;
            if (s.Stats.Low1Fps < t.MinLow1Fps)
                issues |= FrameFlowIssues.Low1Fps;
            // The GC limit only applies to segments where half or more of the frames were pvp.
            if (s.Fight && s.GcCollections > t.MaxFightGc)
                issues |= FrameFlowIssues.FightGc;
            return issues;
        }

        /// <summary>
        /// Failure = the segment was evaluable and out of budget. A segment
        /// too short to measure is never a failure.
        /// </summary>
        public static bool IsFailure(FrameFlowIssues issues)
        {
            return (issues & (FrameFlowIssues.AvgFps | FrameFlowIssues.Low1Fps | FrameFlowIssues.FightGc)) != 0;
        }

        /// <summary>Opens a segment (samples flow until End).</summary>
        public void Begin(string label, bool inMatch, double now, int gcCount)
        {
            Begin(label, inMatch, now, gcCount, 0L);
        }

        public void Begin(string label, bool inMatch, double now, int gcCount, long startUtcTicks)
        {
            if (m_Open)
                throw new InvalidOperationException("FrameFlowTally.Begin: close the open segment first.");
            m_Open = true;
            // Null or empty labels become "boot", so occurrences and gating never see an empty
            // key.
            m_Label = string.IsNullOrEmpty(label) ? BootLabel : label;
            m_Occurrence = NextOccurrence(m_Label);
            m_InMatch = inMatch;
            m_Start = now;
            m_GcStart = gcCount;
            m_Count = 0;
            m_Dropped = 0;
            m_SettleFrames = 0;
            m_SettleMax = 0.0;
            m_PvpFrames = 0;
            m_AllFrames = 0;
            m_AllocBytes = 0;
            m_AllocKnown = false;
            // Non-positive ticks mean no clock and store 0.
            m_StartUtcTicks = startUtcTicks > 0L ? startUtcTicks : 0L;
            m_LongFrames = 0;
            m_LongFocused = 0;
            m_UnfocusedFrames = 0;
            m_FocusLosses = 0;
            m_Longest = default(LongestFrames);
            // Windows derive their UTC start as anchor + elapsed, anchored at
            // the latest segment that came with a clock.
            if (m_StartUtcTicks > 0L)
            {
                m_UtcAnchorNow = now;
                m_UtcAnchorTicks = m_StartUtcTicks;
            }
        }
        public void Record(double now, float frameMs, int gcCount, long gcAllocBytes, bool pvp)
        {
            Record(now, frameMs, gcCount, gcAllocBytes, pvp, true);
        }

        /// <summary>
        /// One sampled frame (NaN/inf/negative samples as zero time, never
        /// dropped from the count). The monotonic ring and the focus
        /// bookkeeping always run; segment counters need the open segment.
        /// </summary>
        public void Record(double now, float frameMs, int gcCount, long gcAllocBytes, bool pvp, bool focused)
        {
            // Bad samples become 0 ms frames rather than skipped, so they still count as frames
            // and only pull averages towards higher fps.
            if (float.IsNaN(frameMs) || float.IsInfinity(frameMs) || frameMs < 0f)
                frameMs = 0f;
            // The ring is written before the open-segment check, so the refill window keeps data
            // across segment gaps and label changes.
            if (m_RingTime.Length > 0)
            {
                m_RingTime[m_RingHead] = now;
                m_RingMs[m_RingHead] = frameMs;
                m_RingGc[m_RingHead] = gcCount;
                m_RingFocused[m_RingHead] = focused;
                // Head wraps modulo capacity; count saturates at capacity, after which the oldest
                // sample is overwritten.
                m_RingHead = (m_RingHead + 1) % m_RingTime.Length;
                m_RingCount = Math.Min(m_RingCount + 1, m_RingTime.Length);
            }
            bool focusLost = m_LastFocused && !focused;
            // Compares against the previous sample's GC count; on the very first sample, against
            // the segment's starting count.
            bool heapMoved = gcCount != (m_HasLastGc ? m_LastGc : m_GcStart);
            m_LastFocused = focused;
            m_LastGc = gcCount;
            m_HasLastGc = true;
            // The focus edge and GC baseline above are still updated with no segment open, so the
            // first frame of the next segment compares against the last real sample.
            if (!m_Open)
                return;
            if (!focused)
                m_TotalUnfocused++;
            if (focusLost)
                m_TotalFocusLosses++;
            m_AllFrames++;
            if (pvp)
                m_PvpFrames++;
            // A negative allocation value means unknown for that frame; the segment reports -1
            // only if every frame was unknown.
            if (gcAllocBytes >= 0L)
            {
                m_AllocKnown = true;
                m_AllocBytes += gcAllocBytes;
            }
            // Settle frames still count towards pvp share and allocation, but not towards focus,
            // long-frame or statistic counters.
            if (now - m_Start < SettleSeconds)
            {
                // The transition burst is excluded from the statistics and
                // counted apart.
                m_SettleFrames++;
                m_SettleMax = Math.Max(m_SettleMax, frameMs);
                return;
            }
            // Past the settle period the segment counters follow the same
            // rule as the statistics.
            if (!focused)
                m_UnfocusedFrames++;
            if (focusLost)
                m_FocusLosses++;
            if (frameMs >= LongFrameMs)
            {
                m_LongFrames++;
                if (focused)
                {
                    m_LongFocused++;
                    // Time is seconds since the segment's Begin, including the settle period.
                    m_Longest.Insert(frameMs, (float)(now - m_Start), heapMoved);
                }
            }
            // Past capacity the sample is dropped from the statistics but the counters above have
            // already run.
            if (m_Count < m_Frames.Length)
                m_Frames[m_Count++] = frameMs;
            else
                m_Dropped++;
        }

        /// <summary>
        /// Closes the open segment: computes the statistics, evaluates them
        /// against the thresholds, and folds the segment into the run totals.
        /// </summary>
        public FrameFlowSegment End(double now, int gcCount, long heapBytes)
        {
            if (!m_Open)
                throw new InvalidOperationException("FrameFlowTally.End: no open segment.");
            m_Open = false;
            var seg = new FrameFlowSegment
            {
                Label = m_Label,
                Occurrence = m_Occurrence,
                InMatch = m_InMatch,
                Fight = m_AllFrames > 0 && m_PvpFrames * 2 >= m_AllFrames,
                Stats = FrameTimeStats.Compute(m_Frames, m_Count, FrameTimeStats.Budget165FpsMs),
                SettleFrames = m_SettleFrames,
                SettleMaxMs = m_SettleMax,
                Dropped = m_Dropped,
                WallSeconds = Math.Max(0.0, now - m_Start),
                GcCollections = Math.Max(0, gcCount - m_GcStart),
                GcAllocBytes = m_AllocKnown ? m_AllocBytes : -1L,
                HeapBytes = heapBytes,
                Gated = IsGatedLabel(m_Label),
                LongFrames = m_LongFrames,
                LongFocused = m_LongFocused,
                UnfocusedFrames = m_UnfocusedFrames,
                FocusLosses = m_FocusLosses,
                StartUtcTicks = m_StartUtcTicks,
                Long0 = m_Longest.A,
                Long1 = m_Longest.B,
                Long2 = m_Longest.C
            };
            // Close also counts the segment into the run totals, so End must run exactly once per
            // Begin.
            Close(ref seg);
            return seg;
        }

        /// <summary>
        /// Arms the refill window: once the ring reaches now + half, the
        /// frames within half a window either side of now become their own
        /// segment.
        /// </summary>
        public void MarkWindow(double now)
        {
            // With no ring there is nothing to derive a window from, so the mark is ignored.
            if (m_RingTime.Length == 0)
                return;
            m_WindowArmed = true;
            m_WindowAt = now;
        }

        /// <summary>
        /// Completes the armed window once now is at least the derivation
        /// point: statistics over the ring span [at - half, at + half].
        /// </summary>
        public bool TryCompleteWindow(double now, out FrameFlowSegment window)
        {
            window = default(FrameFlowSegment);
            // Waits until a full half-window has passed after the mark. A second MarkWindow before
            // then moves the mark and the earlier one is lost.
            if (!m_WindowArmed || now < m_WindowAt + WindowHalfSeconds)
                return false;
            m_WindowArmed = false;
            double from = m_WindowAt - WindowHalfSeconds;
            double to = m_WindowAt + WindowHalfSeconds;
            int n = 0;
            int gcFirst = -1;
            int gcLast = -1;
            int gcBefore = -1;
            bool prevFocused = true;
            int prevGc = -1;
            int longFrames = 0;
            int longFocused = 0;
            int unfocused = 0;
            int losses = 0;
            var longest = default(LongestFrames);
            int capacity = m_RingTime.Length;
            // Oldest live sample: with capacity 8, head 2 and count 8 the walk starts at index 2.
            int oldest = (m_RingHead - m_RingCount + capacity) % capacity;
            for (int i = 0; i < m_RingCount; i++)
            {
                int idx = (oldest + i) % capacity;
                double t = m_RingTime[idx];
                if (t < from)
                {
                    // Samples before the span seed the focus edge and the
                    // GC baseline.
                    gcBefore = m_RingGc[idx];
                    prevFocused = m_RingFocused[idx];
                    prevGc = m_RingGc[idx];
                    continue;
                }
                // Samples after the span are skipped rather than breaking the loop; times need not
                // be strictly ascending.
                if (t > to)
                    continue;
                float ms = m_RingMs[idx];
                bool focused = m_RingFocused[idx];
                m_WindowScratch[n++] = ms;
                if (gcFirst < 0)
                    gcFirst = gcBefore >= 0 ? gcBefore : m_RingGc[idx];
                if (!focused)
                    unfocused++;
                if (prevFocused && !focused)
                    losses++;
                if (ms >= LongFrameMs)
                {
                    longFrames++;
                    if (focused)
                    {
                        longFocused++;
                        // The GC flag needs a previous sample; a first sample with no earlier one
                        // never marks GC.
                        longest.Insert(ms, (float)(t - from), prevGc >= 0 && m_RingGc[idx] != prevGc);
                    }
                }
                prevFocused = focused;
                prevGc = m_RingGc[idx];
                gcLast = m_RingGc[idx];
            }
            window = new FrameFlowSegment
            {
                Label = RefillWindowLabel,
                Occurrence = NextOccurrence(RefillWindowLabel),
                InMatch = true,
                Fight = true,
                IsWindow = true,
                Stats = FrameTimeStats.Compute(m_WindowScratch, n, FrameTimeStats.Budget165FpsMs),
                WallSeconds = to - from,
                GcCollections = gcFirst >= 0 ? Math.Max(0, gcLast - gcFirst) : 0,
                GcAllocBytes = -1L,
                Gated = true,
                LongFrames = longFrames,
                LongFocused = longFocused,
                UnfocusedFrames = unfocused,
                FocusLosses = losses,
                StartUtcTicks = m_UtcAnchorTicks > 0L
                    ? m_UtcAnchorTicks + (long)Math.Round((from - m_UtcAnchorNow) * TimeSpan.TicksPerSecond)
                    : 0L,
                Long0 = longest.A,
                Long1 = longest.B,
                Long2 = longest.C
            };
            Close(ref window);
            return true;
        }

        public static string Format(in FrameFlowSegment s)
        {
            var ic = CultureInfo.InvariantCulture;
            // Ungated segments print "info" whatever the issues; a failure outranks Short.
            var verdict = !s.Gated ? "info"
                : IsFailure(s.Issues) ? "fail"
                : (s.Issues & FrameFlowIssues.Short) != 0 ? "short"
                : "pass";
            var alloc = s.GcAllocBytes >= 0
                ? (s.GcAllocBytes / 1024.0).ToString("0.0", ic)
                : "n/a";
            // Argument indices are not in text order: 20 to 22 print at the end and 23 to 28 in
            // the middle. Keep both in step when editing.
            return string.Format(ic,
                "flow phase={0} frames={1} seconds={2:0.0} avgFps={3:0.0} low1Fps={4:0.0} low01Fps={5:0.0"
                    + "} maxMs={6:0.00} over6_06ms={7} gcCollections={8} heapKB={9:0} occurrence={10} inMatch="
                    + "{11} fight={12} p99Ms={13:0.000} medianMs={14:0.000} gcAllocKB={15} settleFrames={16} "
                    + "settleMaxMs={17:0.00} dropped={18} wallSeconds={19:0.0} longFrames={23} longFocused={24} "
                    + "unfocusedFrames={25} focusLost={26} startUtc={27} long={28} verdict={20} issues={21}{22}",
                s.Label, s.Stats.Frames, s.Stats.Seconds, s.Stats.AvgFps, s.Stats.Low1Fps, s.Stats.Low01Fps,
                s.Stats.MaxMs, s.Stats.OverThreshold, s.GcCollections, s.HeapBytes / 1024.0, s.Occurrence,
                s.InMatch ? 1 : 0, s.Fight ? 1 : 0, s.Stats.P99Ms, s.Stats.MedianMs, alloc, s.SettleFrames,
                s.SettleMaxMs, s.Dropped, s.WallSeconds, verdict, FormatIssues(s.Issues),
                s.IsWindow ? " window=1" : string.Empty,
                s.LongFrames, s.LongFocused, s.UnfocusedFrames, s.FocusLosses,
                FormatUtc(s.StartUtcTicks), FormatLongFrames(in s));
        }

        /// <summary>yyyy-MM-ddTHH:mm:ss.fffZ, or "-" with no reliable clock.</summary>
        public static string FormatUtc(long ticks)
        {
            // Zero, negative or out-of-range ticks would throw in the DateTime constructor.
            if (ticks <= 0L || ticks > DateTime.MaxValue.Ticks)
                return "-";
            return new DateTime(ticks, DateTimeKind.Utc).ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>ms@at/gN triples, comma-joined, `-` with none.</summary>
        public static string FormatLongFrames(in FrameFlowSegment s)
        {
            // Entries fill from A, so an empty A means none were recorded.
            if (s.Long0.Ms <= 0f)
                return "-";
            var b = new StringBuilder();
            AppendLong(b, in s.Long0);
            AppendLong(b, in s.Long1);
            AppendLong(b, in s.Long2);
            return b.ToString();
        }

        private static void AppendLong(StringBuilder b, in FrameFlowLongFrame f)
        {
            if (f.Ms <= 0f)
                return;
            if (b.Length > 0)
                b.Append(',');
            b.AppendFormat(CultureInfo.InvariantCulture, "{0:0.00}@{1:0.000}/g{2}", f.Ms, f.AtSeconds, f.Gc ? 1 : 0);
        }

        /// <summary>
        /// The run's closing verdict over the segments this process saw.
        /// reason=unknown when none is given.
        /// </summary>
        public string FormatTotal(string reason)
        {
            var ic = CultureInfo.InvariantCulture;
            // Average fps over gated segments is total frames over total measured seconds, not a
            // mean of the segment averages.
            return string.Format(ic,
                "flow total segments={0} gatedFrames={1} gatedSeconds={2:0.0} gatedAvgFps={3:0.0} gcCollections"
                    + "={4} fightGc={5} worstLow1Fps={6:0.0} worstPhase={7} verdict={8} failed={9} short={10} "
                    + "reason={11}",
                m_Segments, m_GatedFrames, m_GatedSeconds,
                m_GatedSeconds > 0.0 ? m_GatedFrames / m_GatedSeconds : 0.0,
                m_GcTotal, m_FightGc,
                double.IsPositiveInfinity(m_WorstLow1) ? 0.0 : m_WorstLow1,
                m_WorstLabel ?? "none",
                m_FailedCount > 0 ? "fail" : "pass",
                m_Failed.Length > 0 ? m_Failed.ToString() : "none",
                m_Short.Length > 0 ? m_Short.ToString() : "none",
                string.IsNullOrEmpty(reason) ? "unknown" : reason);
        }

        public static string FormatIssues(FrameFlowIssues issues)
        {
            if (issues == FrameFlowIssues.None)
                return "none";
            var b = new StringBuilder();
            Append(b, issues, FrameFlowIssues.Short, "short");
            Append(b, issues, FrameFlowIssues.AvgFps, "avgFps");
            Append(b, issues, FrameFlowIssues.Low1Fps, "low1Fps");
            Append(b, issues, FrameFlowIssues.FightGc, "fightGc");
            return b.ToString();
        }

        private static void Append(StringBuilder b, FrameFlowIssues issues, FrameFlowIssues flag, string name)
        {
            if ((issues & flag) == 0)
                return;
            if (b.Length > 0)
                b.Append(',');
            b.Append(name);
        }

        private void Close(ref FrameFlowSegment s)
        {
            s.Issues = Evaluate(in s, in m_Thresholds);
            m_Segments++;
            // The window segment reports its own deltas but is not run
            // traffic: its counts never double into the run totals.
            m_GcTotal += s.IsWindow ? 0 : s.GcCollections;
            if (s.Fight && !s.IsWindow)
                m_FightGc += s.GcCollections;
            if (!s.Gated)
                return;
            // A repeated phase is reported under its own name:
            // occurrence #2 of Lobby is Lobby#2.
            var name = s.Occurrence > 1
                ? s.Label + "#" + s.Occurrence.ToString(CultureInfo.InvariantCulture)
                : s.Label;
            // Short segments are listed by name only and kept out of frame totals, worst low and
            // failures.
            if ((s.Issues & FrameFlowIssues.Short) != 0)
            {
                AppendLabel(m_Short, name);
                return;
            }
            // The derived window overlaps the match segment: counting it too
            // would double that range in "gated".
            if (!s.IsWindow)
            {
                m_GatedFrames += s.Stats.Frames;
                m_GatedSeconds += s.Stats.Seconds;
            }
            // Windows do take part in the worst-low and failure checks; only the frame and second
            // totals skip them.
            if (s.Stats.Low1Fps < m_WorstLow1)
            {
                m_WorstLow1 = s.Stats.Low1Fps;
                m_WorstLabel = name;
            }
            if (IsFailure(s.Issues))
            {
                m_FailedCount++;
                AppendLabel(m_Failed, name);
            }
        }

        private static void AppendLabel(StringBuilder b, string label)
        {
            if (b.Length > 0)
                b.Append(',');
            b.Append(label);
        }

        /// <summary>
        /// How many times this label has opened this run, including now. A
        /// label beyond the table's capacity always counts as its first.
        /// </summary>
        private int NextOccurrence(string label)
        {
            for (int i = 0; i < m_LabelCount; i++)
            {
                if (string.Equals(m_Labels[i], label, StringComparison.Ordinal))
                    return ++m_Occurrences[i];
            }
            // Once the table is full, the new label is not stored and every later call for it also
            // returns 1.
            if (m_LabelCount < m_Labels.Length)
            {
                m_Labels[m_LabelCount] = label;
                m_Occurrences[m_LabelCount] = 1;
                m_LabelCount++;
            }
            return 1;
        }

        // The three slowest frames, slowest first.
        private struct LongestFrames
        {
            public FrameFlowLongFrame A;
            public FrameFlowLongFrame B;
            public FrameFlowLongFrame C;

            public void Insert(float ms, float atSeconds, bool gc)
            {
                var entry = new FrameFlowLongFrame { Ms = ms, AtSeconds = atSeconds, Gc = gc };
                // Strict comparisons keep the earlier of two equal frames ahead; a time not above
                // C is discarded.
                if (ms > A.Ms)
                {
                    C = B;
                    B = A;
                    A = entry;
                }
                else if (ms > B.Ms)
                {
                    C = B;
                    B = entry;
                }
                else if (ms > C.Ms)
                {
                    C = entry;
                }
            }
        }
    }
}
