/*
 * Runs a server-side pool of up to 128 projectiles and advances them on each network tick.
 * ServerSpawn claims a free slot, records the shot and its server spawn time, and sends a spawn
 * message to the shooter's owner and to the clients for which the shooter avatar is not hidden.
 * Each tick, Step moves a projectile along its ballistic curve from the last time it reached up to
 * now. The swept segment is cut short at world geometry and at the earliest lag-compensated player
 * capsule it touches. A player hit goes through HitAvatar for damage and hit confirmation, and a
 * hit, a wall or expiry then reaches End, which may spawn a fire area, notifies clients and frees
 * the slot. Nothing works until ServerStart allocates the pool, claims the static Server slot and
 * subscribes to the tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>Server-owned presentation and hit flight for arrows and thrown items.</summary>
    [DisallowMultipleComponent]
    public sealed class ProjectileService : MonoBehaviour
    {
        /// <summary>
        /// Fixed pool size: once all 128 slots are active, ServerSpawn returns 0.
        /// </summary>
        public const int Capacity = 128;
        public const float NearEndRadius = 30f;
        private const string LogCategory = "Combat";
        /// <summary>
        /// Starting size of each slot's receiver list. The lists are allocated once in ServerStart
        /// and reused for every projectile that later occupies the slot.
        /// </summary>
        private const int ReceiversCapacity = 32;

        [SerializeField]
        [Tooltip("Combat tuning; built-in defaults when unassigned.")]
        private CombatConfig combatConfig;

        /// <summary>
        /// Stays null until ServerStart runs on the server. Slots are updated through refs so that
        /// changes to the struct land in the array.
        /// </summary>
        private Projectile[] m_Pool;
        /// <summary>
        /// Incremented in ServerSpawn and decremented in End. It lets FreeIndex report a full pool
        /// and OnServerTick skip the scan when nothing is in flight.
        /// </summary>
        private int m_ActiveCount;
        /// <summary>
        /// Last id handed out. NextId skips 0, so 0 is free to mean a failed spawn.
        /// </summary>
        private uint m_NextId;
        private CombatSettings m_Settings;
        private NetworkManager m_NetworkManager;
        private NetworkTickSystem m_TickSystem;
        /// <summary>
        /// Delegate cached in Awake so that OnDestroy removes the same instance that was added to
        /// the tick.
        /// </summary>
        private Action m_OnTick;
        private bool m_HasStarted;
        /// <summary>
        /// True only while subscribed to OnServerStarted, so the handler is removed exactly once.
        /// </summary>
        private bool m_WaitingForServerStart;
        /// <summary>
        /// Scratch list reused by End for message targets and cleared after each send.
        /// </summary>
        private readonly List<ulong> m_EndTargets = new List<ulong>(32);

        /// <summary>Server instance in the local Match scene tree; null on clients.</summary>
        public static ProjectileService Server { get; private set; }
        public int ActiveCount => m_ActiveCount;
        public bool HasCapacity => m_Pool != null && m_ActiveCount < m_Pool.Length;

        /// <summary>
        /// Built from combatConfig on first use and then cached, so later edits to the config are
        /// not seen.
        /// </summary>
        private CombatSettings Settings => m_Settings ?? (m_Settings = CombatSettingsSource.Create(combatConfig));

        /// <summary>
        /// Returns the new projectile id. Returns 0 when this is not the registered server
        /// instance, the pool is missing, there is no shooter or network manager, or every slot is
        /// taken. Flight time is measured from the current server time, with LastT at 0.
        /// </summary>
        internal uint ServerSpawn(PlayerCombat shooter, in ProjectileShot shot)
        {
            if (Server != this || m_Pool == null || shooter == null || m_NetworkManager == null) return 0;
            int index = FreeIndex();
            if (index < 0) return 0;

            ref Projectile p = ref m_Pool[index];
            p.Active = true;
            p.Id = NextId();
            p.Shooter = shooter;
            p.ShooterObjectId = shooter.NetworkObjectId;
            p.ShooterSourceId = shooter.ServerSourceId;
            p.Shot = shot;
            // A negative view offset is clamped to 0, so FindVictim never samples poses later than
            // now.
            p.Shot.ViewOffset = Math.Max(0.0, shot.ViewOffset);
            p.SpawnTime = m_NetworkManager.ServerTime.Time;
            p.LastT = 0.0f;
            m_ActiveCount++;

            // Receivers are fixed at spawn and kept in the slot, so End also reaches every client
            // that got the spawn.
            CollectSpawnReceivers(shooter, p.Receivers);
            var msg = new ProjectileSpawn
            {
                Id = p.Id,
                ItemNetId = shot.ItemNetId,
                Origin = shot.Origin,
                Velocity = shot.Velocity,
                Gravity = Mathf.Max(0.0f, shot.Gravity),
                ServerTime = p.SpawnTime,
                ShooterId = p.ShooterObjectId
            };
            // A message that fails IsWellFormed is not sent, but the projectile still flies and
            // its id is returned.
            if (msg.IsWellFormed)
                CombatSend.ToClients("gq.s.proj", p.Receivers, msg);
            return p.Id;
        }

        /// <summary>
        /// Clears the static before any scene loads, so Server never points at an instance from an
        /// earlier run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Server = null;

        private void Awake()
        {
            m_NetworkManager = NetworkManager.Singleton;
            m_OnTick = OnServerTick;
        }

        private void Start()
        {
            // Reads the singleton again in case it did not exist yet during Awake.
            if (m_NetworkManager == null) m_NetworkManager = NetworkManager.Singleton;
            if (m_NetworkManager == null) return;
            // A server that is already listening starts now. A process that is not a client waits
            // for OnServerStarted. A pure client never allocates the pool, so Server stays null
            // there.
            if (m_NetworkManager.IsServer && m_NetworkManager.IsListening)
            {
                ServerStart();
            }
            else if (!m_NetworkManager.IsClient)
            {
                m_WaitingForServerStart = true;
                m_NetworkManager.OnServerStarted += OnServerStarted;
            }
        }

        private void OnDestroy()
        {
            if (m_WaitingForServerStart && m_NetworkManager != null)
            {
                m_NetworkManager.OnServerStarted -= OnServerStarted;
                m_WaitingForServerStart = false;
            }
            if (m_TickSystem != null)
            {
                m_TickSystem.Tick -= m_OnTick;
                m_TickSystem = null;
            }
            if (Server == this) Server = null;
        }

        private void OnServerStarted()
        {
            if (m_WaitingForServerStart && m_NetworkManager != null)
            {
                m_NetworkManager.OnServerStarted -= OnServerStarted;
                m_WaitingForServerStart = false;
            }
            // Unity's overloaded this != null skips a component that was destroyed before the
            // event fired.
            if (this != null && m_NetworkManager != null && m_NetworkManager.IsServer) ServerStart();
        }

        private void ServerStart()
        {
            // Makes ServerStart one-shot even if both Start and OnServerStarted reach it.
            if (m_HasStarted) return;
            m_HasStarted = true;
            // A second instance is marked started but keeps a null pool, so its ServerSpawn
            // returns 0 and it never subscribes to the tick.
            if (Server != null && Server != this)
            {
                GqLog.Warn(LogCategory, "A second ProjectileService in '" +
                    gameObject.scene.name + "' is ignored.");
                return;
            }
            Server = this;
            m_Pool = new Projectile[Capacity];
            for (int i = 0; i < m_Pool.Length; i++) m_Pool[i].Receivers = new List<ulong>(ReceiversCapacity);
            m_TickSystem = m_NetworkManager.NetworkTickSystem;
            if (m_TickSystem != null) m_TickSystem.Tick += m_OnTick;
        }

        private void OnServerTick()
        {
            if (m_ActiveCount == 0 || m_NetworkManager == null || !m_NetworkManager.IsServer) return;
            // An exception is logged instead of escaping into the tick system. The remaining slots
            // are skipped for that tick only.
            try
            {
                double now = m_NetworkManager.ServerTime.Time;
                for (int i = 0; i < m_Pool.Length; i++)
                    if (m_Pool[i].Active) Step(ref m_Pool[i], now);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void Step(ref Projectile p, double now)
        {
            // Flight time is capped at projectileMaxSeconds. Example: spawned at 10.00 and now
            // 10.05 gives a sweep from LastT up to 0.05 s.
            float duration = Settings.projectileMaxSeconds;
            float elapsed = (float)(now - p.SpawnTime);
            bool expired = elapsed >= duration;
            if (expired) elapsed = duration;
            float t1 = elapsed;
            // No forward progress, which is also the case for NaN: the projectile ends at its
            // final point only if it has expired, and otherwise waits.
            if (!(t1 > p.LastT))
            {
                if (expired) End(ref p, ProjectileBallistics.Position(p.Shot.Origin, p.Shot.Velocity, p.Shot.Gravity, t1), null, now);
                return;
            }

            Vector3 start = ProjectileBallistics.Position(p.Shot.Origin, p.Shot.Velocity, p.Shot.Gravity, p.LastT);
            Vector3 end = ProjectileBallistics.Position(p.Shot.Origin, p.Shot.Velocity, p.Shot.Gravity, t1);
            Vector3 delta = end - start;
            float length = delta.magnitude;
            float limit = 1.0f;
            bool blocked = false;
            // A segment of near-zero length skips the geometry query.
            if (length > 0.00001f)
            {
                // A clear distance shorter than the segment means a wall, and limit becomes that
                // fraction. Example: length 4 and clear 1 give limit 0.25.
                float clear = InteractionValidator.ClearDistance(start, delta, length);
                if (clear < length)
                {
                    blocked = true;
                    limit = clear / length;
                }
            }

            // Only player hits at or before limit count, so a player behind the wall is not hit.
            // The limit is lowered to the chosen hit's fraction.
            PlayerCombat victim = FindVictim(ref p, start, end, now, ref limit);
            if (victim != null)
            {
                // The impact point and the flight time are interpolated at the same fraction of
                // the step.
                HitAvatar(ref p, victim, start + delta * limit, Mathf.Lerp(p.LastT, t1, limit), now);
            }
            else if (blocked)
            {
                End(ref p, start + delta * limit, null, now);
            }
            else if (expired)
            {
                End(ref p, end, null, now);
            }
            else
            {
                // No contact: the next tick continues the sweep from t1.
                p.LastT = t1;
            }
        }

        /// <summary>
        /// Tests each living player other than the shooter against the swept segment at poses
        /// rewound by the shot's view offset. Keeps the hit with the smallest segment fraction not
        /// beyond limitT, and returns null when none qualifies.
        /// </summary>
        private PlayerCombat FindVictim(ref Projectile p, Vector3 start, Vector3 end, double now, ref float limitT)
        {
            CombatSettings settings = Settings;
            double time = now - p.Shot.ViewOffset;
            IReadOnlyList<PlayerCombat> players = PlayerCombat.ServerAll;
            PlayerCombat victim = null;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerCombat candidate = players[i];
                if (candidate == null || !candidate.ServerIsAlive || candidate.Motor == null ||
                    candidate.NetworkObjectId == p.ShooterObjectId) continue;
                candidate.ServerPoseAt(time, out Vector3 feet, out _);
                MotorSettingsView(candidate, out float height, out float radius);
                // The motor capsule is inflated by hitboxInflate, and the segment is thickened by
                // projectileRadius in the test.
                CombatCapsule capsule = CombatCapsule.FromFeet(feet, height, radius, settings.hitboxInflate);
                // A hit beyond the wall, or beyond an earlier candidate, is rejected. An equal
                // fraction is accepted, so the later player in the list wins a tie.
                if (!ProjectileHitTest.SegmentHitsCapsule(start, end, settings.projectileRadius, capsule, out float time01) ||
                    time01 > limitT) continue;
                limitT = time01;
                victim = candidate;
            }
            return victim;
        }

        private static void MotorSettingsView(PlayerCombat c, out float height, out float radius)
        {
            MotorSettings s = c.Motor.Settings;
            height = s.capsuleHeight;
            radius = s.capsuleRadius;
        }

        /// <summary>
        /// Resolves damage using the victim's current position and yaw, not the rewound pose.
        /// </summary>
        private void HitAvatar(ref Projectile p, PlayerCombat victim, Vector3 point, float flightTime, double now)
        {
            CombatSettings settings = Settings;
            MatchControllerBase match = MatchControllerBase.Active;
            Vector3 feet = victim.Motor.State.Position;
            Vector3 ballisticVelocity = ProjectileBallistics.Velocity(p.Shot.Velocity, p.Shot.Gravity, flightTime);
            Vector3 horizontal = new Vector3(ballisticVelocity.x, 0, ballisticVelocity.z);
            // The source sits one unit behind the feet against the horizontal flight direction.
            // Example: velocity (3,-5,4) gives feet minus (0.6,0,0.8). A near-vertical shot uses
            // the origin instead.
            Vector3 sourcePosition = horizontal.sqrMagnitude > 0.0001f ? feet - horizontal.normalized : p.Shot.Origin;
            var query = new ProjectileHitQuery
            {
                Harm = match != null ? match.ServerCanHarm(p.ShooterSourceId, victim.ServerSourceId, DamageType.Projectile) : DamageVerdict.NotRunning,
                SourcePosition = sourcePosition,
                VictimFeet = feet,
                VictimYaw = victim.Motor.State.Yaw,
                Damage = p.Shot.Damage,
                Knockback = p.Shot.Knockback,
                ShotScale = p.Shot.ShotScale,
                Now = now,
                VictimLastHurt = victim.ServerLastHurt,
                VictimBlocking = victim.ServerIsBlocking(now),
                VictimArmor = victim.Inventory != null ? victim.Inventory.ServerArmorPoints : 0
            };
            HitVerdict verdict = MeleeResolver.ResolveProjectile(query, settings);
            float applied = 0.0f;
            HitFlags flags = verdict.Flags;
            if (verdict.Applies)
            {
                // The flags returned by the victim replace the verdict's flags for the counters,
                // logging and the hit confirm.
                applied = victim.ServerApplyVerdict(verdict, DamageType.Projectile, p.ShooterSourceId, now, out flags);
                if ((flags & HitFlags.Blocked) != 0) PlayerCombat.CountBlocked();
                if (applied > 0.0f)
                {
                    PlayerCombat.CountProjectileHit();
                    ServerCombatNoise.Emit(p.Shooter != null ? p.Shooter.Avatar : null, victim.Avatar, point, now);
                    victim.ServerNotifyDamage(applied, DamageType.Projectile, sourcePosition, flags);
                }
                // Logged only when damage landed or was blocked. The rewind is shown in
                // milliseconds.
                if (applied > 0.0f || (flags & HitFlags.Blocked) != 0)
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "ProjectileHit a={0} v={1} dmg={2:0.0} item={3} blocked={4} killed={5} rewind={6:0}",
                        p.Shooter != null && p.Shooter.Avatar != null ? p.Shooter.Avatar.Name : "-", victim.Avatar != null ? victim.Avatar.Name : "-", applied,
                        p.Shot.ItemNetId, (flags & HitFlags.Blocked) != 0 ? 1 : 0, (flags & HitFlags.Killed) != 0 ? 1 : 0,
                        p.Shot.ViewOffset * 1000.0));
            }
            // The confirm goes out even when nothing applied, with 0 damage, as long as the
            // shooter is still spawned.
            if (p.Shooter != null && p.Shooter.IsSpawned)
                p.Shooter.ServerSendHitConfirm(p.Shot.Seq, victim.NetworkObjectId, applied, flags);
            End(ref p, point, victim, now);
        }

        private void End(ref Projectile p, Vector3 position, PlayerCombat hit, double now)
        {
            ProjectileEndFlags flags = ProjectileEndFlags.None;
            // A fire area is tried only when both radius and duration are positive. SpawnFire is
            // set only if FireAreaService accepted it, which happens before the message so the
            // flag is included.
            if (p.Shot.AreaRadius > 0.0f && p.Shot.AreaSeconds > 0.0f)
            {
                FireAreaService fire = FireAreaService.Server;
                if (fire != null && fire.ServerSpawn(position, p.Shot.AreaRadius, p.Shot.AreaSeconds,
                        p.Shot.AreaDamagePerSecond, p.ShooterSourceId)) flags |= ProjectileEndFlags.SpawnFire;
            }

            // Targets are the spawn receivers plus the owners of players within 30 units of the
            // end point.
            CollectEndReceivers(p.Receivers, position, m_EndTargets);
            var msg = new ProjectileEnd
            {
                Id = p.Id,
                Position = position,
                HitObjectId = hit != null ? hit.NetworkObjectId : 0,
                Flags = flags
            };
            if (msg.IsWellFormed) CombatSend.ToClients("gq.s.projend", m_EndTargets, msg);
            m_EndTargets.Clear();
            // The shooter reference is dropped and the receiver list emptied but kept, ready for
            // the slot's next projectile.
            p.Active = false;
            p.Shooter = null;
            p.Receivers.Clear();
            m_ActiveCount--;
        }

        /// <summary>
        /// Adds the owner first, if there is one, then each other connected client for which the
        /// shooter avatar's relevance tier is not Hidden. With no avatar, only the owner receives.
        /// </summary>
        private void CollectSpawnReceivers(PlayerCombat shooter, List<ulong> receivers)
        {
            receivers.Clear();
            bool hasOwner = shooter.TryGetOwnerClient(out ulong owner);
            if (hasOwner) receivers.Add(owner);
            PlayerAvatar sourceAvatar = shooter.Avatar;
            IReadOnlyList<ulong> clients = m_NetworkManager.ConnectedClientsIds;
            for (int i = 0; i < clients.Count; i++)
            {
                ulong clientId = clients[i];
                if (hasOwner && clientId == owner) continue;
                if (sourceAvatar != null &&
                    AvatarRelevance.TierFor(clientId, sourceAvatar) != RelevanceTier.Hidden)
                    receivers.Add(clientId);
            }
        }

        private static void CollectEndReceivers(List<ulong> spawnReceivers, Vector3 position, List<ulong> targets)
        {
            targets.Clear();
            for (int i = 0; i < spawnReceivers.Count; i++) targets.Add(spawnReceivers[i]);
            const float radius = 30.0f;
            const float radiusSqr = radius * radius;
            IReadOnlyList<PlayerCombat> players = PlayerCombat.ServerAll;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerCombat c = players[i];
                if (c == null || c.Motor == null || !c.TryGetOwnerClient(out ulong client) || targets.Contains(client)) continue;
                // Squared distance compared against 900, which is 30 squared. Players without an
                // owning client are skipped, and Contains prevents duplicates.
                if ((c.Motor.State.Position - position).sqrMagnitude <= radiusSqr) targets.Add(client);
            }
        }

        /// <summary>
        /// Returns the first inactive slot, or -1 when the active count already fills the pool.
        /// </summary>
        private int FreeIndex()
        {
            if (m_ActiveCount >= m_Pool.Length) return -1;
            for (int i = 0; i < m_Pool.Length; i++) if (!m_Pool[i].Active) return i;
            return -1;
        }

        /// <summary>
        /// Wraps from uint.MaxValue to 1, skipping 0, so ids can repeat after a wrap.
        /// </summary>
        private uint NextId()
        {
            m_NextId++;
            if (m_NextId == 0) m_NextId = 1;
            return m_NextId;
        }

        private struct Projectile
        {
            public bool Active;
            public uint Id;
            public PlayerCombat Shooter;
            public ulong ShooterObjectId;
            public ulong ShooterSourceId;
            public ProjectileShot Shot;
            public double SpawnTime;
            /// <summary>
            /// Flight seconds already swept; the next Step starts from here.
            /// </summary>
            public float LastT;
            public List<ulong> Receivers;
        }
    }
}
