using System;
using System.Globalization;
using System.Text;

namespace QuasaVik.Core.Diagnostics
{
    /// <summary>
    /// Accumulated shader compile work: how many compile events happened,
    /// how long they took, and over how many frames. Milliseconds here are
    /// real milliseconds (Record converts the recorder's nanoseconds).
    /// </summary>
    public struct ShaderCompileStats
    {
        public long Events;
        public double Ms;
        public int Frames;
        public double MaxFrameMs;
        public double Seconds;

        internal void Add(in ShaderCompileStats other)
        {
            Events += other.Events;
            Ms += other.Ms;
            Frames += other.Frames;
            MaxFrameMs = Math.Max(MaxFrameMs, other.MaxFrameMs);
            Seconds += other.Seconds;
        }
    }

    /// <summary>
    /// Pure shader-compile tally: per-frame compile events and time from
    /// registered markers are credited to the open phase slot, and a slot
    /// change closes the segment. Allocation-free in its hot path; the
    /// caller owns the Unity side and maps its labels onto slots.
    ///
    /// Slots and markers are presized; once the slot table is full, new
    /// labels share the overflow bucket.
    /// </summary>
    public sealed class ShaderCompileTally
    {
        public const int DefaultMaxSlots = 32;
        public const int DefaultMaxMarkers = 8;
        public const string OverflowLabel = "other";

        private readonly string[] m_Labels;
        private readonly bool[] m_InMatch;
        private readonly ShaderCompileStats[] m_Slots;
        private readonly long[] m_SlotMarkerEvents;
        private readonly double[] m_SlotMarkerMs;
        private readonly string[] m_Markers;
        private readonly long[] m_FrameMarkerEvents;
        private readonly double[] m_FrameMarkerMs;
        private int m_SlotCount;
        private int m_MarkerCount;

        // The open segment and the current frame's pending activity.
        private int m_Current = -1;
        private double m_SegmentStart;
        private ShaderCompileStats m_Segment;
        private long m_FrameEvents;
        private double m_FrameMs;

        public ShaderCompileTally(
            int maxSlots = DefaultMaxSlots, int maxMarkers = DefaultMaxMarkers)
        {
            if (maxSlots < 1)
                throw new ArgumentOutOfRangeException("maxSlots");
            if (maxMarkers < 1)
                throw new ArgumentOutOfRangeException("maxMarkers");
            m_Labels = new string[maxSlots];
            m_InMatch = new bool[maxSlots];
            m_Slots = new ShaderCompileStats[maxSlots];
            m_SlotMarkerEvents = new long[maxSlots * maxMarkers];
            m_SlotMarkerMs = new double[maxSlots * maxMarkers];
            m_Markers = new string[maxMarkers];
            m_FrameMarkerEvents = new long[maxMarkers];
            m_FrameMarkerMs = new double[maxMarkers];
        }

        public int SlotCount
        {
            get { return m_SlotCount; }
        }

        public int MarkerCount
        {
            get { return m_MarkerCount; }
        }

        /// <summary>Open slot, -1 before the first frame.</summary>
        public int Current
        {
            get { return m_Current; }
        }

        /// <summary>Open segment totals (call before Flush to preserve it).</summary>
        public ShaderCompileStats Segment
        {
            get { return m_Segment; }
        }

        public string Label(int slot)
        {
            return m_Labels[slot];
        }

        public bool IsInMatch(int slot)
        {
            return m_InMatch[slot];
        }

        public string MarkerName(int marker)
        {
            return m_Markers[marker];
        }

        public ShaderCompileStats SlotStats(int slot)
        {
            return m_Slots[slot];
        }

        public long MarkerEvents(int slot, int marker)
        {
            return m_SlotMarkerEvents[slot * m_Markers.Length + marker];
        }

        public double MarkerMs(int slot, int marker)
        {
            return m_SlotMarkerMs[slot * m_Markers.Length + marker];
        }

