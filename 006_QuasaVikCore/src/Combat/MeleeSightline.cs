using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Unambiguous physical cover between an attacker and a validated victim.
    /// A hit that passes distance, aim and timing checks still fails when every
    /// reasonable origin and target is permanently hidden by the same obstacle.
    /// Ambiguity resolves in the victim's favor: only a victim the obstacle
    /// fully covers loses, so an owner that had to lean or stand to be shot at
    /// never becomes unhittable.
    /// </summary>
    public static class MeleeSightline
    {
        /// <summary>
        /// Must match the cases in Target; index 8 falls to the default case.
        /// </summary>
        public const int TargetCount = 9;
        public const int PoseOriginCount = 5;

        /// <summary>
        /// Only a weapon-contact overreach may open a raised-origin branch:
        /// the owner is on a roof or wall, within a small extension of its
        /// reach and close enough to the victim that the lift stays tiny. A
        /// marginal hit from ordinary ground or a distant eye never qualifies.
        /// </summary>
        public const float RaisedOriginMaxDistance = 1.2f;

        /// <summary>
        /// Lift from the owner's feet to its weapon hand, near the ledge that
        /// justifies the overreach. Short enough that the diagonal to a
        /// chest-height victim cannot clear a ledge-top occluder that covers
        /// the eye ray.
        /// </summary>
        public const float RaisedOriginLift = 0.05f;

        public const float PoseTolerance = 0.35f;
        public const float MinOccluderFromEye = 0.5f;
        public const float MinOccluderBeyondVictim = 0.25f;

        public static Vector3 Target(in MeleeSightQuery q, int index)
        {
            switch (index)
            {
                case 0: return q.HitPoint;
                // Targets 1 to 6 use the rewound victim pose; 7 and 8 use the current one, so
                // either pose being visible clears the line.
                case 1: return q.Victim.ClosestPoint(q.Eye);
                case 2: return q.Victim.ClosestOnSegment(q.Eye);
                case 3: return q.Victim.Center;
                case 4: return q.Victim.Top;
                // Both flanks at the centre's height, placed with the horizontal perpendicular to
                // the eye-to-centre line.
                case 5: return q.Victim.Center + Side(q.Eye, q.Victim.Center) * q.Victim.Radius;
                case 6: return q.Victim.Center - Side(q.Eye, q.Victim.Center) * q.Victim.Radius;
                case 7: return q.VictimCurrent.ClosestPoint(q.Eye);
                default: return q.VictimCurrent.Center;
            }
        }

        /// <summary>
        /// One origin, the eye, in general; two — eye and weapon hand — only
        /// when the attacker has a height and the victim's surface is within
        /// <see cref="RaisedOriginMaxDistance"/> of the eye.
        /// </summary>
        public static int OriginCount(in MeleeSightQuery q)
        {
            // The raised origin needs a positive attacker height and a victim within 1.2 m of the
            // eye's surface.
            return q.AttackerHeight > 0f
                && q.Victim.SurfaceDistance(q.Eye) <= RaisedOriginMaxDistance
                   ? 2 : 1;
        }

        public static Vector3 Origin(in MeleeSightQuery q, int index)
        {
            if (index == 0) return q.Eye;

            // The raised origin is only used when it actually sits above the
            // eye; otherwise the eye stands in for it.
            Vector3 raised = q.AttackerFeet + Vector3.up * (q.AttackerHeight + RaisedOriginLift);
            // Origin 1 can equal the eye, which only repeats the eye's probes.
            return raised.y > q.Eye.y ? raised : q.Eye;
        }

        /// <summary>
        /// A pose origin toward <paramref name="victimCenter"/>: the eye
        /// itself, <see cref="PoseTolerance"/> to either side of the view axis,
        /// or <see cref="PoseTolerance"/> above and below, so a crouch, lean or
        /// understep the client could validly make is never refused.
        /// </summary>
        public static Vector3 PoseOrigin(Vector3 eye, Vector3 victimCenter, int index)
        {
            switch (index)
            {
                case 0: return eye;
                case 1: return eye + Side(eye, victimCenter) * PoseTolerance;
                case 2: return eye - Side(eye, victimCenter) * PoseTolerance;
                case 3: return eye + Vector3.up * PoseTolerance;
                default: return eye - Vector3.up * PoseTolerance;
            }
        }

        /// <summary>
        /// Horizontal unit perpendicular to the view direction; +X when the
        /// two points coincide horizontally, so a degenerate pair still yields
        /// a unit vector.
        /// </summary>
        public static Vector3 Side(Vector3 from, Vector3 to)
        {
            float dx = to.x - from.x;
            float dz = to.z - from.z;
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            // Below 0.1 mm horizontally, or with a NaN length, +X is returned so the result is
            // always a unit vector.
            if (!(length > 0.0001f) || float.IsNaN(length)) return Vector3.right;
            // This is the horizontal direction rotated 90 degrees about the vertical axis, so it
            // is unit length and flat.
            return new Vector3(dz / length, 0f, -dx / length);
        }

        /// <summary>
        /// Occluding geometry more than half a metre from the eye that lies at
        /// least 0.25 m plus the victim's own radius before the segment's end,
        /// so only the victim's eye-facing side is counted and the body behind
        /// the hit point may sit tucked under an edge. Non-finite distances
        /// fail the test.
        /// </summary>
        public static bool IsUnambiguous(float occluderDistance, float segmentLength, bool permanent, float victimRadius)
        {
            // Temporary occluders and NaN distances never block. An infinite distance fails the
            // comparisons below.
            if (!permanent || float.IsNaN(occluderDistance) || float.IsNaN(segmentLength)) return false;
            float radius = float.IsNaN(victimRadius) || victimRadius < 0f ? 0f : victimRadius;
            // Example: a 3 m segment and a radius of 0.4 accept an occluder between 0.5 m and 2.35
            // m from the origin.
            return occluderDistance >= MinOccluderFromEye && segmentLength - occluderDistance >= radius + MinOccluderBeyondVictim;
        }

        /// <remarks>
        /// The eye is polled first, then the raised origin when it is eligible,
        /// each against the nine targets in order, stopping at the first clear
        /// line. When none is clear, every one of the five pose origins must be
        /// hidden from both tick cylinders by a permanent occluder at least
        /// 0.5 m from it for the hit to be blocked.
        /// </remarks>
        public static MeleeSightResult Evaluate(in MeleeSightQuery q, ISightWorld world)
        {
            var result = new MeleeSightResult { Verdict = SightVerdict.Visible };
            // A null world means no geometry, so the hit is visible.
            if (world == null || IsVisible(in q, world)) return result;

            result.Verdict = SightVerdict.Obstructed;
            Vector3 victimCenter = q.Victim.Center;
            result.SegmentLength = Vector3.Distance(q.Eye, victimCenter);
            // The occluder distance is reported for diagnostics only; the verdict comes from the
            // pose loop.
            if (world.TryGetOccluder(q.Eye, victimCenter, out float occluderDistance, out _))
                result.OccluderDistance = occluderDistance;

            for (int p = 0; p < PoseOriginCount; p++)
            {
                Vector3 poseOrigin = PoseOrigin(q.Eye, victimCenter, p);
                // Any pose origin that reaches either the rewound or the current victim is enough
                // to leave the verdict at Obstructed rather than Blocked.
                if (!IsHiddenUnambiguously(poseOrigin, victimCenter, q.Victim.Radius, world)
                    || !IsHiddenUnambiguously(poseOrigin, q.VictimCurrent.Center, q.VictimCurrent.Radius, world))
                    return result;
            }

            result.Verdict = SightVerdict.Blocked;
            return result;
        }

        private static bool IsVisible(in MeleeSightQuery q, ISightWorld world)
        {
            int count = OriginCount(in q);
            for (int origin = 0; origin < count; origin++)
            {
                Vector3 from = Origin(in q, origin);
                for (int t = 0; t < TargetCount; t++)
                    if (!world.TryGetOccluder(from, Target(in q, t), out _, out _)) return true;
            }
            return false;
        }

        private static bool IsHiddenUnambiguously(Vector3 from, Vector3 center, float radius, ISightWorld world)
        {
            return world.TryGetOccluder(from, center, out float distance, out bool permanent)
                && IsUnambiguous(distance, Vector3.Distance(from, center), permanent, radius);
        }
    }
}
