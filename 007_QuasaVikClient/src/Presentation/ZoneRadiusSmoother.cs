using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Eased value for the zone wall: chases the authoritative radius continuously so the ring's shrink
    /// never reads as discrete steps while the simulation's stepwise shrink stays the truth.
    ///
    /// The first sample, and any jump of at least <see cref="SnapDistance"/>, snaps instead of easing.
    /// </summary>
    public struct ZoneRadiusSmoother
    {
        /// <summary>Time constant of the exponential chase.</summary>
        public const float TimeConstantSeconds = 0.25f;

        /// <summary>Absolute gap that forces a hard restart rather than a chase.</summary>
        public const float SnapDistance = 4f;

        private float m_Value;
        private bool m_HasValue;

        public bool HasValue => m_HasValue;

        /// <summary>
        /// Reads as 0 before the first valid sample.
        /// </summary>
        public float Value => m_HasValue ? m_Value : 0f;

        public void Reset()
        {
            m_Value = 0f;
            m_HasValue = false;
        }

        public float Step(float target, float deltaTime)
        {
            // A NaN or infinite target leaves the state untouched and returns the last value.
            if (float.IsNaN(target) || float.IsInfinity(target))
            {
                return Value;
            }
            // Example: from 40 to a target of 35 the gap is 5, at least SnapDistance, so it jumps
            // straight to 35.
            if (!m_HasValue || Mathf.Abs(target - m_Value) >= SnapDistance)
            {
                m_Value = target;
                m_HasValue = true;
                return m_Value;
            }
            if (deltaTime > 0f)
            {
                // Frame-rate independent: at deltaTime 0.25 s the value covers 1-e^-1, about 63%
                // of the gap.
                m_Value += (target - m_Value) * (1f - Mathf.Exp(-deltaTime / TimeConstantSeconds));
            }
            return m_Value;
        }
    }
}
