/*
 * Decides whether a recipe can be made from an inventory and, on request, makes it. Both public
 * entry points run the same Simulate pass. It checks the arguments, the output item and the
 * station, merges the ingredient list into per-item totals, then removes inputs and adds the
 * output on a clone of the inventory. CanCraft throws that clone away and TryCraft copies it back,
 * so a failure at any step leaves the caller's inventory unchanged and returns a player-facing
 * reason.
 */
using System.Collections.Generic;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Crafting
{
    /// <summary>
    /// Pure crafting rules. Side-effect-free except for the explicit try-craft
    /// operations, which mutate only the inventory they are given.
    /// </summary>
    public static class CraftingRules
    {
        public static bool CanCraft(Inventory inventory, RecipeDefinition recipe,
            IItemCatalog catalog, CraftingStationType nearbyStation, out string reason)
        {
            Inventory working;
            // Runs the full simulation, including the space check for the output, and discards the
            // resulting copy.
            return Simulate(inventory, recipe, catalog, nearbyStation, out working, out reason);
        }

        /// <summary>
        /// All-or-nothing: inputs are consumed and the output added as one operation. On
        /// failure the inventory is left untouched.
        /// </summary>
        public static bool TryCraft(Inventory inventory, RecipeDefinition recipe,
            IItemCatalog catalog, CraftingStationType nearbyStation, out string reason)
        {
            Inventory working;
            if (!Simulate(inventory, recipe, catalog, nearbyStation, out working, out reason))
                return false;

            // Only reached on success; the caller's inventory is overwritten from the fully
            // updated clone in one step.
            inventory.CopyFrom(working);
            return true;
        }

        private static bool Simulate(Inventory inventory, RecipeDefinition recipe,
            IItemCatalog catalog, CraftingStationType nearbyStation,
            out Inventory result, out string reason)
        {
            result = null;

            if (inventory == null)
            {
                reason = "No inventory.";
                return false;
            }
            if (catalog == null)
            {
                reason = "No item catalogue.";
                return false;
            }
            if (recipe == null)
            {
                reason = "Unknown recipe.";
                return false;
            }

            ItemDefinition output;
            ushort outputId;
            if (recipe.output == null || !catalog.TryGetById(recipe.output.id, out output, out outputId))
            {
                reason = "This recipe produces an unknown item.";
                return false;
            }

            // Station None means the recipe works anywhere; otherwise the nearby station must
            // match exactly.
            if (recipe.station != CraftingStationType.None && recipe.station != nearbyStation)
            {
                reason = "Requires a " + recipe.station + " nearby.";
                return false;
            }

            List<Requirement> required;
            if (!TryGatherRequirements(recipe, catalog, out required, out reason))
                return false;

            // Checked before cloning so the reason can list every shortfall at once instead of
            // stopping at the first failed removal.
            string missing = DescribeMissing(inventory, required);
            if (missing != null)
            {
                reason = "Missing " + missing + ".";
                return false;
            }

            // Inputs are removed before the output is added, so space freed by consumed stacks is
            // available to the output.
            Inventory working = inventory.Clone();
            foreach (Requirement requirement in required)
            {
                if (!working.RemoveItem(requirement.ItemId, requirement.Count))
                {
                    reason = "Missing " + requirement.Item.DisplayNameOrId + ".";
                    return false;
                }
            }

            int count = recipe.outputCount < 1 ? 1 : recipe.outputCount;
            // A positive return is treated as items that did not fit, which fails the whole craft.
            if (working.TryAdd(outputId, count) > 0)
            {
                reason = "Not enough inventory space for " + count + "x " + output.DisplayNameOrId + ".";
                return false;
            }

            result = working;
            // An empty reason marks success; every failure path sets a message and leaves result
            // null.
            reason = string.Empty;
            return true;
        }

        private static bool TryGatherRequirements(RecipeDefinition recipe, IItemCatalog catalog,
            out List<Requirement> requirements, out string reason)
        {
            requirements = new List<Requirement>();
            reason = string.Empty;

            if (recipe.inputs == null || recipe.inputs.Count == 0)
            {
                reason = "This recipe has no ingredients.";
                return false;
            }

            foreach (RecipeIngredient ingredient in recipe.inputs)
            {
                if (ingredient == null || ingredient.item == null ||
                    !catalog.TryGetById(ingredient.item.id, out ItemDefinition item, out ushort itemId))
                {
                    reason = "This recipe uses an unknown ingredient.";
                    return false;
                }

                // Counts below 1, including 0 and negatives, count as 1.
                int count = ingredient.count < 1 ? 1 : ingredient.count;
                // Repeated ingredients for the same item are merged: entries of 2 and 3 of one
                // item become a single requirement of 5, so the inventory check sees the total.
                int existing = requirements.FindIndex(r => r.ItemId == itemId);
                if (existing >= 0)
                {
                    Requirement merged = requirements[existing];
                    merged.Count += count;
                    // Requirement is a struct, so the modified copy has to be written back into
                    // the list.
                    requirements[existing] = merged;
                }
                else
                {
                    requirements.Add(new Requirement { ItemId = itemId, Count = count, Item = item });
                }
            }

            return true;
        }

        private static string DescribeMissing(Inventory inventory, List<Requirement> requirements)
        {
            List<string> missing = null;
            foreach (Requirement requirement in requirements)
            {
                // Example: need 5 and have 1 adds "4x" followed by the item's display name;
                // requirements already met add nothing.
                int have = inventory.CountOf(requirement.ItemId);
                if (have >= requirement.Count)
                    continue;

                (missing ?? (missing = new List<string>())).Add((requirement.Count - have) + "x " + requirement.Item.DisplayNameOrId);
            }

            // Null means nothing is short; the list is only allocated once a shortfall is found.
            return missing == null ? null : string.Join(", ", missing);
        }

        private struct Requirement
        {
            public ushort ItemId;
            public int Count;
            public ItemDefinition Item;
        }
    }
}
