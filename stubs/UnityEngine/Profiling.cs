// Stand-in for the engine's profiling APIs (UnityEngine.Profiling.Profiler, Unity.Profiling recorders,
// UnityEngine.Scripting.GarbageCollector). Recorders exist for the counters the player loop measures itself:
// "Main Thread" (frame CPU time, ns) and "GC Allocated In Frame" (bytes).
using System;
using System.Collections.Generic;
using Unity.Profiling.LowLevel.Unsafe;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool supported => false;
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static bool enableAllocationCallstacks { get; set; }
        public static string logFile { get; set; } = string.Empty;
        public static int maxUsedMemory { get; set; }

        /// <summary>
        /// Reports the managed heap size from GC.GetTotalMemory, whereas Unity's method reports
        /// memory allocated by Unity's native allocators.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        /// <summary>
        /// Fixed at false here; in Unity this is true when incremental garbage collection is
        /// enabled in the player settings.
        /// </summary>
        public static bool isIncremental => false;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;

        // A full collection; nothing is left over for a later slice.
        public static bool CollectIncremental(ulong nanoseconds = 0)
        {
            // The nanoseconds budget is ignored and a blocking collection runs; Unity's call works
            // only for up to that budget and returns true while incremental work remains.
            GC.Collect();
            return false;
        }
    }
}

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        Default = 24,
    }

    public struct ProfilerCategory
    {
        internal ProfilerCategory(string name) { Name = name; }
        public string Name { get; }
    }

    public struct ProfilerRecorderSample
    {
        public long Value { get; internal set; }
        public long Count { get; internal set; }
    }

    public struct ProfilerRecorder : IDisposable
    {
        internal sealed class Channel
        {
            public readonly ProfilerRecorderSample[] Samples;
            public int Count;
            public bool Running;
            public readonly bool Wrap;

            public Channel(int capacity, bool wrap)
            {
                Samples = new ProfilerRecorderSample[Math.Max(1, capacity)];
                Wrap = wrap;
            }
        }

        internal static readonly string[] s_Names = { "Main Thread", "GC Allocated In Frame" };
        internal static readonly string[] s_Categories = { "Internal", "Memory" };
        static readonly List<(int stat, Channel channel)> s_Active = new List<(int, Channel)>();

        readonly Channel m_Channel;
        readonly int m_Stat;

        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(statHandle.m_Index, capacity, options)
        {
        }

        public ProfilerRecorder(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(Array.IndexOf(s_Names, statName), capacity, options)
        {
        }

        ProfilerRecorder(int stat, int capacity, ProfilerRecorderOptions options)
        {
            m_Stat = stat;
            m_Channel = stat >= 0 && stat < s_Names.Length ? new Channel(capacity, (options & ProfilerRecorderOptions.WrapAroundWhenCapacityReached) != 0) : null;
            if (m_Channel != null && (options & ProfilerRecorderOptions.StartImmediately) != 0) Start();
        }

        public bool Valid => m_Channel != null;
        public int Count => m_Channel == null ? 0 : Math.Min(m_Channel.Count, m_Channel.Samples.Length);
        public long LastValue => Count == 0 ? 0 : GetSample(Count - 1).Value;

        // Oldest first.
        public ProfilerRecorderSample GetSample(int index)
        {
            Channel c = m_Channel;
            if (c == null || index < 0 || index >= Count) return default;
            int first = c.Count > c.Samples.Length ? c.Count % c.Samples.Length : 0;
            return c.Samples[(first + index) % c.Samples.Length];
        }

        public void Start()
        {
            if (m_Channel == null || m_Channel.Running) return;
            m_Channel.Running = true;
            lock (s_Active) s_Active.Add((m_Stat, m_Channel));
        }

        public void Dispose()
        {
            if (m_Channel == null) return;
            m_Channel.Running = false;
            Channel channel = m_Channel;
            lock (s_Active) s_Active.RemoveAll(e => e.channel == channel);
        }

        // One frame's values of the measured counters, from the player loop.
        internal static void Push(long mainThreadNs, long allocatedBytes)
        {
            lock (s_Active)
            {
                foreach ((int stat, Channel c) in s_Active)
                {
                    if (!c.Wrap && c.Count >= c.Samples.Length) continue;
                    // Index 0 is "Main Thread", so it gets the frame time, and any other stat gets
                    // the allocated bytes; each sample has a count of one because one value
                    // arrives per frame.
                    c.Samples[c.Count % c.Samples.Length] = new ProfilerRecorderSample { Value = stat == 0 ? mainThreadNs : allocatedBytes, Count = 1 };
                    c.Count++;
                }
            }
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderDescription
    {
        public string Name { get; internal set; }
        public ProfilerCategory Category { get; internal set; }
    }

    public struct ProfilerRecorderHandle
    {
        internal int m_Index;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 0; i < ProfilerRecorder.s_Names.Length; i++) outRecorderHandleList.Add(new ProfilerRecorderHandle { m_Index = i });
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) =>
            new ProfilerRecorderDescription { Name = ProfilerRecorder.s_Names[handle.m_Index], Category = new ProfilerCategory(ProfilerRecorder.s_Categories[handle.m_Index]) };
    }
}
