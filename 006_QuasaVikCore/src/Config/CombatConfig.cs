/*
 * Holds the tunable combat numbers in a serializable block wrapped by a Unity asset, and repairs
 * bad values in place. Validate runs each field through ConfigMath.NonNegative or one of two local
 * helpers: non-finite entries fall back to that field's default, negatives collapse to zero, and
 * some fields are also capped by the class constants or clamped to 0..1. Clone gives callers an
 * independent copy, which is complete here because every field is a number. knockbackScale is
 * runtime-only: it is not saved with the asset, but Clone copies it and Validate bounds it.
 */
using System;
using UnityEngine;

namespace QuasaVik.Core.Config
{
    [CreateAssetMenu(menuName = "QuasaVik/Config/Combat", fileName = "CombatConfig")]
    public sealed class CombatConfig : ScriptableObject
    {
        /// <summary>
        /// Created inline so a freshly made asset already carries the default block rather than
        /// null.
        /// </summary>
        public CombatSettings settings = new CombatSettings();
    }

    /// <summary>
    /// Inspector-editable server-of-record for combat. Under a mirrored local game both
    /// streams build an identical settings block.
    /// </summary>
    [Serializable]
    public sealed class CombatSettings
    {
        /// <summary>
        /// Upper bounds applied by Validate: armour reduction can never reach a full 100 percent,
        /// the timing windows are capped at five seconds and the runtime knockback multiplier at
        /// ten.
        /// </summary>
        public const float MaxAllowedArmorReduction = 0.95f;
        public const float MaxWindowSeconds = 5f;
        public const float MaxKnockbackScale = 10f;

        [Header("Unarmed")]
        public float unarmedDamage = 2f;
        public float unarmedCooldown = 0.4f;
        public float unarmedRange = 2.6f;
        public float knockbackDefault = 6f;

        [Header("Armour")]
        public float armorReductionPerPoint = 0.04f;
        public float maxArmorReduction = 0.8f;

        [Header("Environment")]
        public float safeFallHeight = 4f;
        public float fallDamagePerMeter = 5f;
        public float fireDamagePerSecond = 3f;
        public float fireTickSeconds = 0.5f;

        [Header("Melee timing")]
        public float damageWindowSeconds = 0.5f;

        [Header("Hit geometry")]
        public float eyeHeight = 1.6f;
        public float hitboxInflate = 0.1f;
        public float aimTolerance = 0.35f;
        public float reachSlack = 0.3f;
        /// <summary>Two-ray adjudication threshold: a miss is forgiven when the two rays disagree.</summary>
        public float marginalReach = 1f;

        [Header("Lag compensation")]
        public float maxRewindSeconds = 0.25f;
        public float viewFutureTolerance = 0.05f;
        /// <summary>No teleport shorter than this unpins a held knockback record.</summary>
        public float knockbackRecordGraceSeconds = 0.5f;

        [Header("Knockback")]
        public float knockbackVertical = 5f;
        public float sprintKnockbackBonus = 3.5f;
        public float sprintKnockbackVerticalBonus = 0.5f;

        [Header("Use actions")]
        public float useSpeedScale = 0.35f;
        public float minDrawCharge = 0.2f;
        public float blockConeDegrees = 60f;
        public float blockMeleeScale = 0.33f;
        public float blockKnockbackScale = 0.4f;
        public float axeShieldDisableSeconds = 1.5f;

        [Header("Projectiles")]
        public float projectileGravity = 20f;
        public float projectileMaxSeconds = 4f;
        public float projectileRadius = 0.05f;

        [Header("Click regularity (integrity signal)")]
        public int clickRegularityMinSamples = 30;
        public float clickRegularityMinCps = 8f;
        /// <summary>Inter-click-interval coefficient of variation below which a stream reads botlike.</summary>
        public float clickRegularityMaxCv = 0.04f;

        /// <summary>
        /// Excluded from serialization, so it starts at 1 on load and can only be changed from
        /// code; Validate still bounds it to 0..10.
        /// </summary>
        [NonSerialized] public float knockbackScale = 1f;

        /// <summary>
        /// Detached copy that keeps <see cref="knockbackScale"/>.
        /// </summary>
        public CombatSettings Clone()
        {
            // A shallow copy fully detaches here because the class holds only value-typed fields.
            return (CombatSettings)MemberwiseClone();
        }

