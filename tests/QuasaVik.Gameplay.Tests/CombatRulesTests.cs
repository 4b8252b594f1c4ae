/*
 * Tests MeleeResolver.ResolveMelee on the straight swing built by Swing, changing only the
 * distance, the harm verdict, the victim's last hurt time or its block. It also tests how UseState
 * records a draw and its release for TryTakeShot. OpenWorld reports no occluder on any line, so no
 * verdict here depends on line of sight.
 */
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Gameplay.Tests
{
    // The server's melee verdict and the draw-and-release rule a shot rests on.
    public class CombatRulesTests
    {
        /// <summary>
        /// Never finds an occluder, so every sight and combat line is clear.
        /// </summary>
        sealed class OpenWorld : ICombatWorld, ISightWorld
        {
            public bool TryGetOccluder(Vector3 from, Vector3 to, out float distance, out bool permanent)
            {
                distance = 0f;
                permanent = false;
                return false;
            }
        }

        /// <summary>
        /// The attacker at the origin aims along +z at a victim placed distance metres ahead and
        /// turned 180° to face it. The rewound position equals the current one, and both damage
        /// times are negative infinity, so no timing window applies. A null weapon gives the
        /// unarmed weapon, whose damage the tests expect.
        /// </summary>
        static MeleeQuery Swing(CombatSettings settings, float distance)
        {
            return new MeleeQuery
            {
                AttackerFeet = Vector3.zero,
                AttackerHeight = 1.8f,
                Eye = new Vector3(0f, settings.eyeHeight, 0f),
                Aim = Vector3.forward,
                VictimFeet = new Vector3(0f, 0f, distance),
                VictimRewoundFeet = new Vector3(0f, 0f, distance),
                VictimYaw = 180f,
                CapsuleHeight = 1.8f,
                CapsuleRadius = 0.35f,
                Weapon = MeleeWeapon.For(null, settings),
                Now = 100.0,
                VictimLastHurt = double.NegativeInfinity,
                AttackerLastDamage = double.NegativeInfinity,
            };
        }

        /// <summary>
        /// 2 m lands, 3.6 m is refused as Marginal, and 6 m as ImpossibleReach. Any refusal carries
        /// no damage.
        /// </summary>
        [Theory]
        [InlineData(2f, CombatRejectReason.None)]
        [InlineData(3.6f, CombatRejectReason.Marginal)]
        [InlineData(6f, CombatRejectReason.ImpossibleReach)]
        public void MeleeLandsOnlyWithinReach(float distance, CombatRejectReason reason)
        {
            var settings = new CombatSettings();
            HitVerdict verdict = MeleeResolver.ResolveMelee(Swing(settings, distance), settings, new OpenWorld());

            Assert.Equal(reason, verdict.Reason);
            Assert.Equal(reason == CombatRejectReason.None, verdict.Applies);
            Assert.Equal(reason == CombatRejectReason.None ? settings.unarmedDamage : 0f, verdict.Damage);
        }

        [Fact]
        public void MeleeIsRefusedOutsideThePhaseAndInsideTheHurtWindow()
        {
            var settings = new CombatSettings();
            MeleeQuery friendly = Swing(settings, 2f);
            friendly.Harm = DamageVerdict.FriendlyFire;
            MeleeQuery hurt = Swing(settings, 2f);
            // Half a damage window after the last hurt, the victim is still protected, and the
            // refusal also carries the InWindow flag.
            hurt.VictimLastHurt = hurt.Now - settings.damageWindowSeconds / 2;

            Assert.Equal(CombatRejectReason.FriendlyFire, MeleeResolver.ResolveMelee(friendly, settings, new OpenWorld()).Reason);
            HitVerdict inWindow = MeleeResolver.ResolveMelee(hurt, settings, new OpenWorld());
            Assert.Equal(CombatRejectReason.InWindow, inWindow.Reason);
            Assert.True((inWindow.Flags & HitFlags.InWindow) != 0);
        }

        [Fact]
        public void AFrontalBlockScalesTheDamage()
        {
            var settings = new CombatSettings();
            MeleeQuery swing = Swing(settings, 2f);
            // The victim faces the attacker, so the block is frontal. The hit still applies, with
            // reduced damage and the Blocked flag.
            swing.VictimBlocking = true;
            HitVerdict verdict = MeleeResolver.ResolveMelee(swing, settings, new OpenWorld());

            Assert.True((verdict.Flags & HitFlags.Blocked) != 0);
            Assert.True(verdict.Damage < settings.unarmedDamage);
        }

        [Fact]
        public void AReleasedDrawGivesOneShotWithinTheWindow()
        {
            var use = new UseState();
            // A 0.8 s draw on slot 2 with item 7, released at 10.02.
            use.Step(true, 0.8f, 2, 7, UseAction.Draw, 0f, 10.0);
            use.Step(false, 0.02f, 2, 7, UseAction.Draw, 0f, 10.02);

            // Apart from timing, this differs from the accepted take below only in its first
            // argument, 3 instead of the draw's 2, and is refused.
            Assert.False(use.TryTakeShot(3, 7, 10.1, 0.3, out _, out _));
            use.Step(true, 0.5f, 2, 7, UseAction.Draw, 0f, 11.0);
            use.Step(false, 0.02f, 2, 7, UseAction.Draw, 0f, 11.02);
            // A fresh 0.5 s draw released at 11.02 is taken 0.08 s later, inside the 0.3 s window,
            // and reports the 0.5 s hold. A second take of the same release is refused.
            Assert.True(use.TryTakeShot(2, 7, 11.1, 0.3, out UseAction action, out float held));
            Assert.Equal(UseAction.Draw, action);
            Assert.Equal(0.5f, held, 3);
            Assert.False(use.TryTakeShot(2, 7, 11.1, 0.3, out _, out _));
        }

        [Fact]
        public void AShotBeforeTheReleaseTakesTheHoldOnce()
        {
            var use = new UseState();
            // A take while the button is still down returns the 0.6 s hold, and the release that
            // follows gives no second shot.
            use.Step(true, 0.6f, 0, 4, UseAction.Draw, 0f, 5.0);

            Assert.True(use.TryTakeShot(0, 4, 5.0, 0.3, out _, out float held));
            Assert.Equal(0.6f, held, 3);
            use.Step(false, 0.02f, 0, 4, UseAction.Draw, 0f, 5.02);
            Assert.False(use.TryTakeShot(0, 4, 5.05, 0.3, out _, out _));
        }
    }
}
