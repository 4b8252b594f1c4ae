/*
 * Runs a bot avatar's melee fighting when PvP is active, returning motor input each step or false
 * to leave control elsewhere. TryStep advances an internal clock, then gives priority to an eating
 * window, a once-per-second eat-or-equip check, and finally picking, aiming at, clicking and
 * chasing the nearest target. Hit confirmations arrive through a static event subscribed in the
 * constructor; every third damaging hit sets a W-tap window that Chase reads to drop sprint. Click
 * timing runs on the realtime clock, while every other timer uses the accumulated step clock.
 * Reset clears per-engagement state but keeps the counters reported by LogSummary.
 */
using System;
using System.Globalization;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using Unity.Collections;
using UnityEngine;

namespace QuasaVik.Client.Bots
{
    public sealed class BotFighter
    {
        public const string KeyBotFight = "botFight";
        public const string KeyBotCps = "botCps";
        public const string KeyBotGraceProbe = "botGraceProbe";
        public const float DefaultCps = 10f;
        public const float MinCps = 1f;
        public const float MaxCps = 20f;
        /// <summary>
        /// The Gaussian sample is clamped to ±2.5 sigmas, so a jittered interval ranges from 0.375
        /// to 1.625 times the mean.
        /// </summary>
        public const float JitterFraction = 0.25f;
        public const float JitterClampSigmas = 2.5f;
        public const float EngageRadius = 30f;
        public const float ReachMargin = 0.15f;
        public const float CloseDistance = 0.4f;
        public const int WTapEveryHits = 3;
        public const float WTapSeconds = 0.15f;
        public const float EatHungerBelow = 30f;
        public const float EatExtraSeconds = 0.6f;
        public const float GraceProbeIntervalSeconds = 1f;
        public const float GraceProbeRadius = 40f;
        public const float GraceProbeMinRemainingSeconds = 1f;
        public const float InventoryCheckSeconds = 1f;
        public const float StuckSeconds = 1.5f;
        public const float IgnoreTargetSeconds = 3f;
        const string LogCategory = "Bot";
        const float TargetLogSeconds = 2f;
        /// <summary>
        /// Distance to the target's surface must shrink by more than this between one-second checks
        /// to count as progress.
        /// </summary>
        const float ProgressDistance = .3f;

        public float Cps { get; }

        readonly System.Random m_Random;
        readonly CombatClientEvents.HitConfirmHandler m_OnHit;
        readonly float m_Interval;
        readonly bool m_GraceProbe;
        /// <summary>
        /// Sum of non-negative step deltas; all second-based timers except click scheduling compare
        /// against it.
        /// </summary>
        float m_Now;
        float m_NextInventoryCheck;
        float m_NextGraceProbe;
        float m_NextTargetLog;
        ulong m_LoggedTargetId;
        bool m_InReach;
        float m_WTapUntil;
        ulong m_IgnoredId;
        float m_IgnoreUntil;
        ulong m_ChaseId;
        float m_ChaseCheckAt;
        float m_ChaseBest;
        float m_StuckTime;
        int m_Clicks;
        int m_Damaged;
        int m_WTaps;
        int m_GraceProbes;
        /// <summary>
        /// Realtime seconds of the next allowed click; negative infinity lets the first in-reach
        /// step click at once.
        /// </summary>
        double m_NextClick = double.NegativeInfinity;
        float m_EatUntil = -1f;
        /// <summary>
        /// A value of -1 means no eating window is open.
        /// </summary>
        int m_EatSlot = -1;

