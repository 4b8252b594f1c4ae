/*
 * Resolves player combat on the server from intents the owning client sends, and gives the client
 * the helpers it uses to send them. Melee intents gather attacker, rewound victim, weapon and
 * block state into a query for MeleeResolver. The resulting verdict is applied to the victim's
 * vitals and motor, and a hit confirm goes back to the sender. Ranged intents are checked against
 * the held item and the server-tracked draw, spend ammo, then spawn a projectile through
 * ProjectileService. Holding "use" on the motor's command path drives blocking, drawing and
 * eating. Static counters collect per-period statistics and throttle log lines across all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Core.Movement;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking.Security;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>Server-authoritative combat: attack rate limit, weapon reach, fov and
    /// rewound line of sight, block negation, knockback impulse, ranged shots and eating.
    /// The owning client only sends intent.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerAvatar))]
    [RequireComponent(typeof(PlayerMotor))]
    public sealed class PlayerCombat : NetworkBehaviour
    {
        /// <summary>
        /// Every spawned instance; OnNetworkSpawn adds it, despawn and destroy remove it.
        /// TryResolveSender scans this list to map a transport sender id to its combat component.
        /// </summary>
        static readonly List<PlayerCombat> s_All = new List<PlayerCombat>();
        /// <summary>
        /// Each handler is built once, so the delegate passed to IntentRouter.Register and the one
        /// passed to Unregister are the same instance.
        /// </summary>
        static readonly IntentHandler s_AttackHandler = OnAttackIntent;
        static readonly IntentHandler s_RangedHandler = OnRangedIntent;
        static readonly List<ulong> s_Targets = new List<ulong>(32);
        /// <summary>
        /// Next unscaled time at which a hit line may be logged, per attacker/victim key built in
        /// HitLogDue. ServerTickStatistics clears it at each period.
        /// </summary>
        static readonly Dictionary<ulong, float> s_HitLogNext = new Dictionary<ulong, float>(64);

        /// <summary>
        /// Cache for the Local property: the avatar last looked up and its combat component. It is
        /// refreshed only when PlayerAvatar.Local changes.
        /// </summary>
        static PlayerAvatar s_LocalAvatar;
        static PlayerCombat s_LocalCombat;
        /// <summary>
        /// Number of instances currently registered on the server. The intent handlers are
        /// unregistered only when this drops to zero, so one despawn does not cut off everyone
        /// else's intents.
        /// </summary>
        static int s_ServerCount;
        /// <summary>
        /// Counters shared by all instances for the current period; logged and zeroed every
        /// StatsPeriodSeconds.
        /// </summary>
        static CombatStatistics s_Stats;
        /// <summary>
        /// Realtime at which the current statistics period began; -1 means no period has started
        /// yet.
        /// </summary>
        static double s_StatsStart = -1d;
        /// <summary>
        /// Frame in which statistics were last ticked. Every instance's LateUpdate calls the tick,
        /// so this lets only the first call in a frame do the work.
        /// </summary>
        static int s_StatsFrame = -1;

        /// <summary>
        /// Time allowed after letting go of "use" in which a ranged intent can still claim the
        /// draw; passed to UseState.TryTakeShot.
        /// </summary>
        private const double ReleaseWindowSeconds = 0.3;
        private const string LogCategory = "Combat";
        private const double StatsPeriodSeconds = 60d;
        private const float ClickRegularityCooldownSeconds = 30f;
        /// <summary>
        /// Intended spacing of hit log lines for one attacker/victim pair; HitLogDue uses a literal
        /// 1 second.
        /// </summary>
        private const float HitLogPairSeconds = 1f;
        private const float MissLogSeconds = 1f;

        /// <summary>
        /// Makes the missing-projectile-service warning appear once, not on every shot.
        /// </summary>
        static bool s_WarnedNoProjectileService;

        [SerializeField, Tooltip("Combat tuning; built-in defaults when unassigned.")]
        private CombatConfig combatConfig;

        private PlayerAvatar m_Avatar;
        private PlayerMotor m_Motor;
        private PlayerVitals m_Vitals;
        private PlayerInventory m_Inventory;
        private ServerPoseHistory m_History;
        /// <summary>
        /// Built lazily from combatConfig by the Settings property and reused afterwards.
        /// </summary>
        private CombatSettings m_Settings;

        /// <summary>
        /// True between ServerOnSpawn and ServerOnDespawn. It keeps s_ServerCount from being
        /// counted twice and makes a second despawn (OnNetworkDespawn followed by OnDestroy) a
        /// no-op.
        /// </summary>
        private bool m_ServerRegistered;
        private Action<bool, float> m_OnCommand;
        private Action m_OnTick;
        private NetworkVariable<bool>.OnValueChangedDelegate m_OnAliveChanged;
        /// <summary>
        /// Negative infinity means "never", so any elapsed-time check against these fields passes
        /// until a real hit or damage is recorded.
        /// </summary>
        private double m_LastHurt = double.NegativeInfinity;
        private double m_LastDamage = double.NegativeInfinity;
        /// <summary>
        /// Server time until which this avatar's block counts as disabled. ServerApplyVerdict sets
        /// it when an axe verdict hits.
        /// </summary>
        private double m_BlockDisabledUntil = double.NegativeInfinity;
        private SprintHitTracker m_Sprint;
        private UseState m_Use;
        private ClickIntervalStats m_Clicks;
        private int m_Swings;
        private float m_NextMissLog;
        private int m_MissesSuppressed;
        /// <summary>
        /// Sequence for outgoing intents. It is a byte, so it wraps from 255 to 0; hit confirms
        /// echo it back so the client can match replies.
        /// </summary>
        private byte m_ClientSeq;

        /// <summary>Combat component of the local player's avatar, null until it spawns.</summary>
        public static PlayerCombat Local
        {
            get
            {
                var avatar = PlayerAvatar.Local;
                if (avatar == null) return null;
                // Looks up the component again only when the local avatar object changes, so
                // repeated reads do not call GetComponent every frame.
                if (avatar != s_LocalAvatar)
                {
                    s_LocalAvatar = avatar;
                    s_LocalCombat = avatar.GetComponent<PlayerCombat>();
                }
                // Returns null before spawn and after despawn, even while the cached component
                // still exists.
                return s_LocalCombat != null && s_LocalCombat.IsSpawned ? s_LocalCombat : null;
            }
        }

        /// <summary>
        /// Created on first read, so server and client code that read Settings before ServerOnSpawn
        /// still get tuned values.
        /// </summary>
        public CombatSettings Settings => m_Settings ??= CombatSettingsSource.Create(combatConfig);
        public PlayerAvatar Avatar => m_Avatar;

        /// <summary>Server-side use action; a block disabled by an axe resolves to
        /// none.</summary>
        public UseAction ServerUseAction
        {
            get
            {
                var action = m_Use.Action;
                // Same rule as ServerEffectiveUseAction: a Block while the axe disable is running
                // reports None. For example, disabled until 12.0 and now 11.5 gives None; at 12.0
                // it gives Block again.
                return action == UseAction.Block && ServerNow < m_BlockDisabledUntil
                    ? UseAction.None : action;
            }
        }

        /// <summary>Server-tracked hold time of the current bow draw / food chew;
        /// 0 otherwise.</summary>
        public float ServerUseHeldSeconds =>
            m_Use.Action == UseAction.Draw || m_Use.Action == UseAction.Eat
                ? m_Use.HeldSeconds : 0f;

        /// <summary>Server swing counter.</summary>
        public int ServerSwings => m_Swings;

        /// <summary>All live combat avatars (server side). Do not modify.</summary>
        internal static List<PlayerCombat> ServerAll => s_All;

        /// <summary>Source id credited for this avatar's damage.</summary>
        internal ulong ServerSourceId => m_Avatar != null ? m_Avatar.PlayerClientId.Value : OwnerClientId;

        internal PlayerMotor Motor => m_Motor;
        internal PlayerVitals Vitals => m_Vitals;
        internal PlayerInventory Inventory => m_Inventory;
        internal double ServerLastHurt => m_LastHurt;
        internal bool ServerIsAlive => IsSpawned && m_Avatar != null && m_Avatar.IsAlive.Value;
        double ServerNow => NetworkManager != null ? NetworkManager.ServerTime.Time : Time.unscaledTimeAsDouble;
        string AvatarName => m_Avatar != null ? m_Avatar.Name : name;
        bool ServerIsHuman => OwnerClientId != 0 && (m_Inventory == null || m_Inventory.ServerObserver == null);

        /// <summary>Server pose of this avatar at a past time.</summary>
        public void ServerPoseAt(double time, out Vector3 feet, out float yaw)
        {
            // Falls back to the current motor pose, or the transform without a motor, when there
            // is no history or no sample for that time. The rewind then degrades to "now" instead
            // of failing.
            if (m_History == null || !m_History.TrySample(time, out feet, out yaw))
            {
                feet = m_Motor != null ? m_Motor.State.Position : transform.position;
                yaw = m_Motor != null ? m_Motor.State.Yaw : transform.eulerAngles.y;
            }
        }

        /// <summary>
        /// Predict-send an attack intent for the current click. Returns false when
        /// not simulating locally.
        /// </summary>
        public bool RequestAttack(ulong targetId, float yaw, float pitch, double clickTime, out byte seq)
        {
            seq = 0;
            // Only the owning, spawned client with a motor sends; seq stays 0 when it does not.
            if (!CanSendIntents()) return false;
            // The seq is taken before the send, so the caller can store it for prediction even if
            // the send later reports false.
            seq = NextClientSeq();
            var intent = new AttackIntent
            {
                Seq = seq,
                ViewTimeMs = CombatWire.EncodeViewTime(ClientViewTime),
                Yaw = MotorQuantization.QuantizeYaw(yaw),
                Pitch = CombatWire.QuantizePitch(pitch),
                TargetId = targetId,
                ClickTimeMs = CombatWire.EncodeClickTime(clickTime),
                Flags = 0,
            };
            return IntentSender.SendSerializable(IntentChannel.Attack, ref intent);
        }

        public void ServerSubmitAttack(in AttackIntent intent)
        {
            // Drops intents for unspawned or dead avatars without counting a swing or answering
            // with a confirm.
            if (!IsServer || !IsSpawned || m_Avatar == null || !m_Avatar.IsAlive.Value || m_Motor == null)
                return;

            var tuning = Settings;
            double now = ServerNow;
            // The swing is counted and published in the action byte before any target check, so
            // swings at air still animate and feed click-regularity tracking.
            m_Swings++;
            s_Stats.Swings++;
            ServerUpdateActionByte();

            // Uses the client-reported click time, not arrival time. The regularity test reports
            // at most once per cooldown and only records with the guard when the attacker is
            // human.
            m_Clicks.Add(intent.ClickTimeMs);
            if (m_Clicks.TrySignal(now, tuning.clickRegularityMinCps, tuning.clickRegularityMaxCv,
                ClickRegularityCooldownSeconds))
            {
                s_Stats.Regular++;
                ServerRecord(CombatRejectReason.ClickRegularity,
                    string.Format(CultureInfo.InvariantCulture, "cv={0:0.000} meanMs={1:0}",
                        m_Clicks.SignalCoefficientOfVariation, m_Clicks.SignalMeanMs));
                GqLog.Info(LogCategory, $"Click regularity a={AvatarName}");
            }

            // A target id of 0 is a swing at nothing: counted above, but with no verdict and no
            // hit confirm.
            if (intent.TargetId == 0) return;

            // Fails for unknown ids, objects without this component, the attacker itself, dead
            // victims and victims without a motor.
            if (!TryResolveTarget(intent.TargetId, out var victim))
            {
                ServerCountReject(CombatRejectReason.NoTarget);
                return;
            }

            var match = MatchControllerBase.Active;
            var attackerId = ServerSourceId;
            // Whether this attacker may harm the victim now. Without an active match the verdict
            // is NotRunning, and the resolver decides what that means.
            var query = new MeleeQuery
            {
                Harm = match != null ? match.ServerCanHarm(attackerId, victim.ServerSourceId, DamageType.Melee)
                    : DamageVerdict.NotRunning, // no active match
            };
            var motor = m_Motor.Settings;
            // Turns the client's encoded view time into a server time, bounded by the rewind limit
            // and future tolerance. It flags a view that lies too far ahead.
            double viewCandidate = CombatTiming.ResolveViewTime(intent.ViewTimeMs, now,
                motor.remoteInterpolationDelaySeconds, tuning.maxRewindSeconds,
                tuning.viewFutureTolerance, out query.ViewInFuture);
            // The victim is rewound to where the attacker saw it. The attacker itself stays at its
            // current server pose.
            victim.ServerPoseAt(viewCandidate, out query.VictimRewoundFeet, out _);

            var attackerState = m_Motor.State;
            var victimState = victim.m_Motor.State;
            float yaw = MotorQuantization.DequantizeYaw(intent.Yaw);
            query.AttackerFeet = attackerState.Position;
            query.AttackerYaw = attackerState.Yaw;
            query.AttackerHeight = motor.capsuleHeight;
            // How far knockback the client may not have seen yet could have moved the attacker,
            // within the grace window. The resolver uses it to widen reach checks.
            query.AttackerUnseenDisplacement =
                m_Motor.ServerUnseenImpulseReach(now, tuning.knockbackRecordGraceSeconds);
            query.Eye = attackerState.Position + Vector3.up * tuning.eyeHeight;
            query.Aim = CombatGeometry.AimDirection(yaw, CombatWire.DequantizePitch(intent.Pitch));
            query.VictimFeet = victimState.Position;
            query.VictimYaw = victimState.Yaw;
            var victimMotor = victim.m_Motor.Settings;
            query.CapsuleHeight = victimMotor.capsuleHeight;
            query.CapsuleRadius = victimMotor.capsuleRadius;
            // Resolves the weapon from the server's own record of the held item, not from anything
            // in the intent.
            query.Weapon = MeleeWeapon.For(ServerHeldDefinition(out _), tuning);
            query.Now = now;
            query.VictimLastHurt = victim.m_LastHurt;
            query.AttackerLastDamage = m_LastDamage;
            // Uses the victim's block state at the current server time, including the axe disable.
            query.VictimBlocking = victim.ServerIsBlocking(now);
            query.VictimArmor = victim.m_Inventory != null ? victim.m_Inventory.ServerArmorPoints : 0;
            query.AttackerSprinting = m_Motor.ServerSprinting;
            query.SprintArmed = m_Sprint.Armed;

            // A single resolver call applies every rule (harm permission, timing windows, reach,
            // aim, sight, block, armor, sprint knockback). This method only gathers inputs and
            // acts on the result.
            var verdict = MeleeResolver.ResolveMelee(in query, tuning, CombatSightPhysics.Instance);
            ulong victimObjectId = victim.NetworkObjectId;
            // A rejected swing is always counted. It is recorded with the guard only when its
            // reason maps to a violation kind, and logged unless it is an ordinary timing reject.
            if (!verdict.Applies)
            {
                ServerCountReject(verdict.Reason);
                if (CombatRpcGuard.KindOf(verdict.Reason) != ViolationKind.None)
                    ServerRecord(verdict.Reason, RejectContext(in verdict, in query, tuning));
                if (verdict.Reason != CombatRejectReason.InWindow &&
                    verdict.Reason != CombatRejectReason.InInterval)
                    ServerLogMiss(verdict.Reason, victim.AvatarName);
                // The attacker still gets a confirm with zero damage and the verdict's flags, so
                // its predicted hit for this seq can be settled.
                ServerSendHitConfirm(intent.Seq, victimObjectId, 0f, verdict.Flags);
                return;
            }

            // Damage can come out lower than the verdict, or zero, once vitals apply it. All
            // follow-up below depends on the applied amount, not on the verdict.
            float applied = victim.ServerApplyVerdict(in verdict, DamageType.Melee, attackerId, now,
                out var resultFlags);
            if (applied > 0f)
            {
                m_LastDamage = now;
                // A sprint bonus is spent only when damage actually landed, so a hit absorbed to
                // nothing keeps the sprint armed.
                if (verdict.SprintHit) m_Sprint.TryConsume(true);
                s_Stats.Hits++;
                if ((resultFlags & HitFlags.Blocked) != 0) s_Stats.Blocked++;

                // Counters above run for every hit. Only the log lines are limited, to one burst
                // per attacker/victim pair per second.
                if (HitLogDue(this, victim))
                {
                    // One line per hit, bounded per attacker→victim pair.
                    float horizontal = new Vector2(verdict.Impulse.x, verdict.Impulse.z).magnitude;
                    GqLog.Info(LogCategory,
                        string.Format(CultureInfo.InvariantCulture,
                            "Hit a={0} v={1} dmg={2:0.0} kb={3:0.0} sprint={4} rewind={5:0} blocked={6} killed={7}",
                            AvatarName, victim.AvatarName, applied, horizontal,
                            verdict.SprintHit ? 1 : 0, (now - viewCandidate) * 1000d,
                            (resultFlags & HitFlags.Blocked) != 0 ? 1 : 0,
                            (resultFlags & HitFlags.Killed) != 0 ? 1 : 0));
                    if ((resultFlags & HitFlags.Blocked) != 0)
                        GqLog.Info(LogCategory,
                            string.Format(CultureInfo.InvariantCulture, "Blocked v={0} a={1} axe={2}",
                                victim.AvatarName, AvatarName, verdict.DisableBlock ? 1 : 0));
                    if (verdict.SprintHit && (resultFlags & HitFlags.Killed) == 0)
                        GqLog.Info(LogCategory,
                            string.Format(CultureInfo.InvariantCulture,
                                "Knockback v={0} h={1:0.0} up={2:0.0} sprint=1",
                                victim.AvatarName, horizontal, verdict.Impulse.y));
                }

                // Noise is emitted at the victim's current position, not the rewound one.
                ServerCombatNoise.Emit(m_Avatar, victim.m_Avatar, victim.m_Motor.State.Position, now);
                victim.ServerNotifyDamage(applied, DamageType.Melee, attackerState.Position,
                    resultFlags);
            }
            // Confirms use the victim's network object id and the applied amount, which is 0 when
            // vitals absorbed everything.
            ServerSendHitConfirm(intent.Seq, victimObjectId, applied, resultFlags);
        }

        bool TryResolveTarget(ulong networkObjectId, out PlayerCombat victim)
        {
            victim = null;
            var manager = NetworkManager;
            if (manager == null || manager.SpawnManager == null ||
                !manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var spawned) ||
                spawned == null)
                return false;
            // A victim must be another live avatar with a motor; self-targeting is rejected here
            // as NoTarget.
            if (!spawned.TryGetComponent(out PlayerCombat candidate) || candidate == this ||
                !candidate.ServerIsAlive || candidate.m_Motor == null)
                return false;
            victim = candidate;
            return true;
        }

        /// <summary>Detail for the recorded rejection: obstructor name and distances the
        /// counters do not carry.</summary>
        static string RejectContext(in HitVerdict verdict, in MeleeQuery q, CombatSettings s)
        {
            // Only reach, gross aim and sight rejections carry context. For example, a reach
            // reject at distance 4.2 with reach 3.0 plus slack 0.5 records "dist=4.2 reach=3.5
            // kb=…".
            switch (verdict.Reason)
            {
                case CombatRejectReason.ImpossibleReach:
                    return string.Format(CultureInfo.InvariantCulture, "dist={0:0.0} reach={1:0.0} kb={2:0.00}",
                        verdict.Test.Distance, q.Weapon.Reach + s.reachSlack, q.AttackerUnseenDisplacement);
                case CombatRejectReason.GrossAim:
                    return string.Format(CultureInfo.InvariantCulture, "dist={0:0.0} kb={1:0.00}",
                        verdict.Test.Distance, q.AttackerUnseenDisplacement);
                case CombatRejectReason.NoLineOfSight:
                    // Reads the occluder kept by the shared sight probe from the resolver's last
                    // test. This is valid only right after ResolveMelee, before another sight test
                    // runs.
                    var probe = CombatSightPhysics.Instance;
                    var occluder = probe.LastOccluder;
                    return string.Format(CultureInfo.InvariantCulture, "occluder={0} at={1:0.00} len={2:0.00}",
                        occluder != null ? occluder.name : "-", verdict.Sight.OccluderDistance,
                        verdict.Sight.SegmentLength);
                default:
                    return null;
            }
        }

        /// <summary>Predict-send a ranged action intent referencing the held hotbar
        /// slot; false when not simulating locally.</summary>
        public bool RequestRanged(float yaw, float pitch, out byte seq)
        {
            seq = 0;
            // Ranged intents name the selected hotbar slot and its item id. The server compares
            // both with its own state, so a slot switched in flight is rejected.
            if (!CanSendIntents() || m_Inventory == null) return false;
            int slot = m_Inventory.SelectedHotbar.Value;
            // A selection outside the hotbar, or an empty slot, sends nothing and leaves seq at 0.
            if (!InventoryLayout.IsHotbar(slot)) return false;
            var held = m_Inventory.Slots[slot];
            if (held.IsEmpty) return false;
            seq = NextClientSeq();
            var intent = new RangedIntent
            {
                Seq = seq,
                ViewTimeMs = CombatWire.EncodeViewTime(ClientViewTime),
                Yaw = MotorQuantization.QuantizeYaw(yaw),
                Pitch = CombatWire.QuantizePitch(pitch),
                Slot = (byte)slot,
                HeldItemNetId = held.itemId,
            };
            return IntentSender.SendSerializable(IntentChannel.Ranged, ref intent);
        }

        public void ServerSubmitRanged(in RangedIntent intent)
        {
            if (!IsServer || !IsSpawned || m_Avatar == null || !m_Avatar.IsAlive.Value ||
                m_Motor == null || m_Inventory == null || m_Inventory.ServerModel == null)
                return;
            var tuning = Settings;
            double now = ServerNow;
            int slot = m_Inventory.SelectedHotbar.Value;
            var held = ServerHeldDefinition(out var heldId);
            // Slot and item id must match the server's current selection exactly, and the item
            // must be a ranged weapon. Any mismatch is recorded as RangedInvalid.
            if (intent.Slot != slot || intent.HeldItemNetId != heldId || held == null ||
                held.category != ItemCategory.Weapon || !held.weapon.IsRanged)
            {
                ServerRejectShot(CombatRejectReason.RangedInvalid, "item", true);
                return;
            }

            var weapon = held.weapon;
            var action = UseRules.ActionFor(held);
            // The server's own draw must still be open (held, or released within
            // ReleaseWindowSeconds) on the same slot and item, with the action this item calls
            // for. A client cannot fire without a draw the server tracked.
            if (!m_Use.TryTakeShot(slot, heldId, now, ReleaseWindowSeconds,
                out var active, out float heldSeconds) || active != action)
            {
                ServerRejectShot(CombatRejectReason.None, "no_draw", false);
                return;
            }
            // Charge comes from the server-measured hold time against the weapon's draw time, not
            // from the client.
            float charge = UseRules.Charge(heldSeconds, weapon.drawSeconds);
            if (!UseRules.CanFire(active, charge, tuning))
            {
                ServerRejectShot(CombatRejectReason.None, "low_charge", false);
                return;
            }

            // A view time too far in the future rejects the shot. The accepted time is kept so the
            // projectile knows how far in the past its view lies.
            double candidate = CombatTiming.ResolveViewTime(intent.ViewTimeMs, now,
                m_Motor.Settings.remoteInterpolationDelaySeconds, tuning.maxRewindSeconds,
                tuning.viewFutureTolerance, out bool viewInFuture);
            if (viewInFuture)
            {
                ServerRejectShot(CombatRejectReason.ViewInFuture, "view", true);
                return;
            }
            var service = ProjectileService.Server;
            // Without a service, or when it is full, the shot is dropped with no reject, no
            // consumption and no stat.
            if (service == null || !service.HasCapacity)
            {
                if (!s_WarnedNoProjectileService)
                {
                    s_WarnedNoProjectileService = true;
                    GqLog.Warn(LogCategory, "No ProjectileService with free capacity in this scene; ranged shots are ignored.");
                }
                return;
            }

            // Consume the ammo item, or the held item itself; the consumed item's id
            // rides the projectile.
            ushort markerItemId = heldId;
            // Ammo weapons spend one ammo item from anywhere in the inventory and put the ammo's
            // net id on the projectile. Other weapons are thrown: one of the held stack is spent
            // and the held id stays.
            if (weapon.UsesAmmo)
            {
                var catalog = m_Inventory.Catalog;
                // TryGetById also supplies the ammo's net id into markerItemId; if the lookup or
                // the spend fails, nothing is fired.
                if (catalog == null ||
                    !catalog.TryGetById(weapon.ammoItemId, out _, out markerItemId) ||
                    !m_Inventory.ServerTryConsumeItem(weapon.ammoItemId, 1, LedgerSource.Consumed))
                {
                    ServerRejectShot(CombatRejectReason.RangedInvalid, "ammo", true);
                    return;
                }
            }
            else if (!m_Inventory.ServerTryConsume(slot, 1, LedgerSource.Consumed))
            {
                ServerRejectShot(CombatRejectReason.RangedInvalid, "ammo", true);
                return;
            }

            // One scale from weapon kind and charge multiplies speed, damage and knockback alike.
            // For example, a scale of 0.5 halves all three.
            float shotScale = UseRules.ShotScale(weapon.kind, charge);
            float yaw = MotorQuantization.DequantizeYaw(intent.Yaw);
            float pitch = CombatWire.DequantizePitch(intent.Pitch);
            var origin = m_Motor.State.Position + Vector3.up * tuning.eyeHeight;
            var velocity = ProjectileBallistics.LaunchVelocity(yaw, pitch,
                weapon.projectileSpeed * shotScale);
            // A weapon with gravity above zero overrides the global projectile gravity; zero or
            // below falls back to tuning.
            float gravityFactor = weapon.projectileGravity > 0f
                ? weapon.projectileGravity : tuning.projectileGravity;
            var shot = new ProjectileShot
            {
                Seq = intent.Seq,
                ItemNetId = markerItemId,
                Origin = origin,
                Velocity = velocity,
                Gravity = gravityFactor,
                Damage = Mathf.Max(0f, weapon.damage) * shotScale,
                Knockback = Mathf.Max(0f, weapon.knockback) * shotScale,
                ShotScale = shotScale,
                ViewOffset = now - candidate,
                AreaRadius = weapon.LeavesArea ? weapon.areaRadius : 0f,
                AreaSeconds = weapon.LeavesArea ? weapon.areaSeconds : 0f,
                AreaDamagePerSecond = weapon.LeavesArea ? weapon.areaDamagePerSecond : 0f,
            };
            // The service owns the projectile from here; the returned id is used only in the log
            // line.
            uint projectileId = service.ServerSpawn(this, in shot);
            s_Stats.Shots++;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Shot a={0} item={1} charge={2:0.00} speed={3:0.0} id={4}",
                AvatarName, held.id, charge, velocity.magnitude, projectileId));
        }

        void ServerRejectShot(CombatRejectReason reason, string detail, bool recorded)
        {
            s_Stats.ShotRejects++;
            // Reasons of None are client-side timing misses (no draw, low charge) and are never
            // sent to the guard.
            if (recorded && reason != CombatRejectReason.None)
                ServerRecord(reason, "shot=" + detail);
            // Shares the miss-log throttle with ServerLogMiss, so melee and ranged misses of one
            // avatar together log at most once a second.
            float now = Time.unscaledTime;
            if (now < m_NextMissLog)
            {
                m_MissesSuppressed++;
                return;
            }
            m_NextMissLog = now + MissLogSeconds;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Miss reason={0} a={1} shot={2}", reason == CombatRejectReason.None ? "NoShot" :
                ReasonName(reason), AvatarName, detail));
        }

        /// <summary>True while this avatar is blocking server-side and its block is
        /// not disabled.</summary>
        public bool ServerIsBlocking(double now) =>
            m_Use.IsBlocking && now >= m_BlockDisabledUntil;

        // ---------- server use/eat simulation (movement command path) ----------

        void OnServerCommand(bool useHeld, float dt)
        {
            // Runs for every simulated movement command on the server. dt is the command's step,
            // so use timing follows commands rather than frames.
            if (!IsServer || m_Inventory == null || m_Inventory.ServerModel == null ||
                m_Avatar == null || !m_Avatar.IsAlive.Value) return;
            int slot = m_Inventory.SelectedHotbar.Value;
            var held = ServerHeldDefinition(out var heldId);
            var action = UseRules.ActionFor(held);
            double now = ServerNow;
            // UseState tracks block, draw and eat from the held "use" flag and the held item.
            // Switching slot or item changes the inputs it compares against.
            var ev = m_Use.Step(useHeld, dt, slot, heldId, action,
                held != null ? held.food.consumeSeconds : 0f, now);
            // Eating finishes only after the food's consume time of continuous holding on the same
            // item.
            if (ev == UseEvent.EatComplete)
                ServerCompleteEat(slot, heldId, held);
            ServerUpdateActionByte();
        }

        void ServerCompleteEat(int slot, ushort itemId, ItemDefinition item)
        {
            // Nothing is restored unless one item was actually removed from that slot.
            if (item == null || m_Vitals == null ||
                !m_Inventory.ServerTryConsume(slot, 1, LedgerSource.Consumed)) return;
            m_Vitals.ServerEat(item.food);
            s_Stats.Eats++;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Ate name={0} item={1} hunger={2:0.0} health={3:0.0}",
                AvatarName, item.id, item.food.hungerRestore, item.food.healthRestore));
        }

        /// <summary>The action this avatar currently demonstrates, with an axe-disabled
        /// shield resolved to none.</summary>
        UseAction ServerEffectiveUseAction(double now)
        {
            var action = m_Use.Action;
            // Shared by the action byte, so clients see an axe-disabled shield as lowered.
            return action == UseAction.Block && now < m_BlockDisabledUntil
                ? UseAction.None : action;
        }

        void ServerUpdateActionByte()
        {
            if (m_Motor == null) return;
            // Packs the swing count and current action into one byte on the motor. Clients can
            // then see each swing and the stance.
            byte value = CombatActionByte.Compose(m_Swings, ServerEffectiveUseAction(ServerNow));
            // Writes only on change, so unchanged ticks leave the motor's value alone.
            if (m_Motor.ServerActionByte != value) m_Motor.ServerActionByte = value;
        }

        // ---------- server registration with the motor ----------

        void Awake()
        {
            m_Avatar = GetComponent<PlayerAvatar>();
            m_Motor = GetComponent<PlayerMotor>();
            m_Vitals = GetComponent<PlayerVitals>();
            m_Inventory = GetComponent<PlayerInventory>();
            m_History = GetComponent<ServerPoseHistory>();
            // Callbacks are built once, so later -= and += calls hand over the same delegate
            // instances.
            m_OnCommand = OnServerCommand;
            m_OnTick = OnServerTick;
            m_OnAliveChanged = OnAliveChanged;
        }

        public override void OnNetworkSpawn()
        {
            // Guards against duplicate entries if spawn runs again for the same object.
            if (!s_All.Contains(this)) s_All.Add(this);
            if (IsServer) ServerOnSpawn();
            if (IsClient) CombatClientEvents.EnsureRegistered(NetworkManager);
        }

        public override void OnNetworkDespawn()
        {
            // Server cleanup runs before removal from s_All; the local cache is dropped so Local
            // cannot return a despawned component.
            if (IsServer) ServerOnDespawn();
            s_All.Remove(this);
            if (s_LocalCombat == this)
            {
                s_LocalAvatar = null;
                s_LocalCombat = null;
            }
        }

        public override void OnDestroy()
        {
            // Safe to call after OnNetworkDespawn: m_ServerRegistered makes the second call return
            // at once.
            ServerOnDespawn();
            s_All.Remove(this);
            base.OnDestroy();
        }

        void LateUpdate()
        {
            // Only spawned server instances drive statistics; the frame guard in
            // ServerTickStatistics keeps it to once per frame.
            if (IsSpawned && IsServer) ServerTickStatistics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Unity runs this at SubsystemRegistration, so static state does not carry over
            // between play sessions when domain reload is off.
            s_All.Clear();
            s_Targets.Clear();
            s_HitLogNext.Clear();
            s_LocalAvatar = null;
            s_LocalCombat = null;
            s_ServerCount = 0;
            s_Stats = default;
            s_StatsStart = -1;
            s_StatsFrame = -1;
            s_WarnedNoProjectileService = false;
        }

        void ServerOnSpawn()
        {
            var tuning = Settings;
            // A new click tracker per spawn, sized by the configured minimum sample count.
            m_Clicks = new ClickIntervalStats(tuning.clickRegularityMinSamples);
            ServerResetState();
            m_Swings = 0;
            if (m_Motor != null)
            {
                m_Motor.ServerCommandSimulated = m_OnCommand;
                // Removing first ensures the tick callback is subscribed exactly once, even if
                // spawn runs twice.
                m_Motor.ServerTickCompleted -= m_OnTick;
                m_Motor.ServerTickCompleted += m_OnTick;
                m_Motor.ServerActionByte = CombatActionByte.Compose(0, UseAction.None);
            }
            if (m_Avatar != null)
            {
                // Same remove-then-add pattern, for the alive flag.
                m_Avatar.IsAlive.OnValueChanged -= m_OnAliveChanged;
                m_Avatar.IsAlive.OnValueChanged += m_OnAliveChanged;
            }
            // Every server spawn registers the same static handlers; IntentRouter decides what a
            // repeated registration means.
            IntentRouter.Register(IntentChannel.Attack, s_AttackHandler);
            IntentRouter.Register(IntentChannel.Ranged, s_RangedHandler);
            // Counts each instance once while registered; ServerOnDespawn undoes it.
            if (!m_ServerRegistered)
            {
                m_ServerRegistered = true;
                s_ServerCount++;
            }
        }

        void ServerOnDespawn()
        {
            // Returns unless this instance registered on the server, which also covers clients and
            // repeated calls.
            if (!m_ServerRegistered) return;
            m_ServerRegistered = false;
            if (m_Motor != null)
            {
                // Clears the motor hook only if it still points at this instance's callback,
                // leaving any other hook in place.
                if (m_Motor.ServerCommandSimulated == m_OnCommand) m_Motor.ServerCommandSimulated = null;
                m_Motor.ServerTickCompleted -= m_OnTick;
            }
            if (m_Avatar != null) m_Avatar.IsAlive.OnValueChanged -= m_OnAliveChanged;
            s_ServerCount--;
            // Clamped at zero before unregistering, so an unbalanced decrement cannot leave the
            // count negative.
            if (s_ServerCount <= 0)
            {
                s_ServerCount = 0;
                IntentRouter.Unregister(IntentChannel.Attack, s_AttackHandler);
                IntentRouter.Unregister(IntentChannel.Ranged, s_RangedHandler);
            }
        }

        void ServerResetState()
        {
            // Clears hurt, damage and axe timers, sprint, use and click streak, and pose history,
            // so a respawned avatar starts fresh and is not rewound into its old life.
            m_LastHurt = m_LastDamage = double.NegativeInfinity;
            m_BlockDisabledUntil = double.NegativeInfinity;
            m_Sprint.Reset();
            m_Use.Reset();
            m_Clicks?.ResetStreak();
            m_History?.Clear();
        }

        void OnAliveChanged(bool previous, bool current)
        {
            // Reacts only on the server and only to death; becoming alive again does nothing here.
            if (!IsServer || current) return;
            ServerResetState();
            ServerUpdateActionByte();
        }

        void OnServerTick()
        {
            // Feeds the motor's sprint flag to the sprint tracker each tick. This arms the sprint
            // hit that ServerSubmitAttack reads and consumes.
            m_Sprint.OnTick(m_Motor.ServerSprinting);
        }

        // ---------- handlers and transport ----------

        internal static bool TryResolveSender(ulong sender, out PlayerCombat combat)
        {
            // Linear scan over all avatars; a match needs the transport sender to equal both the
            // owner id and the avatar's player id.
            for (int i = 0; i < s_All.Count; i++)
            {
                var candidate = s_All[i];
                if (candidate == null || !candidate.IsSpawned || !candidate.IsServer ||
                    candidate.OwnerClientId != sender || candidate.m_Avatar == null ||
                    candidate.m_Avatar.PlayerClientId.Value != sender) continue;
                // A sender whose avatar is dead, disconnected or observing stops the search and
                // gets no component.
                if (!candidate.m_Avatar.IsAlive.Value || candidate.m_Avatar.ServerIsDisconnected ||
                    (candidate.m_Inventory != null && candidate.m_Inventory.ServerObserver != null)) break;
                combat = candidate;
                return true;
            }
            combat = null;
            return false;
        }

        internal static void OnAttackIntent(ulong sender, FastBufferReader reader)
        {
            // The intent is read before the sender check, so the reader is always consumed even
            // when the intent is dropped.
            reader.ReadNetworkSerializable(out AttackIntent intent);
            if (!TryResolveSender(sender, out var combat)) return;
            // Exceptions are logged and swallowed, so one bad intent cannot break the router's
            // dispatch loop.
            try
            {
                if (!intent.IsWellFormed)
                {
                    IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, weightOverride: 1,
                        detail: "channel=Attack reason=field");
                    return;
                }
                combat.ServerSubmitAttack(in intent);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void OnRangedIntent(ulong sender, FastBufferReader reader)
        {
            reader.ReadNetworkSerializable(out RangedIntent intent);
            if (!TryResolveSender(sender, out var combat)) return;
            try
            {
                if (!intent.IsWellFormed)
                {
                    IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, weightOverride: 1,
                        detail: "channel=Ranged reason=field");
                    return;
                }
                combat.ServerSubmitRanged(in intent);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Only the spawned owning client with a motor may send; a host counts as a client here.
        /// </summary>
        bool CanSendIntents()
            => IsSpawned && IsClient && IsOwner && m_Motor != null;

        /// <summary>The view time a client reports: server time minus the remote
        /// interpolation delay on a pure client, server time on a host.</summary>
        public double ClientViewTime
        {
            get
            {
                var manager = NetworkManager;
                if (manager == null) return 0d;
                double now = manager.ServerTime.Time;
                // A pure client sees remote avatars one interpolation delay in the past. For
                // example, server time 100.0 with a 0.1 s delay reports 99.9.
                if (!IsServer) return now - m_Motor.Settings.remoteInterpolationDelaySeconds;
                return now;
            }
        }

        /// <summary>
        /// Pre-increment, so the first seq sent is 1 and 0 stays the "nothing sent" value of the
        /// out parameters.
        /// </summary>
        byte NextClientSeq() => ++m_ClientSeq;

        internal bool TryGetOwnerClient(out ulong clientId)
        {
            clientId = 0;
            var manager = NetworkManager;
            if (!IsSpawned || manager == null || m_Avatar == null || m_Avatar.ServerIsDisconnected)
                return false;
            ulong owner = OwnerClientId;
            // A non-zero owner is a remote client and is answered directly.
            if (owner != 0)
            {
                clientId = owner;
                return true;
            }
            // Owner 0 is the server's own id. It is answered only on a host whose local player is
            // this avatar; otherwise there is no one to send to.
            if (manager.IsHost && m_Avatar.PlayerClientId.Value == manager.LocalClientId)
            {
                clientId = manager.LocalClientId;
                return true;
            }
            return false;
        }

        internal void ServerSendHitConfirm(byte seq, ulong victimObjectId, float damage, HitFlags flags)
        {
            if (!TryGetOwnerClient(out ulong client)) return;
            // DamageX10 is filled only when the Damaged flag is set, so a miss or fully absorbed
            // hit carries 0.
            var confirm = new HitConfirm
            {
                Seq = seq,
                VictimId = victimObjectId,
                DamageX10 = (flags & HitFlags.Damaged) != 0 ? CombatWire.QuantizeDamage(damage) : (ushort)0,
                Flags = flags,
            };
            // Sent only if the message passes its own well-formedness check.
            if (confirm.IsWellFormed) CombatSend.ToClient("gq.s.hit", client, in confirm);
        }

        /// <summary>Echo this avatar's own damage to its owner.</summary>
        internal void ServerNotifyDamage(float taken, DamageType type, Vector3? source, HitFlags flags)
        {
            if (taken <= 0f || !TryGetOwnerClient(out ulong client)) return;
            // ushort.MaxValue stands for "no direction": no source given, or a source directly
            // above or below the feet.
            ushort fromYaw = ushort.MaxValue;
            if (source.HasValue)
            {
                var feet = m_Motor != null ? m_Motor.State.Position : transform.position;
                var delta = source.Value - feet;
                // Horizontal direction only, with Atan2(x, z) giving 0 along +z. For example, a
                // source one unit along +x gives 90 degrees.
                if (delta.x * delta.x + delta.z * delta.z > 1e-6f)
                    fromYaw = CombatWire.EncodeFromYaw(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg);
            }
            var notice = new DamageTaken
            {
                DamageX10 = CombatWire.QuantizeDamage(taken),
                Type = type,
                FromYaw = fromYaw,
                Flags = flags,
            };
            if (notice.IsWellFormed) CombatSend.ToClient("gq.s.dmg", client, in notice);
        }

        /// <summary>Apply a resolved verdict's damage and impulse to this
        /// avatar.</summary>
        internal float ServerApplyVerdict(in HitVerdict verdict, DamageType type,
            ulong? sourceClientId, double now, out HitFlags flags)
        {
            // Damaged and Killed are cleared from the verdict's flags and only set again from what
            // actually happened here.
            flags = (HitFlags)((byte)verdict.Flags & ~(byte)(HitFlags.Damaged | HitFlags.Killed));
            var applied = verdict;
            // Returns 0 without touching vitals for a rejected verdict, no damage, or no vitals
            // component; flags then keep only the verdict's other bits.
            if (!applied.Applies || verdict.Damage <= 0f || m_Vitals == null) return 0f;
            float dealt = m_Vitals.ServerApplyDamage(verdict.Damage, type, sourceClientId,
                out var outcome);
            // Timers, block disable and knockback all depend on damage actually dealt, so a hit
            // fully absorbed by vitals leaves this avatar untouched.
            if (dealt <= 0f) return 0f;
            flags |= HitFlags.Damaged;
            m_LastHurt = now;
            // The axe disable starts at this hit and is pushed out to the action byte at once, so
            // clients see the shield drop.
            if (verdict.DisableBlock)
            {
                m_BlockDisabledUntil = now + Settings.axeShieldDisableSeconds;
                ServerUpdateActionByte();
            }
            // A killed victim gets no knockback impulse; a survivor gets the verdict's impulse
            // queued on its motor.
            if (m_Vitals.ServerIsDead || !m_Avatar.IsAlive.Value)
                flags |= HitFlags.Killed;
            else if (m_Motor != null && verdict.Impulse != Vector3.zero)
                m_Motor.ServerQueueImpulse(verdict.Impulse);
            return dealt;
        }

        void ServerLogMiss(CombatRejectReason reason, string victim)
        {
            float now = Time.unscaledTime;
            if (now < m_NextMissLog)
            {
                m_MissesSuppressed++;
                return;
            }
            m_NextMissLog = now + MissLogSeconds;
            // The count of misses skipped since the last line is reported once and then reset.
            int suppressed = m_MissesSuppressed;
            m_MissesSuppressed = 0;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Miss reason={0} a={1} v={2}{3}", ReasonName(reason), AvatarName, victim ?? "-",
                suppressed > 0 ? " suppressed=" + suppressed.ToString(CultureInfo.InvariantCulture) : string.Empty));
        }

        static bool HitLogDue(PlayerCombat attacker, PlayerCombat victim)
        {
            // Packs both object ids into one key. For example, attacker 5 and victim 9 give (5 <<
            // 32) ^ 9 = 21474836489.
            ulong key = (attacker.NetworkObjectId << 32) ^ victim.NetworkObjectId;
            float now = Time.unscaledTime;
            if (s_HitLogNext.TryGetValue(key, out float next) && now < next) return false;
            // Throttles only the log lines; the hit counters above are kept for every hit.
            s_HitLogNext[key] = now + 1f; // bounds the log; counters stay
            return true;
        }

        static string ReasonName(CombatRejectReason reason)
        {
            // Values outside the cached table, including any the enum does not define, log as
            // "Unknown".
            int index = (int)reason;
            return index < 0 || index >= s_ReasonNames.Length ? "Unknown" : s_ReasonNames[index];
        }

        /// <summary>Enum names cached by value.</summary>
        static readonly string[] s_ReasonNames = BuildReasonNames();

        static string[] BuildReasonNames()
        {
            var values = Enum.GetValues(typeof(CombatRejectReason));
            // The table is sized by the largest enum value, so any gaps in the enum stay null.
            int max = 0;
            foreach (var value in values) max = Math.Max(max, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            // Indexed by numeric value, so names can be read without Enum.ToString on the hot
            // path.
            var names = new string[max + 1];
            foreach (var value in values)
                names[Convert.ToInt32(value, CultureInfo.InvariantCulture)] = value.ToString();
            return names;
        }

        void ServerCountReject(CombatRejectReason reason)
        {
            // Reasons not listed here leave the counters unchanged.
            switch (reason)
            {
                case CombatRejectReason.InWindow: s_Stats.Window++; break;
                case CombatRejectReason.InInterval: s_Stats.Interval++; break;
                case CombatRejectReason.Marginal: s_Stats.Marginal++; break;
                case CombatRejectReason.AimMiss: s_Stats.AimMiss++; break;
                case CombatRejectReason.ImpossibleReach: s_Stats.Reach++; break;
                case CombatRejectReason.NoLineOfSight: s_Stats.Los++; break;
                case CombatRejectReason.Obstructed: s_Stats.Obstructed++; break;
                case CombatRejectReason.GrossAim: s_Stats.GrossAim++; break;
                case CombatRejectReason.ViewInFuture: s_Stats.Future++; break;
                case CombatRejectReason.WrongPhase: s_Stats.Phase++; break;
                case CombatRejectReason.FriendlyFire: s_Stats.Friendly++; break;
                case CombatRejectReason.NoTarget: s_Stats.NoTarget++; break;
                case CombatRejectReason.RangedInvalid:
                    s_Stats.ShotRejects++; break;
            }
        }

        /// <summary>Record a rejection with the guard unless the attacker is not a
        /// human player.</summary>
        void ServerRecord(CombatRejectReason reason, string context = null)
        {
            // Only humans are recorded: owner id not 0 and not an observer.
            if (!ServerIsHuman) return;
            CombatRpcGuard.Record(OwnerClientId, reason, context);
        }

        /// <summary>
        /// Let projectile and area code outside this class add to the shared period counters.
        /// </summary>
        internal static void CountProjectileHit() { s_Stats.ProjectileHits++; }
        internal static void CountFireTick() { s_Stats.FireTicks++; }
        internal static void CountBlocked() { s_Stats.Blocked++; }

        static void ServerTickStatistics()
        {
            int frame = Time.frameCount;
            // Several instances call this in one frame; only the first proceeds.
            if (frame == s_StatsFrame) return;
            s_StatsFrame = frame;
            double now = Time.realtimeSinceStartupAsDouble;
            // The first call, or a clock that moved backwards, starts a new period with zeroed
            // counters and does not log.
            if (s_StatsStart < 0 || now < s_StatsStart)
            {
                s_StatsStart = now;
                s_Stats = default;
                return;
            }
            // Nothing is logged until 60 s have passed. The logged period is the real elapsed
            // time, which may run a frame past 60.
            if (now - s_StatsStart < StatsPeriodSeconds) return;
            var stats = s_Stats;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "CombatStats period={0:0}s swings={1} hits={2} window={3} interval={4} marginal={5} aimMiss={6} reach={7} los={8} grossAim={9} future={10} phase={11} friendly={12} noTarget={13} blocked={14} shots={15} shotRejects={16} projectileHits={17} fireTicks={18} eats={19} regular={20} obstructed={21}",
                now - s_StatsStart, stats.Swings, stats.Hits, stats.Window, stats.Interval,
                stats.Marginal, stats.AimMiss, stats.Reach, stats.Los, stats.GrossAim, stats.Future,
                stats.Phase, stats.Friendly, stats.NoTarget, stats.Blocked, stats.Shots,
                stats.ShotRejects, stats.ProjectileHits, stats.FireTicks, stats.Eats,
                stats.Regular, stats.Obstructed));
            s_Stats = default;
            s_StatsStart = now;
            // Resetting the hit-log throttle with the period keeps the dictionary from growing for
            // pairs that no longer fight.
            s_HitLogNext.Clear();
        }

        /// <summary>Server's held item of this avatar; null without a catalog in the
        /// scene.</summary>
        ItemDefinition ServerHeldDefinition(out ushort heldId)
        {
            // Item id 0 means nothing is held, so the method returns null without asking the
            // catalog.
            heldId = m_Inventory != null ? m_Inventory.ServerHeldItemId : (ushort)0;
            var catalog = m_Inventory != null ? m_Inventory.Catalog : null;
            // Null also when the inventory or its catalog is missing; callers treat null as "no
            // usable item".
            return catalog != null && heldId != 0 ? catalog.Get(heldId) : null;
        }

        /// <summary>
        /// Plain value counters for one statistics period. They are reset by assigning default and
        /// copied whole before logging.
        /// </summary>
        struct CombatStatistics
        {
            public int Swings;
            public int Hits;
            public int Window;
            public int Interval;
            public int Marginal;
            public int AimMiss;
            public int Reach;
            public int Los;
            public int Obstructed;
            public int GrossAim;
            public int Future;
            public int Phase;
            public int Friendly;
            public int NoTarget;
            public int Blocked;
            public int Shots;
            public int ShotRejects;
            public int ProjectileHits;
            public int FireTicks;
            public int Eats;
            public int Regular;
        }
    }
}
