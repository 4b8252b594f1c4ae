using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Pure local step for transient movement dust. It invents no server facts, owns no singleton,
    /// and allocates nothing. The first frame only seeds the state and never casts dust.
    /// </summary>
    public static class DustRules
    {
        /// <summary>
        /// Fall speeds in m/s that map landing dust between the minimum and maximum counts.
        /// </summary>
        public const float LandMinFallSpeed = 3.5f; public const float LandMaxFallSpeed = 14f;
        public const float MinSprintSpeed = 2.5f; public const int LandMinCount = 5;
        public const int LandMaxCount = 14; public const int SprintStartCount = 6;
        public const int FootfallCount = 2; public const float FootOffset = 0.2f;
        // Largest planar distance of a measured foot bone from the feet point that is still trusted.
        public const float MaxBoneOffset = 0.6f;
        public static DustKind Step(ref DustState s, bool grounded, bool sprinting,
                                    float planarSpeed, float verticalSpeed,
                                    Footfall footfall, out int count)
        {
            count = 0;
            if (!s.Has)
            {
                // Seeds the lowest vertical speed reached; airborne starts clamp upward speed to
                // 0, and NaN counts as 0.
                float v = grounded || float.IsNaN(verticalSpeed)
                    ? 0f : Mathf.Min(0f, verticalSpeed);
                s = new DustState { Has = true, Grounded = grounded,
                    Sprinting = sprinting && grounded, MinVertical = v };
                return DustKind.None;
            }
            DustKind kind = DustKind.None;
            if (!grounded)
            {
                if (!float.IsNaN(verticalSpeed))
                    s.MinVertical = Mathf.Min(s.MinVertical, verticalSpeed);
            }
            else if (!s.Grounded)
            {
                float impact = -s.MinVertical;
                if (impact >= LandMinFallSpeed)
                {
                    kind = DustKind.Land;
                    // Example: an impact of 8.75 m/s gives t = 0.5 and a count of round(9.5) = 10.
                    // Impacts above 14 clamp to 14.
                    float t = Mathf.InverseLerp(LandMinFallSpeed, LandMaxFallSpeed, impact);
                    count = Mathf.RoundToInt(Mathf.Lerp(LandMinCount, LandMaxCount, t));
                }
            }
            bool groundedSprint = grounded && sprinting && planarSpeed > MinSprintSpeed;
            // A landing suppresses sprint dust on the same frame.
            if (kind == DustKind.None && groundedSprint)
            {
                if (!s.Sprinting)
                { kind = DustKind.SprintStart; count = SprintStartCount; }
                else if (footfall != Footfall.None)
                { kind = DustKind.Footfall; count = FootfallCount; }
            }
            // Sprint state updates only on the ground, so a sprint continuing through a jump does
            // not puff a fresh start on landing.
            if (grounded) { s.MinVertical = 0f; s.Sprinting = groundedSprint; }
            s.Grounded = grounded;
            return kind;
        }

        /// <summary>Lateral foot offset; other kinds and a missing yaw fall back to center.</summary>
        public static Vector3 Point(DustKind kind, Vector3 feet, float yawDegrees, bool leftFoot)
        {
            if (kind != DustKind.Footfall || float.IsNaN(yawDegrees)) return feet;
            Vector3 right = Quaternion.Euler(0f, yawDegrees, 0f) * Vector3.right;
            return feet + right * (leftFoot ? -FootOffset : FootOffset);
        }

        /// <summary>Use a measured planted-foot pose only when close enough to be causal.</summary>
        public static Vector3 FootfallPoint(Vector3 feet, float yawDegrees, bool leftFoot,
                                            bool hasBone, Vector3 bone)
        {
            if (hasBone && IsFinite(bone.x) && IsFinite(bone.z))
            {
                float dx = bone.x - feet.x, dz = bone.z - feet.z;
                // Compares squared distances; a bone more than 0.6 m away falls back to the yaw
                // offset.
                if (dx * dx + dz * dz <= MaxBoneOffset * MaxBoneOffset)
                    return new Vector3(bone.x, feet.y, bone.z);
            }
            return Point(DustKind.Footfall, feet, yawDegrees, leftFoot);
        }
        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