        public BotFighter(LaunchArguments args, string botName)
        {
            var cps = DefaultCps;
            // A value that cannot be parsed keeps the default; a parsed one is clamped, so 50
            // becomes 20 and 0.5 becomes 1.
            if (args != null && args.HasKey(KeyBotCps) && args.TryGetFloat(KeyBotCps, out var requested))
            {
                cps = Mathf.Clamp(requested, MinCps, MaxCps);
            }
            Cps = cps;
            // Mean seconds between clicks, for example 0.1 at 10 cps.
            m_Interval = 1f / cps;
            m_GraceProbe = args != null && args.HasKey(KeyBotGraceProbe);
            // The same bot name always yields the same jitter sequence, and the XOR gives a seed
            // different from the raw name seed.
            m_Random = new System.Random(BotWanderer.SeedFromName(string.IsNullOrEmpty(botName) ? "bot" : botName) ^ 0x5f3759df);
            // The delegate is kept in a field so that the exact instance subscribed is held by
            // this object.
            m_OnHit = OnHitConfirm;
            CombatClientEvents.HitConfirmReceived += m_OnHit;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Fighter enabled cps={0:0.0} graceProbe={1}", cps, m_GraceProbe ? 1 : 0));
        }

        /// <summary>
        /// Only bot launches qualify, and passing botCps alone is enough to enable fighting.
        /// </summary>
        public static bool IsRequested(LaunchArguments args)
        {
            return args != null && args.IsBot &&
                (args.HasKey(KeyBotFight) || args.HasKey(KeyBotCps));
        }

        /// <summary>
        /// Example with mean 0.1: gaussian 1 gives 0.125, gaussian 3 is clamped to 2.5 and gives
        /// 0.1625, gaussian -5 gives 0.0375, and NaN gives exactly 0.1.
        /// </summary>
        public static float JitteredInterval(float mean, float gaussian)
        {
            var sigma = float.IsNaN(gaussian) ? 0f : Mathf.Clamp(gaussian, -JitterClampSigmas, JitterClampSigmas);
            return Mathf.Max(0f, mean * (1f + JitterFraction * sigma));
        }

        public bool TryStep(float deltaTime, PlayerAvatar avatar, MatchControllerBase match,
            out MotorInput input)
        {
            input = default;
            // The clock advances before any early return, so eat, probe and ignore timers keep
            // running while the bot is idle.
            m_Now += Mathf.Max(0f, deltaTime);
            var combat = PlayerCombat.Local;
            // Only the avatar owned by the local PlayerCombat is driven.
            if (avatar == null || match == null || combat == null || combat.Avatar != avatar)
            {
                return false;
            }
            var settings = combat.Settings;
            avatar.TryGetComponent(out PlayerInventory inventory);
            // Clearing reach here makes the first click after PvP starts reschedule from the
            // current time rather than from a stale time.
            if (!match.IsPvpActive)
            {
                m_InReach = false;
                if (m_GraceProbe)
                {
                    RunGraceProbe(avatar, match, combat, settings);
                }
                return false;
            }

            var yaw = avatar.transform.eulerAngles.y;
            // While an eating window is open, the bot neither attacks nor moves.
            if (UpdateEating(avatar, inventory, yaw, out input))
            {
                return true;
            }
            if (inventory != null && m_Now >= m_NextInventoryCheck)
            {
                m_NextInventoryCheck = m_Now + InventoryCheckSeconds;
                // Hunger takes precedence over weapon choice; the weapon is re-checked once eating
                // ends.
                if (!TryStartEating(avatar, inventory))
                {
                    EquipBestWeapon(inventory, settings.damageWindowSeconds);
                }
            }

            var target = PickTarget(avatar, out var planar);
            if (target == null)
            {
                m_InReach = false;
                m_ChaseId = 0;
                return false;
            }
            LogTarget(target, planar);

            var eye = BotCombatSense.Eye(avatar, settings);
            var capsule = BotCombatSense.Capsule(target, settings);
            var surface = capsule.SurfaceDistance(eye);
            var range = BotCombatSense.Reach(inventory, settings);
            BotCombatSense.Aim(eye, capsule.Center, out var yawTo, out var pitchTo);
            // The target's surface must be within reach minus the margin and visible along the
            // aim; with a reach of 3 it must be at most 2.85 away.
            var inReach = surface <= range - ReachMargin && InSight(avatar, eye, capsule, yawTo, pitchTo, range, settings);
            if (inReach)
            {
                // ClickWhenDue reads the previous step's reach flag, so it must run before the
                // flag is overwritten below.
                ClickWhenDue(combat, target, yawTo, pitchTo);
            }
            m_InReach = inReach;
            // Chasing continues while in reach; Chase itself stops forward movement once the bot
            // is close.
            input = Chase(target, surface, yawTo);
            return true;
        }

