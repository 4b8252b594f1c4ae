/*
 * Networked crafting station that keeps a static list of spawned stations and finds the nearest
 * point on its solid colliders. A station joins All in OnNetworkSpawn and leaves it in
 * OnNetworkDespawn; ResetStatics empties the list before the first scene loads.
 */
using System.Collections.Generic;
using QuasaVik.Core.Crafting;
using UnityEngine;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Crafting
{
    /// <summary>A networked crafting station of a given type.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    public sealed class CraftingStation : NetworkBehaviour
    {
        private static readonly List<CraftingStation> s_All = new List<CraftingStation>();
        private Collider[] m_Colliders;

        [SerializeField] private CraftingStationType stationType = CraftingStationType.Workbench;
        [SerializeField] private string displayName = "Workbench";

        public static IReadOnlyList<CraftingStation> All => s_All;
        public CraftingStationType StationType => stationType;
        /// <summary>
        /// A null, empty or whitespace displayName falls back to the enum name of stationType.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? stationType.ToString() : displayName;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // The Contains check keeps a repeated spawn from listing the station twice.
            if (!s_All.Contains(this)) { s_All.Add(this); }
        }

        public override void OnNetworkDespawn()
        {
            s_All.Remove(this);
            base.OnNetworkDespawn();
        }

        /// <summary>
        /// Colliders, inactive children included, are collected on the first call and kept, so
        /// colliders added later are not seen. Disabled, trigger or inactive colliders are skipped,
        /// and non-convex mesh colliders use their bounding box. Comparing squared distances picks
        /// the nearest point: points 2 and 5 units away compare as 4 against 25. With no usable
        /// collider the result is the station's position.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 from)
        {
            if (m_Colliders == null) { m_Colliders = GetComponentsInChildren<Collider>(true); }
            var best = transform.position;
            var bestSqr = float.PositiveInfinity;
            for (var i = 0; i < m_Colliders.Length; i++)
            {
                var collider = m_Colliders[i];
                if (collider == null || !collider.enabled || collider.isTrigger
                    || !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var point = collider is MeshCollider mesh && !mesh.convex
                    ? collider.bounds.ClosestPoint(from)
                    : collider.ClosestPoint(from);
                var sqr = (point - from).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = point; }
            }
            return best;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => s_All.Clear();
    }
}
