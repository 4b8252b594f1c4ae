using QuasaVik.Core.Security;
using System;
using UnityEngine;

namespace QuasaVik.Core.Config
{
    /// <summary>
    /// The motor's tunables: walk/sprint speeds, acceleration, jump, gravity, capsule
    /// sizing, slope/step limits, knockback, server-validation slack and networking.
    ///
    /// Durations are stored in seconds and the remote snapshot rate in hertz. The
    /// methods at the bottom turn them into tick counts for the caller's tick rate,
    /// all through <see cref="TickMath"/>, so every reader rounds the same way.
    /// </summary>
    [Serializable]
    public sealed class MotorSettings
    {
        /// <summary>
        /// Jump velocity for the configured height: v = sqrt(2 * gravity * height),
        /// so the served jump actually reaches the served height.
        /// </summary>
        public float JumpSpeed => Mathf.Sqrt(2f * Mathf.Max(0f, gravity) * Mathf.Max(0f, jumpHeight));

        [Header("Speeds (m/s, m/s²)")]
        public float walkSpeed = 4.5f;
        public float sprintSpeed = 7f;
        public float groundAcceleration = 50f;
        public float airAcceleration = 10f;

        [Header("Jump and gravity")]
        public float jumpHeight = 1.25f;
        public float gravity = 20f;
        public float maxFallSpeed = 50f;

        public float groundedStickSpeed = 2f;
        [Header("Rules")]
        public float sprintMinHunger = 0f;

        [Header("Capsule and ground (applied to the CharacterController)")]
        public float capsuleHeight = 1.8f;
        public float capsuleRadius = 0.35f;
        public float skinWidth = 0.05f;
        public float slopeLimitDegrees = 45f;
        public float stepOffset = 0.4f;
        public float groundProbeDistance = 0.2f;

        public float useSpeedScale = 0.35f;
        public float maxImpulseSpeed = 20f;

        [Header("Server validation")]
        public float speedTolerance = 1.5f;
        public float teleportDistance = 5f;
        public const float MaxSlopeLimitDegrees = 89f;

        /// <summary>Inputs per packet; <see cref="Validate"/> clamps it to 1..<see cref="MaxInputRedundancy"/>.</summary>
        [Header("Networking")]
        public int inputRedundancy = 6;
        public const int MaxInputRedundancy = 8;
        public float remoteSnapshotRateHz = 64f;
        public float remoteKeepaliveSeconds = 1f;
        public float remoteInterpolationDelaySeconds = 0.1f;
        public float maxExtrapolationSeconds = 0.25f;
        public float correctionTolerance = 0.01f;
        public float errorSmoothingHalfLife = 0.08f;
        public float errorSnapDistance = 2f;
        public float knockbackBlendHalfLife = 0.05f;
        public float ownerHistorySeconds = 2f;

        [Header("Server input buffer (seconds)")]
        public float inputBufferSeconds = 1f;
        public float inputBurstSeconds = 0.035f;
        public float inputGapWaitSeconds = 0.016f;
        public float inputMaxLagSeconds = 0.2f;
        public float inputFillRepeatSeconds = 0.1f;

        public MotorAuditThresholds audit = new MotorAuditThresholds();

        /// <summary>
        /// A copy that never aliases the shared asset. A memberwise clone would share
        /// the audit thresholds object, so that one is deep-copied by a round trip
        /// through Unity's own JSON serializer.
        /// </summary>
        public MotorSettings Clone()
        {
            // MemberwiseClone copies every field, including the audit reference, so the copy
            // shares the thresholds object until the next line replaces it.
            MotorSettings copy = (MotorSettings)MemberwiseClone();
            if (audit != null)
            {
                // A null audit stays null in the copy; Validate later gives it a fresh instance.
                copy.audit = JsonUtility.FromJson<MotorAuditThresholds>(JsonUtility.ToJson(audit));
            }
            return copy;
        }

        /// <summary>Snapshot interval in ticks at the runner's tick rate; at least 1.</summary>
        public int RemoteSnapshotIntervalTicks(int tickRate) => TickMath.IntervalTicks(remoteSnapshotRateHz, tickRate);

        /// <summary>Keepalive in ticks at the runner's tick rate; at least 1.</summary>
        public int RemoteKeepaliveTicks(int tickRate) => TickMath.Ticks(remoteKeepaliveSeconds, tickRate);

        /// <summary>Owner history length in ticks at the runner's tick rate; at least 1.</summary>
        public int OwnerHistoryTicks(int tickRate) => TickMath.Ticks(ownerHistorySeconds, tickRate);

        /// <summary>Input buffer length in ticks at the runner's tick rate; at least 1.</summary>
        public int InputBufferTicks(int tickRate) => TickMath.Ticks(inputBufferSeconds, tickRate);

        /// <summary>Input burst length in steps at the runner's tick rate; at least 1.</summary>
        public int InputBurstSteps(int tickRate) => TickMath.Ticks(inputBurstSeconds, tickRate);

        /// <summary>Input gap wait in ticks at the runner's tick rate; at least 1.</summary>
        public int InputGapWaitTicks(int tickRate) => TickMath.Ticks(inputGapWaitSeconds, tickRate);

        /// <summary>Maximum input lag in ticks at the runner's tick rate; at least 1.</summary>
        public int InputMaxLagTicks(int tickRate) => TickMath.Ticks(inputMaxLagSeconds, tickRate);

