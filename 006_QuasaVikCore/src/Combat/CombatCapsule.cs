using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// The cylinder a combat target occupies: a vertical segment with a radius,
    /// as the classic "capsule" shape. All combat judgement happens here, in
    /// world space, rather than through a Unity collider, because the owner has
    /// to search segments wider than the nominal reach and reason about miss
    /// and inflation precisely.
    /// </summary>
    public readonly struct CombatCapsule
    {
        public readonly Vector3 Bottom;
        public readonly Vector3 Top;
        public readonly float Radius;

        public CombatCapsule(Vector3 bottom, Vector3 top, float radius)
        {
            Bottom = bottom;
            Top = top;
            // A negative or NaN radius becomes zero, so distance math never sees a negative
            // thickness.
            Radius = radius > 0f ? radius : 0f;
        }

        /// <summary>
        /// Builds the hittable cylinder from a Unity capsule's feet and nominal
        /// height, inflated by the validation bonus.
        /// </summary>
        public static CombatCapsule FromFeet(Vector3 feet, float height, float radius, float inflate)
        {
            float r = Mathf.Max(0f, radius);
            // The height is raised to at least the diameter, so Top never sits below Bottom.
            float h = Mathf.Max(height, 2f * r);
            // Example: feet at y 0, height 1.8, radius 0.3 and inflate 0.1 give a segment from y
            // 0.3 to y 1.5 with radius 0.4. Only the radius is inflated, not the segment ends.
            return new CombatCapsule(feet + Vector3.up * r, feet + Vector3.up * (h - r), r + Mathf.Max(0f, inflate));
        }

        public Vector3 Center
        {
            get { return (Bottom + Top) * 0.5f; }
        }

        public Vector3 ClosestOnSegment(Vector3 point)
        {
            return CombatGeometry.ClosestPointOnSegment(Bottom, Top, point);
        }

        /// <summary>
        /// Nearest point of the solid cylinder to a free-space point: the
        /// surface point when outside, the point itself when the query is
        /// already inside the cylinder.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 axis = ClosestOnSegment(point);
            Vector3 offset = point - axis;
            float distance = offset.magnitude;
            // A point inside the solid returns itself, so a surface distance of zero and this
            // point agree.
            if (distance <= Radius) return point;
            return axis + offset * (Radius / distance);
        }

        /// <summary>How far, from the surface, the nearest cylinder point is. Never negative.</summary>
        public float SurfaceDistance(Vector3 point)
        {
            // Clamped so that points inside the capsule read as zero and not as negative depth.
            return Mathf.Max(0f, Vector3.Distance(point, ClosestOnSegment(point)) - Radius);
        }
    }
}
