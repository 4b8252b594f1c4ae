using System;
using QuasaVik.Core.Security;

namespace QuasaVik.Networking
{
    /// <summary>
    /// How violations are scored: the points each kind weighs, the score that flags a player, the
    /// score that kicks one (only when kicks are on) and the half-life the score decays with.
    /// </summary>
    [Serializable]
    public sealed class ViolationPolicy
    {
        public const float DefaultFlagScore = 10f;
        public const float DefaultKickScore = 20f;
        public const float DefaultHalfLifeSeconds = 60f;
        public const float MinHalfLifeSeconds = 1f;

        public bool kickEnabled = true;
        public float flagScore = DefaultFlagScore;
        public float kickScore = DefaultKickScore;
        public float halfLifeSeconds = DefaultHalfLifeSeconds;

        /// <summary>
        /// Points per record, indexed by kind. Lag and network trouble can cause the starvation,
        /// epoch and unknown-sender kinds, so they weigh least; forged or broken messages weigh
        /// most.
        /// </summary>
        private static readonly float[] s_Weights =
        {
            0f,   // None
            1f,   // RateLimited
            10f,  // TransportFlood
            5f,   // Malformed
            5f,   // ForeignSender
            1f,   // UnknownSender
            2f,   // TickAhead
            2f,   // ClockFast
            1f,   // EpochMismatch
            1f,   // InputBurst
            0.5f, // InputStarved
            1f,   // InvalidRequest
            1f,   // OutOfRange
            0.5f, // NoLineOfSight
            1f,   // Cooldown
            0.5f, // WrongPhase
            2f,   // ClickRegularity
        };

        public static ViolationPolicy CreateDefault()
        {
            return new ViolationPolicy();
        }

        /// <summary>
        /// Unreadable or negative scores fall back to their defaults; the half-life is at least 1 s.
        /// </summary>
        public void Validate()
        {
            flagScore = NonNegative(flagScore, DefaultFlagScore);
            kickScore = NonNegative(kickScore, DefaultKickScore);
            if (float.IsNaN(halfLifeSeconds) || float.IsInfinity(halfLifeSeconds) || halfLifeSeconds < MinHalfLifeSeconds)
                halfLifeSeconds = DefaultHalfLifeSeconds;
        }

        public float WeightOf(ViolationKind kind)
        {
            int k = (int)kind;
            return (uint)k < (uint)s_Weights.Length ? s_Weights[k] : 0f;
        }

        private static float NonNegative(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? fallback : value;
        }
    }
}
