/*
 * Server-authoritative resource node. The server builds a GatherNodeState from the definition and
 * copies its remaining hits and respawn time into two NetworkVariables. ServerEvaluate and
 * ServerCommit route gather requests into that state, and Update refreshes it while the node is
 * depleted. ApplyAvailability shows or hides all renderers and colliders after every server sync
 * and, on clients, after every RemainingHits change. Spawned nodes are listed in All, and
 * IsShowingAgain reports a short window after a depleted node returns.
 */
using System.Collections.Generic;
using QuasaVik.Core.Gathering;
using QuasaVik.Core.Items;
using UnityEngine;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Gathering
{
    /// <summary>A networked, server-authoritative gather node placed in the map.
    /// The server owns the node state and evaluates or commits gathers through
    /// ServerEvaluate/ServerCommit; clients only mirror the replicated state.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    public sealed class GatherableNode : NetworkBehaviour
    {
        /// <summary>How long IsShowingAgain stays true after MarkShownAgain.</summary>
        public const double ShowAgainGraceSeconds = 1.0;

        // Replicated state. Clients read these to show or hide the node.
        public readonly NetworkVariable<ushort> RemainingHits
            = new NetworkVariable<ushort>(0);
        /// <summary>
        /// Starts at positive infinity, the same value SyncServerState writes when there is no
        /// server state.
        /// </summary>
        public readonly NetworkVariable<double> RespawnAt
            = new NetworkVariable<double>(double.PositiveInfinity);

        [SerializeField, Tooltip("Shared node tuning (generator-wired).")]
        private GatherNodeDefinition definition;

        private static readonly List<GatherableNode> s_All = new List<GatherableNode>();

        private GatherNodeState m_ServerState;
        /// <summary>
        /// Starts at negative infinity, so IsShowingAgain stays false until MarkShownAgain is
        /// called.
        /// </summary>
        private double m_ShownAgainAt = double.NegativeInfinity;
        private Collider[] m_Colliders;
        private Renderer[] m_Renderers;

        public static IReadOnlyList<GatherableNode> All => s_All;
        public GatherNodeDefinition Definition => definition;
        public bool IsAvailable => RemainingHits.Value > 0;
        /// <summary>
        /// Compares against unscaled time, the same clock MarkShownAgain receives. If marked at
        /// 10.0, this is true until 11.0.
        /// </summary>
        public bool IsShowingAgain
            => Time.unscaledTimeAsDouble - m_ShownAgainAt < ShowAgainGraceSeconds;

        private double ServerNow
            => NetworkManager != null ? NetworkManager.ServerTime.Time
                : Time.unscaledTimeAsDouble;

        // ---- lifecycle ------------------------------------------------------

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (!s_All.Contains(this)) { s_All.Add(this); }
            CacheVisuals();

            // Subscribed on every peer; on clients this keeps visuals in step with later
            // replicated changes.
            RemainingHits.OnValueChanged += OnRemainingChanged;

            if (IsServer)
            {
                // Only the server owns a GatherNodeState. Clients keep m_ServerState null and
                // apply the value they received at spawn.
                m_ServerState = new GatherNodeState(definition);
                SyncServerState();
            }
            else
            {
                ApplyAvailability(IsAvailable);
            }
        }

        public override void OnNetworkDespawn()
        {
            RemainingHits.OnValueChanged -= OnRemainingChanged;
            s_All.Remove(this);
            m_ServerState = null;
            // Re-enables renderers and colliders, so a node despawned while depleted is not left
            // hidden.
            ApplyAvailability(available: true);
            base.OnNetworkDespawn();
        }

        private void Update()
        {
            // Only the server ticks, and only while the node is depleted. Refresh returning true
            // means the state changed and must be replicated.
            if (!IsServer || m_ServerState == null || !m_ServerState.IsDepleted)
            {
                return;
            }

            if (m_ServerState.Refresh(ServerNow))
            {
                SyncServerState();
            }
        }

        /// <summary>Closest point on any enabled, non-trigger collider; falls back
        /// to the node's position when there is none.</summary>
        public Vector3 ClosestPoint(Vector3 from)
        {
            // ApplyAvailability disables colliders on a depleted node, so during depletion every
            // collider is skipped and the result is transform.position.
            CacheVisuals();
            var found = false;
            var best = float.PositiveInfinity;
            var result = transform.position;

            for (var i = 0; i < m_Colliders.Length; i++)
            {
                var col = m_Colliders[i];
                if (col == null || !col.enabled || col.isTrigger
                    || !col.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var p = col is MeshCollider mesh && !mesh.convex
                    ? col.bounds.ClosestPoint(from)
                    : col.ClosestPoint(from);
                float d = (p - from).sqrMagnitude;
                if (!found || d < best) { found = true; best = d; result = p; }
            }

            return result;
        }

        // ---- server evaluation ----------------------------------------------

        /// <summary>Server-only: full rule evaluation without committing.</summary>
        internal GatherResult ServerEvaluate(double now, ItemDefinition heldItem)
        {
            // Off the server, before spawn, or without state, returns an InvalidNode rejection and
            // leaves all state untouched.
            if (!IsServer || !IsSpawned || m_ServerState == null)
            {
                return new GatherResult(GatherReject.InvalidNode, 0, 0, true,
                    double.PositiveInfinity, double.PositiveInfinity);
            }

            var before = m_ServerState.IsDepleted;
            var result = m_ServerState.Evaluate(now, heldItem);
            // Evaluate can change depletion without a commit. When depletion flips, the new state
            // is replicated.
            if (before != m_ServerState.IsDepleted) { SyncServerState(); }
            return result;
        }

        /// <summary>Server-only: commit a gather through the node state.</summary>
        internal GatherResult ServerCommit(double now, ItemDefinition heldItem)
        {
            if (!IsServer || !IsSpawned || m_ServerState == null)
            {
                return new GatherResult(GatherReject.InvalidNode, 0, 0, true,
                    double.PositiveInfinity, double.PositiveInfinity);
            }

            var result = m_ServerState.TryGather(now, heldItem);
            if (result.Accepted) { SyncServerState(); }
            return result;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => s_All.Clear();

        // ---- presentation (depleted nodes hide renderers and colliders) -----

        internal void MarkShownAgain(double unscaledNow) => m_ShownAgainAt = unscaledNow;

        private void SyncServerState()
        {
            // Catches a return from depletion: the replicated value still reads zero while the
            // server state has hits again and a finite respawn time. In that case the show-again
            // window starts now.
            if (m_ServerState != null && !IsAvailable && m_ServerState.RemainingHits > 0
                && RespawnAt.Value < double.PositiveInfinity)
            {
                MarkShownAgain(Time.unscaledTimeAsDouble);
            }

            // Clamped before the cast so the value cannot wrap: 70000 becomes 65535 and -3 becomes
            // 0. A null state writes 0 hits and an infinite respawn time.
            RemainingHits.Value = (ushort)Mathf.Clamp(
                m_ServerState != null ? m_ServerState.RemainingHits : 0, 0, ushort.MaxValue);
            RespawnAt.Value = m_ServerState != null
                ? m_ServerState.RespawnAt : double.PositiveInfinity;
            ApplyAvailability(IsAvailable);
        }

        private void OnRemainingChanged(ushort previous, ushort current)
            => ApplyAvailability(current > 0);

        private void CacheVisuals()
        {
            // Includes inactive children and fills each array only once, so colliders or renderers
            // added later are never toggled.
            if (m_Colliders == null) { m_Colliders = GetComponentsInChildren<Collider>(true); }
            if (m_Renderers == null) { m_Renderers = GetComponentsInChildren<Renderer>(true); }
        }

        private void ApplyAvailability(bool available)
        {
            CacheVisuals();
            for (var i = 0; i < m_Renderers.Length; i++)
            {
                if (m_Renderers[i] != null) { m_Renderers[i].enabled = available; }
            }
            for (var i = 0; i < m_Colliders.Length; i++)
            {
                if (m_Colliders[i] != null) { m_Colliders[i].enabled = available; }
            }
        }
    }
}
