using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// The pure words an item is described in — the full label a tooltip and a category button BOTH show,
    /// and the one a catalogue hit is searched against, so what the player reads is what the search
    /// finds.
    /// </summary>
    ///
    /// <remarks>
    /// <para>One sentence per FACT. The Game half formats the result; this class only decides
    /// what a definition SAYS.</para>
    /// </remarks>
    public static class ItemDescriber
    {
        private const string Separator = " · ";
        private const string Number = "0.##";
        /// <summary>
        /// The three sections give positive, negative and zero numbers. Example: 2.5 becomes
        /// "+2.5", -1 becomes "-1", 0 becomes "+0".
        /// </summary>
        private const string Signed = "+0.##;-0.##;+0";

        /// <summary>The player-facing tier name, shared with every place a rarity is read.</summary>
        public static string RarityName(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.Common:
                    return "Common";
                case ItemRarity.Uncommon:
                    return "Uncommon";
                case ItemRarity.Rare:
                    return "Rare";
                case ItemRarity.Epic:
                    return "Epic";
                default:
                    return rarity.ToString();
            }
        }

        /// <summary>The player-facing category name — what a category button is labelled.</summary>
        public static string CategoryName(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.Resource:
                    return "Resource";
                case ItemCategory.Weapon:
                    return "Weapon";
                case ItemCategory.Armor:
                    return "Armour";
                case ItemCategory.Food:
                    return "Food";
                case ItemCategory.Tool:
                    return "Tool";
                case ItemCategory.Ammo:
                    return "Ammunition";
                case ItemCategory.Utility:
                    return "Utility";
                default:
                    return category.ToString();
            }
        }

        /// <summary>The armour slot's name, or an empty string for a non-armour one.</summary>
        public static string ArmorSlotName(ArmorSlot slot)
        {
            switch (slot)
            {
                case ArmorSlot.Helmet:
                    return "Helmet";
                case ArmorSlot.Chest:
                    return "Chest";
                case ArmorSlot.Legs:
                    return "Legs";
                case ArmorSlot.Boots:
                    return "Boots";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Appends <paramref name="def"/>'s stat lines — weapon, then armour, then consumable, then tool,
        /// in that order — then the stack line, each at most one line. This is the function InventoryUI's
        /// tooltip and Crafting's detail panel both reach through, so both show the same numbers.
        /// </summary>
        ///
        /// <remarks>
        /// Weapon and armour lines follow the category; the consumable and tool lines also appear when
        /// their numbers are set. A food item still prints its line when both restores are zero,
        /// because "this is eaten" is the fact there.
        /// </remarks>
        public static void AppendStatLines(ItemDefinition def, List<string> lines)
        {
            if (def == null)
            {
                throw new ArgumentNullException(nameof(def));
            }

            if (lines == null)
            {
                throw new ArgumentNullException(nameof(lines));
            }

            // Invariant culture keeps "1.5" from becoming "1,5" on some locales, so the text and
            // its search match everywhere.
            CultureInfo invariant = CultureInfo.InvariantCulture;

            if (def.category == ItemCategory.Weapon)
            {
                WeaponStats weapon = def.weapon;

                // A thrown item reads its RANGE; a swung one its REACH.
                bool thrown = weapon.projectileSpeed > 0f;
                string span = thrown ? "Range " : "Reach ";

                // Range is in metres.
                lines.Add(
                    "Damage " + weapon.damage.ToString(Number, invariant)
                    + Separator + "Cooldown " + weapon.cooldown.ToString(Number, invariant) + " s"
                    + Separator + span + weapon.range.ToString(Number, invariant) + " m");
            }

            if (def.category == ItemCategory.Armor)
            {
                // A negative point count is invalid DATA; clamping it here matches Inventory.TotalArmorPoints.
                string rating = "Armour +" + Math.Max(0, def.armor.armorPoints)
                    .ToString(invariant);
                string slot = ArmorSlotName(def.armor.slot);

                // A newly crafted piece describes BEFORE it is worn — say WHERE it goes, which is
                // the one thing the category never did.
                lines.Add(slot.Length > 0 ? rating + " (" + slot + ")" : rating);
            }

            FoodStats food = def.food;
            // Non-food items with a restore value still get the line, worded "Use" instead of
            // "Eat".
            if (def.category == ItemCategory.Food || food.hungerRestore != 0f || food.healthRestore != 0f)
            {
                // Hunger and health as SEPARATE fields is what makes a poison food
                // representable; the wording follows the category because a food is eaten and everything
                // else with consume seconds is used.
                string verb = def.category == ItemCategory.Food ? "Eat " : "Use ";
                lines.Add(
                    "Hunger " + food.hungerRestore.ToString(Signed, invariant)
                    + Separator + "Health " + food.healthRestore.ToString(Signed, invariant)
                    + Separator + verb + food.consumeSeconds.ToString(Number, invariant) + " s");
            }

            if (def.category == ItemCategory.Tool || def.tool.gatherPower > 0)
            {
                // Clamped on display to match OnValidate's floor for gatherPower.
                lines.Add("Gather power " + Math.Max(0, def.tool.gatherPower).ToString(invariant));
            }

            // The stack line is the last row and only a stackable item has it — "Stacks to 1" on a
            // sword states what the player already sees and takes a row from the description.
            if (def.EffectiveMaxStack > 1)
            {
                lines.Add("Stacks to " + def.EffectiveMaxStack.ToString(invariant));
            }
        }
    }
}