        /// <summary>Fill-repeat threshold in ticks at the runner's tick rate; 0 when the duration is not positive.</summary>
        public int InputFillRepeatTicks(int tickRate) => !(inputFillRepeatSeconds > 0f) ? 0 : TickMath.Ticks(inputFillRepeatSeconds, tickRate);

        /// <summary>A broken value turns every motor number into NaN a tick later; a zero capsule is not a capsule.</summary>
        public void Validate()
        {
            walkSpeed = ConfigMath.NonNegative(walkSpeed, 4.5f);
            // Sprint is raised to at least the repaired walk speed, so walkSpeed must be validated
            // first. Example: walk 6, sprint 5 becomes sprint 6.
            sprintSpeed = Mathf.Max(ConfigMath.NonNegative(sprintSpeed, 7f), walkSpeed);
            groundAcceleration = ConfigMath.NonNegative(groundAcceleration, 50f);
            airAcceleration = ConfigMath.NonNegative(airAcceleration, 10f);
            jumpHeight = ConfigMath.NonNegative(jumpHeight, 1.25f);
            // Gravity must be above zero, not merely non-negative: JumpSpeed is sqrt(2 * gravity *
            // height), and zero gravity would serve a jump of speed 0 that never lands.
            gravity = Positive(gravity, 20f);
            maxFallSpeed = Positive(maxFallSpeed, 50f);
            groundedStickSpeed = ConfigMath.NonNegative(groundedStickSpeed, 2f);
            sprintMinHunger = ConfigMath.NonNegative(sprintMinHunger, 0f);
            capsuleRadius = Positive(capsuleRadius, 0.35f);
            // Radius is repaired before height because the height check below depends on it.
            capsuleHeight = ConfigMath.NonNegative(capsuleHeight, 1.8f);
            // A capsule no taller than its two hemispheres is a sphere or less. Example: radius
            // 0.35 with height 0.5 becomes height 0.71.
            if (capsuleHeight <= 2f * capsuleRadius)
            {
                capsuleHeight = 2f * capsuleRadius + 0.01f;
            }
            skinWidth = ConfigMath.NonNegative(skinWidth, 0.05f);
            slopeLimitDegrees = Mathf.Min(ConfigMath.NonNegative(slopeLimitDegrees, 45f), MaxSlopeLimitDegrees);
            // The step offset is capped by the final capsule height, so it runs after the height
            // repair.
            stepOffset = Mathf.Min(ConfigMath.NonNegative(stepOffset, 0.4f), capsuleHeight);
            groundProbeDistance = ConfigMath.NonNegative(groundProbeDistance, 0.2f);
            useSpeedScale = Mathf.Min(ConfigMath.NonNegative(useSpeedScale, 0.35f), 1f);
            maxImpulseSpeed = ConfigMath.NonNegative(maxImpulseSpeed, 20f);
            // Tolerance is a multiplier on speed and never goes below 1, so the server never
            // allows less than the configured speed.
            speedTolerance = Mathf.Max(1f, ConfigMath.NonNegative(speedTolerance, 1.5f));
            teleportDistance = ConfigMath.NonNegative(teleportDistance, 5f);
            // An int cannot be NaN, so a plain clamp is enough; 0 or negative becomes 1, and 20
            // becomes MaxInputRedundancy.
            inputRedundancy = Mathf.Clamp(inputRedundancy, 1, MaxInputRedundancy);
            // Snapshot rate and keepalive are divisors downstream and must stay positive.
            remoteSnapshotRateHz = Positive(remoteSnapshotRateHz, 64f);
            remoteKeepaliveSeconds = Positive(remoteKeepaliveSeconds, 1f);
            remoteInterpolationDelaySeconds = ConfigMath.NonNegative(remoteInterpolationDelaySeconds, 0.1f);
            maxExtrapolationSeconds = ConfigMath.NonNegative(maxExtrapolationSeconds, 0.25f);
            correctionTolerance = ConfigMath.NonNegative(correctionTolerance, 0.01f);
            errorSmoothingHalfLife = ConfigMath.NonNegative(errorSmoothingHalfLife, 0.08f);
            errorSnapDistance = ConfigMath.NonNegative(errorSnapDistance, 2f);
            knockbackBlendHalfLife = ConfigMath.NonNegative(knockbackBlendHalfLife, 0.05f);
            ownerHistorySeconds = Positive(ownerHistorySeconds, 2f);
            inputBufferSeconds = Positive(inputBufferSeconds, 1f);
            inputBurstSeconds = Positive(inputBurstSeconds, 0.035f);
            // Gap wait and fill repeat may be zero; InputFillRepeatTicks maps a zero fill repeat
            // to 0 ticks, where the other conversions give at least 1.
            inputGapWaitSeconds = ConfigMath.NonNegative(inputGapWaitSeconds, 0.016f);
            inputMaxLagSeconds = Positive(inputMaxLagSeconds, 0.2f);
            inputFillRepeatSeconds = ConfigMath.NonNegative(inputFillRepeatSeconds, 0.1f);
            // A serialized asset can load with a null audit; it is replaced before its own
            // Validate runs.
            if (audit == null) { audit = new MotorAuditThresholds(); }
            audit.Validate();
        }

        /// <summary>The value when it is finite and above zero, otherwise the fallback</summary>
        private static float Positive(float value, float fallback) => float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? fallback : value;

        /// <summary>Initialize a new instance of the MotorSettings class.</summary>
        public MotorSettings() { }
    }
}