        /// <summary>
        /// Click counters, the step clock, the stuck time and the ignore expiry are not cleared
        /// here.
        /// </summary>
        public void Reset()
        {
            m_InReach = false;
            m_NextClick = double.NegativeInfinity;
            m_EatUntil = -1f;
            m_EatSlot = -1;
            m_WTapUntil = 0f;
            m_IgnoredId = 0;
            m_ChaseId = 0;
            m_LoggedTargetId = 0;
            m_NextGraceProbe = 0f;
        }

        public void LogSummary()
        {
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Fight summary clicks={0} hits={1} wtaps={2} graceProbes={3}", m_Clicks, m_Damaged, m_WTaps, m_GraceProbes));
        }

        /// <summary>
        /// The melee hit test finds the struck point along the aim ray, then sight is checked from
        /// the eye to that point using the bot's capsule height, or 0 without a motor.
        /// </summary>
        static bool InSight(PlayerAvatar avatar, Vector3 eye, in CombatCapsule capsule, float aimYaw, float aimPitch, float reach, CombatSettings settings)
        {
            var hit = MeleeHitTest.Evaluate(eye, CombatGeometry.AimDirection(aimYaw, aimPitch), in capsule, reach, settings);
            var motor = avatar.Motor;
            var height = motor != null ? motor.Settings.capsuleHeight : 0f;
            return CombatSightPhysics.CanSee(eye, avatar.RenderPosition, height, hit.Point, in capsule);
        }

        PlayerAvatar PickTarget(PlayerAvatar avatar, out float planar)
        {
            var target = BotCombatSense.Nearest(avatar, EngageRadius, out planar);
            // An ignored nearest target yields null rather than the next nearest, so the bot idles
            // until the ignore expires.
            return target != null && target.NetworkObjectId == m_IgnoredId && m_Now < m_IgnoreUntil ? null : target;
        }

        /// <summary>
        /// Beyond CloseDistance the bot walks forward along the aim heading, sprinting except
        /// during a W-tap and jumping when stuck; closer than that it stands still facing the
        /// target.
        /// </summary>
        MotorInput Chase(PlayerAvatar target, float surface, float heading)
        {
            MotorButtons buttons = 0;
            var lateral = Vector2.zero;
            if (surface > CloseDistance)
            {
                lateral = Vector2.up;
                if (m_Now >= m_WTapUntil)
                {
                    buttons |= MotorButtons.Sprint;
                }
                if (UpdateStuck(target.NetworkObjectId, surface))
                {
                    buttons |= MotorButtons.Jump;
                }
            }
            else
            {
                m_StuckTime = 0f;
            }
            return new MotorInput(lateral, heading, buttons);
        }

        /// <summary>
        /// Progress is sampled once per second per target. For example, starting at 5: at 1 s the
        /// distance is 4.8, no better than 4.7, so stuck time is 1 and no jump; at 2 s it is 2, so
        /// the bot jumps; at 3 s the target is ignored for 3 seconds.
        /// </summary>
        bool UpdateStuck(ulong targetId, float surface)
        {
            if (targetId != m_ChaseId)
            {
                // A new target starts a fresh baseline, so switching targets never counts as being
                // stuck.
                m_ChaseId = targetId;
                m_ChaseBest = surface;
                m_ChaseCheckAt = m_Now + 1f;
                m_StuckTime = 0f;
                return false;
            }
            if (m_Now < m_ChaseCheckAt)
            {
                return false;
            }
            m_ChaseCheckAt = m_Now + 1f;
            if (surface < m_ChaseBest - ProgressDistance)
            {
                m_ChaseBest = surface;
                m_StuckTime = 0f;
                return false;
            }
            // The best distance still tightens on small gains, so slow creeping eventually has to
            // beat a closer baseline.
            m_ChaseBest = Mathf.Min(m_ChaseBest, surface);
            m_StuckTime += 1f;
            if (m_StuckTime >= 3f)
            {
                m_IgnoredId = targetId;
                m_IgnoreUntil = m_Now + 3f;
                // Clearing the chase id makes the next sighting of this target start a new
                // baseline.
                m_ChaseId = 0;
                return false;
            }
            return m_StuckTime >= StuckSeconds;
        }

