using UnityEngine;
using UnityEngine.AI;

namespace QuasaVik.Gameplay.Bots
{
    /// <summary>
    /// NavMesh waypointing, "compute once, then service corners non-allocating": CalculatePath is the
    /// expensive call and it's amortized by only redoing it when the goal actually moves meaningfully
    /// or the refresh interval runs out, while per-tick work is a couple of distance checks over a
    /// cached array.
    /// </summary>
    public sealed class BotNavigator
    {
        /// <summary>
        /// A failed or stale path is retried at most this often, even if the goal never moves.
        /// </summary>
        public const float RefreshSeconds = 0.5f;
        /// <summary>
        /// Compared squared (2.25) on the ground plane only, so a goal that only changes height
        /// never forces a rebuild.
        /// </summary>
        public const float GoalChangeDistance = 1.5f;
        public const float CornerReachDistance = 0.8f;

        private readonly NavMeshPath m_Path = new NavMeshPath();
        /// <summary>
        /// GetCornersNonAlloc writes at most 32 corners. On a longer path, once the 32nd corner is
        /// passed the bot steers at the raw goal.
        /// </summary>
        private readonly Vector3[] m_Corners = new Vector3[32];
        private int m_CornerCount;
        private int m_CornerIndex;
        private double m_RefreshAt;
        private Vector3 m_Goal;
        private bool m_HasGoal;

        /// <summary>
        /// Call once per control tick. It returns the next corner still outside reach, or the goal
        /// itself.
        /// </summary>
        public Vector3 Waypoint(Vector3 position, Vector3 goal, double now)
        {
            if (!m_HasGoal || PlanarSquared(m_Goal, goal) > GoalChangeDistance * GoalChangeDistance || now >= m_RefreshAt)
            {
                Rebuild(position, goal, now);
            }

            m_CornerIndex = AdvanceCorner(m_Corners, m_CornerCount, m_CornerIndex, position, CornerReachDistance);

            // Past the last corner, or no usable path at all (unreachable goal, empty NavMesh), steers
            // straight at the raw goal — that's what lets a bot still walk somewhere off an untagged
            // surface or out of reach instead of standing still forever.
            return m_CornerIndex < m_CornerCount ? m_Corners[m_CornerIndex] : goal;
        }

        /// <summary>
        /// Zeroing m_HasGoal and m_RefreshAt makes the very next Waypoint call rebuild, whatever
        /// the goal.
        /// </summary>
        public void Invalidate()
        {
            m_HasGoal = false;
            m_CornerCount = 0;
            m_CornerIndex = 0;
            m_RefreshAt = 0;
        }

        /// <summary>
        /// Skips every consecutive corner already within reach, so several tight corners can pass
        /// in one call. The result lies in 0..n, where n means past the last corner. A negative
        /// index clamps to 0. A negative reach acts as 0, so only an exact planar match advances.
        /// </summary>
        public static int AdvanceCorner(Vector3[] corners, int count, int index, Vector3 position, float reach)
        {
            if (corners is null || count <= 0)
            {
                return 0;
            }

            int n = Mathf.Min(count, corners.Length);
            int i = Mathf.Clamp(index, 0, n);
            float r = Mathf.Max(0, reach);
            float r2 = r * r;
            while (i < n && PlanarSquared(position, corners[i]) <= r2)
            {
                i++;
            }

            return i;
        }

        /// <summary>
        /// The refresh time is set before any sampling, so a failed build leaves zero corners. The
        /// bot then walks straight at the goal until the next refresh or goal move.
        /// </summary>
        private void Rebuild(Vector3 position, Vector3 goal, double now)
        {
            m_HasGoal = true;
            m_Goal = goal;
            m_RefreshAt = now + RefreshSeconds;
            m_CornerCount = 0;
            m_CornerIndex = 0;

            // SamplePosition first so a recorded waypoint a meter past the baked bounds, or a bot standing
            // a hair off the mesh, doesn't make CalculatePath fail outright.
            if (!NavMesh.SamplePosition(position, out NavMeshHit start, 3f, NavMesh.AllAreas))
            {
                return;
            }

            if (!NavMesh.SamplePosition(goal, out NavMeshHit end, 6f, NavMesh.AllAreas))
            {
                return;
            }

            // Only PathInvalid is rejected. A partial path is kept, and the bot follows it to its
            // nearest reachable point, then heads at the raw goal.
            if (!NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, m_Path) || m_Path.status == NavMeshPathStatus.PathInvalid)
            {
                return;
            }

            m_CornerCount = m_Path.GetCornersNonAlloc(m_Corners);
            // Starts at 0 because a path's first corner is its start point, which is usually
            // already within reach and is skipped here.
            m_CornerIndex = AdvanceCorner(m_Corners, m_CornerCount, 0, position, CornerReachDistance);
        }

        /// <summary>
        /// Height is ignored so stairs and ramps don't stop a corner from counting as reached.
        /// </summary>
        private static float PlanarSquared(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x;
            float dz = b.z - a.z;
            return dx * dx + dz * dz;
        }
    }
}
