using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// The fall-over played when a creature's health reaches zero: a short timed tilt to the
    /// side, a small settling bounce as it meets the ground, a beat of stillness, then a sink
    /// under the ground, after which the body is invisible. Pure timeline, so every caller
    /// samples the same motion.
    /// </summary>
    public static class DeathFall
    {
        /// <summary>Seconds to tip from upright to resting on the side.</summary>
        public const float FallSeconds = 0.5f;

        /// <summary>Seconds after the fall began at which the settling bounce has ended.</summary>
        public const float SettleSeconds = 0.66f;

        /// <summary>Seconds after the fall began at which the body starts sinking.</summary>
        public const float SinkStartSeconds = 0.92f;

        /// <summary>Seconds until the body has sunk and its GameObject may leave the scene.</summary>
        public const float TotalSeconds = 1.4f;

        /// <summary>Degrees from upright to resting: across the ground, never past it.</summary>
        public const float RestAngle = 84f;

        /// <summary>Peak overshoot of the settling bounce, degrees toward upright again.</summary>
        public const float BounceAngle = 7f;

        /// <summary>World units the body sinks into the ground.</summary>
        public const float SinkDepth = 0.45f;

        /// <summary>Scale the sinking body ends at.</summary>
        public const float EndScale = 0.35f;

        /// <summary>How far the fall direction may lean off straight behind, degrees either side.</summary>
        public const float MaxSideLean = 35f;

        /// <summary>
        /// One instant of the fall. Angle is degrees about the fall axis; Sink is world units
        /// under the body's neutral root height; Scale multiplies the body's uniform scale;
        /// Visible is false once the timeline has ended.
        /// </summary>
        public struct Pose
        {
            public float Angle, Sink, Scale;
            public bool Visible;
        }

        /// <summary>
        /// Pose at `seconds` after the fall began, clamped into the timeline. Angle eases
        /// from upright to the rest angle over the fall, dips back by BounceAngle and
        /// returns through the settle phase, then holds while Sink and Scale ease
        /// over the final stretch.
        /// </summary>
        public static Pose Sample(float seconds)
        {
            // NaN jumps to the end pose, and negative times clamp to the start.
            float time = float.IsNaN(seconds) ? TotalSeconds : Mathf.Max(0f, seconds);
            if (time >= TotalSeconds)
            {
                // At or after 1.4 s the pose is final and invisible.
                return new Pose { Angle = RestAngle, Sink = SinkDepth, Scale = EndScale, Visible = false };
            }

            float angle;
            if (time < FallSeconds)
            {
                float progress = time / FallSeconds;
                // Quadratic ease-in: at 0.25 s progress is 0.5, giving 21 degrees.
                angle = RestAngle * progress * progress; // slow start, hard landing
            }
            else if (time < SettleSeconds)
            {
                // The settle window lasts 0.16 s. The sine peaks at 0.58 s, where the angle is 84
                // - 7 = 77 degrees.
                float progress = (time - FallSeconds) / (SettleSeconds - FallSeconds);
                angle = RestAngle - BounceAngle * Mathf.Sin(progress * Mathf.PI); // impact dip back and rest
            }
            else
            {
                angle = RestAngle;
            }

            // Sinking spans 0.92 to 1.4 s (0.48 s) and stays zero before 0.92 s.
            float sinkProgress = Mathf.Clamp01((time - SinkStartSeconds) / (TotalSeconds - SinkStartSeconds));
            // Smoothstep: at 1.16 s progress is 0.5, giving a sink of 0.225 and a scale of 0.675.
            float eased = sinkProgress * sinkProgress * (3f - 2f * sinkProgress);
            return new Pose
            {
                Angle = angle,
                Sink = SinkDepth * eased,
                Scale = Mathf.Lerp(1f, EndScale, eased),
                Visible = true,
            };
        }

        /// <summary>
        /// Whether the timeline crossed the ground between two sample instants -- exactly
        /// once across monotonic sampling from zero.
        /// </summary>
        public static bool HitsGround(float previous, float now)
        {
            // True only for the one interval that contains 0.5 s. A sample landing exactly on 0.5
            // counts for the interval that ends there.
            return previous < FallSeconds && now >= FallSeconds;
        }

        /// <summary>
        /// Horizontal fall direction: the creature's own facing, inverted so the body tips
        /// backward, leaning up to MaxSideLean either way. Deterministic per (yaw, seed).
        /// </summary>
        public static Vector3 FallDirection(float yawDegrees, ulong seed)
        {
            // A non-finite yaw is treated as 0 so the direction stays finite.
            float yaw = float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees) ? 0f : yawDegrees;
            // Both halves of the seed feed the hash, so seeds that differ only in their high bits
            // can still lean differently.
            uint folded = (uint)(seed * 2654435761UL) ^ (uint)(seed >> 32);
            uint hashed = (folded ^ (folded >> 15)) * 2246822519u;
            // The hash modulo 1001 gives 0 to 1000. Dividing by 500 and subtracting 1 maps that to
            // -1 to 1, so the lean is ±35 degrees, and 500 gives exactly 0.
            float lean = ((hashed ^ (hashed >> 13)) % 1001u / 500f - 1f) * MaxSideLean;
            // +180 turns the creature's forward into the backward way
            Vector3 direction = Quaternion.Euler(0f, yaw + 180f + lean, 0f) * Vector3.forward;
            // Forces the direction flat before normalizing, so no vertical component remains.
            direction.y = 0f;
            return direction.normalized;
        }

        /// <summary>
        /// Unit rotation axis for a fall direction: up x direction, flattened onto the
        /// ground plane. A degenerate direction falls back to backward.
        /// </summary>
        public static Vector3 FallAxis(Vector3 direction)
        {
            direction.y = 0f;
            float magnitudeSq = direction.sqrMagnitude;
            // The negated comparison also catches NaN. A near-zero or infinite length falls back
            // to Vector3.back.
            if (!(magnitudeSq > 1e-8f) || float.IsInfinity(magnitudeSq)) direction = Vector3.back;
            else direction /= Mathf.Sqrt(magnitudeSq);
            // For example, Vector3.back gives the axis (-1, 0, 0).
            return Vector3.Cross(Vector3.up, direction);
        }
    }
}