        /// <summary>
        /// Registers a marker name. Returns the existing index for a
        /// repeated name, or -1 when the presized table is full or the name
        /// is empty.
        /// </summary>
        public int AddMarker(string name)
        {
            int existing = FindMarker(name);
            if (existing >= 0)
                return existing;
            if (m_MarkerCount >= m_Markers.Length || string.IsNullOrEmpty(name))
                return -1;
            m_Markers[m_MarkerCount] = name;
            return m_MarkerCount++;
        }

        public int FindMarker(string name)
        {
            for (int i = 0; i < m_MarkerCount; i++)
            {
                if (string.Equals(m_Markers[i], name, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the phase slot for a label seen before, or registers a
        /// new one. Once the table is full a new label resolves to the
        /// shared `other` bucket (always the last slot, counted outside the
        /// match): attribution degrades instead of corrupting the counters
        /// or shifting an existing slot.
        /// </summary>
        public int SlotFor(string label, bool inMatch)
        {
            label = string.IsNullOrEmpty(label) ? "unknown" : label;
            for (int i = 0; i < m_SlotCount; i++)
            {
                if (string.Equals(m_Labels[i], label, StringComparison.Ordinal))
                    return i;
            }
            // The last slot is held back for the overflow bucket, so maxSlots of 1 sends every
            // label to "other".
            int reserved = m_Labels.Length - 1;
            if (m_SlotCount < reserved)
            {
                m_Labels[m_SlotCount] = label;
                m_InMatch[m_SlotCount] = inMatch;
                return m_SlotCount++;
            }
            // The overflow bucket is labelled once, on the first overflow; until then the last
            // slot is not counted in SlotCount.
            if (m_SlotCount == reserved)
            {
                m_Labels[reserved] = OverflowLabel;
                m_InMatch[reserved] = false;
                m_SlotCount++;
            }
            return reserved;
        }

        /// <summary>
        /// Folds one frame's activity for a registered marker into the
        /// frame's pending set. Unregistered markers and non-positive event
        /// counts are skipped; EndFrame must run once per frame to credit
        /// the set to the current slot.
        /// </summary>
        public void Record(int marker, long events, long nanoseconds)
        {
            if (marker < 0 || marker >= m_MarkerCount || events <= 0L)
                return;
            // 1,500,000 ns is 1.5 ms; non-positive time adds events with zero ms.
            double ms = nanoseconds > 0L ? nanoseconds * 1e-6 : 0.0;
            m_FrameMarkerEvents[marker] += events;
            m_FrameMarkerMs[marker] += ms;
            m_FrameEvents += events;
            m_FrameMs += ms;
        }

        /// <summary>
        /// Credits the frame's pending activity to the open segment (as one
        /// frame) and its per-marker rows to the current slot; with no slot
        /// entered yet the activity is discarded. Either way the pending set
        /// empties for the next frame.
        /// </summary>
        public void EndFrame()
        {
            // Activity before the first Enter is thrown away, not credited to a slot later.
            if (m_FrameEvents > 0L && m_Current >= 0)
            {
                m_Segment.Events += m_FrameEvents;
                m_Segment.Ms += m_FrameMs;
                // Frames counts only frames that had compile events, not elapsed frames.
                m_Segment.Frames++;
                m_Segment.MaxFrameMs = Math.Max(m_Segment.MaxFrameMs, m_FrameMs);
                // Per-marker rows sit flattened as slot times capacity plus marker, using the
                // table capacity so indices stay fixed as markers are added.
                int o = m_Current * m_Markers.Length;
                for (int m = 0; m < m_MarkerCount; m++)
                {
                    m_SlotMarkerEvents[o + m] += m_FrameMarkerEvents[m];
                    m_SlotMarkerMs[o + m] += m_FrameMarkerMs[m];
                }
            }
            for (int m = 0; m < m_MarkerCount; m++)
            {
                m_FrameMarkerEvents[m] = 0L;
                m_FrameMarkerMs[m] = 0.0;
            }
            m_FrameEvents = 0L;
            m_FrameMs = 0.0;
        }

        /// <summary>
        /// Switches to the phase's slot, opening a fresh segment anchored
        /// at `now`. Returns true and names the slot whose segment just
        /// closed (the first open slot leaves endedSlot at -1).
        /// </summary>
        public bool Enter(int slot, double now, out int endedSlot, out ShaderCompileStats ended)
        {
            // Re-entering the open slot keeps its segment running and closes nothing.
            if (slot == m_Current)
            {
                endedSlot = -1;
                ended = default(ShaderCompileStats);
                return false;
            }
            // The first Enter reports -1 and the stats of an empty segment, with Seconds of zero.
            endedSlot = m_Current;
            ended = CloseSegment(now);
            m_Current = slot;
            m_SegmentStart = now;
            return true;
        }

        /// <summary>
        /// Closes the open segment into its slot's totals and restarts it
        /// at `now`, keeping the current slot.
        /// </summary>
        public ShaderCompileStats Flush(double now)
        {
            // Before any Enter this resets the segment and credits no slot.
            ShaderCompileStats stats = CloseSegment(now);
            m_SegmentStart = now;
            return stats;
        }

        /// <summary>
        /// Process rollups: every slot folded into all/match/outside.
        /// </summary>
        public void Totals(out ShaderCompileStats all,
            out ShaderCompileStats match, out ShaderCompileStats outside)
        {
            all = default(ShaderCompileStats);
            match = default(ShaderCompileStats);
            outside = default(ShaderCompileStats);
            for (int i = 0; i < m_SlotCount; i++)
            {
                all.Add(in m_Slots[i]);
                (m_InMatch[i] ? ref match : ref outside).Add(in m_Slots[i]);
            }
        }

        public string FormatPhase(int slot, in ShaderCompileStats s)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "shaderCompiles phase={0} n={1} ms={2:0.0} frames={3} maxFrameMs={4:0.0} seconds={5:0.0} "
                    + "inMatch={6}",
                slot >= 0 ? m_Labels[slot] : "none",
                s.Events, s.Ms, s.Frames, s.MaxFrameMs, s.Seconds,
                slot >= 0 && m_InMatch[slot] ? 1 : 0);
        }

        public string FormatTotal(string reason)
        {
            ShaderCompileStats all;
            ShaderCompileStats match;
            ShaderCompileStats outside;
            Totals(out all, out match, out outside);
            var ic = CultureInfo.InvariantCulture;
            var b = new StringBuilder(256);
            b.AppendFormat(ic,
                "shaderCompiles total n={0} ms={1:0.0} frames={2} maxFrameMs={3:0.0} match={4} matchMs={5:0.0} outside={6} outsideMs={7:0.0} reason={8} markers=",
                all.Events, all.Ms, all.Frames, all.MaxFrameMs,
                match.Events, match.Ms, outside.Events, outside.Ms, reason);
            for (int m = 0; m < m_MarkerCount; m++)
            {
                long events = 0;
                double recorderMs = 0.0;
                for (int i = 0; i < m_SlotCount; i++)
                {
                    events += MarkerEvents(i, m);
                    recorderMs += MarkerMs(i, m);
                }
                b.AppendFormat(ic, "{0}{1}:{2}/{3:0.0}",
                    m > 0 ? "," : string.Empty,
                    m_Markers[m], events, recorderMs);
            }
            return b.ToString();
        }

        // Closes the open segment: stamps its length and folds it into the
        // current slot's totals.
        private ShaderCompileStats CloseSegment(double now)
        {
            ShaderCompileStats ended = m_Segment;
            // Without an open slot, time is not stamped or kept.
            ended.Seconds = m_Current >= 0 ? Math.Max(0.0, now - m_SegmentStart) : 0.0;
            if (m_Current >= 0)
                m_Slots[m_Current].Add(in ended);
            m_Segment = default(ShaderCompileStats);
            return ended;
        }
    }
}
