using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Pickup score for melee weapon DPS.
    /// </summary>
    public static class WeaponScore
    {
        /// <summary>
        /// Used by WindowOf only when no settings are supplied.
        /// </summary>
        public const float DefaultDamageWindowSeconds = 0.5f;
        /// <summary>
        /// Keeps the divisor positive even when both cooldown and window are zero or negative.
        /// </summary>
        public const float MinPeriodSeconds = 0.05f;

        /// <summary>
        /// The live melee candidate: a weapon with a kind that is not ranged.
        /// </summary>
        public static bool IsMelee(ItemDefinition item) =>
            item != null &&
            item.category == ItemCategory.Weapon &&
            item.weapon.kind != WeaponKind.None &&
            !item.weapon.IsRanged;

        /// <summary>
        /// Clamp the swing period to the damage window: an interval below the
        /// window is gated at the window, and the 50 ms floor keeps the score finite.
        /// </summary>
        public static float EffectivePeriod(float interval, float damageWindowSeconds)
        {
            // Example: a 0.3s cooldown with a 0.5s window scores as 0.5s; a 0.8s cooldown stays
            // 0.8s.
            float period = interval > damageWindowSeconds ? interval : damageWindowSeconds;
            return period > MinPeriodSeconds ? period : MinPeriodSeconds;
        }

        /// <summary>
        /// NaN or non-positive damage gives 0, so such a weapon still beats no melee but loses to
        /// any damaging one.
        /// </summary>
        public static float MeleeDps(in WeaponStats weapon, float damageWindowSeconds) =>
            !(weapon.damage > 0f) ? 0f : weapon.damage / EffectivePeriod(weapon.cooldown, damageWindowSeconds);

        public static float WindowOf(QuasaVik.Core.Config.CombatSettings settings) =>
            settings is null ? DefaultDamageWindowSeconds : settings.damageWindowSeconds;

        /// <summary>
        /// Whether candidate should replace best on pickup. Any melee beats no
        /// melee; among melee, DPS decides and range breaks DPS ties.
        /// </summary>
        public static bool IsBetterMelee(
            ItemDefinition candidate,
            ItemDefinition best,
            float damageWindowSeconds)
        {
            if (!IsMelee(candidate))
            {
                return false;
            }
            if (!IsMelee(best))
            {
                return true;
            }

            float candidateDps = MeleeDps(in candidate.weapon, damageWindowSeconds);
            float bestDps = MeleeDps(in best.weapon, damageWindowSeconds);
            // A 0.0001 DPS margin treats near-equal rates as a tie, so float noise does not flip
            // the choice; range then decides.
            if (candidateDps > bestDps + 0.0001f)
            {
                return true;
            }
            if (candidateDps < bestDps - 0.0001f)
            {
                return false;
            }
            // Equal range keeps the current best, so ties never swap weapons.
            return candidate.weapon.range > best.weapon.range;
        }
    }
}
