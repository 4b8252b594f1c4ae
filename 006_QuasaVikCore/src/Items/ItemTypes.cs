/*
 * Item data shapes: serializable stat structs for armor, food and tools, a catalog looked up by
 * ushort network id or by string id, and the enums for category, hand, rarity, tool kind and
 * weapon kind.
 */
using System;

namespace QuasaVik.Core.Items
{
    public enum ArmorSlot : byte
    {
        None = 0,
        Helmet = 1,
        Chest = 2,
        Legs = 3,
        Boots = 4,
    }

    [Serializable]
    public struct ArmorStats
    {
        public ArmorSlot slot;
        public int armorPoints;
    }

    [Serializable]
    public struct FoodStats
    {
        /// <summary>
        /// UseRules.IsConsumable counts an item as edible when either restore value is positive,
        /// whatever its category.
        /// </summary>
        public float hungerRestore;
        public float healthRestore;
        public float consumeSeconds;
    }

    public interface IItemCatalog
    {
        int Count { get; }
        ItemDefinition Get(ushort networkId);
        bool TryGetById(string id, out ItemDefinition def, out ushort networkId);
        int MaxStack(ushort networkId);
    }

    public enum ItemCategory : byte
    {
        Resource = 0,
        Weapon = 1,
        Armor = 2,
        Food = 3,
        Tool = 4,
        Ammo = 5,
        Utility = 6,
    }

    public enum ItemHand : byte
    {
        Right = 0,
        Left = 1,
    }

    public enum ItemRarity : byte
    {
        Common = 0,
        Uncommon = 1,
        Rare = 2,
        Epic = 3,
    }

    public enum ToolKind : byte
    {
        None = 0,
        Axe = 1,
        Pickaxe = 2,
    }

    [Serializable]
    public struct ToolStats
    {
        public ToolKind kind;
        public int gatherPower;
    }

    public enum WeaponKind : byte
    {
        /// <summary>
        /// WeaponScore.IsMelee rejects None. UseRules.ActionFor maps Bow and Throwable to Draw,
        /// Crossbow to Load and Shield to Block.
        /// </summary>
        None = 0,
        Sword = 1,
        Axe = 2,
        Bow = 3,
        Dagger = 4,
        Spear = 5,
        Mace = 6,
        Crossbow = 7,
        Shield = 8,
        Throwable = 9,
    }
}
