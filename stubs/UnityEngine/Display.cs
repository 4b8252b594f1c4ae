// Stand-in for UnityEngine's display and frame settings (Screen, Display, Cursor, QualitySettings, FrameTimingManager):
// values are kept as set; frame timings are the player loop's own measured CPU frame times.
using System;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        static Resolution s_Current = new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static int width => s_Current.width;
        public static int height => s_Current.height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => s_Current;
        /// <summary>
        /// Unity lists every mode the monitor supports. This stub gives just one entry: the last
        /// resolution set.
        /// </summary>
        public static Resolution[] resolutions => new[] { s_Current };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) =>
            SetResolution(width, height, fullscreenMode, s_Current.refreshRateRatio);

        /// <summary>
        /// The new size shows in width, height and currentResolution at once. In Unity the switch
        /// waits until the current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            s_Current = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
            fullScreenMode = fullscreenMode;
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();

        /// <summary>
        /// These are fixed numbers. They do not follow SetResolution or any real display, whereas
        /// Unity reports the monitor's native size.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        static int s_Level = 2;

        public static string[] names => new[] { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static int maxQueuedFrames { get; set; } = 2;
        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        static readonly double[] s_Recent = new double[64];
        static int s_Count;
        static int s_Captured;

        // Called by the player loop with the CPU time (ms) each frame took.
        internal static void Record(double milliseconds)
        {
            s_Recent[s_Count % s_Recent.Length] = milliseconds;
            s_Count++;
        }

        public static bool IsFeatureEnabled() => true;

        public static void CaptureFrameTimings() => s_Captured = s_Count;

        // Newest first, from the last capture.
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            int n = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)Math.Min(s_Captured, s_Recent.Length));
            for (int i = 0; i < n; i++)
            {
                // Only the CPU main-thread time is filled in. The render-thread and GPU times stay
                // 0, where Unity reports measured values for them.
                timings[i] = new FrameTiming { cpuMainThreadFrameTime = s_Recent[(s_Captured - 1 - i) % s_Recent.Length] };
            }
            return (uint)n;
        }
    }
}
