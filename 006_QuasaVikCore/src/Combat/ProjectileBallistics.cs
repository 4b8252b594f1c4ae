using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Pure projectile-flight math. Kinematics:
    /// r(t) = r0 + v*t + 0.5*g*t^2, v(t) = v + g*t, gravity pulling world down, gravity = 0 flies straight.
    /// </summary>
    public static class ProjectileBallistics
    {
        /// <summary>Position at t seconds into flight. A non-positive t returns the origin exactly.</summary>
        public static Vector3 Position(Vector3 origin, Vector3 velocity, float gravity, float t) =>
            !(t > 0f) ? origin : origin + velocity * t + Vector3.down * (0.5f * Mathf.Max(0f, gravity) * t * t);

        /// <summary>Velocity at t seconds into flight. A non-positive t returns v exactly.</summary>
        public static Vector3 Velocity(Vector3 velocity, float gravity, float t) =>
            !(t > 0f) ? velocity : velocity + Vector3.down * (Mathf.Max(0f, gravity) * t);

        /// <summary>Launch vector from a yaw/pitch aim and a muzzle speed. Non-finite or non-positive speed clamps to a zero vector rather than NaN-poisoning the replicated state.</summary>
        public static Vector3 LaunchVelocity(float yawDegrees, float pitchDegrees, float speed)
        {
            // NaN fails every comparison, so Mathf.Max alone would not clear it; it and infinity
            // are tested first. A speed of -3 clamps to 0, so the launch vector is zero.
            float clean = float.IsNaN(speed) || float.IsInfinity(speed) ? 0f : Mathf.Max(0f, speed);
            return CombatGeometry.AimDirection(yawDegrees, pitchDegrees) * clean;
        }
    }
}
