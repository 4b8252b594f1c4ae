// Stand-in for UnityEngine.AI's NavMesh: the whole world is walkable; positions are sampled onto the ground below
// (or kept where there is none) and paths are straight lines.

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathInvalid = 2,
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = System.Array.Empty<Vector3>();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = System.Math.Min(results.Length, m_Corners.Length);
            System.Array.Copy(m_Corners, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Ground(sourcePosition, maxDistance) };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        // The highest solid surface within maxDistance above or below the point, characters left out.
        static Vector3 Ground(Vector3 p, float maxDistance)
        {
            Vector3 top = p + Vector3.up * maxDistance;
            float best = float.MaxValue;
            Vector3 found = p;
            foreach (Collider c in Physics.Live())
            {
                if (c.isTrigger || c is CharacterController) continue;
                if (!c.Cast(top, Vector3.down, 0f, out float t) || t > 2f * maxDistance || t >= best) continue;
                best = t;
                found = top + Vector3.down * t;
            }
            return found;
        }
    }
}
