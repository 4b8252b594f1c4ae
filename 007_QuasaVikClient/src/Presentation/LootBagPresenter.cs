using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Loot;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// The client grows its own small loot bag when its scene copy appears — started on
    /// OnEnable so no NetworkObject spawn-order assumption exists. Visual is the catalog's
    /// "loot_bag" worldPrefab with PickupVisual disabled — a bag stays put. A fallback tinted
    /// cube keeps fixtures without the prefab valid.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LootBagPresenter : MonoBehaviour
    {
        /// <summary>Catalog item id the bag visual is looked up by.</summary>
        public const string BagItemId = "loot_bag";
        /// <summary>
        /// Cube edge used when the catalog has no world prefab for the bag.
        /// </summary>
        public const float FallbackCubeSize = 0.4f;

        static readonly Color s_FallbackTint = new Color(0.45f, 0.32f, 0.2f);

        LootBag m_Bag;
        GameObject m_Visual;

        void Awake()
        {
            if (!ClientContext.ShouldPresent) { enabled = false; return; }
            TryGetComponent(out m_Bag);
        }

        void OnEnable()
        {
            // A non-null visual blocks rebuilding on re-enable, so one bag never grows two
            // visuals.
            if (!ClientContext.ShouldPresent || m_Bag == null || m_Visual != null) return;
            var catalog = m_Bag.Catalog;
            ItemDefinition def = null;
            // A missing entry leaves def null, and then the fixed brown tint is used.
            if (catalog != null) catalog.TryGetById(BagItemId, out def, out _);
            bool hasWorldPrefab = def != null && def.worldPrefab != null;
            if (!hasWorldPrefab)
            {
                var tint = def != null ? def.tint : s_FallbackTint;
                // The 0.2 argument is passed through to CreateFallbackCube; it differs from the
                // held item's 0.
                m_Visual = WorldItemPresenter.CreateFallbackCube(
                    transform, tint, FallbackCubeSize, 0.2f,
                    catalog != null ? catalog.fallbackMaterial : null);
                return;
            }
            m_Visual = Object.Instantiate(def.worldPrefab, transform, false);
            // The spin component of a pickup is disabled so the bag stays put.
            if (m_Visual.TryGetComponent(out PickupVisual pickupSpin)) pickupSpin.enabled = false;
        }
    }
}
