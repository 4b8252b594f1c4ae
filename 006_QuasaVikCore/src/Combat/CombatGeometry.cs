using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Small vector helpers for world-space combat judgement. They avoid Unity
    /// overloads the owner does not rely on and keep every comparison suitable
    /// for the headless tests.
    /// </summary>
    public static class CombatGeometry
    {
        /// <summary>
        /// Upper clamp on pitch for deriving aim and look vectors.
        /// </summary>
        public const float MaxPitchDegrees = 89f;

        /// <summary>
        /// Unit view direction from yaw and pitch in degrees. Yaw zero faces
        /// +Z, pitch is clamped to [-89, 89], the horizontal component scales
        /// by the pitch cosine and a positive pitch looks down by the pitch
        /// sine, so the vector is normalized by construction. Nonfinite input
        /// collapses to zero for that angle rather than to a non-unit vector.
        /// </summary>
        public static Vector3 AimDirection(float yawDegrees, float pitchDegrees)
        {
            float yaw = float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees) ? 0f : yawDegrees;
            // Pitch is clamped short of ±90 so the horizontal component never vanishes and yaw
            // still means something.
            float pitch = float.IsNaN(pitchDegrees) || float.IsInfinity(pitchDegrees)
                ? 0f
                : Mathf.Clamp(pitchDegrees, -MaxPitchDegrees, MaxPitchDegrees);

            float yawRad = yaw * Mathf.Deg2Rad;
            float pitchRad = pitch * Mathf.Deg2Rad;
            float horizontal = Mathf.Cos(pitchRad);
            // Example: yaw 90 and pitch 0 give (1, 0, 0), while pitch 30 gives a y of -0.5,
            // looking down.
            return new Vector3(Mathf.Sin(yawRad) * horizontal, -Mathf.Sin(pitchRad), Mathf.Cos(yawRad) * horizontal);
        }

        /// <summary>
        /// Horizontal unit viewing direction from yaw in degrees, yaw zero
        /// facing +Z and yaw 90 facing +X. Nonfinite input collapses to the
        /// yaw-zero direction rather than to a non-unit vector.
        /// </summary>
        public static Vector3 YawForward(float yawDegrees)
        {
            float yaw = float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees) ? 0f : yawDegrees;
            float yawRad = yaw * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
        }

        public static Vector3 ClosestPointOnSegment(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 delta = b - a;
            float sqr = delta.sqrMagnitude;
            // A degenerate segment collapses to its start point, which avoids dividing by almost
            // zero.
            if (sqr < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(point - a, delta) / sqr);
            return a + delta * t;
        }

        /// <summary>
        /// The closest points on two segments and the squared distance between
        /// them.
        /// </summary>
        public static float SegmentSegmentDistanceSqr(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1,
            out float s, out float t, out Vector3 onP, out Vector3 onQ)
        {
            Vector3 d1 = p1 - p0;
            Vector3 d2 = q1 - q0;
            Vector3 r = p0 - q0;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);

            // Cases where one or both segments are points are handled apart, so none of the
            // divisions below has a zero denominator.
            if (a <= 1e-9f && e <= 1e-9f) { s = 0f; t = 0f; }
            else if (a <= 1e-9f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-9f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    // Parallel segments have no unique closest pair; s is pinned to 0 and t is
                    // solved from that.
                    s = denom > 1e-9f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // If t fell outside the segment, it is clamped and s is solved again against
                    // the clamped end, which keeps the pair closest.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }

            onP = p0 + d1 * s;
            onQ = q0 + d2 * t;
            return (onP - onQ).sqrMagnitude;
        }

        /// <summary>Angle between two directions projected onto the horizontal plane, in degrees.</summary>
        public static float HorizontalAngle(Vector3 from, Vector3 to)
        {
            Vector3 a = new Vector3(from.x, 0f, from.z);
            Vector3 b = new Vector3(to.x, 0f, to.z);
            // A vertical or zero direction has no horizontal heading, and it reports 0 degrees
            // rather than NaN.
            if (a.sqrMagnitude < 1e-12f || b.sqrMagnitude < 1e-12f) return 0f;
            return Vector3.Angle(a, b);
        }
    }
}
