/*
 * On a listening server, each frame advances a pulse accumulator and, once one or more pulses come
 * due, damages every alive player whose body centre lies inside the attached collider. Awake
 * caches that collider and forces it into trigger mode, and Update reads it. Several pulses due in
 * one long frame are applied to each player as a single batched hit. ContainsPoint is static, so
 * it can test any collider.
 */
using System.Collections.Generic;
using QuasaVik.Core.Combat;
using QuasaVik.Gameplay.Match;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// A trigger volume that hurts every living player whose body centre is inside it. Damage is
    /// dealt on the server in fixed pulses.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    public sealed class HazardVolume : MonoBehaviour
    {
        private const float BodyCentreHeight = 0.9f;
        /// <summary>
        /// This floor is enforced again in Update, so a serialized value below it still cannot
        /// shrink the interval further.
        /// </summary>
        private const float MinPulseSeconds = 0.05f;

        [SerializeField]
        [Tooltip("Damage type applied (Hazard, Fire, ...).")]
        private DamageType damageType = DamageType.Hazard;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Damage per second while inside.")]
        private float damagePerSecond = 4f;

        [SerializeField]
        [Min(MinPulseSeconds)]
        [Tooltip("Seconds between damage pulses.")]
        private float pulseSeconds = 0.5f;

        private Collider m_Collider;
        private HazardPulse m_Pulse;

        public DamageType Type => damageType;

        public float DamagePerSecond => damagePerSecond;

        /// <summary>True when the point lies inside the enabled volume. Non-convex mesh colliders
        /// fall back to their bounds.</summary>
        public static bool ContainsPoint(Collider volume, Vector3 point)
        {
            if (volume == null || !volume.enabled) return false;
            if (volume is MeshCollider mesh && !mesh.convex)
                return volume.bounds.Contains(point);
            // ClosestPoint returns the point itself when the point is inside the collider, so a
            // squared gap under 1e-6 (about 1 mm) counts as inside.
            return (volume.ClosestPoint(point) - point).sqrMagnitude < 1e-6f;
        }

        private void Awake()
        {
            m_Collider = GetComponent<Collider>();
            if (m_Collider != null) m_Collider.isTrigger = true;
        }

        private void Update()
        {
            NetworkManager network = NetworkManager.Singleton;
            // Clients and a stopped network return before the pulse advances, so pulse timing only
            // runs on a listening server.
            if (network == null || !network.IsServer || !network.IsListening) return;

            float pulse = Mathf.Max(MinPulseSeconds, pulseSeconds);
            int pulses = m_Pulse.Advance(Time.deltaTime, pulse);
            if (pulses <= 0) return;

            // For example, with pulses = 2 the per-pulse damage is doubled and applied in one
            // call.
            float damage = HazardPulse.PulseDamage(damagePerSecond, pulse) * pulses;
            // The negated comparison also rejects NaN.
            if (!(damage > 0f)) return;

            List<PlayerCombat> players = PlayerCombat.ServerAll;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerCombat player = players[i];
                if (player == null || !player.ServerIsAlive || player.Motor == null || player.Vitals == null) continue;
                // The test uses the body centre, 0.9 m above the motor's feet position.
                if (!ContainsPoint(m_Collider, player.Motor.State.Position + Vector3.up * BodyCentreHeight)) continue;

                float dealt = player.Vitals.ServerApplyDamage(damage, damageType, null, out DamageVerdict verdict);
                // A notification is sent only when ServerApplyDamage reports that some damage was
                // actually dealt.
                if (dealt > 0f)
                    player.ServerNotifyDamage(dealt, damageType, null, HitFlags.Damaged);
            }
        }
    }
}
