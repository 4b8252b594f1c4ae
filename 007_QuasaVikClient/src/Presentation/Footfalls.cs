/*
 * Turns an animator's locomotion time into footstep events. The caller keeps one FootfallState per
 * character and, each frame, picks the locomotion phase and weight with Pick and scales that
 * weight by speed with StrideWeight. Step then reports which foot, if any, lands. Volume, Pan and
 * SoundOf shape the sound for a step that was found.
 */
using QuasaVik.Client.Audio;
using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Footstep timing taken from the locomotion state's normalized time,
    /// with both feet read from the same clip state. Speed only scales the
    /// volume of a step that was already found.
    /// </summary>
    public static class Footfalls
    {
        public const float MinWeight = 0.5f;
        public const float LandQuietSeconds = 0.16f;
        public const float MinVolume = 0.38f;
        public const float MaxVolume = 0.58f;
        public const float LightStepGain = 0.6f;

        public const float OwnerVolumeScale = 0.8f;
        public const float OwnerPan = 0.12f;

        /// <summary>
        /// A foot lands each time the locomotion cycle crosses a half, and the
        /// parity of that half picks the foot.
        /// </summary>
        public static Footfall Crossed(float previous, float current)
        {
            // A phase that does not increase, or that is not finite, gives no step.
            if (!IsFinite(previous) || !IsFinite(current) || current <= previous) return Footfall.None;
            // Counts half cycles. From 0.45 to 0.55 the count goes 0 to 1, which is odd, so Right;
            // from 0.95 to 1.05 it goes 1 to 2, so Left. Several halves crossed in one call still
            // yield one foot, chosen by the parity of the latest.
            long before = (long)System.Math.Floor(previous * 2.0);
            long steps = (long)System.Math.Floor(current * 2.0);
            return steps <= before ? Footfall.None : ((steps & 1L) != 0L ? Footfall.Right : Footfall.Left);
        }

        public static LocomotionSample Pick(int currentHash, float currentTime,
                                            bool transitioning, float transitionTime,
                                            int nextHash, float nextTime, int locomotionHash)
        {
            // A NaN transition time counts as no blend.
            float blend = float.IsNaN(transitionTime) ? 0f : Mathf.Clamp01(transitionTime);
            if (currentHash == locomotionHash)
                return new LocomotionSample { Active = true, Phase = currentTime, Weight = transitioning ? 1f - blend : 1f };
            if (transitioning && nextHash == locomotionHash)
                return new LocomotionSample { Active = true, Phase = nextTime, Weight = blend };
            return default;
        }

        public static float StrideWeight(float planarSpeed, float walkSpeed)
        {
            if (!IsFinite(planarSpeed)) return 0f;
            float reference = IsFinite(walkSpeed) && walkSpeed > 0f ? walkSpeed : s_DefaultSettings.walkSpeed;
            // Weight is full at 40% of walk speed: a walk speed of 5 gives full weight from a
            // planar speed of 2 up.
            return Mathf.Clamp01(planarSpeed / (reference * 0.4f));
        }

        public static Footfall Step(ref FootfallState s, LocomotionSample sample, float strideWeight,
                                    bool grounded, bool alive, int frame, float now, out float weight)
        {
            weight = Clamp01OrZero(sample.Weight) * Clamp01OrZero(strideWeight);
            // A landing, meaning grounded now after an airborne frame, mutes steps for
            // LandQuietSeconds. The first reading only records the ground state.
            if (grounded && s.HasGrounded && !s.Grounded) s.QuietUntil = now + LandQuietSeconds;
            s.HasGrounded = true;
            s.Grounded = grounded;
            // A dropped frame is an unknown gap; do not synthesize the steps in it.
            Footfall foot = s.Has && sample.Active && frame == s.Frame + 1
                ? Crossed(s.Phase, sample.Phase) : Footfall.None;
            // A non-finite phase clears Has, so the next frame does not compare against it.
            s.Has = sample.Active && IsFinite(sample.Phase);
            s.Phase = sample.Phase;
            s.Frame = frame;
            // State is updated before the gating, so suppressed frames still advance the phase and
            // no steps build up.
            return !grounded || !alive || now < s.QuietUntil || weight < MinWeight
                ? Footfall.None : foot;
        }

        public static float Volume(float planarSpeed, float sprintSpeed, float weight)
        {
            if (!IsFinite(weight)) return 0f;
            float reference = IsFinite(sprintSpeed) && sprintSpeed > 0f ? sprintSpeed : s_DefaultSettings.sprintSpeed;
            float speedEnergy = IsFinite(planarSpeed) ? Mathf.Clamp01(planarSpeed / reference) : 0f;
            // Weight 0.5 gives a step gain of 0.6 and weight 1 gives 1; speed moves the base
            // between 0.38 at rest and 0.58 at sprint speed.
            float stepEnergy = Mathf.Lerp(LightStepGain, 1f, Mathf.InverseLerp(MinWeight, 1f, weight));
            return Mathf.Lerp(MinVolume, MaxVolume, speedEnergy) * stepEnergy;
        }

        /// <summary>
        /// Left pans negative, right positive, anything else centred.
        /// </summary>
        public static float Pan(Footfall foot) => foot == Footfall.Left ? -OwnerPan : foot == Footfall.Right ? OwnerPan : 0f;
        public static GameSound SoundOf(Footfall foot) => foot == Footfall.Right ? GameSound.FootstepRight : GameSound.Footstep;

        private static float Clamp01OrZero(float value) => float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Defaults of a fresh MotorSettings, used when the caller's walk or sprint speed is
        /// unusable.
        /// </summary>
        private static readonly MotorSettings s_DefaultSettings = new MotorSettings();
    }
}
