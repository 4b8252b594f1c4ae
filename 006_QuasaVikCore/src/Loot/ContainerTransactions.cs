using System;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// Shift-click moves between a container cell and an inventory slot.
    ///
    /// <para>Both functions VALIDATE before any mutation — missing, stale, generation-drifted,
    /// allowlist-rejected moves leave both sides exactly as they were — and move AT MOST one
    /// (container, inventory) pair per call.</para>
    /// </summary>
    public static class ContainerTransactions
    {
        /// <summary>
        /// Auto-select sentinel for the target slot: place anywhere instead of a specific slot.
        /// </summary>
        public const int AutoSlot = -1;

        /// <summary>
        /// Container → player. An <see cref="AutoSlot"/> <paramref name="targetSlot"/> (the
        /// shift-click default) hands the stack to the inventory's own placement. Moves the min
        /// of the two capacities; the REMAINDER STAYS in the container.
        /// </summary>
        public static ContainerTxResult Take(ContainerContents c, int cSlot,
            ushort expectItemId, ushort generation, Inventory inv, int targetSlot, out int moved)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (inv == null) throw new ArgumentNullException(nameof(inv));
            moved = 0;
            // Every check up to the first write returns early, so a rejected move changes nothing.
            if (cSlot < 0 || cSlot >= c.SlotCount) return ContainerTxResult.InvalidSlot;
            if (targetSlot != AutoSlot && !InventoryLayout.IsValid(targetSlot))
                return ContainerTxResult.InvalidSlot;
            // A generation mismatch means the chest was rolled or reset since the client's view.
            if (generation != c.Generation) return ContainerTxResult.Stale;
            ItemStack cs = c.Get(cSlot);
            if (cs.IsEmpty) return ContainerTxResult.Empty;
            // A slot holding a different item than the client expects is treated as stale too.
            if (cs.itemId != expectItemId) return ContainerTxResult.Stale;

            int given;
            if (targetSlot == AutoSlot)
            {
                // TryAdd returns the count it could not place, so given is what the inventory
                // accepted.
                int rem = inv.TryAdd(cs.itemId, cs.count);
                given = cs.count - rem;
                if (given <= 0) return ContainerTxResult.InventoryFull;
            }
            else
            {
                ItemStack ts = inv.Get(targetSlot);
                if (!ts.IsEmpty && ts.itemId != cs.itemId) return ContainerTxResult.TargetOccupied;
                int cap = inv.SlotCapacity(targetSlot, cs.itemId);
                if (cap <= 0) return ContainerTxResult.InvalidPlacement;
                int have = ts.IsEmpty ? 0 : ts.count;
                int spaceCap = cap - have;
                // A target slot already at capacity reports occupied rather than full.
                if (spaceCap <= 0) return ContainerTxResult.TargetOccupied;
                given = Math.Min(spaceCap, cs.count);
                inv.Set(targetSlot, new ItemStack(cs.itemId, have + given));
            }

            // The container is written only after the inventory has taken its share.
            c.SetSlot(cSlot, cs.WithCount(cs.count - given));
            moved = given;
            return given >= cs.count ? ContainerTxResult.Ok : ContainerTxResult.Partial;
        }

        /// <summary>
        /// Player → container. A SPECIFIC <paramref name="cSlot"/> that is occupied by a
        /// DIFFERENT itemId refuses BEFORE consuming any inventory (TargetOccupied) — there
        /// is no silent cell swap. An <see cref="AutoSlot"/> <paramref name="cSlot"/> merges into
        /// same-itemId stacks IN SLOT ORDER THEN first-empty-slot. The SLOT gate decides placement
        /// only; <paramref name="acceptsPut"/> decides whether the container takes puts at all —
        /// refuse-WHOLE.
        /// </summary>
        public static ContainerTxResult Put(ContainerContents c, int cSlot, ushort generation,
            bool acceptsPut, IItemCatalog catalog, Inventory inv, int invSlot,
            ushort expectItemId, out int moved)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            if (inv == null) throw new ArgumentNullException(nameof(inv));
            moved = 0;
            // A container that refuses puts refuses before any slot checks.
            if (!acceptsPut) return ContainerTxResult.PutNotAllowed;
            if (!InventoryLayout.IsValid(invSlot)) return ContainerTxResult.InvalidSlot;
            if (cSlot != AutoSlot && (cSlot < 0 || cSlot >= c.SlotCount))
                return ContainerTxResult.InvalidSlot;
            // The same generation guard as Take, so a move against a re-rolled chest fails.
            if (generation != c.Generation) return ContainerTxResult.Stale;
            ItemStack s = inv.Get(invSlot);
            if (s.IsEmpty) return ContainerTxResult.Empty;
            if (s.itemId != expectItemId) return ContainerTxResult.Stale;
            int maxStack = catalog.MaxStack(s.itemId);
            // A non-positive stack limit refuses the move rather than placing zero items.
            if (maxStack <= 0) return ContainerTxResult.InvalidPlacement;

            int given;
            if (cSlot == AutoSlot)
            {
                // Same-type partial cells first, then first-empty cells.
                given = 0;
                // Pass 0 tops up same-item cells below the stack limit; pass 1 fills empty cells.
                for (int pass = 0; pass < 2 && given < s.count; pass++)
                    for (int i = 0; i < c.SlotCount && given < s.count; i++)
                    {
                        ItemStack cur = c.Get(i);
                        if (pass == 0 ? cur.IsEmpty || cur.itemId != s.itemId || cur.count >= maxStack
                            : !cur.IsEmpty) continue;
                        int have = cur.IsEmpty ? 0 : cur.count;
                        int space = Math.Min(maxStack - have, s.count - given);
                        // In auto mode the container is written cell by cell before the inventory
                        // is reduced.
                        c.SetSlot(i, new ItemStack(s.itemId, have + space));
                        given += space;
                    }
                // Nothing placed means the container changed nothing and the inventory is left as
                // is.
                if (given <= 0) return ContainerTxResult.ContainerFull;
            }
            else
            {
                ItemStack cs = c.Get(cSlot);
                if (!cs.IsEmpty && cs.itemId != s.itemId) return ContainerTxResult.TargetOccupied;
                int have = cs.IsEmpty ? 0 : cs.count;
                int space = maxStack - have;
                if (space <= 0) return ContainerTxResult.TargetOccupied;
                given = Math.Min(space, s.count);
                c.SetSlot(cSlot, new ItemStack(s.itemId, have + given));
            }

            // The inventory keeps the remainder when the container could not take everything.
            inv.Set(invSlot, s.WithCount(s.count - given));
            moved = given;
            return given >= s.count ? ContainerTxResult.Ok : ContainerTxResult.Partial;
        }
    }
}
