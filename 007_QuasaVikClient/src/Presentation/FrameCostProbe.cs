/*
 * Collects frame timings for a periodic text report. The owner creates it, calls Sample once per
 * frame, calls Report whenever it wants a summary, and calls Dispose at the end. Attach starts one
 * ProfilerRecorder for each listed marker it can find among the available handles. Sample records
 * the unscaled frame time and adds each recorder's last value. Report sorts the frames for mean,
 * 95th percentile and max, and averages the marker sums over the sampled frames. It also counts
 * active animators and visible skinned renderers, resets the samples and attaches again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuasaVik.Core;
using UnityEngine;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Samples frame times and the animation profiler markers, and reports
    /// them together with the number of active animators and visible skinned
    /// renderers.
    ///
    /// Sampling is two counters and a list append; the sort that produces the
    /// percentile runs once per report, never per frame.
    /// </summary>
    internal sealed class FrameCostProbe : System.IDisposable
    {
        // The animators evaluate in PreLateUpdate, between these markers.
        private static readonly string[] s_Markers =
        {
            "PreLateUpdate.DirectorUpdateAnimationBegin",
            "PreLateUpdate.DirectorUpdateAnimationEnd",
        };

        /// <summary>
        /// Pre-sized to 1024 entries; it grows beyond that if reports are far apart.
        /// </summary>
        private readonly List<float> m_Frames = new List<float>(1024);
        /// <summary>
        /// ProfilerRecorder is a struct whose default is not Valid, so a marker that was not found
        /// reports n/a.
        /// </summary>
        private readonly ProfilerRecorder[] m_Recorders = new ProfilerRecorder[s_Markers.Length];
        /// <summary>
        /// Per-marker totals in milliseconds since the last report.
        /// </summary>
        private readonly double[] m_Sums = new double[s_Markers.Length];
        /// <summary>
        /// Frames sampled since the last report, the divisor for the marker averages.
        /// </summary>
        private int m_RecorderFrames;
        private bool m_Listed;

        public FrameCostProbe() => Attach();

        private void Attach()
        {
            var available = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(available);
            // The name list is built only until it has been logged once.
            StringBuilder names = m_Listed ? null : new StringBuilder("Frame cost markers available:");
            foreach (ProfilerRecorderHandle handle in available)
            {
                ProfilerRecorderDescription description = ProfilerRecorderHandle.GetDescription(handle);
                string name = description.Name;
                if (names != null && name != null &&
                    (name.IndexOf("Anim", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     name.IndexOf("Skin", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     name.StartsWith("PreLateUpdate", System.StringComparison.Ordinal)))
                    names.Append(" [").Append(description.Category.Name).Append("] ").Append(name).Append(';');
                int i = System.Array.IndexOf(s_Markers, name);
                // A recorder that is already valid is kept running, so attaching again does not
                // restart it.
                if (i < 0 || m_Recorders[i].Valid) continue;
                // A capacity of one with SumAllSamplesInFrame makes LastValue the marker's total
                // for the last frame.
                m_Recorders[i] = new ProfilerRecorder(handle, 1,
                    ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached);
                m_Recorders[i].Start();
            }

            // Listed once, after the first frames: the marker names are
            // internal and version-dependent, so the log shows which exist.
            if (names != null && Time.frameCount > 10)
            {
                m_Listed = true;
                // Log output is capped at 4000 characters.
                GqLog.Info("Dev", names.Length > 4000 ? names.ToString(0, 4000) : names.ToString());
            }
        }

        /// <summary>Call once per frame: the delta just drawn, and its counters.</summary>
        public void Sample()
        {
            m_Frames.Add(Time.unscaledDeltaTime * 1000f);
            for (int i = 0; i < m_Recorders.Length; i++)
                if (m_Recorders[i].Valid) m_Sums[i] += m_Recorders[i].LastValue * 1e-6;
            m_RecorderFrames++;
        }

        public string Report()
        {
            // These counts describe the scene at report time and are not averaged.
            var animators = Object.FindObjectsByType<Animator>(FindObjectsInactive.Exclude);
            int animating = 0;
            for (int i = 0; i < animators.Length; i++)
                if (animators[i].isActiveAndEnabled) animating++;
            var skins = Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Exclude);
            int submitted = 0;
            for (int i = 0; i < skins.Length; i++)
                if (skins[i].enabled && skins[i].isVisible) submitted++;

            var s = new StringBuilder("Frame cost");
            if (m_Frames.Count > 0)
            {
                m_Frames.Sort();
                double sum = 0;
                foreach (float f in m_Frames) sum += f;
                // The percentile is read from the sorted list: 200 frames give index 190. The Min
                // keeps the index in range.
                float p95 = m_Frames[Mathf.Min(m_Frames.Count - 1, (int)(m_Frames.Count * 0.95f))];
                s.AppendFormat(CultureInfo.InvariantCulture,
                    " frames={0} mean={1:F2}ms p95={2:F2}ms max={3:F2}ms",
                    m_Frames.Count, sum / m_Frames.Count, p95, m_Frames[m_Frames.Count - 1]);
            }
            for (int i = 0; i < s_Markers.Length; i++)
            {
                s.AppendFormat(CultureInfo.InvariantCulture, " {0}={1}", s_Markers[i],
                    m_Recorders[i].Valid && m_RecorderFrames > 0
                        ? (m_Sums[i] / m_RecorderFrames).ToString("F3", CultureInfo.InvariantCulture) + "ms"
                        : "n/a");
                // Sums reset on every report, whether or not the marker had a recorder.
                m_Sums[i] = 0;
            }
            s.AppendFormat(CultureInfo.InvariantCulture, " animators={0} visibleSkinned={1}",
                animating, submitted);

            m_Frames.Clear();
            m_RecorderFrames = 0;
            // Picks up markers that became available since the last attach.
            Attach();
            return s.ToString();
        }

        public void Dispose()
        {
            // Only recorders that were started are disposed.
            for (int i = 0; i < m_Recorders.Length; i++)
                if (m_Recorders[i].Valid) m_Recorders[i].Dispose();
        }
    }
}
