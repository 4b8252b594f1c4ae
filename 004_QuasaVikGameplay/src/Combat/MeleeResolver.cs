using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The melee resolver: the pure server-side decision
    /// pipeline for a hit against one player victim. Order: phase → swing aim via
    /// <see cref="MeleeHitTest"/> → rejection split (marginal / impossible-reach / aim-miss /
    /// gross-aim) → <see cref="MeleeSightline"/> → credit window → per-pair interval → block rule →
    /// damage → knockback. The rejection split is displacement-aware: when the attacker's
    /// server-measured unseen displacement covers the distance, an impossible-reach hit becomes
    /// <see cref="CombatRejectReason.Marginal"/> and a gross-aim miss becomes
    /// <see cref="CombatRejectReason.AimMiss"/>. Pure: no networking, no clock, no damage
    /// application.
    /// </summary>
    public static class MeleeResolver
    {
        public static HitVerdict ResolveMelee(in MeleeQuery q, CombatSettings settings, ICombatWorld world)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            HitVerdict v = new HitVerdict();

            // 1. Harm gates — without sight/timing work. An invalid query hits nobody.
            CombatRejectReason phase = PhaseReason(q.Harm);
            // Phase and future-view gates run before any geometry, so those rejections leave Test
            // and Sight at their defaults.
            if (phase != CombatRejectReason.None) { v.Reason = phase; return v; }
            if (q.ViewInFuture) { v.Reason = CombatRejectReason.ViewInFuture; return v; }

            // 2. The victim's rewound hitbox and the aim test.
            float bodyInflate = settings.hitboxInflate;
            CombatCapsule capsule = CombatCapsule.FromFeet(q.VictimRewoundFeet, q.CapsuleHeight, q.CapsuleRadius, bodyInflate);
            MeleeHitResult hit = MeleeHitTest.Evaluate(q.Eye, q.Aim, ref capsule, q.Weapon.Reach, settings);
            v.Test = hit; // diagnostics
            switch (hit.Reason)
            {
                case MeleeHitReason.Ok:
                    break;
                case MeleeHitReason.Marginal:
                    v.Reason = CombatRejectReason.Marginal;
                    return v;
                case MeleeHitReason.ImpossibleReach:
                case MeleeHitReason.AimMiss:
                    // With unseen displacement covering the distance, impossible reach softens to
                    // Marginal and an aim miss stays AimMiss; without it each keeps its own
                    // reason.
                    v.Reason = WithinUnseenKnockback(q, hit.Distance, settings)
                        ? (hit.Reason == MeleeHitReason.AimMiss
                            ? CombatRejectReason.AimMiss
                            : CombatRejectReason.Marginal)
                        : (hit.Reason == MeleeHitReason.ImpossibleReach
                            ? CombatRejectReason.ImpossibleReach
                            : CombatRejectReason.AimMiss);
                    return v;
                default:
                    // Any other hit-test reason is treated as gross aim, softened to AimMiss only
                    // when displacement also covers how far the target is behind the eye.
                    v.Reason = GrossAimWithinUnseenKnockback(q, capsule, hit.Distance, settings)
                        ? CombatRejectReason.AimMiss
                        : CombatRejectReason.GrossAim;
                    return v;
            }

            // 3. Sight — against the swing's rewound and current capsules.
            MeleeSightQuery sq = new MeleeSightQuery
            {
                Eye = q.Eye,
                AttackerFeet = q.AttackerFeet,
                AttackerHeight = q.AttackerHeight,
                HitPoint = hit.Point,
                Victim = capsule,
                VictimCurrent = CombatCapsule.FromFeet(q.VictimFeet, q.CapsuleHeight, q.CapsuleRadius, bodyInflate),
            };
            // The cast requires world to implement ISightWorld; an ICombatWorld that does not
            // throws InvalidCastException.
            v.Sight = MeleeSightline.Evaluate(ref sq, (ISightWorld)world);
            if (v.Sight.Verdict != SightVerdict.Visible)
            {
                v.Reason = v.Sight.Verdict == SightVerdict.Blocked
                    ? CombatRejectReason.NoLineOfSight
                    : CombatRejectReason.Obstructed;
                return v;
            }

            // 4. The credit window, then the pair's interval.
            MeleeTimingVerdict timing = MeleeTiming.Check(
                q.Now, q.VictimLastHurt, q.AttackerLastDamage, settings.damageWindowSeconds, q.Weapon.Interval);
            // InWindow hits are flagged InWindow without damage, InInterval hits InInterval. Both
            // stop before damage and knockback.
            if (timing == MeleeTimingVerdict.InWindow)
            {
                v.Reason = CombatRejectReason.InWindow;
                v.Flags |= HitFlags.InWindow;
                return v;
            }
            if (timing == MeleeTimingVerdict.InInterval)
            {
                v.Reason = CombatRejectReason.InInterval;
                v.Flags |= HitFlags.InInterval;
                return v;
            }

            // 5. Damage — block first, then armour.
            bool blockedHit = q.VictimBlocking && BlockRules.IsFrontal(q.VictimFeet, q.VictimYaw, q.AttackerFeet, settings);
            float cdScale = blockedHit ? BlockRules.DamageScale(DamageType.Melee, settings) : 1f;
            // The block scale applies before armour, so armour reduces the already-scaled damage.
            v.Damage = DamageCalculator.Apply(q.Weapon.Damage * cdScale, q.VictimArmor, DamageType.Melee, settings);

            // 6. Knockback direction uses the victim's current body location.
            v.SprintHit = q.AttackerSprinting && q.SprintArmed;
            // Block is disabled only when the hit was actually blocked frontally and the weapon
            // allows it.
            v.DisableBlock = blockedHit && q.Weapon.DisablesBlock;
            v.Impulse = KnockbackRules.Compute(
                q.AttackerFeet, q.VictimFeet, q.AttackerYaw, q.Weapon.Knockback,
                v.SprintHit, blockedHit, settings);

            // Assigned rather than OR-ed, so all flag bits are rebuilt here.
            v.Flags = (v.Damage > 0f ? HitFlags.Damaged : 0)
                    | (v.SprintHit ? HitFlags.SprintHit : 0)
                    | (blockedHit ? HitFlags.Blocked : 0);
            return v;
        }

        /// <summary>
        /// The generic projectile landing: phase → credit window →
        /// block (frontal when blocking: block-scaled damage, no knockback) → armour-gated
        /// damage of the already-resolved projectile damage → knockback from the fire point,
        /// shot-scaled on Y only.
        /// </summary>
        public static HitVerdict ResolveProjectile(in ProjectileHitQuery q, CombatSettings settings)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            HitVerdict v = new HitVerdict { Flags = HitFlags.Projectile };

            CombatRejectReason phase = PhaseReason(q.Harm);
            if (phase != CombatRejectReason.None) { v.Reason = phase; return v; }
            // Projectile credit window only — it reads NONE of the melee churn fields.
            if (MeleeTiming.Check(q.Now, q.VictimLastHurt, double.NegativeInfinity,
                    settings.damageWindowSeconds, 0f) == MeleeTimingVerdict.InWindow)
            {
                v.Reason = CombatRejectReason.InWindow;
                v.Flags |= HitFlags.InWindow;
                return v;
            }

            // A blocking player brakes any projectile frontally, regardless of type.
            if (q.VictimBlocking && BlockRules.IsFrontal(q.VictimFeet, q.VictimYaw, q.SourcePosition, settings))
            {
                v.Flags |= HitFlags.Blocked;
                v.Damage = DamageCalculator.Apply(
                    q.Damage * BlockRules.DamageScale(DamageType.Projectile, settings),
                    q.VictimArmor, DamageType.Projectile, settings);
                if (v.Damage > 0f) v.Flags |= HitFlags.Damaged;
                // A blocked projectile returns without impulse, so it never knocks the victim
                // back.
                return v;
            }

            v.Damage = DamageCalculator.Apply(q.Damage, q.VictimArmor, DamageType.Projectile, settings);
            // Zero yaw with source position makes the push direction come from the fire point
            // rather than the shooter's facing.
            Vector3 impulse = KnockbackRules.Compute(q.SourcePosition, q.VictimFeet, 0f, q.Knockback, false, false, settings);
            // NaN scale counts as zero, removing the vertical launch; for example scale 0.5 halves
            // impulse.y while X and Z stay full.
            float scale = float.IsNaN(q.ShotScale) ? 0f : Mathf.Clamp01(q.ShotScale);
            impulse.y *= scale; // shot-scale the launch, not the horizontal push
            v.Impulse = impulse;
            if (v.Damage > 0f) v.Flags |= HitFlags.Damaged;
            return v;
        }

        // The attacker's server-measured unseen displacement may lengthen one swing's reach, on
        // top of the weapon reach, the reach slack and the marginal-distance slack.
        public static bool WithinUnseenKnockback(in MeleeQuery q, float distance, CombatSettings settings)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            float displacement = q.AttackerUnseenDisplacement;
            // Zero, negative, NaN or infinite displacement never widens reach.
            if (!(displacement > 0f) || float.IsInfinity(displacement)) return false;
            // Example: reach 2 with slacks 0.3 and 0.2 and displacement 0.5 gives a limit of 3.0
            // m.
            float limit = Mathf.Max(0f, q.Weapon.Reach)
                + settings.reachSlack
                + settings.marginalReach
                + displacement;
            return distance <= limit;
        }

        // A gross-aim miss is promoted only when the distance is within the displacement-widened
        // reach and the capsule centre lies no further behind the eye, along the normalised aim,
        // than the server's own measured displacement.
        public static bool GrossAimWithinUnseenKnockback(
            in MeleeQuery q, in CombatCapsule capsule, float distance, CombatSettings settings)
        {
            if (!WithinUnseenKnockback(q, distance, settings)) return false;
            float aimMagnitude = q.Aim.magnitude;
            // A zero-length, NaN or infinite aim cannot be normalised, so no promotion.
            if (!(aimMagnitude > 1e-6f) || float.IsInfinity(aimMagnitude)) return false;
            Vector3 aim = q.Aim / aimMagnitude;
            float slack = Vector3.Dot(aim, capsule.Center - q.Eye);
            // A negative dot means the centre is behind the eye; it is allowed only up to the
            // displacement distance behind.
            return -slack <= q.AttackerUnseenDisplacement;
        }

        public static CombatRejectReason PhaseReason(DamageVerdict harm)
        {
            switch (harm)
            {
                case DamageVerdict.Allow: return CombatRejectReason.None;
                case DamageVerdict.FriendlyFire: return CombatRejectReason.FriendlyFire;
                // Ignored harm means there is nothing to hit, and any unlisted verdict counts as
                // the wrong phase.
                case DamageVerdict.Ignored: return CombatRejectReason.NoTarget;
                default: return CombatRejectReason.WrongPhase;
            }
        }
    }
}