        /// <summary>
        /// Normalises every field in place and gives the same result if run twice. Example:
        /// maxArmorReduction 1.2 passes NonNegative unchanged and is clamped to 0.95; NaN becomes
        /// the 0.8 default; -0.3 becomes 0.
        /// </summary>
        public void Validate()
        {
            unarmedDamage = ConfigMath.NonNegative(unarmedDamage, 2f);
            unarmedCooldown = ConfigMath.NonNegative(unarmedCooldown, 0.4f);
            unarmedRange = ConfigMath.NonNegative(unarmedRange, 2.6f);
            knockbackDefault = ConfigMath.NonNegative(knockbackDefault, 6f);
            armorReductionPerPoint = ConfigMath.NonNegative(armorReductionPerPoint, 0.04f);
            maxArmorReduction = Mathf.Clamp(ConfigMath.NonNegative(maxArmorReduction, 0.8f), 0f, MaxAllowedArmorReduction);
            safeFallHeight = ConfigMath.NonNegative(safeFallHeight, 4f);
            fallDamagePerMeter = ConfigMath.NonNegative(fallDamagePerMeter, 5f);
            fireDamagePerSecond = ConfigMath.NonNegative(fireDamagePerSecond, 3f);
            // Uses Positive rather than NonNegative, so 0 or a negative interval falls back to 0.5
            // instead of becoming 0.
            fireTickSeconds = Positive(fireTickSeconds, 0.5f);
            damageWindowSeconds = Mathf.Min(ConfigMath.NonNegative(damageWindowSeconds, 0.5f), MaxWindowSeconds);
            eyeHeight = ConfigMath.NonNegative(eyeHeight, 1.6f);
            hitboxInflate = ConfigMath.NonNegative(hitboxInflate, 0.1f);
            aimTolerance = ConfigMath.NonNegative(aimTolerance, 0.35f);
            reachSlack = ConfigMath.NonNegative(reachSlack, 0.3f);
            marginalReach = ConfigMath.NonNegative(marginalReach, 1f);
            maxRewindSeconds = Mathf.Min(ConfigMath.NonNegative(maxRewindSeconds, 0.25f), MaxWindowSeconds);
            viewFutureTolerance = Mathf.Min(ConfigMath.NonNegative(viewFutureTolerance, 0.05f), MaxWindowSeconds);
            knockbackRecordGraceSeconds = Mathf.Min(ConfigMath.NonNegative(knockbackRecordGraceSeconds, 0.5f), MaxWindowSeconds);
            knockbackVertical = ConfigMath.NonNegative(knockbackVertical, 5f);
            sprintKnockbackBonus = ConfigMath.NonNegative(sprintKnockbackBonus, 3.5f);
            sprintKnockbackVerticalBonus = ConfigMath.NonNegative(sprintKnockbackVerticalBonus, 0.5f);
            useSpeedScale = Unit(useSpeedScale, 0.35f);
            minDrawCharge = Unit(minDrawCharge, 0.2f);
            // A cone wider than 180 degrees is capped at 180.
            blockConeDegrees = Mathf.Min(ConfigMath.NonNegative(blockConeDegrees, 60f), 180f);
            blockMeleeScale = Unit(blockMeleeScale, 0.33f);
            blockKnockbackScale = Unit(blockKnockbackScale, 0.4f);
            axeShieldDisableSeconds = ConfigMath.NonNegative(axeShieldDisableSeconds, 1.5f);
            projectileGravity = ConfigMath.NonNegative(projectileGravity, 20f);
            projectileMaxSeconds = Positive(projectileMaxSeconds, 4f);
            projectileRadius = ConfigMath.NonNegative(projectileRadius, 0.05f);
            // Only a lower bound: any count below 3, including negatives, becomes 3; an int needs
            // no finiteness check.
            clickRegularityMinSamples = Mathf.Max(3, clickRegularityMinSamples);
            clickRegularityMinCps = ConfigMath.NonNegative(clickRegularityMinCps, 8f);
            clickRegularityMaxCv = ConfigMath.NonNegative(clickRegularityMaxCv, 0.04f);
            knockbackScale = Mathf.Min(ConfigMath.NonNegative(knockbackScale, 1f), MaxKnockbackScale);
        }

        /// <summary>
        /// NonNegative followed by a 0..1 clamp: 1.7 becomes 1, -0.2 becomes 0, NaN becomes the
        /// fallback.
        /// </summary>
        private static float Unit(float value, float fallback)
        {
            return Mathf.Clamp01(ConfigMath.NonNegative(value, fallback));
        }

        private static float Positive(float value, float fallback)
        {
            // Any non-finite or non-positive value returns the fallback; for example 0 with
            // fallback 4 gives 4, while 2.5 is kept.
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? fallback : value;
        }
    }

    /// <summary>Non-finite-to-default, negative-to-zero collapse for config fields.</summary>
    internal static class ConfigMath
    {
        /// <summary>
        /// Infinity and NaN are replaced by the fallback before Mathf.Max, so -3 gives 0, +Infinity
        /// gives the fallback and 7 stays 7. Also used by InteractionSettings and MatchSettings.
        /// </summary>
        public static float NonNegative(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Max(0f, value);
        }
    }
}
