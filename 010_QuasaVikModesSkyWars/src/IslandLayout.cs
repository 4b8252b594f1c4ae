using System;
using System.Collections.Generic;
using QuasaVik.Core.Spawning;
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Modes.SkyWars
{
    /// <summary>
    /// The arena's start points: one spawn per planned SkyWars island, plus a public focus
    /// point that faces every entrance toward the island centre. Attach to an empty
    /// <c>IslandLayout</c> object in the arena scene and wire the spawn transforms.
    /// If no spawns are wired the layout falls back to a generated ring so a half-built
    /// arena still produces valid starts for testing.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IslandLayout : MatchLayout
    {
        /// <summary>One spawn per planned SkyWars island, in roster order.</summary>
        public Transform[] islandSpawns = Array.Empty<Transform>();

        /// <summary>The middle of the arena, between the islands — the focus point.
        /// Defaults to this object's own position if left empty.</summary>
        public Transform centre;

        [SerializeField, Min(0f),
         Tooltip("Height added above a spawn transform so the capsule never starts inside the island.")]
        private float spawnHeightOffset = 0.05f;

        const int FallbackSlotCount = 12;
        const float FallbackIslandRadius = 30f;

        /// <summary>World point between the islands that every start pose faces.</summary>
        public override Vector3 FocusPoint => centre != null ? centre.position : transform.position;

        /// <summary>One pose per wired island spawn.</summary>
        public override Pose[] GetStartPoses()
        {
            Vector3 focus = FocusPoint;
            // Capacity only; null entries in the array are skipped below, so the list may end up
            // shorter than the wired length.
            var poses = new List<Pose>(islandSpawns != null ? islandSpawns.Length : FallbackSlotCount);

            if (islandSpawns != null)
            {
                for (int i = 0; i < islandSpawns.Length; i++)
                {
                    Transform spawn = islandSpawns[i];
                    // Unassigned slots are dropped rather than failing, so the remaining spawns
                    // shift down in roster order.
                    if (spawn == null) continue;
                    Vector3 position = spawn.position + Vector3.up * spawnHeightOffset;
                    poses.Add(new Pose(position, FaceTowards(position, focus, spawn.rotation)));
                }
            }

            // The fallback ring is used only when no spawn produced a pose, so one wired spawn
            // disables it entirely.
            if (poses.Count > 0)
                return poses.ToArray();

            // No wired spawns — lay a ring so smoke tests and half-built arenas still work.
            var fallback = RingLayout.Ring(focus, FallbackIslandRadius,
                                           FallbackSlotCount, startAngleDeg: 0f);
            // The ring poses get the same lift as wired spawns, keeping both paths consistent.
            for (int i = 0; i < fallback.Length; i++)
                fallback[i].position += Vector3.up * spawnHeightOffset;
            return fallback;
        }

        static Quaternion FaceTowards(Vector3 from, Vector3 target, Quaternion fallback)
        {
            Vector3 flat = target - from;
            flat.y = 0f;
            // When the spawn sits directly above or below the focus, the flattened direction is
            // near zero and LookRotation would be undefined, so the spawn's own heading is used
            // instead.
            if (flat.sqrMagnitude < 1e-6f)
            {
                Vector3 forward = fallback * Vector3.forward;
                forward.y = 0f;
                // A spawn pointing straight up or down also flattens to zero; identity is the last
                // resort.
                return forward.sqrMagnitude > 1e-6f
                    ? Quaternion.LookRotation(forward.normalized, Vector3.up)
                    : Quaternion.identity;
            }
            return Quaternion.LookRotation(flat.normalized, Vector3.up);
        }

        // -- Gizmos -------------------------------------------------------------

        void OnDrawGizmos()
        {
            // This calls the same code as the runtime, so the gizmos show exactly the poses
            // players get, fallback ring included.
            Pose[] poses = GetStartPoses();
            Vector3 focus = FocusPoint;

            Gizmos.color = new Color(0.4f, 0.8f, 1f);
            Gizmos.DrawWireSphere(focus, 0.75f);
            for (int i = 0; i < poses.Length; i++)
            {
                Vector3 p = poses[i].position;
                // Centred 0.9 up so a 1.8-tall box stands on the pose position like a capsule
                // would.
                Gizmos.DrawWireCube(p + Vector3.up * 0.9f, new Vector3(0.7f, 1.8f, 0.7f));
                Gizmos.DrawLine(p + Vector3.up * 1.6f,
                                p + Vector3.up * 1.6f + poses[i].rotation * Vector3.forward);
            }

            // A faint plane at kill height shows how far a fall may go before the void.
            Gizmos.color = new Color(0.3f, 0.6f, 1f, 0.6f);
            // killHeight comes from the base layout; the plane is centred under the focus, not
            // under the spawns.
            Gizmos.DrawWireCube(new Vector3(focus.x, killHeight, focus.z),
                                new Vector3(200f, 0.01f, 200f));
        }
    }
}
