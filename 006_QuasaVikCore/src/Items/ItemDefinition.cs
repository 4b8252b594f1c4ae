using UnityEngine;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// Designer-facing reference: an item's display identity, kind, and grouped category stats.
    /// Referenced everywhere as a STABLE ID and resolved
    /// centrally — never duplicated per system.
    /// </summary>
    /// <remarks>
    /// Ids are PERMANENT once shipped: saved inventories, recipes and events hold them.
    /// Use the ItemDatabase network id only as the compact wire value.
    /// </remarks>
    [CreateAssetMenu(menuName = "QuasaVik/Item")]
    public sealed class ItemDefinition : ScriptableObject
    {
        /// <summary>
        /// Stable machine id, safe for save files and network payload translation. Changing it makes
        /// saved inventories and external references point at a different (or missing) item.
        /// </summary>
        public string id;

        /// <summary>Player-facing name.</summary>
        public string displayName;

        /// <summary>Multi-line flavour/instruction text.</summary>
        [TextArea]
        public string description;

        /// <summary>Inventory icon.</summary>
        public Sprite icon;

        /// <summary>Prefab instantiated for ground stacks.</summary>
        public GameObject worldPrefab;

        /// <summary>Prefab shown in hand while equipped.</summary>
        public GameObject heldPrefab;

        /// <summary>Drives interactions and silhouette styling.</summary>
        public ItemCategory category;

        /// <summary>Icon border colour tier.</summary>
        public ItemRarity rarity;

        /// <summary>
        /// Maximum items per stack, 1–65 535: anything above 65 535 could not be stored or displayed.
        /// Edits are clamped immediately (tests can still construct over-max values). 1 = unstackable.
        /// </summary>
        public int maxStack = 1;

        /// <summary>Tooltip title colour (file default <c>Color.white</c> for any unset asset).</summary>
        public Color tint = Color.white;

        /// <summary>Weapon combat stats; read for <see cref="ItemCategory.Weapon"/>.</summary>
        public WeaponStats weapon;

        /// <summary>Armour points and slot; read for <see cref="ItemCategory.Armor"/>.</summary>
        public ArmorStats armor;

        /// <summary>Consumable effect; read for <see cref="ItemCategory.Food"/>.</summary>
        public FoodStats food;

        /// <summary>Harvesting stats; read for <see cref="ItemCategory.Tool"/>.</summary>
        public ToolStats tool;

        /// <summary>
        /// Stack limit the inventory enforces (storage caps at ushort.MaxValue = 65 535). The single
        /// source of truth for item capacity — item definitions own it, rather than the inventory
        /// restating a cap.
        /// </summary>
        public int EffectiveMaxStack
        {
            // Clamped on read as well, because code-built definitions skip OnValidate; a maxStack
            // of 0 still reads as 1.
            get { return Mathf.Clamp(maxStack, 1, ushort.MaxValue); }
        }

        /// <summary>
        /// Equippable into an armour slot: category is <see cref="ItemCategory.Armor"/> AND the
        /// armour stats name a real slot. The inventory's placement rule for armour slots is exactly
        /// this.
        /// </summary>
        public bool IsWearable
        {
            // Both conditions: an armour item with no slot is not wearable, which is what Validate
            // reports.
            get { return category == ItemCategory.Armor && armor.slot != ArmorSlot.None; }
        }

        /// <summary>Display name, falling back to the stable id for undesigned items.</summary>
        public string DisplayNameOrId
        {
            get { return string.IsNullOrEmpty(displayName) ? id : displayName; }
        }

        private void OnValidate()
        {
            if (id != null)
            {
                // Trimmed because lookups compare ids ordinally; a trailing space would make an id
                // that never matches.
                id = id.Trim();
            }

            maxStack = Mathf.Clamp(maxStack, 1, ushort.MaxValue);
            if (armor.armorPoints < 0)
            {
                armor.armorPoints = 0;
            }

            if (tool.gatherPower < 0)
            {
                tool.gatherPower = 0;
            }
        }
    }
}
