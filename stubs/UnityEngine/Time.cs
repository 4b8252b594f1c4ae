// Stand-in for UnityEngine.Time: frame times advanced by the player loop, real time from a monotonic clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static double s_Time;
        internal static double s_UnscaledTime;
        static float s_DeltaTime;
        static float s_UnscaledDeltaTime;
        static int s_FrameCount;
        const float k_MaximumDeltaTime = 1f / 3f;

        public static float time => (float)s_Time;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static int frameCount => s_FrameCount;

        // Starts a new frame that lasted unscaledDelta seconds.
        internal static void Advance(float unscaledDelta)
        {
            if (unscaledDelta < 0f) unscaledDelta = 0f;
            s_FrameCount++;
            s_UnscaledDeltaTime = unscaledDelta;
            s_UnscaledTime += unscaledDelta;
            // deltaTime is capped at a fixed third of a second with no time scale, unlike Unity's
            // adjustable maximumDeltaTime and timeScale.
            s_DeltaTime = System.Math.Min(unscaledDelta, k_MaximumDeltaTime);
            s_Time += s_DeltaTime;
        }
    }
}
