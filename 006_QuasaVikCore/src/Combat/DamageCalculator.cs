using System;
using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Pure damage math. Kept out of the server object so it is fast, easy to
    /// reason about, and trivially testable with no fakes.
    /// </summary>
    public static class DamageCalculator
    {
        public static float Apply(float raw, int totalArmorPoints, DamageType type, CombatSettings s)
        {
            if (s == null) throw new ArgumentNullException("s");
            // Non-positive and NaN raw damage both give zero.
            if (!(raw > 0f)) return 0f;
            if (!type.IsReducedByArmor()) return raw;
            return raw * (1f - ArmorReduction(totalArmorPoints, s));
        }

        public static float ArmorReduction(int totalArmorPoints, CombatSettings s)
        {
            if (s == null) throw new ArgumentNullException("s");
            if (totalArmorPoints <= 0) return 0f;
            // The cap itself is held within [0, 0.95], so armor can never remove all damage.
            // Example: 10 points at 0.04 each give 0.4, so 10 melee damage becomes 6.
            float cap = Mathf.Clamp(s.maxArmorReduction, 0f, CombatSettings.MaxAllowedArmorReduction);
            return Mathf.Clamp(totalArmorPoints * s.armorReductionPerPoint, 0f, cap);
        }

        public static float FallDamage(float fallHeight, CombatSettings s)
        {
            if (s == null) throw new ArgumentNullException("s");
            float over = fallHeight - s.safeFallHeight;
            // Falls at or below the safe height, and NaN heights, do no damage.
            if (!(over > 0f)) return 0f;
            return over * Mathf.Max(0f, s.fallDamagePerMeter);
        }
    }

    /// <summary>
    /// Which damage classes armor removes: melee and projectile hits.
    /// </summary>
    public static class DamageTypeExtensions
    {
        public static bool IsReducedByArmor(this DamageType type)
        {
            return type == DamageType.Melee || type == DamageType.Projectile;
        }

        public static bool IsPvp(this DamageType type)
        {
            return type == DamageType.Melee || type == DamageType.Projectile;
        }
    }
}
