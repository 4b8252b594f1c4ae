/*
 * Records this avatar's feet position and yaw after each completed server motor tick into a
 * PoseRing, so combat code can sample past poses by server time. The ring is allocated on the
 * first tick. Its size covers the rewind window (capped at 5 s), the motor's interpolation delay
 * and the margin, at the motor's tick rate. A change in the motor epoch wipes the history so
 * samples never span two epochs. The tick subscription follows the component's enable state.
 */
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>Server-only pose history for lag-compensated combat on the avatar global.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerMotor))]
    public sealed class ServerPoseHistory : MonoBehaviour
    {
        /// <summary>Safety band added on top of the rewind window and interpolation delay.</summary>
        private const float MarginSeconds = 0.1f;

        /// <summary>
        /// Read only when the ring is first allocated.
        /// </summary>
        [SerializeField]
        [Tooltip("Combat tuning (maxRewindSeconds); built-in defaults when unassigned.")]
        private CombatConfig combatConfig;

        private PlayerMotor m_Motor;
        private PoseRing m_Ring;
        private System.Action m_OnTick;
        /// <summary>
        /// Prevents a double subscription across repeated OnEnable calls.
        /// </summary>
        private bool m_Subscribed;
        /// <summary>
        /// Cleared by Clear, which forces a wipe and a fresh epoch on the next tick.
        /// </summary>
        private bool m_HasEpoch;
        private byte m_Epoch;

        /// <summary>Records retained; 0 before the first server tick allocates the ring.</summary>
        public int Count => m_Ring == null ? 0 : m_Ring.Count;
        /// <summary>Ring slots; 0 before the first server tick allocates the ring.</summary>
        public int Capacity => m_Ring == null ? 0 : m_Ring.Capacity;

        /// <summary>
        /// Returns false with a zero pose before the first tick; after that the ring answers.
        /// </summary>
        public bool TrySample(double time, out Vector3 feet, out float yaw)
        {
            if (m_Ring == null)
            {
                feet = Vector3.zero;
                yaw = 0.0f;
                return false;
            }
            return m_Ring.TrySample(time, out feet, out yaw);
        }

        /// <summary>Test and reuse hook; production history is cleared only by an epoch change.</summary>
        public void Clear()
        {
            m_Ring?.Clear();
            m_HasEpoch = false;
        }

        /// <summary>Capacity for a rewind window at the given network tick rate.</summary>
        public static int CapacityFor(float maxRewindSeconds, float interpolationDelaySeconds, int tickRate)
        {
            // NaN or negative inputs count as 0. Example: 1 s of rewind and 0.1 s of delay size
            // the ring for 1.2 s at the tick rate.
            float rewind = float.IsNaN(maxRewindSeconds) || maxRewindSeconds < 0f ? 0f : maxRewindSeconds;
            float delay = float.IsNaN(interpolationDelaySeconds) || interpolationDelaySeconds < 0f ? 0f : interpolationDelaySeconds;
            return PoseRing.CapacityFor(rewind + delay + MarginSeconds, tickRate);
        }

        private void Awake()
        {
            m_Motor = GetComponent<PlayerMotor>();
            m_OnTick = OnServerTick;
        }

        private void OnEnable()
        {
            if (m_Motor != null && !m_Subscribed)
            {
                m_Motor.ServerTickCompleted += m_OnTick;
                m_Subscribed = true;
            }
        }

        private void OnDisable()
        {
            if (m_Motor != null && m_Subscribed)
            {
                m_Motor.ServerTickCompleted -= m_OnTick;
                m_Subscribed = false;
            }
        }

        private void OnServerTick()
        {
            NetworkManager nm = m_Motor.NetworkManager;
            if (nm == null) return;
            if (m_Ring == null)
            {
                CombatSettings settings = combatConfig != null && combatConfig.settings != null ? combatConfig.settings : null;
                // Without a config, the default of a new CombatSettings is used.
                float rewind = settings != null ? settings.maxRewindSeconds : new CombatSettings().maxRewindSeconds;
                // The size is fixed here; later changes to the config or tick rate do not resize
                // the ring.
                m_Ring = new PoseRing(CapacityFor(Mathf.Min(rewind, 5f), m_Motor.Settings.remoteInterpolationDelaySeconds, m_Motor.TickRate));
            }
            byte epoch = m_Motor.Epoch;
            if (!m_HasEpoch || epoch != m_Epoch)
            {
                // Cleared before the add, so the first sample of a new epoch stands alone.
                m_Ring.Clear();
                m_HasEpoch = true;
                m_Epoch = epoch;
            }
            // Stamped with server time, the same clock ProjectileService uses for its rewind
            // queries.
            m_Ring.Add(nm.ServerTime.Time, m_Motor.State.Position, m_Motor.State.Yaw);
        }
    }
}
