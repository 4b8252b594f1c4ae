using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Marks a prefab as something that can be held, and names the hand that
    /// holds it. The hand is data on the prefab rather than a flag a spawner
    /// has to remember.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeldItem : MonoBehaviour
    {
        [SerializeField] private HeldItemSocket.HandSide hand = HeldItemSocket.HandSide.Right;

        public HeldItemSocket.HandSide Hand => hand;

        /// <summary>Test and gallery seam; production data carries the hand.</summary>
        public void Configure(HeldItemSocket.HandSide side) => hand = side;

        public static HeldItemSocket.HandSide HandOf(GameObject heldPrefab)
        {
            // A missing prefab or one without HeldItem counts as right-handed.
            return heldPrefab != null && heldPrefab.TryGetComponent(out HeldItem item)
                ? item.hand
                : HeldItemSocket.HandSide.Right;
        }
    }
}
