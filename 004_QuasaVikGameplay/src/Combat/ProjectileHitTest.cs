using QuasaVik.Core.Combat;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The segment-versus-capsule query projectiles use to find their entry fraction along one
    /// frame's travel. Together with
    /// <see cref="MeleeResolver.ResolveProjectile"/> it lets projectiles share one hit detection.
    /// </summary>
    public static class ProjectileHitTest
    {
        // Pure CombatGeometry segment math: t ∈ [0, 1] is the fraction along the travel segment at
        // its closest approach to the capsule's axis.
        public static bool SegmentHitsCapsule(Vector3 from, Vector3 to, float radius,
            in CombatCapsule capsule, out float t)
        {
            float distance = CombatGeometry.SegmentSegmentDistanceSqr(
                from, to, capsule.Bottom, capsule.Top,
                out float segmentParam, out float axisParam, out Vector3 segmentPoint, out Vector3 axisPoint);
            // A negative or NaN projectile radius is treated as a point, leaving only the capsule
            // radius.
            float reach = capsule.Radius + (float.IsNaN(radius) || radius < 0f ? 0f : radius);
            t = segmentParam;
            // Distance is squared, hence the comparison with reach squared; a NaN distance is
            // never a hit.
            return !float.IsNaN(distance) && distance <= reach * reach;
        }
    }
}
