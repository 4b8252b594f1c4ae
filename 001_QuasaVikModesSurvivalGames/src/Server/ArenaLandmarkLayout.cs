/*
 * Holds the fixed Arena layout in code: seven named landmark positions, ten routes that join
 * landmark pairs through waypoints, and six landmark chest placements with tier, position and yaw.
 * Private arrays are exposed only as read-only spans, so callers can't replace entries. PositionOf
 * finds a landmark by linear scan, and HasRedStandard picks a map colour from an index's parity.
 * IsRouteGraphConnected does a breadth-first search from the Cornucopia, using routes in both
 * directions, and reports whether it reaches as many landmarks as the table holds. ArenaLayout
 * reads PositionOf, PlayableRadius, Landmarks and HasRedStandard to build its map frame and
 * markers.
 */
using QuasaVik.Core.Loot;
using UnityEngine;

namespace QuasaVik.Modes.SurvivalGames.Server
{
    /// <summary>
    /// Deterministic, editor-independent contract for the shipped ~200m Arena: landmarks, routes between
    /// them, and landmark chest placements, independent of the scene's transforms.
    /// </summary>
    public static class ArenaLandmarkLayout
    {
        public const int ArtRevision = 5;
        /// <summary>
        /// The three radii grow outward in 8-unit steps (100, 108, 116); they are measured from the
        /// Cornucopia, which sits at the origin.
        /// </summary>
        public const float PlayableRadius = 100f;
        public const float NaturalBarrierRadius = 108f;
        public const float BackstopRadius = 116f;
        public const float MinimumPedestalSpacing = 4.5f;
        public const int PlayerSlotCount = 24;
        public const float DeathmatchSpawnRadius = 20f;
        /// <summary>
        /// With the Cornucopia at the origin, this point is 300 units away, well past
        /// BackstopRadius (116).
        /// </summary>
        public static readonly Vector3 DeathmatchCenter = new(300f, 0f, 0f);

        /// <summary>
        /// Declared in the same order as s_Landmarks, so each enum value matches its landmark's
        /// array index.
        /// </summary>
        public enum LandmarkId
        {
            Cornucopia,
            NorthShrine,
            EastVillage,
            SouthGrove,
            WestCliffs,
            SunkenCave,
            Watchtower
        }

        public readonly struct Landmark
        {
            public readonly LandmarkId Id;
            public readonly string Name;
            public readonly Vector3 Position;

            public Landmark(LandmarkId id, string name, Vector3 position)
            {
                Id = id;
                Name = name;
                Position = position;
            }
        }

        public readonly struct Route
        {
            public readonly LandmarkId From;
            public readonly LandmarkId To;
            private readonly Vector3[] m_Waypoints;

            public Route(LandmarkId from, LandmarkId to, params Vector3[] waypoints)
            {
                From = from;
                To = to;
                // Cloning means later changes to the caller's array can't change the route; a null
                // or empty list becomes the shared empty array.
                m_Waypoints = waypoints is null || waypoints.Length == 0
                    ? System.Array.Empty<Vector3>()
                    : (Vector3[])waypoints.Clone();
            }

            /// <summary>
            /// The null check covers default(Route), whose array field is never set; such a route
            /// gives an empty span.
            /// </summary>
            public System.ReadOnlySpan<Vector3> Waypoints => m_Waypoints ?? System.Array.Empty<Vector3>();
        }

        /// <summary>
        /// Y values sit just above the landmark's own height, e.g. North Shrine at y 7 gets its
        /// chest at 7.05.
        /// </summary>
        public readonly struct ChestPlacement
        {
            public readonly int Index;
            public readonly ChestTier Tier;
            public readonly Vector3 Position;
            public readonly float Yaw;

            public ChestPlacement(int index, ChestTier tier, Vector3 position, float yaw)
            {
                Index = index;
                Tier = tier;
                Position = position;
                Yaw = yaw;
            }
        }

        /// <summary>
        /// Array position matters: GetMapLandmarks passes each entry's index to HasRedStandard, so
        /// reordering entries changes the map colours.
        /// </summary>
        private static readonly Landmark[] s_Landmarks =
        {
            new(LandmarkId.Cornucopia, "Ruined Cornucopia", Vector3.zero),
            new(LandmarkId.NorthShrine, "North Shrine", new Vector3(0f, 7f, 82f)),
            new(LandmarkId.EastVillage, "East Village", new Vector3(72f, 0f, -8f)),
            new(LandmarkId.SouthGrove, "South Grove", new Vector3(26f, 0f, -70f)),
            new(LandmarkId.WestCliffs, "West Cliffs", new Vector3(-78f, 3f, -2f)),
            new(LandmarkId.SunkenCave, "Sunken Cave", new Vector3(-58f, 0f, -68f)),
            new(LandmarkId.Watchtower, "Watchtower", new Vector3(45f, 5f, 46f))
        };

