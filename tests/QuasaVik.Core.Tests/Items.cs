/*
 * Builds an in-memory ItemDatabase of seven items whose ids equal their 1-based position in the
 * list.
 */
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Core.Tests
{
    /// <summary>A small item database as the game loads it: network id = list position + 1.</summary>
    static class Items
    {
        /// <summary>
        /// These ids hold only while Database adds the items in exactly this order.
        /// </summary>
        public const ushort Wood = 1, Stone = 2, Plank = 3, Helmet = 4, Boots = 5, Axe = 6, Apple = 7;

        public static ItemDatabase Database()
        {
            var db = ScriptableObject.CreateInstance<ItemDatabase>();
            db.items.Add(Item("wood", 64));
            db.items.Add(Item("stone", 64));
            db.items.Add(Item("plank", 32));
            db.items.Add(Armor("helmet", ArmorSlot.Helmet, 2));
            db.items.Add(Armor("boots", ArmorSlot.Boots, 1));
            ItemDefinition axe = Item("axe", 1);
            axe.category = ItemCategory.Tool;
            // Power 3 against the test tree's minimum of 2 gives one bonus yield per hit.
            axe.tool = new ToolStats { kind = ToolKind.Axe, gatherPower = 3 };
            db.items.Add(axe);
            db.items.Add(Item("apple", 16));
            return db;
        }

        public static ItemDefinition Get(ItemDatabase db, ushort id) => db.Get(id);

        static ItemDefinition Item(string id, int maxStack)
        {
            var def = ScriptableObject.CreateInstance<ItemDefinition>();
            def.id = id;
            def.maxStack = maxStack;
            return def;
        }

        static ItemDefinition Armor(string id, ArmorSlot slot, int points)
        {
            // Armour always stacks to 1.
            ItemDefinition def = Item(id, 1);
            def.category = ItemCategory.Armor;
            def.armor = new ArmorStats { slot = slot, armorPoints = points };
            return def;
        }
    }
}
