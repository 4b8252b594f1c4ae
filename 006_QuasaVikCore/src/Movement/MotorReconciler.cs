using System;
using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    ///     Client-side reconciliation: given the server's acked tick + authoritative state, decide whether the
    ///     predicted state must be corrected, and produce the corrected state by replaying unacked history.
    /// </summary>
    public static class MotorReconciler
    {
        /// <summary> Velocity disagreement that alone triggers a correction. </summary>
        public const float VelocityTolerance = 0.05f;

        /// <summary> True when the ack-time predicted state and the authoritative state disagree beyond tolerance. </summary>
        public static bool NeedsCorrection(in MotorState predicted, in MotorState authoritative,
                                           MotorSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // A grounded mismatch forces correction even when positions agree, because it changes
            // how the next steps simulate.
            if (predicted.Grounded != authoritative.Grounded)
            {
                return true;
            }

            // The comparison is negated so that a NaN distance counts as a disagreement and
            // triggers correction.
            if (!((predicted.Position - authoritative.Position).sqrMagnitude
                  <= settings.correctionTolerance * settings.correctionTolerance))
            {
                return true;
            }

            // Same NaN-safe form: a non-finite velocity difference always needs correction.
            return !((predicted.Velocity - authoritative.Velocity).sqrMagnitude
                     <= VelocityTolerance * VelocityTolerance);
        }

        /// <summary>
        ///     Full reconciliation step. `history` holds, per tick, the input and context that advanced the sim
        ///     into that tick and the predicted state. When the ack tick's entry exists, history is dropped through
        ///     the ack; if the predicted and authoritative states disagree, every remaining entry is replayed from
        ///     the authoritative state. If no entry exists, the history is cleared and the caller snaps.
        /// </summary>
        public static MotorReconcileResult Reconcile(MotorHistory history, uint ackTick,
                                                     in MotorState authoritative, in MotorState currentPredicted,
                                                     MotorSettings settings, IMotorCollisionWorld world)
        {
            return Reconcile(history, ackTick, authoritative, currentPredicted, settings, world, false);
        }

        /// <summary>
        ///     <paramref name="knockback" /> marks an authority-side impulse reset: the correction is reported
        ///     as a knockback instead of an ordinary correction.
        /// </summary>
        public static MotorReconcileResult Reconcile(MotorHistory history, uint ackTick,
                                                     in MotorState authoritative, in MotorState currentPredicted,
                                                     MotorSettings settings, IMotorCollisionWorld world,
                                                     bool knockback)
        {
            if (history == null)
            {
                throw new ArgumentNullException(nameof(history));
            }

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            // The ack tick is not in the history, so no replay is possible; the caller snaps
            // straight to the authoritative state.
            if (!history.TryGet(ackTick, out MotorHistoryEntry acked))
            {
                history.Clear();
                return new MotorReconcileResult { Snapped = true, State = authoritative };
            }

            // Measured before DropThrough, which removes the acked entry.
            float error = Vector3.Distance(acked.State.Position, authoritative.Position);
            history.DropThrough(ackTick);

            if (!NeedsCorrection(acked.State, authoritative, settings))
            {
                // The prediction is kept as it is, and the error is still reported so callers can
                // track drift.
                return new MotorReconcileResult { Corrected = false, Replayed = 0, State = currentPredicted, PositionError = error };
            }

            // Replay the authoritative state through every remembered input (all entries are strictly newer
            // than the ack after DropThrough). Refresh each recorded state to the corrected chain so later
            // acks compare against reality.
            var replayed = authoritative;
            // Count is cached before the loop, and SetState only rewrites entries, so the loop
            // bound stays fixed.
            int count = history.Count;
            for (int i = 0; i < count; i++)
            {
                MotorHistoryEntry entry = history[i];
                // Each entry's own context is replayed, including its dt, frozen flag and impulse,
                // so the corrected chain matches what the server would compute.
                MotorSimulation.Step(ref replayed, entry.Input, entry.Context, settings, world);
                history.SetState(i, replayed);
            }

            return new MotorReconcileResult
            {
                Corrected = !knockback,
                Knockback = knockback,
                PositionError = error,
                Replayed = count,
                State = replayed
            };
        }
    }

    /// <summary>
    ///     What a presenter renders: position, facing, speeds and the grounded/sprint/counter fields that
    ///     animation selection reads.
    /// </summary>
    public struct MotorRenderState
    {
        public Vector3 Position;

        /// <summary> Degrees. </summary>
        public float Yaw;

        public float PlanarSpeed;
        public float VerticalSpeed;
        public bool Grounded;
        public bool Sprinting;
        public byte JumpCount;
        public byte HitCount;
        public byte Action;

        public static MotorRenderState FromState(in MotorState state)
        {
            // HitCount and Action are left at 0 because MotorState does not carry them.
            return new MotorRenderState
            {
                Position = state.Position,
                Yaw = state.Yaw,
                PlanarSpeed = state.PlanarVelocity.magnitude,
                VerticalSpeed = state.Velocity.y,
                Grounded = state.Grounded,
                Sprinting = state.Sprinting,
                JumpCount = state.JumpCount
            };
        }

        /// <summary> Dequantizes a wire snapshot (codes plus hit counter and action bytes). </summary>
        public static MotorRenderState FromSnapshot(in MotorSnapshot snapshot)
        {
            return new MotorRenderState
            {
                Position = snapshot.Position,
                Yaw = MotorQuantization.DequantizeYaw(snapshot.Yaw),
                PlanarSpeed = MotorQuantization.DequantizeSpeed(snapshot.PlanarSpeed),
                VerticalSpeed = MotorQuantization.DequantizeSpeed(snapshot.VerticalSpeed),
                Grounded = (snapshot.Flags & MotorStateFlags.Grounded) != 0,
                Sprinting = (snapshot.Flags & MotorStateFlags.Sprinting) != 0,
                JumpCount = snapshot.JumpCount,
                HitCount = snapshot.HitCount,
                Action = snapshot.Action
            };
        }

        /// <summary> The render yaw as a quaternion about world up. </summary>
        public Quaternion Rotation => Quaternion.Euler(0f, Yaw, 0f);

        /// <summary>
        ///     Blend between two states: position and speeds interpolate linearly, yaw along the shortest arc;
        ///     grounded/sprint/counters switch at the midpoint (they are event-driven, not sampled).
        /// </summary>
        public static MotorRenderState Lerp(in MotorRenderState a, in MotorRenderState b, float t)
        {
            // NaN or a negative t gives a; t above 1 gives b, so the blend never extrapolates.
            if (float.IsNaN(t) || t < 0f)
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }

            // For example, t = 0.5 already shows b's flags and counters.
            bool afterMidpoint = t >= 0.5f;
            return new MotorRenderState
            {
                Position = Vector3.Lerp(a.Position, b.Position, t),
                Yaw = MotorQuantization.NormalizeYaw(a.Yaw + Mathf.DeltaAngle(a.Yaw, b.Yaw) * t),
                PlanarSpeed = Mathf.Lerp(a.PlanarSpeed, b.PlanarSpeed, t),
                VerticalSpeed = Mathf.Lerp(a.VerticalSpeed, b.VerticalSpeed, t),
                Grounded = afterMidpoint ? b.Grounded : a.Grounded,
                Sprinting = afterMidpoint ? b.Sprinting : a.Sprinting,
                JumpCount = afterMidpoint ? b.JumpCount : a.JumpCount,
                HitCount = afterMidpoint ? b.HitCount : a.HitCount,
                Action = afterMidpoint ? b.Action : a.Action
            };
        }
    }

    /// <summary>
    ///     Per-tick context the pure simulation needs: dt, whether the mover is frozen or may sprint, whether
    ///     holding Use slows movement, and an external impulse to apply this tick.
    /// </summary>
    public struct MotorStepContext
    {
        public float DeltaTime;
        public bool Frozen;
        public bool CanSprint;
        public bool UseSlows;
        public Vector3 Impulse;

        public MotorStepContext(float deltaTime, bool frozen, bool canSprint)
        {
            DeltaTime = deltaTime;
            Frozen = frozen;
            CanSprint = canSprint;
            UseSlows = false;
            Impulse = Vector3.zero;
        }

        public MotorStepContext(float deltaTime, bool frozen, bool canSprint, bool useSlows, Vector3 impulse)
        {
            DeltaTime = deltaTime;
            Frozen = frozen;
            CanSprint = canSprint;
            UseSlows = useSlows;
            Impulse = impulse;
        }
    }

    /// <summary>
    ///     The deterministic movement step: a pure function of (state, input, context, settings) plus queries
    ///     to the collision world.
    /// </summary>
    public static class MotorSimulation
    {
        public const float MoveDeadZone = 0.01f;
        public const float SprintMinForward = 0.1f;
        public const float SprintingSpeedFraction = 0.5f;

        /// <summary> Rounding allowance added to the per-tick step cage; not a distance privilege. </summary>
        public const float PlanarStepEpsilon = 0.01f;

        public static MotorStepResult Step(ref MotorState state, in MotorInput input, in MotorStepContext context,
                                           MotorSettings settings, IMotorCollisionWorld world)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            var result = new MotorStepResult();
            float dt = context.DeltaTime;
            if (!(dt > 0f) || float.IsInfinity(dt))
            {
                return result; // non-positive / infinite dt: nothing to simulate
            }

            // A frozen mover keeps its yaw and its Attack, Interact, Crouch and Use bits, but
            // loses movement, jump and sprint.
            MotorInput effectiveInput = context.Frozen ? input.Frozen() : input;

            Vector3 before = state.Position;
            bool grounded = state.Grounded;

            // An upward impulse launches the mover: it leaves the ground this step.
            Vector3 impulse = context.Frozen ? Vector3.zero : Finite(context.Impulse);
            bool launched = impulse.y > 0f;
            if (launched)
            {
                grounded = false;
                state.Grounded = false;
            }

            Vector2 move = SanitizeMove(effectiveInput.Move);
            bool attack = (effectiveInput.Buttons & MotorButtons.Attack) != 0;
            bool holdingSlowed = context.UseSlows && (effectiveInput.Buttons & MotorButtons.Use) != 0;
            float authorityYaw = MotorQuantization.NormalizeYaw(effectiveInput.Yaw);
            // Facing follows the aim only while moving, attacking or using with a slowdown; when
            // idle the stored yaw is kept, apart from being normalised.
            if (move.sqrMagnitude > 0.0001f || attack || holdingSlowed)
            {
                state.Yaw = authorityYaw;
            }
            else
            {
                state.Yaw = MotorQuantization.NormalizeYaw(state.Yaw);
            }

            // Sprint needs forward input above 0.1, so strafing or backing up always moves at walk
            // speed.
            bool sprinting = !holdingSlowed && effectiveInput.Sprint && context.CanSprint && move.y > SprintMinForward;
            float speed = sprinting ? settings.sprintSpeed : settings.walkSpeed;
            if (holdingSlowed)
            {
                // Using overrides sprint, and the scale is clamped to [0,1], so it can never be
                // faster than walking.
                speed = settings.walkSpeed * Mathf.Clamp01(settings.useSpeedScale);
            }

            float yawRadians = authorityYaw * Mathf.Deg2Rad;
            float sin = Mathf.Sin(yawRadians);
            float cos = Mathf.Cos(yawRadians);
            // Yaw 0 faces +Z; for example, yaw 90 with forward input (0,1) gives desired velocity
            // (speed, 0, 0).
            Vector3 desiredVelocity = new Vector3(move.x * cos + move.y * sin, 0f, move.y * cos - move.x * sin) * speed;
            Vector3 planarVelocity = Finite(state.PlanarVelocity) + new Vector3(impulse.x, 0f, impulse.z);
            float acceleration = grounded ? settings.groundAcceleration : settings.airAcceleration;
            // The velocity changes by at most acceleration × dt per tick; for example, 20 m/s² at
            // dt 0.05 moves it by at most 1 m/s.
            planarVelocity = Vector3.MoveTowards(planarVelocity, desiredVelocity, acceleration * dt);

            float startVelocityY = Finite(state.Velocity.y);
            if (launched)
            {
                // An upward impulse sets a minimum rising speed; a faster existing rise is kept.
                startVelocityY = Mathf.Max(startVelocityY, impulse.y);
            }

            float velocityY;
            float verticalDisplacement;
            // A jump needs the grounded flag from before this step, so a launch earlier in this
            // step stops the jump.
            if (grounded && effectiveInput.Jump)
            {
                startVelocityY = settings.JumpSpeed;
                velocityY = Mathf.Max(startVelocityY - settings.gravity * dt, -settings.maxFallSpeed);
                // Uses the average of the start and end speeds, which gives the exact distance
                // under constant gravity within the fall-speed cap.
                verticalDisplacement = (startVelocityY + velocityY) * 0.5f * dt;
                state.Grounded = false;
                state.JumpCount = (byte)(state.JumpCount + 1);
                result.Jumped = true;
            }
            else if (grounded)
            {
                // A small downward speed keeps the mover pressed onto slopes and steps while
                // grounded.
                velocityY = -settings.groundedStickSpeed;
                verticalDisplacement = velocityY * dt;
            }
            else
            {
                startVelocityY = Mathf.Max(startVelocityY, -settings.maxFallSpeed);
                velocityY = Mathf.Max(startVelocityY - settings.gravity * dt, -settings.maxFallSpeed);
                verticalDisplacement = (startVelocityY + velocityY) * 0.5f * dt;
            }

            Vector3 displacement = new Vector3(planarVelocity.x * dt, verticalDisplacement, planarVelocity.z * dt);
            MotorMoveResult moveResult = world.Move(before, displacement);
            Vector3 after = moveResult.Position;
            result.Collisions = moveResult.Flags;
            // Only upward speed is zeroed on a ceiling hit; a falling mover that touches above
            // keeps its speed.
            if ((moveResult.Flags & MotorCollisionFlags.Above) != 0 && velocityY > 0f)
            {
                velocityY = 0f; // hit the ceiling
            }

            if ((moveResult.Flags & MotorCollisionFlags.Sides) != 0)
            {
                // Actual horizontal displacement after sliding along a wall.
                planarVelocity = new Vector3((after.x - before.x) / dt, 0f, (after.z - before.z) / dt);
            }

            bool endsGrounded = false;
            // A mover still rising, or one that jumped this tick, is never snapped to the ground.
            if (!(velocityY > 0f) && !result.Jumped)
            {
                // Only a mover that was grounded gets the extra step offset, so it follows down
                // steps without an airborne mover being pulled onto ledges.
                float probeDistance = settings.groundProbeDistance + (grounded ? settings.stepOffset : 0f);
                if (world.ProbeGround(after, probeDistance, out MotorGroundHit hit) && IsWalkable(hit.Normal, settings))
                {
                    endsGrounded = true;
                    velocityY = 0f;
                    if (hit.Distance > 0f)
                    {
                        // Snaps the mover down onto the surface it found.
                        after.y -= hit.Distance;
                    }
                }
            }

            state.Grounded = endsGrounded;
            state.Position = after;
            state.Velocity = new Vector3(planarVelocity.x, velocityY, planarVelocity.z);
            if (endsGrounded)
            {
                if (!grounded)
                {
                    result.Landed = true;
                    // For example, a fall that started at y 5 and lands at y 2 gives a FallHeight
                    // of 3.
                    result.FallHeight = Mathf.Max(0f, state.FallStartY - after.y);
                }

                state.FallStartY = after.y;
            }
            else
            {
                // When leaving the ground, the fall is measured from where the mover left; in the
                // air, the stored apex is raised to any new height.
                float fallStart = grounded ? before.y : state.FallStartY;
                state.FallStartY = Mathf.Max(fallStart, after.y);
            }

            // Sprinting only counts while grounded and actually faster than half of walk speed, so
            // pushing against a wall or landing does not show it.
            state.Sprinting = endsGrounded && sprinting && planarVelocity.magnitude > settings.walkSpeed * SprintingSpeedFraction;
            result.Displacement = after - before;
            return result;
        }

        /// <summary>
        ///     True when the surface normal is within the configured slope limit.
        /// </summary>
        public static bool IsWalkable(Vector3 normal, MotorSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            float length = normal.magnitude;
            // The inverted test also rejects a NaN length.
            if (!(length > 1e-6f) || float.IsInfinity(length))
            {
                return false; // zero/subnormal/NaN cannot form a meaningful surface normal
            }

            float verticality = normal.y / length;
            // The limit is clamped to [0,90]; for example, 45 degrees needs a normal y of at least
            // 0.7071 − 1e-5.
            float limit = Mathf.Clamp(settings.slopeLimitDegrees, 0f, 90f);
            // The small tolerance keeps a surface lying exactly at the limit walkable.
            return verticality >= Mathf.Cos(limit * Mathf.Deg2Rad) - 1e-5f;
        }

        /// <summary>
        ///     Upper bound on one tick's honest planar displacement: the fastest speed times dt and the speed
        ///     tolerance, plus a rounding epsilon.
        /// </summary>
        public static float MaxPlanarStepDistance(MotorSettings settings, float deltaTime)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            float fastest = Mathf.Max(settings.walkSpeed, settings.sprintSpeed);
            float dt = deltaTime > 0f ? deltaTime : 0f;
            // For example, with a sprint speed of 8, dt 0.05 and tolerance 1.2, the cage is 8 ×
            // 0.05 × 1.2 + 0.01 = 0.49.
            return fastest * dt * Mathf.Max(1f, settings.speedTolerance) + PlanarStepEpsilon;
        }

        /// <summary>
        ///     The step cage widened by an outstanding impulse allowance (m/s) for this tick.
        /// </summary>
        public static float MaxPlanarStepDistance(MotorSettings settings, float deltaTime, float impulseAllowance)
        {
            float baseline = MaxPlanarStepDistance(settings, deltaTime);
            // A non-positive or NaN allowance or dt adds nothing.
            if (!(impulseAllowance > 0f) || !(deltaTime > 0f))
            {
                return baseline;
            }

            return baseline + impulseAllowance * deltaTime * Mathf.Max(1f, settings.speedTolerance);
        }

        /// <summary>
        ///     Reduces an impulse allowance by the ground or air acceleration over one tick, never below zero.
        /// </summary>
        public static float DecayImpulseAllowance(float allowance, bool groundedStep, MotorSettings settings,
                                                  float deltaTime)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // A NaN or negative allowance returns 0.
            if (!(allowance > 0f))
            {
                return 0f;
            }

            float dt = deltaTime > 0f ? deltaTime : 0f;
            float deceleration = groundedStep ? settings.groundAcceleration : settings.airAcceleration;
            return Mathf.Max(0f, allowance - deceleration * dt);
        }

        private static Vector2 SanitizeMove(Vector2 move)
        {
            if (float.IsNaN(move.x) || float.IsNaN(move.y)
                || float.IsInfinity(move.x) || float.IsInfinity(move.y))
            {
                return Vector2.zero; // non-finite input falls back to zero
            }

            float magnitudeSquare = move.sqrMagnitude;
            if (magnitudeSquare > 1f)
            {
                // Only vectors longer than 1 are scaled down; smaller analog input is passed
                // through unchanged.
                return move / Mathf.Sqrt(magnitudeSquare);
            }

            return move;
        }

        private static float Finite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }

        private static Vector3 Finite(Vector3 value)
        {
            return new Vector3(Finite(value.x), Finite(value.y), Finite(value.z));
        }
    }
}
