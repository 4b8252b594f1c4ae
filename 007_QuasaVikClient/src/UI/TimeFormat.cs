using System;
using QuasaVik.Gameplay.Match;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The HUD's clock formatting. It delegates to the match HUD info, and the float overload
    /// truncates to whole seconds, treating NaN and non-positive values as zero.
    /// </summary>
    public static class TimeFormat
    {
        /// <summary>
        /// Rounds up, per the HUD's own helper; the float overload below truncates instead.
        /// </summary>
        public static int CeilSeconds(double seconds) => MatchHudInfo.CeilSeconds(seconds);

        public static string MinutesSeconds(int totalSeconds) => MatchHudInfo.MinutesSeconds(totalSeconds);

        public static string MinutesSeconds(float seconds)
        {
            // NaN fails every comparison, so it needs its own check to reach the zero clock.
            if (float.IsNaN(seconds) || seconds <= 0f)
            {
                return MinutesSeconds(0);
            }

            // Fractions are dropped: 59.9 seconds shows as 59, not 60.
            return MinutesSeconds((int)Math.Floor(Math.Min(seconds, int.MaxValue)));
        }
    }
}
