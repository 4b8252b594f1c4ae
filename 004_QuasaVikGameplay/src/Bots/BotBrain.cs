/*
 * Server-side bot controller that turns match state into one MotorInput per call of
 * ReadServerBotInput for the avatar it sits on. At a rate set by the difficulty profile, Decide
 * gathers enemies, zone, healing and food slots, teammate and chest targets into a
 * BotDecisionContext and lets BotUtility.Choose pick an action. The Set* methods switch into that
 * action, and the matching Step* method drives each tick in between. Movement goes through Steer,
 * which tracks progress and jumps, sidesteps and finally gives up when stuck. Attacks, slot
 * selection and container takes are sent straight to PlayerCombat and PlayerInventory, while
 * ranged draw and eating are held as the Use button. A step that can no longer continue sets Idle
 * and zeroes m_NextDecision so the next call decides again.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Interaction;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using QuasaVik.Networking.Allocated;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Bots
{
    /// <summary>
    /// ReadServerBotInput returns idle input unless the avatar is server-side, spawned and alive,
    /// so no bot logic runs on clients. As IInventoryObserver it receives the container snapshots
    /// and slot deltas that feed the loot step.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerAvatar))]
    [RequireComponent(typeof(PlayerMotor))]
    [RequireComponent(typeof(PlayerCombat))]
    [RequireComponent(typeof(PlayerInventory))]
    public sealed class BotBrain :
        MonoBehaviour,
        IServerBotMotorSource,
        IInventoryObserver
    {
        private const string LogCategory = "BotAI";
        /// <summary>
        /// Sight range passed to BotPerception.NearestEnemy while PvP is active.
        /// </summary>
        private const float EnemySenseRadius = 55f;
        /// <summary>
        /// A chest is offered to the chooser only when no enemy is known or the enemy is farther
        /// than this: an enemy at 15 hides a chest, one at 25 does not.
        /// </summary>
        private const float FightPriorityRadius = 20f;
        /// <summary>
        /// Range for the hearing fallback, used only once no enemy is seen or remembered.
        /// </summary>
        private const float CombatHearingRadius = 28f;
        /// <summary>
        /// From this surface distance outward, a visible enemy is shot with the best ranged weapon
        /// before melee is considered.
        /// </summary>
        private const float RangedPreferredDistance = 6f;
        private const float FleeDistance = 14f;
        /// <summary>
        /// Used both to decide that the bot is outside the play area and to pull flee targets
        /// inside its edge.
        /// </summary>
        private const float ZoneMargin = 1.25f;
        /// <summary>
        /// Counted from m_TargetSince; when it runs out the chest is abandoned and marked as
        /// visited.
        /// </summary>
        private const float LootVisitSeconds = 18f;
        private const float InteractRetrySeconds = 0.35f;
        private const float TakeIntervalSeconds = 0.12f;
        /// <summary>
        /// Every ProgressWindowSeconds Steer checks for planar movement of at least
        /// ProgressDistance; each failed window adds to the stuck time, which triggers jumping at 2
        /// s and abandoning the action at 7 s.
        /// </summary>
        private const float ProgressWindowSeconds = 1f;
        private const float ProgressDistance = 0.2f;
        private const float JumpAfterStuckSeconds = 2f;
        private const float AbandonAfterStuckSeconds = 7f;
        private const float PatrolChangeSeconds = 7f;
        /// <summary>
        /// Looked up by string id in the item catalog when the duel loadout is granted.
        /// </summary>
        private const string DuelWeaponId = "steel_sword";

        private PlayerAvatar m_Avatar;
        private PlayerMotor m_Motor;
        private PlayerCombat m_Combat;
        private PlayerInventory m_Inventory;
        private BotNavigator m_Navigator;
        private BotDifficultyProfile m_Profile;
        private BotAction m_Action;
        /// <summary>
        /// May be an enemy that is only remembered or heard; fight and flee work from
        /// m_LastKnownEnemyPosition, not the enemy's live position.
        /// </summary>
        private PlayerAvatar m_Enemy;
        private PlayerAvatar m_Teammate;
        /// <summary>
        /// m_Container is the chest being approached; m_OpenContainer is set only by
        /// OnContainerOpened, and StepLoot treats the target as open when both refer to the same
        /// object.
        /// </summary>
        private LootContainer m_Container;
        private LootContainer m_OpenContainer;
        /// <summary>
        /// Private copy of the open container's slots, kept current by slot deltas that carry a
        /// matching m_ViewGeneration.
        /// </summary>
        private ItemStack[] m_ViewSlots;
        private ushort m_ViewGeneration;
        /// <summary>
        /// One bit per container slot that already had a take sent, so only the first 32 slots can
        /// ever be taken.
        /// </summary>
        private uint m_TriedSlots;
        /// <summary>
        /// NetworkObjectIds of finished chests; entries are only added, so this bot never returns
        /// to a chest it has finished with.
        /// </summary>
        private readonly HashSet<ulong> m_VisitedContainers = new();
        /// <summary>
        /// All times below are in the same seconds as now in ReadServerBotInput; setting
        /// m_NextDecision to 0 forces a decision on the next call.
        /// </summary>
        private double m_NextDecision;
        private double m_ReactAt;
        private double m_NextAttack;
        private double m_NextInteract;
        private double m_NextTake;
        private double m_TargetSince;
        private double m_NextPatrolChange;
        private double m_EnemyMemoryUntil;
        private Vector3 m_LastKnownEnemyPosition;
        private bool m_EnemyVisible;
        private Vector3 m_PlayAreaCenter;
        private float m_PlayAreaRadius;
        /// <summary>
        /// Item id and count of the consumable slot at the moment eating began; a smaller count
        /// later means one item was used.
        /// </summary>
        private ushort m_ConsumableItem;
        private int m_ConsumableSlot = -1;
        private int m_ConsumableCount;
        private double m_ConsumeUntil;
        /// <summary>
        /// Ranged draw state: while m_RangedDrawing holds, Use is held until m_RangedReleaseAt.
        /// </summary>
        private bool m_RangedDrawing;
        private double m_RangedReleaseAt;
        private byte m_RangedSequence;
        private Vector3 m_PatrolTarget;
        private Vector3 m_ProgressOrigin;
        private double m_NextProgressCheck;
        private float m_StuckSeconds;
        /// <summary>
        /// Grows with each new patrol target so the patrol angle steps around the circle.
        /// </summary>
        private int m_PatrolStep;
        private byte m_AttackSequence;
        /// <summary>
        /// Per-bot value that varies aim jitter, decision stagger, flee direction, patrol angle and
        /// sidestep side between bots.
        /// </summary>
        private int m_Seed;
        private bool m_Initialized;
        private bool m_DecisionClockStarted;
        private bool m_DuelLoadoutAttempted;

        /// <summary>
        /// Fight step: checks the enemy is still valid, builds the enemy hitbox at its last known
        /// position, tries a ranged shot at range, else picks the best melee slot, attacks when in
        /// reach, and stands turning when close or not yet reacting, otherwise walks toward the
        /// enemy.
        /// </summary>
        private MotorInput StepFight(
            MatchControllerBase match,
            double now,
            float dt,
            float yaw)
        {
            // The enemy is dropped when despawned, dead, or when the match rules deny melee damage
            // against it, and the next call re-decides.
            if (m_Enemy == null || !m_Enemy.IsSpawned || !m_Enemy.IsAlive.Value ||
                match.ServerCanHarm(
                    m_Avatar.PlayerClientId.Value,
                    m_Enemy.PlayerClientId.Value,
                    DamageType.Melee) != DamageVerdict.Allow)
            {
                m_Enemy = null;
                m_Action = BotAction.Idle;
                m_NextDecision = 0;
                return MotorInput.Idle(yaw);
            }
            Vector3 self = m_Motor.State.Position;
            Vector3 targetFeet = m_LastKnownEnemyPosition;
            CombatSettings settings = m_Combat.Settings;
            // Enemies without a motor use a 1.8 tall, 0.35 radius capsule.
            float height = m_Enemy.Motor != null
                ? m_Enemy.Motor.Settings.capsuleHeight
                : 1.8f;
            float radiusUnity = m_Enemy.Motor != null
                ? m_Enemy.Motor.Settings.capsuleRadius
                : 0.35f;
            CombatCapsule targetCapsule = CombatCapsule.FromFeet(
                targetFeet,
                height,
                radiusUnity,
                settings.hitboxInflate);
            Vector3 eye = self + Vector3.up * settings.eyeHeight;
            // Distance runs from this bot's eye to the surface of the inflated enemy capsule, so
            // it can be compared directly with weapon reach.
            float distance = targetCapsule.SurfaceDistance(eye);
            MeleeWeapon weapon = MeleeWeapon.For(HeldDefinition(), settings);
            Aim(eye, targetCapsule.Center, out float aimYaw, out float directPitch);
            bool reactionReady = now >= m_ReactAt;
            // A false result from TryStepRanged (no usable bow or ammo, or the held item is not
            // ranged) falls through to melee in the same tick.
            if (reactionReady && m_EnemyVisible &&
                distance >= RangedPreferredDistance &&
                TryStepRanged(now, dt, yaw, aimYaw, directPitch, out MotorInput rangedInput))
            {
                return rangedInput;
            }
            // Any draw in progress is discarded whenever the fight falls to melee, so a later shot
            // starts a fresh draw timer.
            CancelRangedDraw();
            int bestSlot = BestMeleeHotbar(
                m_Inventory.ServerModel,
                m_Inventory.Catalog,
                settings.damageWindowSeconds);
            EnsureSelected(bestSlot);
            // Reach is read again after EnsureSelected so it follows the slot that is now meant to
            // be held.
            weapon = MeleeWeapon.For(HeldDefinition(), settings);
            if (reactionReady && m_EnemyVisible && distance <= weapon.Reach &&
                now >= m_NextAttack)
            {
                // Deterministic sine of time and seed, scaled so the error sweeps within plus or
                // minus AimErrorDegrees; pitch gets 35 percent of it, e.g. 4 degrees of error
                // gives up to 4 in yaw and 1.4 in pitch.
                float jitter = Mathf.Sin((float)(now * 2.173 + unchecked((uint)m_Seed) * 0.0001)) *
                    m_Profile.AimErrorDegrees;
                SubmitAttack(m_Enemy, aimYaw + jitter, directPitch + jitter * 0.35f, now);
                // Click rate: 5 clicks per second schedules the next swing 0.2 s later; rates
                // below 1 are treated as one per second.
                m_NextAttack = now + 1.0 / Math.Max(1f, m_Profile.ClicksPerSecond);
            }
            // The bot stops and only turns, at most TurnDegreesPerSecond times dt, while reaction
            // is pending or it is within the larger of 0.8 and 72 percent of reach: reach 3 stops
            // at 2.16, reach 1 at 0.8.
            if (!reactionReady || distance <= Mathf.Max(0.8f, weapon.Reach * 0.72f))
            {
                float turn = Mathf.MoveTowardsAngle(yaw, aimYaw,
                    m_Profile.TurnDegreesPerSecond * Mathf.Max(0f, dt));
                return MotorInput.Idle(turn);
            }
            // Otherwise it walks toward the last known feet position, sprinting only while farther
            // than 4.
            return Steer(
                targetFeet,
                now,
                dt,
                yaw,
                distance > 4f);
        }

        /// <summary>
        /// Plan and apply one drawn-bow step. Charge is held as a motor button
        /// and the release is submitted as a ranged intent.
        /// </summary>
        private bool TryStepRanged(
            double now,
            float dt,
            float yaw,
            float aimYaw,
            float directPitch,
            out MotorInput input)
        {
            input = default;
            // A negative slot means no ranged weapon with usable ammo is on the hotbar.
            int bestSlot = BestRangedHotbar(m_Inventory.ServerModel, m_Inventory.Catalog);
            if (bestSlot < 0)
            {
                CancelRangedDraw();
                return false;
            }
            // Switching weapons takes this whole tick: the draw restarts, selection is requested
            // and true is returned so the caller does not also try melee.
            if (m_Inventory.SelectedHotbar.Value != bestSlot)
            {
                CancelRangedDraw();
                m_Inventory.ServerExecuteSelect(bestSlot);
                input = MotorInput.Idle(yaw);
                return true;
            }
            ItemStack held = m_Inventory.ServerModel.Get(bestSlot);
            ItemDefinition definition = m_Inventory.Catalog.Get(held.itemId);
            // The caller cancels the draw after this false result.
            if (definition == null || !definition.weapon.IsRanged)
            {
                return false;
            }
            // Turning is limited by the profile's turn rate and wrapped into 0 to 360.
            float turnedYaw = Mathf.Repeat(Mathf.MoveTowardsAngle(yaw, aimYaw,
                m_Profile.TurnDegreesPerSecond * Mathf.Max(0f, dt)), 360f);
            // Aims from the eye at a point 0.9 above the enemy's last known feet, using the
            // weapon's gravity when it is positive and the combat settings' gravity otherwise,
            // with the direct pitch as fallback.
            float ballisticPitch = BallisticPitch(
                m_Motor.State.Position + Vector3.up * m_Combat.Settings.eyeHeight,
                m_LastKnownEnemyPosition + Vector3.up * 0.9f,
                definition.weapon.projectileSpeed,
                definition.weapon.projectileGravity > 0f
                    ? definition.weapon.projectileGravity
                    : m_Combat.Settings.projectileGravity,
                directPitch);
            // During cooldown the bot only turns toward the target.
            if (now < m_NextAttack)
            {
                input = MotorInput.Idle(turnedYaw);
                return true;
            }
            // A new draw releases after max(0.05, drawSeconds) plus hesitation: a 0.8 s draw with
            // 0.2 s hesitation fires 1.0 s later.
            if (!m_RangedDrawing)
            {
                m_RangedDrawing = true;
                float draw = Mathf.Max(0f, definition.weapon.drawSeconds);
                m_RangedReleaseAt = now + Mathf.Max(0.05f, draw) +
                    m_Profile.HesitationSeconds;
            }
            // While drawing, Use is held as a motor button so the motor charges the bow.
            if (now < m_RangedReleaseAt)
            {
                input = new MotorInput(Vector2.zero, turnedYaw, MotorButtons.Use);
                return true;
            }
            // The shot uses the full target yaw, not the turn-limited view yaw, together with the
            // ballistic pitch; slot and item id identify the bow that fires.
            var intent = new RangedIntent
            {
                Seq = ++m_RangedSequence,
                ViewTimeMs = CombatWire.EncodeViewTime(now),
                Yaw = MotorQuantization.QuantizeYaw(aimYaw),
                Pitch = CombatWire.QuantizePitch(ballisticPitch),
                Slot = (byte)bestSlot,
                HeldItemNetId = held.itemId
            };
            m_Combat.ServerSubmitRanged(in intent);
            m_RangedDrawing = false;
            // Next shot waits for the weapon cooldown or the click interval, whichever is longer:
            // cooldown 1.2 at 2 clicks per second gives 1.2 s.
            m_NextAttack = now + Math.Max(
                definition.weapon.cooldown,
                1.0 / Math.Max(1f, m_Profile.ClicksPerSecond));
            input = MotorInput.Idle(turnedYaw);
            return true;
        }

        private void CancelRangedDraw()
        {
            m_RangedDrawing = false;
            m_RangedReleaseAt = 0;
        }

        /// <summary>
        /// Sends one melee swing at a chosen target; the byte sequence number wraps after 255, and
        /// view and click times are both encoded from the same server time.
        /// </summary>
        private void SubmitAttack(
            PlayerAvatar target,
            float yaw,
            float pitch,
            double now)
        {
            var intent = new AttackIntent
            {
                Seq = ++m_AttackSequence,
                ViewTimeMs = CombatWire.EncodeViewTime(now),
                Yaw = MotorQuantization.QuantizeYaw(yaw),
                Pitch = CombatWire.QuantizePitch(pitch),
                TargetId = target.NetworkObjectId,
                ClickTimeMs = CombatWire.EncodeClickTime(now),
                Flags = 0
            };
            m_Combat.ServerSubmitAttack(in intent);
        }

        /// <summary>
        /// Yaw comes from Atan2(x, z), so 0 faces +Z and 90 faces +X, and it falls back to 0 when
        /// the point is straight above or below. Pitch is negated so looking up is negative: a
        /// point 1 up and 1 ahead gives -45. It is clamped to plus or minus 89.
        /// </summary>
        private static void Aim(Vector3 eye, Vector3 point,
            out float yaw, out float pitch)
        {
            Vector3 delta = point - eye;
            float horizontal = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            yaw = horizontal > 0.0001f
                ? Mathf.Repeat(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 360f)
                : 0f;
            pitch = Mathf.Clamp(
                -Mathf.Atan2(delta.y, Mathf.Max(0.0001f, horizontal)) * Mathf.Rad2Deg,
                -89f,
                89f);
        }

        /// <summary>
        /// Lower root of flat-fire arrow ballistics, negated so that upward
        /// pitch is negative. Returns the clamped <paramref name="fallback"/>
        /// when no solution exists.
        /// </summary>
        public static float BallisticPitch(Vector3 origin, Vector3 target, float speed,
            float gravity, float fallback)
        {
            Vector3 delta = target - origin;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            float safeSpeed = Mathf.Max(0f, speed);
            float safeGravity = Mathf.Max(0f, gravity);
            // No horizontal distance, speed or gravity leaves no solvable arc, so the fallback is
            // used.
            if (horizontal <= 0.001f || safeSpeed <= 0.001f || safeGravity <= 0.001f)
            {
                return Mathf.Clamp(fallback, -89f, 89f);
            }
            float speedSquared = safeSpeed * safeSpeed;
            // Discriminant of the projectile equation v^4 - g(g x^2 + 2 y v^2); negative means the
            // target is out of range at this speed.
            float root = speedSquared * speedSquared - safeGravity *
                (safeGravity * horizontal * horizontal + 2f * delta.y * speedSquared);
            // Written as !(root >= 0) so NaN also falls back, together with infinity.
            if (!(root >= 0f) || float.IsInfinity(root))
            {
                return Mathf.Clamp(fallback, -89f, 89f);
            }
            // Lower angle tan = (v^2 - sqrt(root)) / (g x): with v 20, g 10, x 20, y 0 the root is
            // 120000 and the angle is 15 degrees, returned as -15.
            float positiveRise = Mathf.Atan((speedSquared - Mathf.Sqrt(root)) /
                (safeGravity * horizontal));
            return Mathf.Clamp(-positiveRise * Mathf.Rad2Deg, -89f, 89f);
        }

        private void Decide(MatchControllerBase match, double now)
        {
            // Kept so a change of target can be spotted after perception runs.
            PlayerAvatar previousEnemy = m_Enemy;
            float enemyDistance = float.MaxValue;
            // Sight is checked only while PvP is active; otherwise no enemy is seen.
            PlayerAvatar visibleEnemy = match.IsPvpActive
                ? BotPerception.NearestEnemy(
                    m_Avatar,
                    match,
                    m_Combat.Settings,
                    EnemySenseRadius,
                    out enemyDistance)
                : null;
            m_EnemyVisible = visibleEnemy != null;
            // A seen enemy replaces any remembered one and restarts memory for MemorySeconds.
            if (visibleEnemy != null)
            {
                m_Enemy = visibleEnemy;
                m_LastKnownEnemyPosition = ServerPosition(visibleEnemy);
                m_EnemyMemoryUntil = now + m_Profile.MemorySeconds;
            }
            else if (m_Enemy == null || !m_Enemy.IsSpawned || !m_Enemy.IsAlive.Value ||
                     now > m_EnemyMemoryUntil)
            {
                m_Enemy = null;
                if (match.IsPvpActive)
                {
                    PlayerAvatar heardEnemy = BotPerception.HeardEnemy(
                        m_Avatar,
                        match,
                        CombatHearingRadius,
                        now - m_Profile.MemorySeconds,
                        out Vector3 where,
                        out double heardAt);
                    if (heardEnemy != null)
                    {
                        m_Enemy = heardEnemy;
                        m_LastKnownEnemyPosition = where;
                        m_EnemyMemoryUntil = heardAt + m_Profile.MemorySeconds;
                        enemyDistance = BotPerception.PlanarDistance(
                            m_Motor.State.Position,
                            where);
                    }
                }
            }
            else
            {
                // A remembered enemy still in memory is measured at its last known position.
                enemyDistance = BotPerception.PlanarDistance(
                    m_Motor.State.Position,
                    m_LastKnownEnemyPosition);
            }

            // Also stores the play area center and radius in fields that AvoidZone steers toward;
            // without a play area the bot never counts as outside.
            bool outsideZone = match.TryGetPlayArea(
                out m_PlayAreaCenter,
                out m_PlayAreaRadius) &&
                               BotUtility.OutsidePlayArea(
                                   m_Motor.State.Position,
                                   m_PlayAreaCenter,
                                   m_PlayAreaRadius,
                                   ZoneMargin);
            // Healing and food slots are rescanned each decision, so using up a stack is noticed.
            int healingSlot = BestConsumableHotbar(
                m_Inventory.ServerModel,
                m_Inventory.Catalog,
                healing: true);
            int foodSlot = BestConsumableHotbar(
                m_Inventory.ServerModel,
                m_Inventory.Catalog,
                healing: false);
            m_Teammate = BotPerception.NearestTeammate(
                m_Avatar,
                match,
                out float teammateDistance);
            LootContainer loot = null;
            // A new chest is looked for when world interaction is allowed and the bot is not
            // already looting a valid target; otherwise the current target is kept if it is still
            // valid. Since validity includes the gate, turning interaction off leaves no loot
            // target.
            if (LootMatchGate.WorldInteractionAllowed &&
                (m_Action != BotAction.Loot || !IsContainerTargetValid()))
                loot = NearestUnvisitedChest();
            else if (IsContainerTargetValid()) loot = m_Container;
            // With no vitals or a zero maximum, health and hunger count as full.
            float healthFraction = m_Avatar.Vitals != null && m_Avatar.Vitals.MaxHealth > 0f
                ? m_Avatar.Vitals.ServerHealth / m_Avatar.Vitals.MaxHealth
                : 1f;
            float hungerFraction = m_Avatar.Vitals != null && m_Avatar.Vitals.MaxHunger > 0f
                ? m_Avatar.Vitals.Hunger.Value / m_Avatar.Vitals.MaxHunger
                : 1f;
            var context = new BotDecisionContext
            {
                OutsidePlayArea = outsideZone,
                HasEnemy = m_Enemy != null,
                EnemyVisible = m_EnemyVisible,
                EnemyDistance = enemyDistance,
                HealthFraction = healthFraction,
                HungerFraction = hungerFraction,
                HasHealing = healingSlot >= 0,
                HasFood = foodSlot >= 0,
                HasLootTarget = loot && (m_Enemy == null || enemyDistance > FightPriorityRadius),
                HasTeammate = m_Teammate != null,
                TeammateDistance = teammateDistance
            };
            BotAction selected = BotUtility.Choose(in context);
            switch (selected)
            {
                case BotAction.Fight:
                case BotAction.Flee:
                    // Setting Idle when the target changed makes SetEnemyAction run again, so the
                    // new target gets a fresh reaction delay and progress reset.
                    if (previousEnemy != m_Enemy)
                        m_Action = BotAction.Idle;
                    SetEnemyAction(selected, now);
                    break;
                case BotAction.Heal:
                    SetConsumable(BotAction.Heal, healingSlot, now);
                    break;
                case BotAction.Eat:
                    SetConsumable(BotAction.Eat, foodSlot, now);
                    break;
                case BotAction.Loot:
                    // The container is set only when it changed or looting was not active, so
                    // repeated decisions do not restart m_TargetSince and stretch the visit limit.
                    if (loot && (m_Container != loot || m_Action != BotAction.Loot))
                        SetContainer(loot, now);
                    break;
                default:
                    SetSimpleAction(selected, now);
                    break;
            }
        }

        /// <summary>
        /// Entering fight or flee: repeating the current action does nothing so its reaction timer
        /// keeps running. A switch closes any open container, stops drawing or eating, and delays
        /// reaction by reaction plus hesitation seconds.
        /// </summary>
        private void SetEnemyAction(BotAction action, double now)
        {
            if (m_Action == action)
            {
                return;
            }
            CloseContainer();
            CancelUseAction();
            m_Container = null;
            m_Action = action;
            m_TargetSince = now;
            m_ReactAt = now + m_Profile.ReactionSeconds + m_Profile.HesitationSeconds;
            ResetProgress(now);
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "{0} bot={1} target={2}", action, m_Avatar.Name,
                m_Enemy != null ? m_Enemy.Name : "memory"));
        }

        /// <summary>
        /// Entering loot drops the enemy target and waits only the reaction time before the first
        /// open attempt.
        /// </summary>
        private void SetContainer(LootContainer container, double now)
        {
            CloseContainer();
            m_Enemy = null;
            m_Container = container;
            m_Action = BotAction.Loot;
            m_TargetSince = now;
            m_ReactAt = now + m_Profile.ReactionSeconds;
            ResetProgress(now);
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Loot bot={0} target={1}", m_Avatar.Name, container.NetworkObjectId));
        }

        /// <summary>
        /// Entering eat or heal: with no usable slot it falls back to patrol. Otherwise it stores
        /// the slot's item id and count so StepConsume can tell when one was used, and requests
        /// that slot as the held item.
        /// </summary>
        private void SetConsumable(BotAction action, int slot, double now)
        {
            if (slot < 0)
            {
                SetSimpleAction(BotAction.Patrol, now);
                return;
            }
            if (m_Action == action && m_ConsumableSlot == slot)
            {
                return;
            }
            CloseContainer();
            CancelUseAction();
            m_Action = action;
            m_ConsumableSlot = slot;
            ItemStack stack = m_Inventory.ServerModel.Get(slot);
            m_ConsumableItem = stack.itemId;
            m_ConsumableCount = stack.count;
            m_ConsumeUntil = 0;
            m_Inventory.ServerExecuteSelect(slot);
            ResetProgress(now);
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "{0} bot={1} slot={2}", action, m_Avatar.Name, slot));
        }

        /// <summary>
        /// Entering any other action: patrol zeroes m_NextPatrolChange so a new target is picked at
        /// once, and only zone avoidance and regroup are logged.
        /// </summary>
        private void SetSimpleAction(BotAction action, double now)
        {
            if (m_Action == action)
            {
                return;
            }
            CloseContainer();
            CancelUseAction();
            m_Action = action;
            if (action == BotAction.Patrol)
            {
                m_NextPatrolChange = 0;
            }
            if (action == BotAction.AvoidZone || action == BotAction.Regroup)
            {
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "{0} bot={1}", action, m_Avatar.Name));
            }
            ResetProgress(now);
        }

        /// <summary>
        /// Eat step: holds Use on the chosen slot until an item is used or the deadline passes,
        /// then returns to Idle with the best melee weapon.
        /// </summary>
        private MotorInput StepConsume(double now, float yaw)
        {
            if (m_ConsumableSlot < 0 || m_Inventory.ServerModel == null ||
                m_Inventory.Catalog == null)
            {
                FinishConsume();
                return MotorInput.Idle(yaw);
            }
            ItemStack current = m_Inventory.ServerModel.Get(m_ConsumableSlot);
            ItemDefinition definition = current.IsEmpty
                ? null
                : m_Inventory.Catalog.Get(current.itemId);
            // The step ends when the slot was emptied or changed item, or its count fell below the
            // stored count, which means one item was used.
            if (definition == null || current.itemId != m_ConsumableItem ||
                current.count < m_ConsumableCount)
            {
                FinishConsume();
                return MotorInput.Idle(yaw);
            }
            // If another slot is held, selection is requested and this tick stays idle.
            if (m_Inventory.SelectedHotbar.Value != m_ConsumableSlot)
            {
                m_Inventory.ServerExecuteSelect(m_ConsumableSlot);
                return MotorInput.Idle(yaw);
            }
            // The deadline is set once, on the first tick with the right slot held: the effective
            // consume time plus 0.12 s of slack.
            if (m_ConsumeUntil <= 0)
            {
                m_ConsumeUntil = now + UseState.EffectiveConsumeSeconds(
                    definition.food.consumeSeconds) + 0.12;
            }
            // Past the deadline the step ends even if the count never dropped.
            if (now >= m_ConsumeUntil)
            {
                FinishConsume();
                return MotorInput.Idle(yaw);
            }
            return new MotorInput(Vector2.zero, yaw, MotorButtons.Use);
        }

        private void EnsureSelected(int slot)
        {
            // Negative slots (nothing found) and the slot already held send no request.
            if (slot >= 0 && slot != m_Inventory.SelectedHotbar.Value)
            {
                m_Inventory.ServerExecuteSelect(slot);
            }
        }

        /// <summary>
        /// Also ends any bow draw, since Use serves both drawing and eating.
        /// </summary>
        private void CancelUseAction()
        {
            CancelRangedDraw();
            m_ConsumableSlot = -1;
            m_ConsumableItem = 0;
            m_ConsumableCount = 0;
            m_ConsumeUntil = 0;
        }

        /// <summary>
        /// Ends eating, forces a new decision and puts the best melee weapon back in hand.
        /// </summary>
        private void FinishConsume()
        {
            CancelUseAction();
            m_Action = BotAction.Idle;
            m_NextDecision = 0;
            EnsureSelected(BestMeleeHotbar(
                m_Inventory.ServerModel,
                m_Inventory.Catalog,
                WeaponScore.WindowOf(m_Combat != null ? m_Combat.Settings : null)));
        }

        /// <summary>
        /// Scans the first five inventory slots and keeps the candidate that
        /// WeaponScore.IsBetterMelee prefers over the current best; returns -1 when nothing
        /// qualifies or the inventory or catalog is missing.
        /// </summary>
        public static int BestMeleeHotbar(
            Inventory inventory,
            ItemDatabase catalog,
            float damageWindowSeconds = 0.5f)
        {
            if (inventory is null || catalog == null)
            {
                return -1;
            }
            int bestSlot = -1;
            ItemDefinition best = null;
            for (int slot = 0; slot < 5; slot++)
            {
                ItemStack stack = inventory.Get(slot);
                ItemDefinition candidate = stack.IsEmpty
                    ? null
                    : catalog.Get(stack.itemId);
                if (!WeaponScore.IsBetterMelee(
                        candidate, best, damageWindowSeconds)) continue;
                bestSlot = slot;
                best = candidate;
            }
            return bestSlot;
        }

        public static int BestRangedHotbar(Inventory inventory, ItemDatabase catalog)
        {
            if (inventory is null || catalog == null) return -1;
            int bestSlot = -1;
            float bestScore = float.MinValue;
            for (int slot = 0; slot < 5; slot++)
            {
                ItemStack stack = inventory.Get(slot);
                ItemDefinition definition = stack.IsEmpty
                    ? null
                    : catalog.Get(stack.itemId);
                // Only ranged weapons count, and an ammo-using weapon is skipped when its ammo id
                // is unknown to the catalog or none is carried.
                if (definition == null || definition.category != ItemCategory.Weapon ||
                    !definition.weapon.IsRanged) continue;
                if (definition.weapon.UsesAmmo &&
                    (!catalog.TryGetById(
                         definition.weapon.ammoItemId, out _, out ushort ammoId) ||
                     inventory.CountOf(ammoId) <= 0)) continue;
                // Score is damage plus 5 percent of projectile speed: damage 8 at speed 40 scores
                // 10 and beats damage 9 at speed 10 with 9.5. Only a strictly higher score
                // replaces the best, so ties keep the lower slot.
                float score = definition.weapon.damage +
                    Mathf.Max(0f, definition.weapon.projectileSpeed) * 0.05f;
                if (score <= bestScore) continue;
                bestScore = score;
                bestSlot = slot;
            }
            return bestSlot;
        }

        public static int BestConsumableHotbar(
            Inventory inventory,
            ItemDatabase catalog,
            bool healing)
        {
            if (inventory is null || catalog == null)
            {
                return -1;
            }
            int bestSlot = -1;
            float bestAmount = 0f;
            for (int slot = 0; slot < 5; slot++)
            {
                ItemStack stack = inventory.Get(slot);
                ItemDefinition definition = stack.IsEmpty
                    ? null
                    : catalog.Get(stack.itemId);
                // Only items whose use action is Eat are considered, for both healing and food.
                if (definition == null ||
                    UseRules.ActionFor(definition) != UseAction.Eat)
                {
                    continue;
                }
                float amount = healing
                    ? definition.food.healthRestore
                    : definition.food.hungerRestore;
                // Starting from zero, items that restore nothing of the requested kind are never
                // picked, and ties keep the lower slot.
                if (amount <= bestAmount)
                {
                    continue;
                }
                bestAmount = amount;
                bestSlot = slot;
            }
            return bestSlot;
        }

        /// <summary>
        /// Definition of the item in the held hotbar slot, or null when the slot is empty or
        /// inventory data is missing.
        /// </summary>
        private ItemDefinition HeldDefinition()
        {
            if (m_Inventory.ServerModel == null || m_Inventory.Catalog == null)
            {
                return null;
            }
            ItemStack stack = m_Inventory.ServerModel.Get(m_Inventory.SelectedHotbar.Value);
            return stack.IsEmpty ? null : m_Inventory.Catalog.Get(stack.itemId);
        }

        /// <summary>
        /// Loot step: walks to the target chest, opens it when in reach, then takes one untried
        /// non-empty slot per interval until none remain; the visit ends as expired, looted or
        /// stuck.
        /// </summary>
        private MotorInput StepLoot(double now, float dt, float yaw)
        {
            // The visit ends when the target becomes invalid or 18 s have passed since it was
            // chosen; both cases mark the chest as visited.
            if (!IsContainerTargetValid() || now - m_TargetSince >= LootVisitSeconds)
            {
                FinishContainer("expired");
                return MotorInput.Idle(yaw);
            }
            if (ReferenceEquals(m_OpenContainer, m_Container) && m_ViewSlots != null)
            {
                if (now < m_NextTake)
                {
                    return MotorInput.Idle(yaw);
                }
                int slot = NextViewSlot();
                if (slot >= 0)
                {
                    ItemStack stack = m_ViewSlots[slot];
                    // The slot is marked tried before the take is sent, so a take that fails is
                    // not repeated.
                    m_TriedSlots |= 1u << slot;
                    m_NextTake = now + TakeIntervalSeconds;
                    // The take passes the slot, -1, the item id seen in the view and the view
                    // generation.
                    m_Inventory.ServerExecuteTake(
                        slot,
                        -1,
                        stack.itemId,
                        m_ViewGeneration);
                    return MotorInput.Idle(yaw);
                }
                // No untried non-empty slot remains, so the chest counts as looted.
                FinishContainer("looted");
                return MotorInput.Idle(yaw);
            }

            // Approach uses the interaction settings' eye height and range, or 1.6 and 2.5 when
            // there are none, measured to the closest point on the container.
            Vector3 eye = m_Motor.State.Position + Vector3.up *
                          (m_Inventory.Interaction != null ? m_Inventory.Interaction.eyeHeight : 1.6f);
            Vector3 point = m_Container.ClosestPoint(eye);
            float distance = Vector3.Distance(eye, point);
            float reach = m_Inventory.Interaction != null
                ? m_Inventory.Interaction.interactRange
                : 2.5f;
            // Open attempts start after the reaction delay, in range, at most every 0.35 s; the
            // contents arrive later through OnContainerOpened, and a refused open falls through to
            // steering.
            if (now >= m_ReactAt && distance <= reach && now >= m_NextInteract)
            {
                m_NextInteract = now + InteractRetrySeconds;
                if (m_Inventory.ServerExecuteOpen(m_Container) == InteractionReject.None)
                {
                    return MotorInput.Idle(yaw);
                }
            }
            return Steer(m_Container.transform.position, now, dt, yaw, distance > 5f);
        }

        /// <summary>
        /// Picks the nearest spawned chest not yet visited, comparing squared planar distances.
        /// </summary>
        private LootContainer NearestUnvisitedChest()
        {
            LootContainer best = null;
            float bestDistance = float.MaxValue;
            Vector3 origin = m_Motor.State.Position;
            var all = LootContainer.All;
            for (int i = 0; i < all.Count; i++)
            {
                LootContainer candidate = all[i];
                if (candidate == null || !candidate.IsSpawned ||
                    candidate.Kind != ContainerKind.Chest ||
                    m_VisitedContainers.Contains(candidate.NetworkObjectId))
                {
                    continue;
                }
                Vector3 delta = candidate.transform.position - origin;
                delta.y = 0;
                float distance = delta.sqrMagnitude;
                if (distance >= bestDistance)
                {
                    continue;
                }
                best = candidate;
                bestDistance = distance;
            }
            return best;
        }

        private bool IsContainerTargetValid()
        {
            return m_Container != null && m_Container.IsSpawned &&
                   !m_VisitedContainers.Contains(m_Container.NetworkObjectId) &&
                   LootMatchGate.WorldInteractionAllowed;
        }

        /// <summary>
        /// Returns the first slot that is neither tried nor empty, within the first 32 slots to
        /// match the bitmask, or -1.
        /// </summary>
        private int NextViewSlot()
        {
            int limit = m_ViewSlots != null ? Mathf.Min(m_ViewSlots.Length, 32) : 0;
            for (int i = 0; i < limit; i++)
            {
                if (((m_TriedSlots >> i) & 1u) != 0 || m_ViewSlots[i].IsEmpty)
                {
                    continue;
                }
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Marks the current chest as visited whatever the result, then closes it and forces a new
        /// decision.
        /// </summary>
        private void FinishContainer(string result)
        {
            if (m_Container != null)
            {
                m_VisitedContainers.Add(m_Container.NetworkObjectId);
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Loot done bot={0} target={1} result={2}",
                    m_Avatar != null ? m_Avatar.Name : name,
                    m_Container.NetworkObjectId,
                    result));
            }
            CloseContainer();
            m_Container = null;
            m_Action = BotAction.Idle;
            m_NextDecision = 0;
        }

        /// <summary>
        /// A close request is sent only on a spawned server inventory with something open, but the
        /// local view state is cleared every time.
        /// </summary>
        private void CloseContainer()
        {
            if (m_Inventory != null && m_Inventory.IsServer &&
                m_Inventory.IsSpawned && m_OpenContainer != null)
                m_Inventory.ServerCloseContainer(ContainerCloseReason.Requested);
            m_OpenContainer = null;
            m_ViewSlots = null;
            m_ViewGeneration = 0;
            m_TriedSlots = 0;
        }

#region IInventoryObserver
        void IInventoryObserver.OnContainerOpened(in ContainerViewSnapshot s) => OnContainerOpened(in s);
        void IInventoryObserver.OnContainerSlot(in ContainerSlotDelta d) => OnContainerSlot(in d);
        public void OnContainerOpened(in ContainerViewSnapshot snapshot)
        {
            // Snapshots that are malformed, have no slots or do not refer to a LootContainer are
            // ignored.
            if (snapshot.Malformed || snapshot.Slots == null || !snapshot.Container.TryGet(out NetworkObject o)
                || o == null || !o.TryGetComponent(out LootContainer c))
                return;
            m_OpenContainer = c;
            m_ViewGeneration = snapshot.Generation;
            // Cloned so that later slot deltas change this bot's own copy.
            m_ViewSlots = (ItemStack[])snapshot.Slots.Clone();
            m_TriedSlots = 0;
            m_NextTake = 0;
        }
        public void OnContainerSlot(in ContainerSlotDelta delta)
        {
            // A delta is applied only for the current view generation and a slot within the view.
            if (m_OpenContainer == null || m_ViewSlots == null ||
                delta.Generation != m_ViewGeneration || delta.Slot >= m_ViewSlots.Length)
                return;
            // It must also come from the container this bot has open.
            if (!delta.Container.TryGet(out NetworkObject o) || o == null ||
                o != m_OpenContainer.NetworkObject) return;
            m_ViewSlots[delta.Slot] = delta.Stack;
        }
        /// <summary>
        /// Clearing the view makes StepLoot treat the chest as not open again.
        /// </summary>
        public void OnContainerClosed(NetworkObjectReference container, ContainerCloseReason reason)
        { m_OpenContainer = null; m_ViewSlots = null; m_ViewGeneration = 0; m_TriedSlots = 0; }
#endregion
        public void OnFeedback(InventoryFeedback feedback)
        {
        }

        /// <summary>
        /// Flee step: runs from the last known enemy position toward a point 14 away, kept inside
        /// the play area, until memory of the enemy runs out.
        /// </summary>
        private MotorInput StepFlee(
            MatchControllerBase match,
            double now,
            float dt,
            float yaw)
        {
            if (m_Enemy == null || now > m_EnemyMemoryUntil)
            {
                m_Action = BotAction.Idle;
                m_NextDecision = 0;
                return MotorInput.Idle(yaw);
            }
            Vector3 self = m_Motor.State.Position;
            Vector3 away = self - m_LastKnownEnemyPosition;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f)
            {
                // When standing on the enemy's last position there is no away direction, so one is
                // taken from the seed: the low 16 bits times 0.01 degrees.
                float angle = ((uint)m_Seed & 0xffffu) * 0.01f * Mathf.Deg2Rad;
                away = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
            }
            Vector3 target = self + away.normalized * FleeDistance;
            if (match.TryGetPlayArea(out Vector3 center, out float radius))
            {
                Vector3 fromCenter = target - center;
                fromCenter.y = 0;
                // The flee point is pulled back to the play radius minus the margin, at least 1:
                // radius 30 gives 28.75.
                float limit = Mathf.Max(1f, radius - ZoneMargin);
                if (fromCenter.sqrMagnitude > limit * limit)
                {
                    target = center + fromCenter.normalized * limit;
                }
            }
            return Steer(target, now, dt, yaw, true);
        }

        /// <summary>
        /// Regroup step: sprints toward the teammate's current position until it despawns or dies.
        /// </summary>
        private MotorInput StepRegroup(double now, float dt, float yaw)
        {
            if (m_Teammate == null || !m_Teammate.IsSpawned ||
                !m_Teammate.IsAlive.Value)
            {
                m_Action = BotAction.Idle;
                m_NextDecision = 0;
                return MotorInput.Idle(yaw);
            }
            return Steer(
                ServerPosition(m_Teammate),
                now,
                dt,
                yaw,
                sprint: true);
        }

        /// <summary>
        /// Patrol step: picks a new point every 7 s or once within 1.5 of the current one, on a
        /// circle around the play area center.
        /// </summary>
        private MotorInput StepPatrol(
            MatchControllerBase match,
            double now,
            float dt,
            float yaw)
        {
            Vector3 position = m_Motor.State.Position;
            if (now >= m_NextPatrolChange ||
                BotPerception.PlanarDistance(position, m_PatrolTarget) < 1.5f)
            {
                m_NextPatrolChange = now + PatrolChangeSeconds;
                if (!match.TryGetPlayArea(out Vector3 center, out float radius))
                {
                    // Without a play area the layout focus point, or the bot's own position, is
                    // used with radius 18.
                    center = match.Layout != null
                        ? match.Layout.FocusPoint
                        : position;
                    radius = 18f;
                }
                // The circle is 55 percent of the radius, clamped to 5 to 24: radius 40 gives 22,
                // radius 18 gives 9.9.
                radius = Mathf.Clamp(radius * 0.55f, 5f, 24f);
                // Each new target turns by 137.508 degrees, so successive points spread around the
                // circle rather than alternating; the seed sets the starting angle.
                float angle = Mathf.Repeat((m_Seed & 0xffff) * 0.113f +
                               m_PatrolStep++ * 137.508f, 360f) * Mathf.Deg2Rad;
                m_PatrolTarget = center + new Vector3(
                    Mathf.Sin(angle), 0, Mathf.Cos(angle)) * radius;
                ResetProgress(now);
            }
            return Steer(m_PatrolTarget, now, dt, yaw, true);
        }

        /// <summary>
        /// Steers toward a goal through the navigator while tracking progress: after 2 s without
        /// moving it jumps and sidesteps, and after 7 s it abandons the current action.
        /// </summary>
        private MotorInput Steer(
            Vector3 goal,
            double now,
            float dt,
            float yaw,
            bool sprint)
        {
            Vector3 position = m_Motor.State.Position;
            bool jump = false;
            float yawBias = 0f;
            bool destinationPossiblyChanged = false;
            if (now >= m_NextProgressCheck)
            {
                // The window counts from the start of the previous window, so a late check adds
                // the whole time that passed.
                float window = (float)Math.Max(
                    0,
                    now - (m_NextProgressCheck - ProgressWindowSeconds));
                Vector3 moved = position - m_ProgressOrigin;
                moved.y = 0;
                // Planar movement under 0.2 adds the window to the stuck time; any larger move
                // resets it to 0.
                m_StuckSeconds = moved.sqrMagnitude < ProgressDistance * ProgressDistance
                    ? m_StuckSeconds + window
                    : 0;
                // True only on a check tick, so the navigator is invalidated once per window
                // rather than on every call while stuck.
                destinationPossiblyChanged = m_StuckSeconds >= JumpAfterStuckSeconds;
                m_ProgressOrigin = position;
                m_NextProgressCheck = now + ProgressWindowSeconds;
            }
            if (m_StuckSeconds >= JumpAfterStuckSeconds)
            {
                jump = true;
                // The sidestep side flips with each whole stuck second, with the seed's parity
                // choosing where it starts.
                yawBias = ((m_Seed + Mathf.FloorToInt(m_StuckSeconds)) & 1) == 0
                    ? -0.75f
                    : 0.75f;
                if (destinationPossiblyChanged)
                {
                    m_Navigator?.Invalidate();
                }
            }
            if (m_StuckSeconds >= AbandonAfterStuckSeconds)
            {
                // A stuck loot trip ends the chest visit and marks it visited; other actions just
                // go Idle and re-decide.
                if (m_Action == BotAction.Loot)
                {
                    FinishContainer("stuck");
                }
                else
                {
                    m_Action = BotAction.Idle;
                    m_NextDecision = 0;
                }
                return MotorInput.Idle(yaw);
            }
            // Without a navigator the bot heads straight at the goal.
            Vector3 route = m_Navigator != null
                ? m_Navigator.Waypoint(position, goal, now)
                : goal;
            return BotSteering.Toward(
                position,
                yaw,
                route,
                m_Profile.TurnDegreesPerSecond,
                dt,
                sprint,
                jump,
                yawBias);
        }

        /// <summary>
        /// Restarts the progress window from the current position, clears stuck time and
        /// invalidates the navigator route.
        /// </summary>
        private void ResetProgress(double now)
        {
            m_ProgressOrigin = m_Motor != null
                ? m_Motor.State.Position
                : transform.position;
            m_NextProgressCheck = now + ProgressWindowSeconds;
            m_StuckSeconds = 0;
            m_Navigator?.Invalidate();
        }

        public string CurrentAction => m_Action.ToString();

        public string Difficulty => m_Profile.Name;

        /// <summary>
        /// Server-only configuration of the bot's difficulty and seed.
        /// </summary>
        public void ServerConfigure(string difficulty, ulong participantId)
        {
            // Folds the 64-bit participant id into 32 bits by XORing its high half into the low
            // half. Marking the bot initialized stops Awake from overwriting these values, and a
            // call after Awake replaces its defaults.
            m_Profile = BotDifficultyProfile.For(difficulty);
            m_Seed = unchecked((int)(participantId ^ (participantId >> 32)));
            m_Initialized = true;
        }

        private void Awake()
        {
            ResolveComponents();
            if (!m_Initialized)
            {
                // Fallback profile and a seed from the object name when ServerConfigure has not
                // run yet.
                m_Profile = BotDifficultyProfile.For(null);
                m_Seed = StableHash(gameObject.name);
                m_Initialized = true;
            }
        }

        private void OnDestroy()
        {
            // Detaches only if this bot is still the registered observer.
            if (m_Inventory != null && ReferenceEquals(m_Inventory.ServerObserver, this))
            {
                m_Inventory.ServerObserver = null;
            }
        }

        public MotorInput ReadServerBotInput(float deltaTime)
        {
            // Components are resolved on every call, so references missing at Awake are picked up
            // later.
            ResolveComponents();
            float yaw = m_Motor != null
                ? m_Motor.State.Yaw
                : transform.eulerAngles.y;
            if (m_Avatar == null || m_Motor == null || m_Combat == null ||
                m_Inventory == null || !m_Avatar.IsServer ||
                !m_Avatar.IsSpawned || !m_Avatar.IsAlive.Value)
            {
                return MotorInput.Idle(yaw);
            }
            // Registers again whenever another observer has replaced this one.
            if (!ReferenceEquals(m_Inventory.ServerObserver, this))
            {
                m_Inventory.ServerObserver = this;
            }
            // Tried before the match checks, so the loadout can be granted before the match runs.
            TryGrantDuelLoadout();
            MatchControllerBase match = MatchControllerBase.Active;
            if (match == null || !match.IsServer || !match.IsMatchRunning ||
                match.IsMovementFrozen)
            {
                return MotorInput.Idle(yaw);
            }
            // Uses network server time when a NetworkManager exists, otherwise unscaled local
            // time.
            double now = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.ServerTime.Time
                : Time.unscaledTimeAsDouble;
            if (!m_DecisionClockStarted)
            {
                m_DecisionClockStarted = true;
                double interval = 1.0 / Math.Max(1f, m_Profile.DecisionsPerSecond);
                // The first decision is staggered by part of an interval from the seed: at 4
                // decisions per second with seed mod 1000 equal to 600 it comes 0.15 s after the
                // first call.
                m_NextDecision = now + (unchecked((uint)m_Seed) % 1000u) * 0.001 * interval;
            }
            if (now >= m_NextDecision)
            {
                double interval = 1.0 / Math.Max(1f, m_Profile.DecisionsPerSecond);
                m_NextDecision = now + interval;
                // Decide runs before the switch below, so a newly chosen action takes its first
                // step on the same call.
                Decide(match, now);
            }
            switch (m_Action)
            {
                case BotAction.Fight: return StepFight(match, now, deltaTime, yaw);
                case BotAction.Flee: return StepFlee(match, now, deltaTime, yaw);
                case BotAction.Eat:
                case BotAction.Heal: return StepConsume(now, yaw);
                case BotAction.AvoidZone:
                    return Steer(m_PlayAreaCenter, now, deltaTime, yaw, true);
                case BotAction.Regroup: return StepRegroup(now, deltaTime, yaw);
                case BotAction.Loot: return StepLoot(now, deltaTime, yaw);
                case BotAction.Patrol: return StepPatrol(match, now, deltaTime, yaw);
                default: return MotorInput.Idle(yaw);
            }
        }

        private void ResolveComponents()
        {
            if (m_Avatar == null)
            {
                m_Avatar = GetComponent<PlayerAvatar>();
            }
            if (m_Motor == null)
            {
                m_Motor = GetComponent<PlayerMotor>();
            }
            if (m_Combat == null)
            {
                m_Combat = GetComponent<PlayerCombat>();
            }
            if (m_Inventory == null)
            {
                m_Inventory = GetComponent<PlayerInventory>();
            }
            // The navigator is created once and kept.
            m_Navigator ??= new BotNavigator();
        }

        /// <summary>
        /// The duel loadout is a development fixture and is refused on
        /// allocated servers.
        /// </summary>
        internal static bool DuelLoadoutAllowed(bool requested, bool allocatedServer)
        {
            return requested && !allocatedServer;
        }

        private void TryGrantDuelLoadout()
        {
            LaunchArguments arguments = LaunchArguments.Current;
            // The attempted flag is set only after the inventory is ready, so the grant is retried
            // until then and afterwards tried once whatever the outcome.
            if (m_DuelLoadoutAttempted || !arguments.ServerBotDuel ||
                m_Inventory == null || m_Inventory.ServerModel == null ||
                m_Inventory.Catalog == null)
            {
                return;
            }
            m_DuelLoadoutAttempted = true;
            if (!DuelLoadoutAllowed(
                    arguments.ServerBotDuel,
                    AllocatedServer.Current != null))
            {
                GqLog.Warn(
                    LogCategory,
                    "Duel loadout bot=" + m_Avatar.Name +
                    " ignored: -serverBotDuel is a DevLobby fixture.");
                return;
            }
            if (!m_Inventory.Catalog.TryGetById(
                    DuelWeaponId,
                    out _,
                    out ushort weaponId))
            {
                GqLog.Error(
                    LogCategory,
                    "Duel loadout item=" + DuelWeaponId +
                    " is missing from the catalogue.");
                return;
            }
            // A non-zero remainder means the item could not be fully given.
            int remainder = m_Inventory.ServerTryGive(
                weaponId,
                1,
                LedgerSource.DevGrant);
            if (remainder != 0)
            {
                GqLog.Error(
                    LogCategory,
                    "Duel loadout bot=" + m_Avatar.Name +
                    " item=" + DuelWeaponId + " could not be granted.");
                return;
            }
            GqLog.Info(
                LogCategory,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Duel loadout bot={0} item={1} difficulty={2}",
                    m_Avatar.Name,
                    DuelWeaponId,
                    Difficulty));
        }

        /// <summary>
        /// Prefers the motor's simulated position, then the transform, and gives the origin for a
        /// null avatar.
        /// </summary>
        private static Vector3 ServerPosition(PlayerAvatar avatar)
        {
            return avatar != null && avatar.Motor != null
                ? avatar.Motor.State.Position
                : avatar != null ? avatar.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Polynomial hash with base 31 from 17, wrapping on overflow, so a name gives the same
        /// seed in every run: "ab" gives 17*31+97 = 624, then 624*31+98 = 19442.
        /// </summary>
        private static int StableHash(string value)
        {
            unchecked
            {
                int hash = 17;
                if (value != null)
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        hash = hash * 31 + value[i];
                    }
                }
                return hash;
            }
        }
    }
}
