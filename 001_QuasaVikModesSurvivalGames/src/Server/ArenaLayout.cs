/*
 * Places Arena spawns in the scene: start poses around the Cornucopia and deathmatch poses around
 * the deathmatch center, both built by BuildPoses from assigned transforms. When an array has no
 * live transforms, BuildPoses returns a 24-slot ring around the center instead. The map frame and
 * map landmarks come from ArenaLandmarkLayout's static data, not from scene transforms.
 * CollectFromChildren fills both arrays from child names ordered by numeric suffix, and
 * OnDrawGizmos draws the same poses the game receives, along with zone circles and a kill-height
 * plane.
 */
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core.Spawning;
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Modes.SurvivalGames.Server
{
    /// <summary>
    /// Scene authoring for the Arena: the ruined Cornucopia plaza (center players spawn around) and
    /// the deathmatch bowl, as children Pedestal_XX / DMSpawn_XX. Missing transforms fall back to ring
    /// layouts so test scenes run with zero setup.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaLayout : MatchLayout
    {
        /// <summary>
        /// Children named with this prefix and an integer suffix (e.g. "Pedestal_03") are gathered
        /// by CollectFromChildren and sorted by that number.
        /// </summary>
        public const string PedestalPrefix = "Pedestal_";
        public const string DeathmatchSpawnPrefix = "DMSpawn_";

        /// <summary>
        /// Null or destroyed entries are skipped, both in BuildPoses and in the slot counts.
        /// </summary>
        public Transform[] pedestals = System.Array.Empty<Transform>();
        public Transform[] deathmatchSpawns = System.Array.Empty<Transform>();
        /// <summary>
        /// Applied both to authored transforms and to the fallback ring.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Height added above a spawn transform so the capsule never starts inside the pedestal.")]
        private float spawnHeightOffset = 0.05f;

        public Transform cornucopiaCenter;
        public Transform deathmatchCenter;

        [Header("Gizmos")]
        [SerializeField, Tooltip("Zone start radius drawn in the scene view (runtime value comes from SurvivalGamesSettings in SurvivalGamesConfig).")]
        private float gizmoZoneStartRadius = 40f;
        [SerializeField, Tooltip("Zone end radius drawn in the scene view (runtime value comes from SurvivalGamesSettings in SurvivalGamesConfig).")]
        private float gizmoZoneEndRadius = 6f;

        /// <summary>
        /// Falls back to this component's own transform when no center is assigned.
        /// </summary>
        public Vector3 CornucopiaPosition => cornucopiaCenter != null ? cornucopiaCenter.position : transform.position;
        /// <summary>
        /// Falls back first to the Cornucopia center, then to this transform, so both finale and
        /// start rings can share one center.
        /// </summary>
        public Vector3 DeathmatchPosition => deathmatchCenter != null ? deathmatchCenter.position : CornucopiaPosition;

        public override Vector3 FocusPoint => CornucopiaPosition;
        public override Vector3 FinalePoint => DeathmatchPosition;

        /// <summary>
        /// Ignores scene transforms: always true, with the Cornucopia's table position (origin) and
        /// radius 100.
        /// </summary>
        public override bool TryGetMapFrame(out Vector3 center, out float radius)
        {
            center = ArenaLandmarkLayout.PositionOf(ArenaLandmarkLayout.LandmarkId.Cornucopia);
            radius = ArenaLandmarkLayout.PlayableRadius;
            return true;
        }

        public static readonly Color32 MapCornucopiaColor = new(240, 186, 74, 255);
        public static readonly Color32 MapRedStandardColor = new(232, 84, 64, 255);
        public static readonly Color32 MapBlueStandardColor = new(84, 156, 240, 255);

        /// <summary>
        /// A null list gives 0 without throwing; the list is cleared first, so repeated calls don't
        /// pile up entries.
        /// </summary>
        public override int GetMapLandmarks(List<MapLandmark> into)
        {
            if (into is null)
            {
                return 0;
            }

            into.Clear();
            var all = ArenaLandmarkLayout.Landmarks;
            for (int i = 0; i < all.Length; i++)
            {
                var landmark = all[i];
                // With the current table, the Cornucopia is gold, indices 2, 4 and 6 (East
                // Village, West Cliffs, Watchtower) are red, and 1, 3 and 5 are blue.
                Color32 color = landmark.Id == ArenaLandmarkLayout.LandmarkId.Cornucopia
                    ? MapCornucopiaColor
                    : ArenaLandmarkLayout.HasRedStandard(i) ? MapRedStandardColor : MapBlueStandardColor;
                into.Add(new MapLandmark(landmark.Name, landmark.Position, color));
            }

            return all.Length;
        }

        /// <summary>
        /// Counts only live transforms; with none, it reports 24 to match the ring that BuildPoses
        /// returns in that case.
        /// </summary>
        public int PedestalSlotCount => CountValid(pedestals) > 0 ? CountValid(pedestals) : FallbackSlotCount;
        public int DeathmatchSlotCount => CountValid(deathmatchSpawns) > 0 ? CountValid(deathmatchSpawns) : FallbackSlotCount;
        /// <summary>
        /// Same value as ArenaLandmarkLayout.PlayerSlotCount, but declared separately.
        /// </summary>
        private const int FallbackSlotCount = 24;
        private const float FallbackPedestalRadius = 18f;
        private const float FallbackDeathmatchRadius = 12f;

        /// <summary>
        /// Fallback ring radius is 18 here and 12 for deathmatch, both around their own centers.
        /// </summary>
        public Pose[] GetPedestalPoses() => BuildPoses(pedestals, CornucopiaPosition, FallbackPedestalRadius);

        public override Pose[] GetStartPoses() => GetPedestalPoses();

        public Pose[] GetDeathmatchPoses() => BuildPoses(deathmatchSpawns, DeathmatchPosition, FallbackDeathmatchRadius);

        [ContextMenu("Collect Pedestals And Deathmatch Spawns From Children")]
        public void CollectFromChildren()
        {
            var pedestalPoints = Collect(PedestalPrefix);
            // An empty result keeps the existing array, so running this on a prefix-less hierarchy
            // doesn't wipe assignments.
            if (pedestalPoints.Length > 0)
            {
                pedestals = pedestalPoints;
            }

            var deathmatchPoints = Collect(DeathmatchSpawnPrefix);
            if (deathmatchPoints.Length > 0)
            {
                deathmatchSpawns = deathmatchPoints;
            }
        }

        private Pose[] BuildPoses(Transform[] points, Vector3 center, float fallbackRadius)
        {
            var poses = new List<Pose>(points != null ? points.Length : FallbackSlotCount);
            if (points != null)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    if (points[i] == null)
                    {
                        continue;
                    }

                    Vector3 position = points[i].position + Vector3.up * spawnHeightOffset;
                    // Each authored spawn faces the center horizontally; its own rotation is used
                    // only if it sits on the center.
                    poses.Add(new Pose(position, FaceTowards(position, center, points[i].rotation)));
                }
            }

            // One live transform is enough to turn off the ring; nulls never pad the count up to
            // 24.
            if (poses.Count > 0)
            {
                return poses.ToArray();
            }

            var fallback = RingLayout.Ring(center, fallbackRadius, FallbackSlotCount, 0f);
            for (int i = 0; i < fallback.Length; i++)
            {
                // Pose is a struct, so the element is changed in place through the array index.
                fallback[i].position += Vector3.up * spawnHeightOffset;
            }

            return fallback;
        }

        /// <summary>
        /// Y is zeroed so only yaw changes. Within 0.001 units of the target (squared 1e-6), the
        /// fallback's flattened forward is used instead, and identity if that forward points
        /// straight up or down.
        /// </summary>
        private static Quaternion FaceTowards(Vector3 from, Vector3 target, Quaternion fallback)
        {
            var toward = target - from;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.000001f)
            {
                var forward = fallback * Vector3.forward;
                forward.y = 0f;
                return forward.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(forward.normalized, Vector3.up) : Quaternion.identity;
            }

            return Quaternion.LookRotation(toward.normalized, Vector3.up);
        }

        /// <summary>
        /// Searches descendants at any depth, including inactive ones, and skips this object
        /// itself. A suffix that isn't an integer (e.g. "Pedestal_A") sorts as int.MaxValue after
        /// all numbered points, with ties broken by ordinal name.
        /// </summary>
        private Transform[] Collect(string prefix)
        {
            var found = new List<KeyValuePair<int, Transform>>();
            var transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var candidate = transforms[i];
                if (candidate == transform || !candidate.name.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    continue;
                }

                int order = int.TryParse(
                    candidate.name.Substring(prefix.Length),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int parsed) ? parsed : int.MaxValue;
                found.Add(new KeyValuePair<int, Transform>(order, candidate));
            }

            found.Sort((a, b) =>
            {
                int byOrder = a.Key.CompareTo(b.Key);
                return byOrder != 0 ? byOrder : string.CompareOrdinal(a.Value.name, b.Value.name);
            });

            var result = new Transform[found.Count];
            for (int i = 0; i < found.Count; i++)
            {
                result[i] = found[i].Value;
            }

            return result;
        }

        /// <summary>
        /// Uses Unity's == null, so destroyed objects still in the array count as missing.
        /// </summary>
        private static int CountValid(Transform[] points)
        {
            if (points is null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i] != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Draws the same poses that the game gets, so the fallback ring shows whenever no
        /// transforms are assigned. Zone circles surround the deathmatch center, and the 200×200
        /// square at killHeight spans twice PlayableRadius.
        /// </summary>
        private void OnDrawGizmos()
        {
            var pedestalPoses = GetPedestalPoses();
            DrawSpawnGizmos(pedestalPoses, CornucopiaPosition, new Color(0.95f, 0.80f, 0.20f));
            var deathmatchPoses = GetDeathmatchPoses();
            DrawSpawnGizmos(deathmatchPoses, DeathmatchPosition, new Color(0.90f, 0.30f, 0.25f));
            var center = DeathmatchPosition;
            DrawCircle(center, gizmoZoneStartRadius, new Color(1f, 0.45f, 0.10f));
            DrawCircle(center, gizmoZoneEndRadius, new Color(1f, 0.10f, 0.10f));

            Gizmos.color = new Color(0.30f, 0.60f, 1f, 0.6f);
            var cornucopia = CornucopiaPosition;
            Gizmos.DrawWireCube(new Vector3(cornucopia.x, killHeight, cornucopia.z), new Vector3(200f, 0.01f, 200f));
        }

        private static void DrawSpawnGizmos(Pose[] poses, Vector3 center, Color color)
        {
            Gizmos.color = color;
            Gizmos.DrawWireSphere(center, 0.75f);
            for (int i = 0; i < poses.Length; i++)
            {
                Vector3 position = poses[i].position;
                // A 0.7 × 1.8 box centered 0.9 up, so its base rests on the pose; the line at 1.6
                // shows the facing, one unit long.
                Gizmos.DrawWireCube(position + Vector3.up * 0.9f, new Vector3(0.7f, 1.8f, 0.7f));
                Gizmos.DrawLine(position + Vector3.up * 1.6f, position + Vector3.up * 1.6f + poses[i].rotation * Vector3.forward);
            }
        }

        /// <summary>
        /// Builds the circle from 64 segments starting at +Z; the last step (angle 2π) returns to
        /// the starting point and closes the loop. Zero or negative radii draw nothing.
        /// </summary>
        private static void DrawCircle(Vector3 center, float radius, Color color)
        {
            if (radius <= 0f)
            {
                return;
            }

            Gizmos.color = color;
            var previous = center + new Vector3(0f, 0f, radius);
            for (int i = 1; i <= 64; i++)
            {
                float angle = i * Mathf.PI * 2f / 64f;
                var point = center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
                Gizmos.DrawLine(previous, point);
                previous = point;
            }
        }
    }
}
