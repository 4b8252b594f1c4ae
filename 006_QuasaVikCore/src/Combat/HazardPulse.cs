using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Fixed-interval damage accumulator. Accumulate frame deltas, fire a pulse per elapsed interval, subtract the interval (carry the remainder).
    /// </summary>
    public struct HazardPulse
    {
        float _accumulated;

        /// <summary>Advance by deltaTime at the given interval; returns the number of whole intervals that elapsed this frame. Non-positive delta or interval returns zero and WILL NOT retroactively fire a pulse on a later positive frame.</summary>
        public int Advance(float deltaTime, float interval)
        {
            // Negative or NaN gravity counts as zero in the flight math; here an infinite delta is
            // refused because it would push the pulse count past int range.
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime) || !(interval > 0f))
            {
                return 0;
            }
            _accumulated += deltaTime;

            // Example: 0.4s carried plus a 1.7s frame at a 1.0s interval gives 2 pulses and leaves
            // 0.1s.
            int pulses = Mathf.FloorToInt(_accumulated / interval);
            if (pulses > 0)
            {
                // Carry the remainder rather than resetting to zero, so a 2.1s frame into a 1.0s interval still owes the 0.1s next time instead of losing it.
                _accumulated -= pulses * interval;
            }
            return pulses;
        }

        /// <summary>The standard damage-per-second-to-pulse conversion so every call site agrees on the rate. Zero when the interval is not positive.</summary>
        public static float PulseDamage(float damagePerSecond, float interval) =>
            damagePerSecond > 0f && interval > 0f ? damagePerSecond * interval : 0f;

        /// <summary>
        /// Call when the hazard starts over, so time built up in an earlier exposure does not fire
        /// an early pulse.
        /// </summary>
        public void Reset() => _accumulated = 0f;
    }
}