        void LogTarget(PlayerAvatar target, float planar)
        {
            // The target is logged only when it changes; for an unchanged target the timer is just
            // refreshed.
            if (target.NetworkObjectId == m_LoggedTargetId && m_Now < m_NextTargetLog)
            {
                return;
            }
            var changed = target.NetworkObjectId != m_LoggedTargetId;
            m_LoggedTargetId = target.NetworkObjectId;
            m_NextTargetLog = m_Now + TargetLogSeconds;
            if (changed)
            {
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Fight target={0} dist={1:0.0}", target.Name, planar));
            }
        }

        void ClickWhenDue(PlayerCombat combat, PlayerAvatar target, float yaw, float pitch)
        {
            // Clicks are paced on realtime seconds and stamped with the same value for the attack
            // request.
            var now = Time.realtimeSinceStartupAsDouble;
            // When reach is newly regained and the schedule is in the past, it restarts from now,
            // so no backlog of clicks is fired.
            if (!m_InReach && m_NextClick < now)
            {
                m_NextClick = now;
            }
            if (now < m_NextClick)
            {
                return;
            }
            if (combat.RequestAttack(target.NetworkObjectId, yaw, pitch, now, out _))
            {
                m_Clicks++;
            }
            // The schedule advances even when the request is refused. The lower bound caps owed
            // time at one interval: with interval 0.1, next 1.00 and now 1.30, the next click is
            // due at 1.20 rather than 1.10, and at most one click happens per step.
            m_NextClick = Math.Max(m_NextClick + JitteredInterval(m_Interval, NextGaussian()), now - m_Interval);
        }

        void OnHitConfirm(in HitConfirm message)
        {
            if ((message.Flags & HitFlags.Damaged) == 0)
            {
                return;
            }
            m_Damaged++;
            // Every third damaging hit triggers a W-tap. Confirms without Damaged are not
            // counted as hits.
            if (m_Damaged % WTapEveryHits == 0)
            {
                // The event can arrive between steps, so the window is measured from the last
                // step's clock.
                m_WTapUntil = m_Now + WTapSeconds;
                m_WTaps++;
            }
        }

        void RunGraceProbe(PlayerAvatar avatar, MatchControllerBase match, PlayerCombat combat, CombatSettings settings)
        {
            // The negated comparison also skips probing when the remaining phase time is NaN.
            if (m_Now < m_NextGraceProbe || match.IsMovementFrozen || !match.IsMatchRunning ||
                !(match.PhaseEndTime.Value - ClientContext.ServerTime > GraceProbeMinRemainingSeconds))
            {
                return;
            }
            var target = BotCombatSense.Nearest(avatar, GraceProbeRadius, out var planar);
            if (target == null)
            {
                return;
            }
            // The interval starts only once a target exists, so a search with no one in range is
            // retried on the next step.
            m_NextGraceProbe = m_Now + GraceProbeIntervalSeconds;
            var eye = BotCombatSense.Eye(avatar, settings);
            BotCombatSense.Aim(eye, BotCombatSense.Capsule(target, settings).Center, out var yaw, out var pitch);
            // This attacks during non-PvP time and counts only the requests that the combat
            // component accepts.
            if (combat.RequestAttack(target.NetworkObjectId, yaw, pitch, Time.realtimeSinceStartupAsDouble, out _))
            {
                m_GraceProbes++;
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Grace probe target={0} dist={1:0.0}", target.Name, planar));
            }
        }

