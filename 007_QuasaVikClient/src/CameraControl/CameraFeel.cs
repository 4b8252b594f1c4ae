using UnityEngine;
using QuasaVik.Core.Movement;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>
    /// The camera's vertical dynamics. Each one is a spring that sits at rest while nothing is
    /// happening and rings out when something does: the field of view while a body is sprinting,
    /// and the eye dip after a landing.
    /// </summary>
    /// <remarks>
    /// Every spring is integrated analytically over the frame's own step, so it stays where it
    /// is while the game stands still and reaches the same place whatever the frame rate.
    /// </remarks>
    public struct CameraFeel
    {
        // ---- Sprint FOV --------------------------------------------------------------------

        /// <summary>How much wider the view is at a full sprint, in degrees. Small on purpose:
        /// the widening is felt as speed, not noticed as a lens change.</summary>
        public const float SprintFovDegrees = 6f;

        /// <summary>Natural frequency of the FOV spring, rad/s. A change - entering a sprint, a
        /// wall stopping one - eases over a few frames instead of snapping.</summary>
        public const float FovFrequency = 9f;

        // ---- Landing dip -------------------------------------------------------------------

        /// <summary>Falling faster than this (m/s) before touchdown the landing registers as a
        /// landing. Slower landings leave the eye still. 3 m/s is about a 0.45 m drop.</summary>
        public const float MinDipFallSpeed = 3f;

        /// <summary>The fall speed (m/s) that earns the whole dip. Faster falls earn no more.</summary>
        public const float MaxDipFallSpeed = 16f;

        /// <summary>The dip at <see cref="MinDipFallSpeed"/>, metres.</summary>
        public const float MinDipMetres = 0.04f;

        /// <summary>The dip at <see cref="MaxDipFallSpeed"/>, metres.</summary>
        public const float MaxDipMetres = 0.18f;

        /// <summary>Natural frequency of the dip spring, rad/s.</summary>
        public const float DipFrequency = 14f;

        // ---- Landing pitch -------------------------------------------------------------------

        /// <summary>Degrees of landed-attack pitch per metre.</summary>
        public const float LandingPitchPerMetre = 12f;

        /// <summary>
        /// Euler's number. A critically damped spring started at rest with velocity v peaks at v /
        /// (omega * e), one 1/omega later, so a kick of size * omega * e peaks at exactly that
        /// size.
        /// </summary>
        private const float E = 2.7182817f;

        /// <summary>Degrees of FOV above the rest FOV; the displayed FOV is this added to the
        /// rest FOV.</summary>
        public float FovOffset;
        /// <summary>The FOV spring's velocity.</summary>
        public float FovVelocity;
        /// <summary>Vertical metres of eye dip below the body's eye height.</summary>
        public float DipOffset;
        /// <summary>The dip spring's velocity.</summary>
        public float DipVelocity;

        /// <summary>
        /// Set by the first observed step, so a body that spawns grounded does not count as
        /// landing.
        /// </summary>
        bool m_HasGrounded;
        bool m_WasGrounded;
        /// <summary>
        /// The fastest downward speed of the current airborne run, kept positive; zero while
        /// grounded.
        /// </summary>
        float m_FallSpeed;
        /// <summary>
        /// Holds the last grounded decision so a jump or fall mid-sprint keeps its FOV.
        /// </summary>
        bool m_SprintFov;

        /// <summary>
        /// The dip in metres a fall this fast earns - zero below <see cref="MinDipFallSpeed"/>,
        /// a clamped linear climb from <see cref="MinDipMetres"/> to <see cref="MaxDipMetres"/>
        /// at <see cref="MaxDipFallSpeed"/>. Pure. The sign is ignored; NaN counts as at rest.
        /// </summary>
        public static float LandingDip(float fallSpeed)
        {
            float speed = Mathf.Abs(fallSpeed);
            // Written as a negated comparison so NaN fails it and returns no dip.
            if (!(speed >= MinDipFallSpeed))
                return 0f;
            // Worked example: a 9.5 m/s fall gives t = 6.5 / 13 = 0.5, so a 0.11 m dip halfway
            // between 0.04 and 0.18.
            float t = Mathf.Clamp01((speed - MinDipFallSpeed) / (MaxDipFallSpeed - MinDipFallSpeed));
            return Mathf.Lerp(MinDipMetres, MaxDipMetres, t);
        }

        /// <summary>
        /// The share of a landing's impact a fall this fast earns - a clamped-linear reading on
        /// the dip's thresholds, in 0-to-1. The sign is ignored; NaN counts as at rest (zero).
        /// </summary>
        public static float LandImpact(float fallSpeed)
        {
            float speed = Mathf.Abs(fallSpeed);
            // The explicit check is needed here because NaN would carry straight through the
            // division and the 0-to-1 clamp.
            if (float.IsNaN(speed))
                return 0f;
            // Same thresholds as the dip: 3 m/s reads 0, 9.5 m/s reads 0.5, 16 m/s and above read
            // 1.
            return Mathf.Clamp01((speed - MinDipFallSpeed) / (MaxDipFallSpeed - MinDipFallSpeed));
        }

        /// <summary>
        /// Reads the body for the coming frame: whether the sprint FOV should be on. The FOV
        /// widens only while the body is sprinting AND actually covering ground faster than
        /// <paramref name="walkSpeed"/> - sprinting into a wall does not widen it. Grounded
        /// steps only: an airborne body keeps what it knew.
        /// </summary>
        public bool UpdateSprint(in MotorRenderState render, float walkSpeed)
        {
            // Only grounded steps rewrite the flag; airborne steps return the held value.
            if (render.Grounded)
                m_SprintFov = render.Sprinting && render.PlanarSpeed > walkSpeed;
            return m_SprintFov;
        }

        /// <summary>
        /// Observes a body's vertical state on a physics step, tracking the fastest downward
        /// speed of the current airborne run and handing it back exactly once, on the first
        /// grounded step after an airborne one. Any other step returns zero. NaN and infinite
        /// vertical speeds are ignored so a corrupt step cannot poison the run's fastest.
        /// </summary>
        public float ObserveGround(bool grounded, float verticalSpeed)
        {
            float landed = 0f;
            if (!grounded)
            {
                // Only downward motion counts (a negative vertical speed), and only if faster than
                // this run's fastest so far.
                if (!float.IsNaN(verticalSpeed) && !float.IsInfinity(verticalSpeed) && -verticalSpeed > m_FallSpeed)
                    m_FallSpeed = -verticalSpeed;
            }
            else
            {
                // Reports only on the grounded step that follows an airborne one; further grounded
                // steps return zero.
                if (m_HasGrounded && !m_WasGrounded)
                    landed = m_FallSpeed;
                // Cleared on every grounded step, so the next airborne run starts counting from
                // zero.
                m_FallSpeed = 0f;
            }

            m_WasGrounded = grounded;
            // Order matters: the landing test above reads the previous step's state before these
            // overwrite it.
            m_HasGrounded = true;
            return landed;
        }

        /// <summary>
        /// Kicks the dip spring down for a landing's fall speed, scaled by
        /// <paramref name="scale"/> (capped at one). Returns the dip in metres (zero when there
        /// is none). A kick only ever adds downward motion.
        /// </summary>
        public float Land(float fallSpeed, float scale)
        {
            // Negated comparison so zero, negative and NaN scales all give no kick.
            if (!(scale > 0f) || float.IsInfinity(scale))
                return 0f;
            // Scale above one is capped, so the dip never exceeds the fall's own LandingDip value.
            float dip = LandingDip(fallSpeed) * Mathf.Min(scale, 1f);
            if (dip > 0f)
                // A downward velocity proportional to the dip: v -= dip * omega * e.
                DipVelocity -= dip * (DipFrequency * E);
            return dip;
        }

        /// <summary>
        /// Advances the FOV spring and returns the FOV offset in degrees, which the camera adds
        /// to its rest FOV. Sprinting is a target of <see cref="SprintFovDegrees"/> (scaled)
        /// above rest, anything else a target of zero: the spring eases both ways and needs no
        /// reset.
        /// </summary>
        /// <remarks>
        /// The position is held between where it was and the target: a step that would carry
        /// it past the target stops at the target, at rest.
        /// </remarks>
        public float StepFov(bool sprinting, float scale, float deltaTime)
        {
            // Zero, negative, NaN or infinite scale turns the sprint widening off entirely.
            if (!(scale > 0f) || float.IsInfinity(scale))
            {
                // No widening: settle at rest rather than hold a stale offset.
                FovOffset = 0f;
                FovVelocity = 0f;
                return 0f;
            }

            float target = sprinting ? SprintFovDegrees * Mathf.Min(scale, 1f) : 0f;
            // The target is computed first, but nothing integrates without a positive, finite
            // step.
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
                return FovOffset; // a first frame (or a stalled one) holds the current offset

            // The spring works in target-relative space so its rest point is zero; the result is
            // shifted back below.
            float error = FovOffset - target; // the offset decays toward zero around the target
            StepSpring(ref error, ref FovVelocity, FovFrequency, deltaTime);
            // The bounds span from the old offset to the target, so one step can move toward the
            // target but never cross it.
            float low = Mathf.Min(target, FovOffset);
            float high = Mathf.Max(target, FovOffset);
            float unclamped = target + error;
            FovOffset = Mathf.Clamp(unclamped, low, high);
            // Stopping at the target leaves velocity that would carry it past, so velocity is
            // zeroed there.
            if (FovOffset != unclamped)
                FovVelocity = 0f; // the held point is at rest against the target

            // Snap onto the target once close enough, so the rest offset is exact.
            if (Mathf.Abs(FovOffset - target) < 0.0001f && Mathf.Abs(FovVelocity) < 0.001f)
            {
                FovOffset = target;
                FovVelocity = 0f;
            }
            return FovOffset;
        }

        /// <summary>
        /// Advances the dip spring and returns the eye dip in metres, held within
        /// plus or minus <see cref="MaxDipMetres"/>.
        /// </summary>
        public float StepDip(float deltaTime)
        {
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
                return DipOffset;

            StepSpring(ref DipOffset, ref DipVelocity, DipFrequency, deltaTime);
            // Several landings in a row can stack velocity; the clamp keeps the eye within 0.18 m
            // either way.
            DipOffset = Mathf.Clamp(DipOffset, -MaxDipMetres, MaxDipMetres);
            // Settling to exact zeros keeps a quiet spring reading exactly 0 instead of drifting
            // denormals.
            if (Mathf.Abs(DipOffset) < 0.00001f && Mathf.Abs(DipVelocity) < 0.0001f)
            {
                DipOffset = 0f;
                DipVelocity = 0f;
            }
            return DipOffset;
        }

        /// <summary>Drops the dip spring and the current fall, so a reappearing floor is not
        /// taken for a hard landing. The FOV needs no reset - it follows the sprint flag.</summary>
        public void ResetLanding()
        {
            // Leaves the grounded flags alone, so the next grounded-after-airborne step still
            // reports, but with zero fall speed.
            DipOffset = 0f;
            DipVelocity = 0f;
            m_FallSpeed = 0f;
        }

        /// <summary>Clears everything: a new body or a rebuilt rig starts at rest.</summary>
        public void Reset()
        {
            FovOffset = 0f;
            FovVelocity = 0f;
            DipOffset = 0f;
            DipVelocity = 0f;
            // Cleared so the first step of a new body is not taken for a landing.
            m_HasGrounded = false;
            m_WasGrounded = false;
            m_FallSpeed = 0f;
            m_SprintFov = false;
        }

        // The analytic critically damped second-order step over dt.
        static void StepSpring(ref float x, ref float v, float w, float dt)
        {
            // Closed form: x(t) = (x0 + (v0 + w*x0) t) e^-wt and v(t) = (v0 - (v0 + w*x0) w t)
            // e^-wt.
            float decay = Mathf.Exp(-w * dt);
            // Computed from the old x and v before either is overwritten; x is assigned last for
            // the same reason.
            float anticipated = v + x * w;
            float newX = (x + anticipated * dt) * decay;
            v = (v - anticipated * (w * dt)) * decay;
            x = newX;
        }
    }
}
