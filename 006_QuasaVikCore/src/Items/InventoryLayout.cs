namespace QuasaVik.Core.Items
{
    /// <summary>
    /// The slot layout of a character inventory, shared by core rules and UI.
    /// Pure core — no Unity types in signatures.
    /// </summary>
    public static class InventoryLayout
    {
        /// <summary>Quick-access bar: slots 0–4.</summary>
        public const int HotbarSize = 5;

        /// <summary>Main storage: slots 5–24.</summary>
        public const int BackpackSize = 20;

        /// <summary>Equipped armour, fixed: helmet, chest, legs, boots → slots 25–28.</summary>
        public const int ArmorSize = 4;

        /// <summary>Hotbar + backpack.</summary>
        public const int StorageSize = HotbarSize + BackpackSize;

        /// <summary>Total slots: <see cref="StorageSize"/> + <see cref="ArmorSize"/>.</summary>
        public const int TotalSlots = StorageSize + ArmorSize;

        /// <summary>First hotbar slot (= 0).</summary>
        public const int HotbarStart = 0;

        /// <summary>First backpack slot (= <see cref="HotbarSize"/>).</summary>
        public const int BackpackStart = HotbarStart + HotbarSize;

        /// <summary>First armour slot (= <see cref="StorageSize"/>).</summary>
        public const int ArmorStart = BackpackStart + BackpackSize;

        /// <summary>True if <paramref name="slot"/> is in <c>[0, TotalSlots)</c>.</summary>
        public static bool IsValid(int slot)
        {
            return slot >= 0 && slot < TotalSlots;
        }

        /// <summary>True if <paramref name="slot"/> is a hotbar slot (0–4).</summary>
        public static bool IsHotbar(int slot)
        {
            return slot >= HotbarStart && slot < BackpackStart;
        }

        /// <summary>True if <paramref name="slot"/> is a backpack slot (5–24).</summary>
        public static bool IsBackpack(int slot)
        {
            return slot >= BackpackStart && slot < ArmorStart;
        }

        /// <summary>True if <paramref name="slot"/> is an armour slot (25–28).</summary>
        public static bool IsArmor(int slot)
        {
            return slot >= ArmorStart && slot < TotalSlots;
        }

        /// <summary>True if <paramref name="slot"/> is a storage slot (0–24) — ordinary carried items
        /// (hotbar or backpack alike); <see cref="IsArmor"/> slots are not storage.</summary>
        public static bool IsStorage(int slot)
        {
            return slot >= HotbarStart && slot < ArmorStart;
        }

        /// <summary>
        /// The slot a piece of the given kind occupies: <see cref="ArmorSlot.Helmet"/>→25,
        /// <see cref="ArmorSlot.Chest"/>→26, <see cref="ArmorSlot.Legs"/>→27,
        /// <see cref="ArmorSlot.Boots"/>→28. -1 for <see cref="ArmorSlot.None"/>.
        /// </summary>
        public static int ArmorSlotIndex(ArmorSlot armorSlot)
        {
            // Relies on Helmet, Chest, Legs and Boots being consecutive enum values in that order;
            // None and any value outside that run map to -1.
            int offset = (int)armorSlot - (int)ArmorSlot.Helmet;
            return offset < 0 || offset >= ArmorSize ? -1 : ArmorStart + offset;
        }

        /// <summary>
        /// The armour kind a slot accepts, or <see cref="ArmorSlot.None"/> for non-armour slots —
        /// the placement rule: an item goes in an armour slot ONLY if its kind matches exactly.
        /// </summary>
        public static ArmorSlot ArmorSlotAt(int slot)
        {
            if (!IsArmor(slot))
            {
                return ArmorSlot.None;
            }

            // The inverse of ArmorSlotIndex, under the same consecutive-enum rule.
            return (ArmorSlot)((int)ArmorSlot.Helmet + (slot - ArmorStart));
        }
    }
}