        float NextGaussian()
        {
            // Box–Muller transform; taking 1 minus NextDouble keeps u1 in (0, 1], so the logarithm
            // never receives zero.
            var u1 = 1.0 - m_Random.NextDouble();
            var u2 = m_Random.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }

        static void EquipBestWeapon(PlayerInventory inventory, float damageWindowSeconds)
        {
            var catalog = inventory.Catalog;
            if (catalog == null)
            {
                return;
            }
            var best = BestMeleeSlot(inventory, catalog, damageWindowSeconds);
            // A selection is requested only when a better slot differs from the current one, which
            // avoids repeating requests every second.
            if (best >= 0 && best != inventory.SelectedHotbar.Value)
            {
                inventory.RequestSelectHotbar(best);
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Fight equip slot={0} item={1}", best, catalog.Get(inventory.GetSlot(best).itemId).id));
            }
        }

        /// <summary>
        /// Each hotbar slot is compared against the best so far, with empty slots passing a null
        /// definition; the result is -1 when no slot wins.
        /// </summary>
        static int BestMeleeSlot(PlayerInventory inventory, ItemDatabase catalog, float damageWindowSeconds)
        {
            if (inventory == null || catalog == null)
            {
                return -1;
            }
            var best = -1;
            ItemDefinition bestDef = null;
            for (var i = 0; i < InventoryLayout.HotbarSize; i++)
            {
                var stack = inventory.GetSlot(i);
                var def = stack.IsEmpty ? null : catalog.Get(stack.itemId);
                if (WeaponScore.IsBetterMelee(def, bestDef, damageWindowSeconds))
                {
                    best = i;
                    bestDef = def;
                }
            }
            return best;
        }

        bool TryStartEating(PlayerAvatar avatar, PlayerInventory inventory)
        {
            var vitals = avatar.Vitals;
            var catalog = inventory.Catalog;
            // Hunger must be strictly below 30; a missing vitals component or catalog skips
            // eating.
            if (vitals == null || catalog == null || !(vitals.Hunger.Value < EatHungerBelow))
            {
                return false;
            }
            for (var i = 0; i < InventoryLayout.HotbarSize; i++)
            {
                var stack = inventory.GetSlot(i);
                var def = stack.IsEmpty ? null : catalog.Get(stack.itemId);
                // The first hotbar slot holding food that eats and restores hunger is chosen.
                if (def == null || UseRules.ActionFor(def) != UseAction.Eat || def.food.hungerRestore <= 0f)
                {
                    continue;
                }
                if (i != inventory.SelectedHotbar.Value)
                {
                    inventory.RequestSelectHotbar(i);
                }
                m_EatSlot = i;
                // The window is the consume time plus 0.6 seconds; for example, 1.6 seconds of
                // consuming gives 2.2.
                m_EatUntil = m_Now + Mathf.Max(0f, def.food.consumeSeconds) + EatExtraSeconds;
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Fight eat slot={0} item={1} hunger={2:0}", i, def.id, vitals.Hunger.Value));
                return true;
            }
            return false;
        }

        bool UpdateEating(PlayerAvatar avatar, PlayerInventory inventory, float yaw, out MotorInput input)
        {
            input = default;
            if (m_EatSlot < 0)
            {
                return false;
            }
            if (inventory == null || m_Now >= m_EatUntil || inventory.GetSlot(m_EatSlot).IsEmpty)
            {
                m_EatSlot = -1;
                m_EatUntil = -1f;
                // Zeroing the check time makes the next step re-run the eat-or-equip check at
                // once, so the bot can eat again or re-equip its weapon.
                m_NextInventoryCheck = 0f;
                return false;
            }
            // Use is held only after the slot selection has taken effect, so the bot never uses
            // whatever item was held before.
            var buttons = inventory.SelectedHotbar.Value == m_EatSlot ? MotorButtons.Use : (MotorButtons)0;
            input = new MotorInput(Vector2.zero, yaw, buttons);
            return true;
        }
    }
}
