using System;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// The pure rules layered on top of <see cref="Inventory"/>: QUICK-MOVE and the held item —
    /// the half a unit test can reach without the screen.
    /// The screen's shift-click and the held-tool lookup call INTO this class instead of restating the
    /// routing. Pure: no Unity types in signatures.
    /// </summary>
    public static class InventoryRules
    {
        /// <summary>
        /// QUICK-MOVE (shift-click): routes the stack in <paramref name="slot"/> to the OTHER region,
        /// returning false — and mutating nothing — when no destination can take it at all.
        /// </summary>
        ///
        /// <remarks>
        /// <para><b>The routing is settled.</b> A HOTBAR source moves into the <b>BACKPACK</b>
        /// and a BACKPACK source into the HOTBAR. A source
        /// with nowhere to go returns false rather than taking another action by surprise.</para>
        ///
        /// <para><b>An ARMOUR source goes to the BACKPACK first, then the hotbar.</b> A hotbar or
        /// backpack source first tries to equip into its own armour slot when the item is wearable;
        /// that goes through <see cref="Inventory.TryMove"/>, so a piece already worn there is swapped
        /// back into the source slot.</para>
        ///
        /// <para>A successful move leaves the REMAINDER in the source (<see cref="Inventory.TryMove"/>
        /// contract), so shift-clicking more than the destinations can hold strands the rest rather
        /// than failing.</para>
        /// </remarks>
        public static bool TryQuickMove(Inventory inv, int slot)
        {
            if (inv == null)
            {
                throw new ArgumentNullException(nameof(inv));
            }

            if (!InventoryLayout.IsValid(slot))
            {
                return false;
            }

            ItemStack stack = inv.Get(slot);
            if (stack.IsEmpty)
            {
                return false;
            }

            // Nothing moves unless something DOES: work on a clone and commit only when
            // something moved, so a refused shift-click leaves the inventory UNTOUCHED.
            Inventory work = inv.Clone();
            bool moved;

            if (InventoryLayout.IsArmor(slot))
            {
                // Backpack first, then the hotbar.
                moved = MoveInto(work, slot, InventoryLayout.BackpackStart, InventoryLayout.ArmorStart)
                        || MoveInto(
                            work,
                            slot,
                            InventoryLayout.HotbarStart,
                            InventoryLayout.BackpackStart);
            }
            else
            {
                // Only non-armour sources try to equip, so shift-clicking a worn piece never
                // re-equips it.
                moved = TryEquip(work, slot, stack.itemId);
                if (!moved)
                {
                    moved = InventoryLayout.IsHotbar(slot)
                        ? MoveInto(work, slot, InventoryLayout.BackpackStart, InventoryLayout.ArmorStart)
                        : MoveInto(work, slot, InventoryLayout.HotbarStart, InventoryLayout.BackpackStart);
                }
            }

            if (!moved)
            {
                return false;
            }

            // CopyFrom fires only for slots that differ, so listeners see one event per changed
            // slot.
            inv.CopyFrom(work);
            return true;
        }

        /// <summary>
        /// The ITEM in the ACTIVE hotbar slot — what the player wields.
        /// 0 for an out-of-range selection or an EMPTY selected slot — "the player removed the tool
        /// from the hotbar" is exactly what that 0 means.
        /// </summary>
        public static ushort HeldItem(Inventory inv, int selectedHotbar)
        {
            if (inv == null)
            {
                throw new ArgumentNullException(nameof(inv));
            }

            // Checks the hotbar range itself, so a backpack or armour index reads as nothing held.
            if (!InventoryLayout.IsHotbar(selectedHotbar))
            {
                return 0;
            }

            ItemStack stack = inv.Get(selectedHotbar);
            return stack.IsEmpty ? (ushort)0 : stack.itemId;
        }

        /// <summary>
        /// The FIRST slot in <c>[start, end)</c> that can take <paramref name="itemId"/> — partial stack
        /// of the same item first, then empty — or -1 when none can. Slot order is ascending, so the
        /// choice is deterministic.
        /// </summary>
        ///
        /// <remarks>
        /// Exposed because the destination of a quick-move is BOTH decision logic the slice must not
        /// restate and something the screen wants for its green/red overlay
        /// (QC must see OR reason about the same rule).
        /// </remarks>
        public static int FirstStorageTarget(Inventory inv, ushort itemId, int start, int end)
        {
            if (inv == null)
            {
                throw new ArgumentNullException(nameof(inv));
            }

            if (itemId == 0)
            {
                return -1;
            }

            // The range is clamped to the table, so callers may pass loose bounds without an
            // out-of-range Get.
            start = Math.Max(0, start);
            end = Math.Min(InventoryLayout.TotalSlots, end);

            // Top up a PARTIAL stack of the same item before spending an empty slot, or a backpack
            // with room everywhere still shift-clicks 128+ of a stack into a fresh slot.
            for (int slot = start; slot < end; slot++)
            {
                ItemStack stack = inv.Get(slot);
                // Checked against SlotCapacity, not the raw stack limit, so a full armour slot is
                // never returned as a partial target.
                if (!stack.IsEmpty && stack.itemId == itemId && stack.count < inv.SlotCapacity(slot, itemId))
                {
                    return slot;
                }
            }

            for (int slot = start; slot < end; slot++)
            {
                if (inv.Get(slot).IsEmpty && inv.SlotCapacity(slot, itemId) > 0)
                {
                    return slot;
                }
            }

            return -1;
        }

        /// <summary>
        /// Moves stacks out of <paramref name="from"/> into <c>[start, end)</c> until the source empties
        /// or nothing more fits. True when at least one move happened. Routes through
        /// <see cref="Inventory.TryMove"/> — the ONE place that knows armour-slot legality, so a quick
        /// move can never put a hat in a boot slot.
        /// </summary>
        private static bool MoveInto(Inventory work, int from, int start, int end)
        {
            bool moved = false;
            // Bounded by the slot count as a guard; the loop also ends when the source empties or no
            // target can take it.
            for (int guard = 0; guard < InventoryLayout.TotalSlots; guard++)
            {
                if (work.Get(from).IsEmpty)
                {
                    break;
                }

                int target = FirstStorageTarget(work, work.Get(from).itemId, start, end);
                if (target < 0 || !work.TryMove(from, target))
                {
                    break; // nothing left that can take it
                }

                moved = true;
            }

            return moved;
        }

        /// <summary>Equips <paramref name="itemId"/> from <paramref name="from"/> into its own armour
        /// slot, or false.</summary>
        ///
        /// <remarks>
        /// Goes through <see cref="Inventory.TryMove"/>, so a different piece already in that slot is
        /// swapped into <paramref name="from"/> when it fits there.
        /// </remarks>
        private static bool TryEquip(Inventory work, int from, ushort itemId)
        {
            ItemDefinition definition = work.Catalog.Get(itemId);
            if (definition == null || !definition.IsWearable)
            {
                return false;
            }

            int armorSlot = InventoryLayout.ArmorSlotIndex(definition.armor.slot);
            // ArmorSlotIndex gives -1 for an unmappable slot kind; that case is refused before
            // TryMove sees the index.
            return armorSlot >= 0 && work.TryMove(from, armorSlot);
        }
    }
}
