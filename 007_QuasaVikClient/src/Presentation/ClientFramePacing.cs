using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.Scripting;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// CPU frame pacing for the desktop client: the incremental-GC time slice and the render
    /// queue depth, both overridable from the launch line.
    /// </summary>
    public static class ClientFramePacing
    {
        /// <summary>Default incremental-GC slice in milliseconds.</summary>
        public const float DefaultGcSliceMs = 1f;

        /// <summary>Default render queue depth.</summary>
        public const int DefaultMaxQueuedFrames = 2;

        /// <summary>Highest queue depth a launch argument may request.</summary>
        public const int MaxQueuedFramesLimit = 4;

        public const string KeyGcSliceMs = "gcSliceMs";
        public const string KeyMaxQueuedFrames = "maxQueuedFrames";

        /// <summary>Test/diagnostic mirror of the queue depth Apply wrote (0 = not applied this domain).</summary>
        public static int AppliedMaxQueuedFrames { get; private set; }

        /// <summary>Pure: resolved incremental-GC slice ms (0.1-10), DefaultGcSliceMs when absent/malformed.</summary>
        public static float ResolveGcSliceMs(LaunchArguments args)
        {
            if (args != null && args.HasKey(KeyGcSliceMs)
                && args.TryGetFloat(KeyGcSliceMs, out float value) && !float.IsNaN(value))
            {
                // NaN is excluded explicitly because Clamp would pass it through. For example,
                // 0.05 becomes 0.1 and 25 becomes 10.
                return Mathf.Clamp(value, 0.1f, 10f);
            }
            return DefaultGcSliceMs;
        }

        /// <summary>Pure: resolved maxQueuedFrames (1-4), DefaultMaxQueuedFrames when absent/malformed.</summary>
        public static int ResolveMaxQueuedFrames(LaunchArguments args)
        {
            if (args != null && args.HasKey(KeyMaxQueuedFrames)
                && args.TryGetInt(KeyMaxQueuedFrames, out int value))
            {
                // For example, 0 becomes 1 and 8 becomes 4.
                return Mathf.Clamp(value, 1, MaxQueuedFramesLimit);
            }
            return DefaultMaxQueuedFrames;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Reset at subsystem registration so a value from an earlier play session does not
            // survive when the domain is not reloaded.
            AppliedMaxQueuedFrames = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Apply()
        {
            // The editor keeps its own settings, a dedicated server never configures
            // rendering, and a headless process has no display to pace.
            if (Application.isEditor) return;
            LaunchArguments launch = LaunchArguments.Current;
            if (launch.IsDedicatedServer) return;
            // This runs before the headless check, so headless clients also drop stack traces on
            // plain log messages.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            if (ClientContext.IsHeadless) return;
            int queue = ResolveMaxQueuedFrames(launch);
            QualitySettings.maxQueuedFrames = queue;
            AppliedMaxQueuedFrames = queue;
            // "default" is logged when the runtime does not use incremental GC and no slice is
            // set.
            string gc = "default";
            // The slice only matters when the runtime uses incremental GC.
            if (GarbageCollector.isIncremental)
            {
                float sliceMs = ResolveGcSliceMs(launch);
                // Milliseconds to nanoseconds: 1 ms becomes 1,000,000 ns, and the 10 ms cap
                // becomes 10,000,000.
                GarbageCollector.incrementalTimeSliceNanoseconds = (ulong)(sliceMs * 1000000f);
                gc = sliceMs.ToString("0.##", CultureInfo.InvariantCulture);
            }
            GqLog.Info("Perf", string.Format(CultureInfo.InvariantCulture,
                "Client frame pacing: gcSliceMs={0} maxQueuedFrames={1} infoStackTraces=off", gc, queue));
        }
    }
}
