using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// A pure, testable recipe for the knockback a melee hit imparts to a
    /// player victim. The victim applies the result in its walking engine;
    /// this type only describes it.
    /// </summary>
    public static class KnockbackRules
    {
        /// <summary>
        /// Knockback velocity for a melee hit on a player victim, in metres per
        /// second. The lateral direction comes from the authoritative feet
        /// positions, so a zero-length offset falls back to the attacker's
        /// yaw. Movement speed and the sprint and block modifiers add to the
        /// strength; non-finite inputs produce zero rather than an invalid
        /// vector.
        /// </summary>
        public static Vector3 Compute(Vector3 attackerFeet, Vector3 victimFeet, float attackerYaw,
            float horizontalSpeed, bool sprintHit, bool blocked, CombatSettings settings)
        {
            if (settings == null) throw new System.ArgumentNullException("settings");
            if (!IsFinite(attackerFeet) || !IsFinite(victimFeet) || float.IsNaN(horizontalSpeed) || float.IsInfinity(horizontalSpeed))
                return Vector3.zero;

            Vector3 flat = new Vector3(victimFeet.x - attackerFeet.x, 0f, victimFeet.z - attackerFeet.z);
            // When the feet coincide horizontally, the attacker's yaw gives the push direction.
            Vector3 dir = flat.sqrMagnitude > 1e-6f ? flat.normalized
                : CombatGeometry.YawForward(attackerYaw);

            // Negative speed is clamped to zero, so only the sprint bonus can push a standing
            // attacker's victim.
            float strength = Mathf.Max(0f, horizontalSpeed) + (sprintHit ? settings.sprintKnockbackBonus : 0f);
            float lift = settings.knockbackVertical + (sprintHit ? settings.sprintKnockbackVerticalBonus : 0f);
            if (blocked)
            {
                // Blocking scales both the push and the lift by the same factor.
                strength *= settings.blockKnockbackScale;
                lift *= settings.blockKnockbackScale;
            }

            // The global scale applies last, to the combined vector.
            return (dir * strength + Vector3.up * lift) * settings.knockbackScale;
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }
}
