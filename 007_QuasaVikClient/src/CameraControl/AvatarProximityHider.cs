/*
 * Keeps avatars that the camera has moved inside hidden, and restores them once the camera moves
 * away. Each frame the caller brackets its avatars with Begin, then Consider for each one, then
 * End. Begin clears every entry's Seen flag and Consider sets it again. End restores any avatar
 * that Consider did not report that frame, such as one that was despawned. Each hidden avatar
 * holds one FirstPersonHider; restoring it returns that hider to a stack so the next avatar to
 * hide reuses it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>Reversible first-person hiding for avatars with live render state, including NPCs.</summary>
    public sealed class AvatarProximityHider
    {
        /// <summary>
        /// Hide and show radii differ so an avatar near the edge does not flicker. At a distance of
        /// 0.8 a hidden avatar stays hidden (0.8 &lt; 0.85) and a visible one stays visible (0.8 ≥
        /// 0.75).
        /// </summary>
        public const float HideRadius = 0.75f;
        public const float ShowRadius = 0.85f;

        private readonly List<Entry> m_Entries = new();
        private readonly Stack<FirstPersonHider> m_Pool = new();

        public int HiddenCount => m_Entries.Count;

        public static float AxisDistance(Vector3 point, Vector3 feet, float height)
        {
            // Clamps the point's height onto the vertical segment from the feet to the top of the
            // head, so the result is the distance to that segment. A negative height becomes a
            // single point at the feet.
            float y = Mathf.Clamp(point.y, feet.y, feet.y + Mathf.Max(0f, height));
            // Example: point (0, 2, 0.5), feet at the origin, height 1.8. The height clamps to 1.8
            // and the distance is √(0.04 + 0.25) ≈ 0.54, which is under HideRadius.
            return Vector3.Distance(point, new Vector3(feet.x, y, feet.z));
        }

        public static bool ShouldHide(float axisDistance, bool hiddenNow)
        {
            return axisDistance < (hiddenNow ? ShowRadius : HideRadius);
        }

        public void Begin()
        {
            for (int i = 0; i < m_Entries.Count; i++)
            {
                var entry = m_Entries[i];
                entry.Seen = false;
                m_Entries[i] = entry;
            }
        }

        /// <summary>
        /// Returns whether the avatar is hidden after this call. An avatar leaving the radius is
        /// restored at once rather than waiting for End.
        /// </summary>
        public bool Consider(Transform root, Vector3 feet, float height, Vector3 camera)
        {
            if (root == null)
                return false;
            int index = IndexOf(root);
            if (!ShouldHide(AxisDistance(camera, feet, height), index >= 0))
            {
                if (index >= 0)
                    RemoveAt(index);
                return false;
            }
            if (index < 0)
            {
                m_Entries.Add(new Entry
                {
                    Root = root,
                    Hider = m_Pool.Count > 0 ? m_Pool.Pop() : new FirstPersonHider()
                });
                index = m_Entries.Count - 1;
            }
            var entry = m_Entries[index];
            entry.Seen = true;
            m_Entries[index] = entry;
            // Hide is called on every frame the avatar stays in range, not only when its entry is
            // first added.
            entry.Hider.Hide(root, null);
            return true;
        }

        public void End()
        {
            for (int i = m_Entries.Count - 1; i >= 0; i--)
                if (!m_Entries[i].Seen)
                    RemoveAt(i);
        }

        public void Release(Transform root)
        {
            int index = IndexOf(root);
            if (index >= 0)
                RemoveAt(index);
        }

        public void RestoreAll()
        {
            for (int i = m_Entries.Count - 1; i >= 0; i--)
                RemoveAt(i);
        }

        public bool IsHiding(Renderer renderer)
        {
            for (int i = 0; i < m_Entries.Count; i++)
                if (m_Entries[i].Hider.Hides(renderer))
                    return true;
            return false;
        }

        private int IndexOf(Transform root)
        {
            for (int i = 0; i < m_Entries.Count; i++)
                if (m_Entries[i].Root == root)
                    return i;
            return -1;
        }

        /// <summary>
        /// Swap-remove: the last entry moves into the freed slot, so entry order is not kept. End
        /// and RestoreAll walk backwards so that the entry moved this way has already been visited.
        /// </summary>
        private void RemoveAt(int index)
        {
            var hider = m_Entries[index].Hider;
            hider.Restore();
            m_Pool.Push(hider);
            int last = m_Entries.Count - 1;
            m_Entries[index] = m_Entries[last];
            m_Entries.RemoveAt(last);
        }

        private struct Entry
        {
            public Transform Root;
            public FirstPersonHider Hider;
            public bool Seen;
        }
    }
}
