/*
 * Accumulates per-marker profiler timings over frames and ranks markers by how much more they cost
 * on slow frames than on average. The constructor starts one single-sample recorder for each
 * wanted marker. Each Sample call adds every recorder's last value to an all-frames sum and, when
 * the caller flags the previous frame as slow, to a slow-frames sum. Report sorts markers by mean
 * slow time minus mean overall time and formats the top entries, and Dispose releases the
 * recorders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;

namespace QuasaVik.Client.Dev
{
    internal sealed class MarkerBreakdown : IDisposable
    {
        /// <summary>
        /// Sizes every parallel array; the constructor stops collecting once this many markers
        /// match.
        /// </summary>
        private const int MaxMarkers = 320;
        /// <summary>
        /// Matched with an ordinal StartsWith in IsWanted.
        /// </summary>
        private static readonly string[] s_Prefixes = new[]
        {
            "TimeUpdate.", "Initialization.", "EarlyUpdate.", "FixedUpdate.", "PreUpdate.",
            "Update.", "PreLateUpdate.", "PostLateUpdate.", "Network", "GC."
        };
        /// <summary>
        /// Matched by whole name; IsWanted also accepts any name ending in "[Invoke]".
        /// </summary>
        private static readonly string[] s_Exact = new[]
        {
            "GC.Collect", "GC.Alloc", "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForRenderThread",
            "Gfx.WaitForGfxCommandsFromMainThread", "Shader.CreateGPUProgram", "Gfx.PresentFrame",
            "UIR.Update", "UIElementsUtility.UpdatePanels", "Animators.Update", "Physics.Simulate",
            "Physics.Processing", "ParticleSystem.Update", "ParticleSystem.Update2",
            "Render.OpaqueGeometry", "UniversalRenderPipeline.RenderSingleCameraInternal",
            "Inl_UniversalRenderPipeline.RenderSingleCameraInternal"
        };

        private readonly int m_Count;
        private readonly ProfilerRecorder[] m_Recorders = new ProfilerRecorder[MaxMarkers];
        private readonly string[] m_Names = new string[MaxMarkers];
        private readonly double[] m_All = new double[MaxMarkers];
        private readonly double[] m_Slow = new double[MaxMarkers];
        private int m_Frames;
        private int m_SlowFrames;
        private bool m_HasPrevious;

        public MarkerBreakdown()
        {
            var handles = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(handles);
            foreach (var handle in handles)
            {
                // Once the arrays are full, all remaining handles are skipped, so which markers
                // are kept depends on the order GetAvailable returns.
                if (m_Count >= MaxMarkers)
                {
                    return;
                }

                var description = ProfilerRecorderHandle.GetDescription(handle);
                var name = description.Name;
                if (!IsWanted(name))
                {
                    continue;
                }

                // Capacity 1 keeps only the latest sample, which is all that Sample reads.
                var recorder = new ProfilerRecorder(handle, 1, ProfilerRecorderOptions.Default);
                recorder.Start();
                m_Recorders[m_Count] = recorder;
                m_Names[m_Count] = name;
                m_Count++;
            }
        }

        public void Sample(bool previousFrameSlow)
        {
            // The first call only sets the flag, so frame counts and sums begin with the second
            // call.
            if (!m_HasPrevious)
            {
                m_HasPrevious = true;
                return;
            }

            m_Frames++;
            if (previousFrameSlow)
            {
                m_SlowFrames++;
            }

            for (var i = 0; i < m_Count; i++)
            {
                var value = m_Recorders[i].LastValue;
                // Values are taken as nanoseconds, so the upper bound is 10 s. A dropped value
                // still counts the frame, which lowers that marker's mean instead of excluding the
                // frame.
                if (value <= 0 || value > 10_000_000_000L)
                {
                    continue;
                }

                // Nanoseconds to milliseconds, so 2,500,000 becomes 2.5 ms.
                var ms = value * 0.000001;
                m_All[i] += ms;
                if (previousFrameSlow)
                {
                    m_Slow[i] += ms;
                }
            }
        }

        public string Report(int top)
        {
            var order = new List<int>(m_Count);
            for (var i = 0; i < m_Count; i++)
            {
                order.Add(i);
            }

            // Sorts by Excess, descending. A marker averaging 1.0 ms overall and 4.0 ms on slow
            // frames scores 3.0 and ranks above one at 2.0 and 2.5 ms, which scores 0.5.
            order.Sort((a, b) => Excess(b).CompareTo(Excess(a)));
            var sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "slowFrames n={0} of={1} markers={2}",
                m_SlowFrames, m_Frames, m_Count);
            // A top of zero or less prints only the header.
            for (var r = 0; r < order.Count && r < top; r++)
            {
                var i = order[r];
                sb.AppendFormat(CultureInfo.InvariantCulture, " | {0} all={1:0.000} slow={2:0.000}",
                    m_Names[i], MeanAll(i), MeanSlow(i));
            }

            return sb.ToString();
        }

        public void Dispose()
        {
            for (var i = 0; i < m_Count; i++)
            {
                m_Recorders[i].Dispose();
            }
        }

        /// <summary>
        /// A zero divisor yields 0.0 instead of NaN, so Report still formats before any frame has
        /// been counted.
        /// </summary>
        private double MeanAll(int i) => m_Frames > 0 ? m_All[i] / m_Frames : 0.0;
        private double MeanSlow(int i) => m_SlowFrames > 0 ? m_Slow[i] / m_SlowFrames : 0.0;
        private double Excess(int i) => MeanSlow(i) - MeanAll(i);

        private static bool IsWanted(string name)
        {
            // Null or empty marker names never get a recorder.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (Array.IndexOf(s_Exact, name) >= 0)
            {
                return true;
            }

            if (name.EndsWith("[Invoke]", StringComparison.Ordinal))
            {
                return true;
            }

            for (var i = 0; i < s_Prefixes.Length; i++)
            {
                if (name.StartsWith(s_Prefixes[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
