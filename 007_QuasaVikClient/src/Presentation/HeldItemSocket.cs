using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// A hand attachment on a player preset. A child under a bone gets the bone's pose for free
    /// with no further animation wiring. Authored transform = the grip offset.
    /// An empty slot renders NOTHING.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeldItemSocket : MonoBehaviour
    {
        /// <summary>Which hand an item belongs to, from ITS meaning — never its id or prefab.</summary>
        public enum HandSide : byte { Right = 0, Left = 1 }

        /// <summary>
        /// Expected child names of the two hand sockets.
        /// </summary>
        public const string RightName = "HeldItemSocket_Right";
        public const string LeftName = "HeldItemSocket_Left";

        [SerializeField] HandSide hand;

        GameObject m_Current;
        GameObject m_CurrentPrefab;

        public HandSide Hand => hand;
        public GameObject Current => m_Current;

        /// <summary>Pin the hand (bakes next to <see cref="RightName"/>/<see cref="LeftName"/>).</summary>
        public void Configure(HandSide side) => hand = side;

        /// <summary>
        /// Replace whatever this hand holds. Idempotent on the same prefab; the instance is tagged
        /// through CharacterFill.Tag.
        /// </summary>
        public GameObject Equip(GameObject heldPrefab)
        {
            if (Application.isPlaying && !ClientContext.ShouldPresent) return null;
            // Re-equipping the same prefab returns the existing instance, which avoids a
            // destroy-and-instantiate churn on repeated events.
            if (heldPrefab != null && heldPrefab == m_CurrentPrefab && m_Current != null) return m_Current;
            Clear();
            if (heldPrefab == null) return null;
            // Parented without keeping world position; the local pose is then reset so the
            // socket's own transform alone acts as the grip offset.
            m_Current = Instantiate(heldPrefab, transform, false);
            m_Current.transform.localPosition = Vector3.zero;
            m_Current.transform.localRotation = Quaternion.identity;
            m_Current.transform.localScale = Vector3.one;
            // The instance is tagged only after its transform is final.
            CharacterFill.Tag(m_Current);
            m_CurrentPrefab = heldPrefab;
            return m_Current;
        }

        /// <summary>Empty hand. Also a no-op when unbuilt.</summary>
        public void Clear()
        {
            if (m_Current != null)
            {
                // Destroy is deferred to the end of frame during play; DestroyImmediate is used
                // outside play mode, where deferred destroy is not available.
                if (Application.isPlaying) Destroy(m_Current);
                else DestroyImmediate(m_Current);
            }

            // The references are reset even when the instance was already destroyed externally, so
            // the next Equip never matches a stale prefab.
            m_Current = null;
            m_CurrentPrefab = null;
        }

        /// <summary>
        /// The socket an item's <see cref="HeldItem.Hand"/> maps to on this avatar, or null when the
        /// preset lacks it.
        /// </summary>
        public static HeldItemSocket ForItem(Component root, GameObject heldPrefab)
            => Find(root, HeldItem.HandOf(heldPrefab));

        /// <summary>Find the socket on that hand under root, inactive ones included, or null.</summary>
        public static HeldItemSocket Find(Component root, HandSide side)
        {
            if (root == null) return null;
            // Includes inactive sockets. The first socket whose hand matches wins, so duplicates
            // of one side are never reached.
            var sockets = root.GetComponentsInChildren<HeldItemSocket>(true);
            for (int i = 0; i < sockets.Length; i++)
                if (sockets[i].hand == side) return sockets[i];
            return null;
        }
    }
}
