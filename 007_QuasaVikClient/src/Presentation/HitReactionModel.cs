/*
 * Turns hit evidence into a side-based reaction. A strength (light, normal or heavy) comes either
 * from damage type, flags and amount, or from what was observed of the attacker. A world direction
 * or yaw becomes an avatar-local unit vector, which is scaled into an animator blend vector or a
 * camera flinch. On remote views, PickAttacker scores recent swings to guess the source, and
 * StepPendingHit decides each frame whether a detected hit waits, uses a hint or attacker, goes
 * neutral or is dropped. Every method is static and stateless, and non-finite input falls back to
 * front (0, 1) or zero.
 */
using QuasaVik.Core.Combat;
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Pure grammar for the side-based avatar damage reaction. Unity reads become small value corrections;
    /// production contracts, Animator state, and damage authority remain unchanged.
    /// </summary>
    public static class HitReactionModel
    {
        /// <summary>Latest-value blend strengths, not added floor offsets.</summary>
        public const float LightMagnitude = 0.25f;
        public const float NormalMagnitude = 0.5f;
        public const float HeavyMagnitude = 1f;
        public const float HeavyDamage = 7.5f;
        public const float AttributionSeconds = 0.35f;
        public const float AttributionRange = 4.5f;
        public const float AttributionMinFacing = 0.34f;
        public const float HeavyKnockback = 7f;
        public const float BlockFrontDot = 0f;
        public const float KnockMinRise = 0.5f;
        public const float KnockPairSeconds = 0.25f;
        public const float KnockJumpGuardSeconds = 0.35f;
        public const float OwnerHintWaitSeconds = 0.1f;
        public const float RemoteAttributionWaitSeconds = 0.04f;
        public const float PendingMaxSeconds = 0.3f;

        public enum PendingHitStep : byte { Wait, Hint, Attacker, Neutral, Drop }

        public struct SwingCandidate
        {
            public Vector3 Position;
            public float Yaw;
            public float Age;
            public bool Sprinting;
            public bool HeavyWeapon;
        }

        /// <summary>
        /// Gives (sin, cos) of the signed angle from the view yaw to the source yaw, so x is right
        /// and y is front; e.g. view 0°, source 90° gives (1, 0), and equal yaws give (0, 1).
        /// </summary>
        public static Vector2 LocalFromYaw(float sourceWorldYaw, float viewYawDegrees)
        {
            var rad = Mathf.DeltaAngle(viewYawDegrees, sourceWorldYaw) * Mathf.Deg2Rad;
            if (float.IsNaN(rad) || float.IsInfinity(rad)) return new Vector2(0f, 1f);
            return new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
        }

        /// <summary>
        /// Atan2(x, z) makes +z yaw 0° and +x yaw 90°, so toward (1, 0, 0) reads as 90°; a zero or
        /// purely vertical direction reads as front.
        /// </summary>
        public static Vector2 LocalFrom(Vector3 towardSourceWorld, float avatarYawDegrees)
        {
            float x = towardSourceWorld.x, z = towardSourceWorld.z;
            float len2 = x * x + z * z;
            if (!(len2 > 1e-8f) || float.IsInfinity(len2)) return new Vector2(0f, 1f);
            return LocalFromYaw(Mathf.Atan2(x, z) * Mathf.Rad2Deg, avatarYawDegrees);
        }

        /// <summary>
        /// The direction is normalized first, so only strength sets length: (3, 4) gives (0.6, 0.8)
        /// when Heavy and (0.15, 0.2) when Light.
        /// </summary>
        public static Vector2 BlendVector(Vector2 localFrom, HitStrength strength)
        {
            float x = localFrom.x;
            float z = localFrom.y;
            float len = Mathf.Sqrt(x * x + z * z);
            if (!(len > 1e-6f) || float.IsInfinity(len)) { x = 0f; z = 1f; }
            else { x /= len; z /= len; }
            float m = Magnitude(strength);
            return new Vector2(x * m, z * m);
        }

        public static HitStrength StrengthFor(DamageType type, HitFlags flags, float damage)
        {
            // A block, or any damage that is neither melee nor projectile, always reads as light,
            // even on a sprint hit.
            if ((flags & HitFlags.Blocked) != 0 || (type != DamageType.Melee && type != DamageType.Projectile))
                return HitStrength.Light;
            // Past the light cases, a sprint hit or damage of at least 7.5 is heavy; e.g. an
            // unblocked 8-damage melee hit is Heavy, a 5-damage one Normal.
            if ((flags & HitFlags.SprintHit) != 0 || damage >= HeavyDamage)
                return HitStrength.Heavy;
            return HitStrength.Normal;
        }

        /// <summary>
        /// Any strength value not listed falls back to the normal magnitude.
        /// </summary>
        public static float Magnitude(HitStrength strength)
        {
            switch (strength)
            {
                case HitStrength.Light: return LightMagnitude;
                case HitStrength.Heavy: return HeavyMagnitude;
                default: return NormalMagnitude;
            }
        }

        /// <summary>
        /// Scale is relative to Normal: Light 0.5, Normal 1, Heavy 2. A straight front hit (0, 1)
        /// drives only the first axis, by -shake.x, while side hits drive the second and third;
        /// non-finite components become zero.
        /// </summary>
        public static Vector3 CameraFlinch(Vector2 localFrom, HitStrength strength, Vector3 shake)
        {
            float x = localFrom.x;
            float z = localFrom.y;
            float len = Mathf.Sqrt(x * x + z * z);
            if (!(len > 1e-6f) || float.IsInfinity(len)) { x = 0f; z = 1f; }
            else { x /= len; z /= len; }
            float scale = Magnitude(strength) / NormalMagnitude;
            return new Vector3(Finite(-z * shake.x * scale), Finite(-x * shake.y * scale),
                Finite(x * shake.z * scale));
        }

        public static Vector3 OwnerDamageFlinch(float sourceWorldYaw, float viewYawDegrees, DamageType type,
                                                HitFlags flags, float damage, Vector3 shake, float shakeScale)
        {
            // A zero, negative or NaN shake scale skips the flinch entirely.
            if (!(shakeScale > 0f)) return Vector3.zero;
            return CameraFlinch(LocalFromYaw(sourceWorldYaw, viewYawDegrees),
                StrengthFor(type, flags, damage), shake) * shakeScale;
        }

        /// <summary>
        /// A swing counts only from a spawned, visible, living attacker within the attribution window.
        /// </summary>
        public static bool IsAttributable(bool spawned, bool remoteHidden, bool alive, float age)
            => spawned && !remoteHidden && alive && age >= 0f && age <= AttributionSeconds;

        /// <summary>
        /// Returns the index of the best swing, or -1. Count is clamped to the array length, and
        /// ties keep the earlier index because the comparison is strict. Example: planar 2.25,
        /// facing 1, age 0.175 scores 0.5 + 0 + 0.5 = 1.0.
        /// </summary>
        public static int PickAttacker(Vector3 victimPosition, SwingCandidate[] candidates, int count)
        {
            if (candidates == null || count <= 0) return -1;
            if (count > candidates.Length) count = candidates.Length;
            var best = -1;
            var bestScore = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                var age = candidates[i].Age;
                if (age < 0f || age > AttributionSeconds) continue;
                var dx = victimPosition.x - candidates[i].Position.x;
                var dz = victimPosition.z - candidates[i].Position.z;
                var planar = Mathf.Sqrt(dx * dx + dz * dz);
                if (planar < 0.05f || planar > AttributionRange) continue;
                var yaw = candidates[i].Yaw * Mathf.Deg2Rad;
                // Cosine between the attacker's yaw forward (sin, cos) and its direction to the
                // victim; 0.34 keeps roughly a 70° half-cone.
                var localFront = (Mathf.Sin(yaw) * dx + Mathf.Cos(yaw) * dz) / planar;
                if (localFront < AttributionMinFacing) continue;
                // Lower is better: spatially fitting and fresher.
                var score = planar / AttributionRange + (1f - localFront) + age / AttributionSeconds;
                if (score < bestScore) { bestScore = score; best = i; }
            }

            return best;
        }

        public static HitStrength StrengthObserved(bool attackerSprinting, bool heavyWeapon,
                                                   bool victimBlocking, float attackerInFrontDot)
        {
            // Blocking lightens a hit only when the attacker is not behind the victim; a block hit
            // from behind keeps its normal or heavy strength.
            if (victimBlocking && attackerInFrontDot >= BlockFrontDot) return HitStrength.Light;
            return attackerSprinting || heavyWeapon ? HitStrength.Heavy : HitStrength.Normal;
        }

        /// <summary>
        /// Ranged weapons are never heavy; melee needs knockback of at least 7 or damage of at
        /// least 7.5.
        /// </summary>
        public static bool IsHeavyMelee(in WeaponStats weapon)
            => !weapon.IsRanged && (weapon.knockback >= HeavyKnockback || weapon.damage >= HeavyDamage);

        public static bool IsRising(bool grounded, float verticalSpeed)
            => !grounded && verticalSpeed > KnockMinRise;

        /// <summary>
        /// Both the rise and the hit must be within 0.25 s. A NaN time since the last jump passes
        /// the guard, because its comparison is false; a negative one fails it.
        /// </summary>
        public static bool IsKnockLaunch(bool airborne, float sinceRise, float sinceHit, float sinceJump)
            => airborne && sinceRise >= 0f && sinceRise <= KnockPairSeconds
                && sinceHit >= 0f && sinceHit <= KnockPairSeconds
                && !(sinceJump <= KnockJumpGuardSeconds);

        /// <summary>
        /// Negative, NaN or over 0.3 s is dropped, and a hint always wins. The owner ignores
        /// attacker guesses and waits up to 0.1 s for a hint. A remote view takes a picked
        /// attacker, else goes neutral after 0.04 s; a launch ends any wait at once as neutral.
        /// </summary>
        public static PendingHitStep StepPendingHit(bool owner, bool hasHint, bool hasAttacker,
                                                    bool launched, float sinceDetected)
        {
            if (!(sinceDetected >= 0f) || sinceDetected > PendingMaxSeconds) return PendingHitStep.Drop;
            if (hasHint) return PendingHitStep.Hint;
            if (owner)
            {
                if (launched || sinceDetected >= OwnerHintWaitSeconds) return PendingHitStep.Neutral;
                return PendingHitStep.Wait;
            }

            if (hasAttacker) return PendingHitStep.Attacker;
            if (launched || sinceDetected >= RemoteAttributionWaitSeconds) return PendingHitStep.Neutral;
            return PendingHitStep.Wait;
        }

        static float Finite(float value)
            => (!float.IsNaN(value) && !float.IsInfinity(value)) ? value : 0f;
    }
}
