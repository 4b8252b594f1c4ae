/*
 * Keeps a server-only pool of at most 32 ground fire zones and burns the players standing in them.
 * ServerSpawn writes a zone into the first inactive slot, with an end time on the server clock. A
 * handler on the network tick system advances each active zone's pulse by one tick duration, burns
 * every living player whose feet are inside, then frees zones past their end time. Start hooks in
 * at once when the server is already listening, or waits for the server-started event when the
 * process is not a client. Only the first instance to start claims the static Server; OnDestroy
 * unhooks both events.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// Server-side pool of ground fire areas: on each network tick, active
    /// zones pulse damage into the players standing inside them until they
    /// expire.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FireAreaService : MonoBehaviour
    {
        /// <summary>
        /// Fixed pool size: with all 32 slots active, ServerSpawn returns false until a zone
        /// expires.
        /// </summary>
        public const int Capacity = 32;
        /// <summary>
        /// Vertical tolerance in metres on each side of the zone centre; a centre at y = 10 accepts
        /// feet from y = 8 to y = 12.
        /// </summary>
        public const float HeightBand = 2f;
        private const string LogCategory = "Combat";

        [SerializeField]
        [Tooltip("Combat tuning (fireTickSeconds); built-in defaults when unassigned.")]
        private CombatConfig combatConfig;
        /// <summary>
        /// Allocated only in ServerStart, so ServerSpawn on an instance that never started sees
        /// null and returns false.
        /// </summary>
        private Area[] m_Areas;
        /// <summary>
        /// Tracks how many slots have Active set, so OnServerTick can skip the slot scan when it is
        /// zero.
        /// </summary>
        private int m_ActiveCount;
        private CombatSettings m_Settings;
        private NetworkManager m_NetworkManager;
        private NetworkTickSystem m_TickSystem;
        private Action m_OnTick;
        /// <summary>
        /// Makes ServerStart run once even if both Start and OnServerStarted reach it.
        /// </summary>
        private bool m_HasStarted;
        private bool m_WaitingForServerStart;
        /// <summary>
        /// Replaced in ServerStart by 1 / TickRate; a tick rate of 30 gives about 0.0333 s per
        /// tick.
        /// </summary>
        private float m_TickDelta = 1f / 128f;

        /// <summary>The server-side instance (null on clients).</summary>
        public static FireAreaService Server { get; private set; }
        public int ActiveCount => m_ActiveCount;

        /// <summary>
        /// Built lazily on first use, so config clone and overrides happen only once a zone
        /// actually ticks.
        /// </summary>
        private CombatSettings Settings => m_Settings ?? (m_Settings = CombatSettingsSource.Create(combatConfig));

        /// <summary>Whether a feet position is inside a zone — XZ radius plus
        /// the ±2 m height band.</summary>
        public static bool Contains(Vector3 center, float radius, Vector3 avatarFeet)
        {
            // Squared XZ distance against squared radius avoids a square root: centre (0,0,0),
            // radius 3, feet (2,1,2) gives 4 + 4 = 8 ≤ 9, and |1| ≤ 2, so inside.
            float dx = avatarFeet.x - center.x, dz = avatarFeet.z - center.z;
            return dx * dx + dz * dz <= radius * radius &&
                   Mathf.Abs(avatarFeet.y - center.y) <= HeightBand;
        }

        /// <summary>Server spawn into the first free slot; false when the
        /// pool is full or the arguments are invalid.</summary>
        internal bool ServerSpawn(Vector3 center, float radius, float seconds,
            float damagePerSecond, ulong sourceClientId)
        {
            // The negated comparisons reject NaN as well as zero and negative radius, duration or
            // damage.
            if (Server != this || m_Areas == null || !(radius > 0f) || !(seconds > 0f)
                || !(damagePerSecond > 0f) || m_NetworkManager == null) return false;
            for (int i = 0; i < m_Areas.Length; i++)
            {
                if (m_Areas[i].Active) continue;
                m_Areas[i] = new Area
                {
                    Active = true,
                    Center = center,
                    Radius = radius,
                    EndTime = m_NetworkManager.ServerTime.Time + seconds,
                    DamagePerSecond = damagePerSecond,
                    Source = sourceClientId
                };
                m_ActiveCount++;
                return true;
            }
            return false;  // pool full
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Server = null;

        private void Awake()
        {
            m_NetworkManager = NetworkManager.Singleton;
            m_OnTick = OnServerTick;
        }

        private void Start()
        {
            if (m_NetworkManager == null)
                m_NetworkManager = NetworkManager.Singleton;
            if (m_NetworkManager == null) return;

            // A client that is not the server subscribes to nothing.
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

            // The Unity null check skips starting when this component was destroyed before the
            // event fired.
            if (this != null && m_NetworkManager != null && m_NetworkManager.IsServer)
                ServerStart();
        }

        private void ServerStart()
        {
            if (m_HasStarted) return;
            m_HasStarted = true;
            // A later instance returns here with m_Areas still null, so it never ticks and its
            // ServerSpawn fails.
            if (Server != null && Server != this)
            {
                GqLog.Warn(LogCategory, "A second FireAreaService in '" + gameObject.scene.name
                    + "' is ignored.");
                return;
            }

            Server = this;
            m_Areas = new Area[Capacity];
            // Max(1, …) keeps a zero tick rate from dividing by zero.
            m_TickDelta = 1f / Mathf.Max(1, m_NetworkManager.NetworkConfig.TickRate);
            m_TickSystem = m_NetworkManager.NetworkTickSystem;
            if (m_TickSystem != null) m_TickSystem.Tick += m_OnTick;
        }

        private void OnServerTick()
        {
            if (m_ActiveCount == 0 || m_NetworkManager == null || !m_NetworkManager.IsServer) return;
            try
            {
                double now = m_NetworkManager.ServerTime.Time;
                float period = Settings.fireTickSeconds;
                for (int z = 0; z < m_Areas.Length; z++)
                {
                    if (!m_Areas[z].Active) continue;
                    // Taken by ref because Pulse.Advance mutates the zone's pulse state; a copy
                    // would lose that progress.
                    ref Area area = ref m_Areas[z];

                    // One zones × players scan per pulse.
                    int pulses = area.Pulse.Advance(m_TickDelta, period);
                    // All pulses due this tick go into one Burn call, so players are scanned once
                    // per zone per tick.
                    if (pulses > 0) Burn(in area, HazardPulse.PulseDamage(area.DamagePerSecond, period) * pulses);

                    // Expiry is checked after burning, so the tick that reaches EndTime still
                    // deals its damage.
                    if (now >= area.EndTime)
                    {
                        area.Active = false;
                        m_ActiveCount--;
                    }
                }
            }
            catch (Exception exception)
            {
                // Logging here keeps an exception from leaving this handler.
                Debug.LogException(exception);
            }
        }

        // Applies one burst of fire damage to every living player inside the
        // area and notifies each player that took damage.
        private static void Burn(in Area area, float damage)
        {
            // The negated test also drops NaN damage.
            if (!(damage > 0f)) return;
            List<PlayerCombat> combatants = PlayerCombat.ServerAll;
            for (int i = 0; i < combatants.Count; i++)
            {
                PlayerCombat candidate = combatants[i];
                if (candidate == null || !candidate.ServerIsAlive || candidate.Motor == null ||
                    candidate.Vitals == null || !Contains(area.Center, area.Radius, candidate.Motor.State.Position)) continue;
                float applied = candidate.Vitals.ServerApplyDamage(damage, DamageType.Fire, area.Source, out _);
                // Only players whose health actually dropped are counted and notified.
                if (applied <= 0f) continue;
                PlayerCombat.CountFireTick();
                candidate.ServerNotifyDamage(applied, DamageType.Fire, area.Center, HitFlags.Damaged);
            }
        }

        private struct Area
        {
            public bool Active;
            public Vector3 Center;
            public float Radius;
            public double EndTime;
            public float DamagePerSecond;
            public ulong Source;
            public HazardPulse Pulse;
        }
    }
}
