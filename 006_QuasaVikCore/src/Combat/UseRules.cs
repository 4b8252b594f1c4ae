using System;
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// What a hold of a RIGHT-hand item does in this game, and the pure math the server validation and the client prediction must agree on.
    ///
    ///   Draw   hold to charge a bow or throwable; release to loose.
    ///   Load   hold to wind a crossbow; firing needs a full load.
    ///   Block  hold to raise the shield.
    ///   Eat    hold to finish the active meal.
    /// </summary>
    public static class UseRules
    {
        /// <summary>What a RIGHT-hand item does on hold.</summary>
        public static UseAction ActionFor(ItemDefinition item)
        {
            if (item == null)
            {
                return UseAction.None;
            }
            // Only weapons of these four kinds get a hold action; a weapon of any other kind falls
            // through to the nutrition test.
            if (item.category == ItemCategory.Weapon)
            {
                switch (item.weapon.kind)
                {
                    case WeaponKind.Bow:
                    case WeaponKind.Throwable:
                        return UseAction.Draw;
                    case WeaponKind.Crossbow:
                        return UseAction.Load;
                    case WeaponKind.Shield:
                        return UseAction.Block;
                }
            }
            // An item of any category with nutrition eats, so a Resource that restores hunger
            // counts.
            return IsConsumable(item) ? UseAction.Eat : UseAction.None;
        }

        /// <summary>Anything with a nutrition payload, regardless of category.</summary>
        public static bool IsConsumable(ItemDefinition item) =>
            item != null && (item.food.hungerRestore > 0f || item.food.healthRestore > 0f);

        /// <summary>Slowing actions: melee is fast by design, so only the long holds impose the tax.</summary>
        public static bool SlowsMovement(UseAction action) => action != UseAction.None;

        /// <summary>Charge from held time over draw time. NaN or non-positive held time gives 0; NaN or non-positive draw time gives a full charge.</summary>
        public static float Charge(float heldSeconds, float drawSeconds)
        {
            if (float.IsNaN(heldSeconds) || heldSeconds <= 0f)
            {
                return 0f;
            }
            // Example: 0.6s held against a 1.2s draw gives 0.5; 3s held clamps to 1.
            return float.IsNaN(drawSeconds) || drawSeconds <= 0f ? 1f : Mathf.Clamp01(heldSeconds / drawSeconds);
        }

        /// <summary>Earn the release? A draw needs the catalogue's minimum charge, a crossbow a full load, anything else has no release.</summary>
        public static bool CanFire(UseAction action, float charge, QuasaVik.Core.Config.CombatSettings settings)
        {
            if (settings is null)
            {
                throw new ArgumentNullException("settings");
            }
            if (float.IsNaN(charge))
            {
                // NaN slips past BOTH < threshold compares IEEE; refuse rather than let a poisoned clock loose a shot.
                return false;
            }
            switch (action)
            {
                case UseAction.Draw:
                    return charge >= settings.minDrawCharge;
                case UseAction.Load:
                    // Just under 1 so float rounding in the held/draw ratio still counts a fully
                    // wound crossbow as loaded.
                    return charge >= 0.9999f;
                default:
                    return false;
            }
        }

        /// <summary>What the release delivers: a bow scales with its clamped charge, anything else fires at full scale.</summary>
        public static float ShotScale(WeaponKind kind, float charge) => kind == WeaponKind.Bow ? Mathf.Clamp01(float.IsNaN(charge) ? 0f : charge) : 1f;

        /// <summary>Eat-progress predicate: total active eat time against the meal's consume time. NaN heldSeconds reports not-complete; NaN or negative consumeSeconds counts as zero.</summary>
        public static bool EatComplete(float heldSeconds, float consumeSeconds)
        {
            if (float.IsNaN(heldSeconds))
            {
                return false;
            }
            // Example: 2.0s held against a 1.5s meal completes; a negative consume time counts as
            // 0, so any held time of zero or more completes.
            return heldSeconds >= Mathf.Max(0f, float.IsNaN(consumeSeconds) ? 0f : consumeSeconds);
        }
    }

    /// <summary>
    /// Shield block reduction: inside a facing cone, damage is scaled.
    ///
    /// Melee is scaled by the catalogue's block scale, projectiles are stopped entirely, everything else passes at full damage.
    /// </summary>
    public static class BlockRules
    {
        /// <summary>Body facing within the cone (CombatGeometry.HorizontalAngle). Degenerate source (on top of the victim's feet) counts as frontal.</summary>
        public static bool IsFrontal(Vector3 victimFeet, float victimYaw, Vector3 sourcePosition, QuasaVik.Core.Config.CombatSettings settings)
        {
            if (settings is null)
            {
                throw new ArgumentNullException("settings");
            }
            Vector3 toSource = new Vector3(sourcePosition.x - victimFeet.x, 0f, sourcePosition.z - victimFeet.z);
            // Under a millimetre of horizontal separation gives no usable direction, so it counts
            // as frontal. The cone is compared as a half-angle from the facing, in degrees.
            return toSource.sqrMagnitude < 1e-6f
                || CombatGeometry.HorizontalAngle(CombatGeometry.YawForward(victimYaw), toSource) <= settings.blockConeDegrees;
        }

        /// <summary>Damage multiplier for a hit of the given kind while the victim is holding the shield.</summary>
        public static float DamageScale(DamageType type, QuasaVik.Core.Config.CombatSettings settings)
        {
            if (settings is null)
            {
                throw new ArgumentNullException("settings");
            }
            switch (type)
            {
                case DamageType.Melee:
                    // A result above 1 or below 0 comes straight from settings, since it is not
                    // clamped here.
                    return settings.blockMeleeScale;
                case DamageType.Projectile:
                    // Zero whatever the settings, so a projectile that passes IsFrontal is stopped
                    // completely.
                    return 0f;
                default:
                    return 1f;
            }
        }
    }
}
