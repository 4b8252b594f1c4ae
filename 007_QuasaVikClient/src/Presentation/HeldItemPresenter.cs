using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Shows what the avatar's replicated inventory currently holds, in the hand the item's meaning
    /// picks. A preset missing that socket does not borrow the other hand; nothing is shown instead.
    /// It keeps no inventory or item truth and is spectator-safe: remote slot churn only
    /// changes a presentation child.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeldItemPresenter : MonoBehaviour
    {
        /// <summary>
        /// Edge length of the tinted cube shown in the hand when the item definition has no held
        /// prefab.
        /// </summary>
        public const float FallbackCubeSize = 0.3f;

        PlayerInventory m_Inventory;
        PlayerAvatar m_Avatar;
        GameObject m_Fallback;
        /// <summary>
        /// Guards against double subscription when OnEnable runs again, and lets OnDisable skip the
        /// unsubscribe when OnEnable bailed early.
        /// </summary>
        bool m_Subscribed;

        /// <summary>
        /// The socket side an item wants, from its MEANING (never its id).
        /// </summary>
        public static HeldItemSocket.HandSide SideFor(ItemDefinition def)
        {
            // Only an off-hand rule selects the left socket; every other rule, including unknown
            // ones, lands in the right hand.
            return ItemHandRule.For(def) == ItemHand.Left
                ? HeldItemSocket.HandSide.Left
                : HeldItemSocket.HandSide.Right;
        }

        void Awake()
        {
            // Headless or non-presenting builds disable the component so that OnEnable never
            // subscribes.
            if (!ClientContext.ShouldPresent) { enabled = false; return; }
            TryGetComponent(out m_Inventory);
            TryGetComponent(out m_Avatar);
        }

        void OnEnable()
        {
            // With no inventory on this object nothing is subscribed, and OnDisable then has
            // nothing to undo.
            if (!ClientContext.ShouldPresent || m_Inventory == null || m_Subscribed) return;
            m_Subscribed = true;
            m_Inventory.ClientHeldItemChanged += OnHeldItemChanged;
            // Eliminated is static and fires for every avatar, so the handler filters on its own
            // avatar; it must be removed in OnDisable or the presenter stays rooted.
            PlayerAvatar.Eliminated += OnEliminated;
            // Applies the current state at once so a late join or a re-enable shows the held item
            // without waiting for the next change event.
            Apply();
        }

        void OnDisable()
        {
            if (!m_Subscribed) return;
            m_Subscribed = false;
            m_Inventory.ClientHeldItemChanged -= OnHeldItemChanged;
            PlayerAvatar.Eliminated -= OnEliminated;
        }

        void OnHeldItemChanged(PlayerInventory inventory)
        {
            Apply();
        }

        void OnEliminated(PlayerAvatar avatar)
        {
            // Only this presenter's own avatar clears the hands; eliminations of other players are
            // ignored.
            if (avatar != null && avatar == m_Avatar) Show(null);
        }

        void Apply()
        {
            // A dead avatar holds nothing client-side either:
            // hiding on the replicated liveness flag avoids waiting for the inventory event.
            ushort id = (m_Avatar != null && m_Avatar.IsSpawned && !m_Avatar.IsAlive.Value)
                ? (ushort)0
                : m_Inventory.ClientHeldItemId;
            ItemDatabase catalog = m_Inventory.Catalog;
            // Id 0 means an empty slot, so it skips the catalog lookup; a missing catalog also
            // shows nothing.
            Show(id != 0 && catalog != null ? catalog.Get(id) : null);
        }

        void Show(ItemDefinition def)
        {
            // The previous fallback cube is always destroyed first, so at most one exists even
            // when the item switches hands.
            DestroyFallback();
            if (def == null)
            {
                Clear(HeldItemSocket.HandSide.Right);
                Clear(HeldItemSocket.HandSide.Left);
                return;
            }

            var side = SideFor(def);
            // A newly held item clears the other hand so a prop from the previous side does not linger.
            Clear(side == HeldItemSocket.HandSide.Left
                ? HeldItemSocket.HandSide.Right : HeldItemSocket.HandSide.Left);
            var socket = HeldItemSocket.Find(this, side);
            // A preset without the wanted socket shows nothing rather than falling back to the
            // other hand.
            if (socket == null) return;
            if (def.heldPrefab != null) socket.Equip(def.heldPrefab);
            else
            {
                // Clears any prefab instance from this socket so the fallback cube does not
                // overlap a previous model.
                socket.Clear();
                var catalog = m_Inventory.Catalog;
                m_Fallback = WorldItemPresenter.CreateFallbackCube(
                    socket.transform, def.tint, FallbackCubeSize, 0f,
                    catalog != null ? catalog.fallbackMaterial : null);
            }
        }

        void Clear(HeldItemSocket.HandSide side)
        {
            var socket = HeldItemSocket.Find(this, side);
            if (socket != null) socket.Clear();
        }

        void DestroyFallback()
        {
            if (m_Fallback != null)
            {
                Object.Destroy(m_Fallback);
                m_Fallback = null;
            }
        }
    }
}