        /// <summary>
        /// Each route is stored once; IsRouteGraphConnected uses it in both directions, so no
        /// reverse entry is needed.
        /// </summary>
        private static readonly Route[] s_Routes =
        {
            new(LandmarkId.Cornucopia, LandmarkId.NorthShrine, new Vector3(-10f, 0f, 28f), new Vector3(-12f, 0f, 52f)),
            new(LandmarkId.Cornucopia, LandmarkId.EastVillage, new Vector3(28f, 0f, -2f), new Vector3(50f, 0f, -7f)),
            new(LandmarkId.Cornucopia, LandmarkId.SouthGrove, new Vector3(10f, 0f, -28f), new Vector3(20f, 0f, -50f)),
            new(LandmarkId.Cornucopia, LandmarkId.WestCliffs, new Vector3(-28f, 0f, 3f), new Vector3(-53f, 0f, -1f)),
            new(LandmarkId.Cornucopia, LandmarkId.Watchtower, new Vector3(24f, 0f, 22f), new Vector3(36f, 0f, 35f)),
            new(LandmarkId.SouthGrove, LandmarkId.SunkenCave, new Vector3(-4f, 0f, -76f), new Vector3(-34f, 0f, -73f)),
            new(LandmarkId.SunkenCave, LandmarkId.WestCliffs, new Vector3(-72f, 0f, -48f), new Vector3(-77f, 0f, -24f)),
            new(LandmarkId.EastVillage, LandmarkId.Watchtower, new Vector3(67f, 0f, 18f), new Vector3(56f, 0f, 34f)),
            new(LandmarkId.Watchtower, LandmarkId.NorthShrine, new Vector3(35f, 0f, 61f), new Vector3(20f, 0f, 70f)),
            new(LandmarkId.EastVillage, LandmarkId.SouthGrove, new Vector3(60f, 0f, -34f), new Vector3(45f, 0f, -54f))
        };

        private static readonly ChestPlacement[] s_LandmarkChests =
        {
            new(6, ChestTier.Tier3, new Vector3(-10f, 7.05f, 76f), 12f),
            new(7, ChestTier.Tier3, new Vector3(-80f, 3.05f, -2f), 90f),
            new(8, ChestTier.Tier3, new Vector3(-53f, 0.05f, -75f), -25f),
            new(9, ChestTier.Tier2, new Vector3(72f, 0.05f, 3f), 180f),
            new(10, ChestTier.Tier2, new Vector3(27f, 0.05f, -64f), 20f),
            new(11, ChestTier.Tier2, new Vector3(45f, 5.30f, 46f), 180f)
        };

        /// <summary>
        /// Spans wrap the private arrays, so callers can read entries but can't assign them.
        /// </summary>
        public static System.ReadOnlySpan<Landmark> Landmarks => s_Landmarks;
        public static System.ReadOnlySpan<Route> Routes => s_Routes;
        public static System.ReadOnlySpan<ChestPlacement> LandmarkChests => s_LandmarkChests;

        /// <summary>
        /// Even index means red, e.g. 2 (East Village) is red and 1 (North Shrine) is blue; index 0
        /// is also even, but GetMapLandmarks gives the Cornucopia its own colour first.
        /// </summary>
        public static bool HasRedStandard(int landmarkIndex) => landmarkIndex % 2 == 0;

        public static Vector3 PositionOf(LandmarkId id)
        {
            for (int i = 0; i < s_Landmarks.Length; i++)
            {
                if (s_Landmarks[i].Id == id)
                {
                    return s_Landmarks[i].Position;
                }
            }

            // Reached only for an id cast from a number that no table entry uses.
            throw new System.ArgumentOutOfRangeException(nameof(id), id, "Unknown Arena landmark.");
        }

        public static bool IsRouteGraphConnected(out int reached)
        {
            // The start landmark is seeded into the set, so it counts toward reached without a
            // route to itself.
            var seen = new System.Collections.Generic.HashSet<LandmarkId> { LandmarkId.Cornucopia };
            var queue = new System.Collections.Generic.Queue<LandmarkId>();
            queue.Enqueue(LandmarkId.Cornucopia);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Each dequeued landmark rescans every route, which is cheap at 7 landmarks and 10
                // routes.
                for (int i = 0; i < s_Routes.Length; i++)
                {
                    var route = s_Routes[i];
                    LandmarkId next;
                    if (route.From == current)
                    {
                        next = route.To;
                    }
                    else if (route.To == current)
                    {
                        next = route.From;
                    }
                    else
                    {
                        continue;
                    }

                    // HashSet.Add returns false for a landmark already seen, so no landmark is
                    // queued twice and cycles such as Cornucopia–East Village–Watchtower end.
                    if (seen.Add(next))
                    {
                        queue.Enqueue(next);
                    }
                }
            }

            // Reached is set even when the result is false. With the current data, the Cornucopia
            // reaches five landmarks directly and South Grove adds Sunken Cave, so reached is 7
            // and the result is true.
            reached = seen.Count;
            return reached == s_Landmarks.Length;
        }
    }
}
