using System;
using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Core.Security
{
    /// <summary>
    /// Distance tiers for what a client is sent (see <see cref="RelevanceRules"/>): radii in
    /// metres, the far tier's snapshot rate in hertz and the hidden marker's keepalive in
    /// seconds, turned into ticks through <see cref="TickMath"/> like the motor's.
    /// </summary>
    [Serializable]
    public sealed class RelevanceSettings
    {
        public bool enabled = true;
        public float nearRadius = 30f;
        public float farRadius = 80f;
        public float hysteresis = 4f;
        public float farSnapshotRateHz = 8f;
        public float hiddenKeepaliveSeconds = 2f;

        public void Validate()
        {
            nearRadius = ConfigMath.NonNegative(nearRadius, 30f);
            // The far ring never sits inside the near one.
            farRadius = Mathf.Max(ConfigMath.NonNegative(farRadius, 80f), nearRadius);
            hysteresis = ConfigMath.NonNegative(hysteresis, 4f);
            farSnapshotRateHz = Positive(farSnapshotRateHz, 8f);
            hiddenKeepaliveSeconds = Positive(hiddenKeepaliveSeconds, 2f);
        }

        /// <summary>Far-tier snapshot interval in ticks at the runner's tick rate; at least 1.</summary>
        public int FarIntervalTicks(int tickRate) => TickMath.IntervalTicks(farSnapshotRateHz, tickRate);

        /// <summary>Hidden-marker keepalive in ticks at the runner's tick rate; at least 1.</summary>
        public int HiddenKeepaliveTicks(int tickRate) => TickMath.Ticks(hiddenKeepaliveSeconds, tickRate);

        static float Positive(float value, float fallback) => float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? fallback : value;
    }
}
