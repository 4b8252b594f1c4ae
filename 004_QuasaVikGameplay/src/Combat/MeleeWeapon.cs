using QuasaVik.Core.Config;
using QuasaVik.Core.Items;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The swung weapon's view of a held item: damage and pacing come from the
    /// catalog's melee <see cref="ItemLoadout.WeaponStats"/> when a melee weapon is equipped, and
    /// from <see cref="CombatSettings"/>'s unarmed constants otherwise. One shape for both — a melee
    /// weapon IS a melee attack with its stats (ranged weapons don't swing). Pure snapshot.
    /// </summary>
    public struct MeleeWeapon
    {
        public float Damage;
        public float Interval;   // the weapon's own hit interval — max-merged with churn at apply
        public float Reach;      // metres base; attackers add their own reach bonus
        public float Knockback;
        public bool DisablesBlock;

        /// <summary>
        /// The right-hand item's view: a melee <see cref="WeaponStats"/> when held and not ranged,
        /// the unarmed constants otherwise (empty hand, non-melee weapon, or a ranged gun — ranged
        /// weapons don't swing even if a stray melee stats block exists). Negative or NaN
        /// stats fold to zero at this boundary.
        /// </summary>
        public static MeleeWeapon For(ItemDefinition held, CombatSettings settings)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            // A Weapon-category item with kind None, or any ranged weapon, falls through to the
            // unarmed constants below.
            if (held != null && held.category == ItemCategory.Weapon
                && held.weapon.kind != WeaponKind.None && !held.weapon.IsRanged)
            {
                WeaponStats s = held.weapon;
                return new MeleeWeapon
                {
                    Damage = NonNegative(s.damage),
                    Interval = NonNegative(s.cooldown),
                    Reach = NonNegative(s.range),
                    Knockback = NonNegative(s.knockback),
                    DisablesBlock = s.kind == WeaponKind.Axe,
                };
            }
            return Unarmed(settings);
        }

        /// <summary>Bare-handed: all unarmed constants.</summary>
        public static MeleeWeapon Unarmed(CombatSettings settings)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            // Unarmed values are taken from settings as they are, without the NonNegative fold
            // applied to catalog stats.
            return new MeleeWeapon
            {
                Damage = settings.unarmedDamage,
                Interval = settings.unarmedCooldown,
                Reach = settings.unarmedRange,
                Knockback = settings.knockbackDefault,
                DisablesBlock = false,
            };
        }

        /// <summary>
        /// NaN fails every comparison, so it needs its own check; +Infinity passes through
        /// unchanged.
        /// </summary>
        private static float NonNegative(float value) => (float.IsNaN(value) || value < 0f) ? 0f : value;
    }
}
