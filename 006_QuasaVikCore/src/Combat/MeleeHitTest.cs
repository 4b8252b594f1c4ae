using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// The one melee hit predicate both sides use. The server calls it with the
    /// attacker's authoritative pose at the hit tick; the client calls it with
    /// its own presentation pose, only to decide to send. Pure and free of
    /// allocation so it is cheap to run per hit and easy to test with
    /// constructed poses.
    /// </summary>
    public static class MeleeHitTest
    {
        /// <summary>
        /// One test. <paramref name="eye"/> is the attacker's look ray origin
        /// and <paramref name="aim"/> its direction; <paramref name="victim"/>
        /// is already inflated by the configured validation bonus;
        /// <paramref name="reach"/> is the attacker's effective weapon reach
        /// before the capsule is counted. All tolerances come from
        /// <paramref name="settings"/>. No allocation, no mutation.
        /// </summary>
        public static MeleeHitResult Evaluate(Vector3 eye, Vector3 aim, in CombatCapsule victim, float reach, CombatSettings settings)
        {
            if (settings == null) throw new System.ArgumentNullException("settings");

            var result = new MeleeHitResult();

            float aimLength = aim.magnitude;
            // A zero, NaN or infinite aim length becomes a zero direction, which the gross-aim
            // check below refuses.
            Vector3 dir = aimLength > 1e-6f && !float.IsNaN(aimLength) && !float.IsInfinity(aimLength)
                ? aim / aimLength : Vector3.zero;

            // Surface distance is from the eye, so reach is measured to the victim's skin and not
            // its axis.
            result.Distance = victim.SurfaceDistance(eye);
            result.Point = victim.ClosestPoint(eye);

            Vector3 toCenter = victim.Center - eye;
            bool insideCylinder = result.Distance <= 0f;
            // A shot is a gross miss only when it points away from the centre and the eye sits
            // more than one radius from the surface. Close or inside the cylinder, facing is not
            // judged.
            if (dir == Vector3.zero || (!insideCylinder && toCenter.sqrMagnitude > 1e-8f && Vector3.Dot(dir, toCenter) < 0f && result.Distance > victim.Radius))
            {
                result.Reason = MeleeHitReason.GrossAim;
                return result;
            }

            // Distance is deliberately 3D, so an attacker under an elevated
            // surface cannot reach a victim standing far above it.
            float limit = Mathf.Max(0f, reach) + settings.reachSlack;
            // Past the limit plus the marginal band is impossible; inside that band it is only
            // marginal. Both refuse the hit, but they report different reasons.
            if (result.Distance > limit + settings.marginalReach)
            {
                result.Reason = MeleeHitReason.ImpossibleReach;
                return result;
            }
            if (result.Distance > limit)
            {
                result.Reason = MeleeHitReason.Marginal;
                return result;
            }

            // The ray ignores the victim for reach, so bound its travel: the
            // farthest any hittable point could legitimately sit is the limit
            // plus the cylinder's own thickness, with the configured slop.
            float span = limit + 2f * victim.Radius + settings.aimTolerance;

            float sqr = CombatGeometry.SegmentSegmentDistanceSqr(eye, eye + dir * span, victim.Bottom, victim.Top, out _, out _, out Vector3 onRay, out Vector3 onAxis);
            // Aim error is the ray's distance to the shell, not to the axis, and it is zero when
            // the ray passes through the cylinder.
            float error = Mathf.Max(0f, Mathf.Sqrt(sqr) - victim.Radius);
            result.AimError = error;
            if (error > settings.aimTolerance)
            {
                result.Reason = MeleeHitReason.AimMiss;
                return result;
            }

            // Report where the hit reads on the surface: when the ray passes
            // outside the shell, its nearest point projected onto the surface;
            // otherwise the point where the ray enters the cylinder.
            Vector3 shell = onRay - onAxis;
            float shellDist = shell.magnitude;
            // When the ray passes outside, the hit point is its nearest approach moved onto the
            // surface.
            if (shellDist > victim.Radius) result.Point = onAxis + shell * (victim.Radius / shellDist);
            else result.Point = EntryPoint(eye, dir, in victim);

            result.Reason = MeleeHitReason.Ok;
            result.Hit = true;
            return result;
        }

        /// <summary>Smallest non-negative crossing of the ray with the cylinder's side, else the capsule's closest point to the eye.</summary>
        private static Vector3 EntryPoint(Vector3 eye, Vector3 dir, in CombatCapsule capsule)
        {
            float ox = eye.x - capsule.Bottom.x, oz = eye.z - capsule.Bottom.z;
            float a = dir.x * dir.x + dir.z * dir.z;
            float b = 2f * (ox * dir.x + oz * dir.z);
            float c = ox * ox + oz * oz - capsule.Radius * capsule.Radius;

            // Only the side wall is solved, and only for an eye outside the circle with a
            // direction that has horizontal movement; otherwise the closest point is used.
            if (a > 1e-8f && c > 0f)
            {
                float disc = b * b - 4f * a * c;
                if (disc >= 0f)
                {
                    // The smaller root is the entry crossing; the hit is kept only when it lies
                    // ahead of the eye and between the caps' heights.
                    float t = (-b - Mathf.Sqrt(disc)) / (2f * a);
                    if (t >= 0f)
                    {
                        Vector3 p = eye + dir * t;
                        if (p.y >= capsule.Bottom.y && p.y <= capsule.Top.y) return p;
                    }
                }
            }
            return capsule.ClosestPoint(eye);
        }
    }
}
