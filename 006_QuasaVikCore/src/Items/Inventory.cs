using System;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// The pure rules of a player's item storage: placing, stacking, moving and removing stacks into a
    /// fixed-size slot table. No Unity rendering or input — the inventory/crafting
    /// UI calls INTO it (rules said once, here).
    ///
    /// Layout: slots 0–4 hotbar, 5–24 backpack, 25–28 armour (<see cref="InventoryLayout"/>).
    /// When <see cref="SlotChanged"/> is raised is part of the contract: exactly once per successful
    /// mutation, with the slot index that changed — the slice mutates, the UI and network refresh.
    /// </summary>
    public sealed class Inventory
    {
        private readonly IItemCatalog _catalog;
        /// <summary>
        /// Every slot starts as default(ItemStack), which Get reports as empty.
        /// </summary>
        private readonly ItemStack[] _slots = new ItemStack[InventoryLayout.TotalSlots];

        /// <summary>Raised with the slot index whenever that slot's contents changed.</summary>
        public event Action<int> SlotChanged;

        public Inventory(IItemCatalog catalog)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        /// <summary>The catalog this inventory resolves capacities and validity against.</summary>
        public IItemCatalog Catalog => _catalog;

        /// <summary>Fixed: <see cref="InventoryLayout.TotalSlots"/>.</summary>
        public int SlotCount => InventoryLayout.TotalSlots;

        /// <summary>The stack in <paramref name="slot"/>; empty when untouched.</summary>
        public ItemStack Get(int slot)
        {
            ThrowIfInvalid(slot);
            return _slots[slot];
        }

        /// <summary>
        /// Writes <paramref name="stack"/> directly into <paramref name="slot"/> — the UI's place
        /// operation. Capacity is enforced by <see cref="CanPlace"/> at the call site; <see cref="Get"/>
        /// always reflects what was written.
        /// </summary>
        /// <remarks>
        /// No capacity clamp here so the class does not restate the per-slot capacity rules that
        /// <see cref="CanPlace"/> already encodes once; a caller passing an over-capacity
        /// stack directly is bypassing the supported API. A no-op write — the slot already holds the
        /// identical stack — does NOT fire <see cref="SlotChanged"/>.
        /// </remarks>
        public void Set(int slot, ItemStack stack)
        {
            ThrowIfInvalid(slot);
            if (WriteSlot(slot, stack))
            {
                RaiseChanged(slot);
            }
        }

        /// <summary>
        /// How many of <paramref name="itemId"/> fit in one stack of <paramref name="slot"/>, by slot
        /// kind: hotbar/backpack take the item's max stack; an armour slot takes ONE piece, and only
        /// when the item is wearable for exactly that slot (category + slot). 0 — unknown
        /// id, an id whose definition has been REMOVED from the database (load/respawn can reference
        /// one), or an invalid slot — means nothing is accepted.
        /// </summary>
        public int SlotCapacity(int slot, ushort itemId)
        {
            if (!InventoryLayout.IsValid(slot))
            {
                return 0;
            }

            int maxStack = _catalog.MaxStack(itemId); // 0 for an unknown id
            if (maxStack <= 0)
            {
                return 0;
            }

            if (!InventoryLayout.IsArmor(slot))
            {
                return maxStack;
            }

            ItemDefinition def = _catalog.Get(itemId);
            // An armour slot holds exactly one piece and only the piece whose kind maps to this
            // exact index; a helmet in slot 28 gets capacity 0.
            return def != null
                   && def.IsWearable
                   && InventoryLayout.ArmorSlotIndex(def.armor.slot) == slot
                ? 1
                : 0;
        }

        /// <summary>True if <paramref name="stack"/> may legally sit in <paramref name="slot"/>: empty is
        /// always placeable; otherwise every item fits for the hotbar/backpack, and an armour slot
        /// accepts only its own piece, at most one.</summary>
        public bool CanPlace(int slot, ItemStack stack)
        {
            if (!InventoryLayout.IsValid(slot))
            {
                return false;
            }

            if (stack.IsEmpty)
            {
                return true;
            }

            // Comparing against SlotCapacity also refuses unknown ids, whose capacity is 0.
            return stack.count <= SlotCapacity(slot, stack.itemId);
        }

        /// <summary>
        /// Adds up to <paramref name="count"/> of <paramref name="itemId"/>, coalescing with partial
        /// stacks first (slot order 0–24), then empty slots. Returns the REMAINDER that did not fit
        /// (0 when everything was taken). Changed fires once per slot actually written.
        /// </summary>
        public int TryAdd(ushort itemId, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            int maxStack = _catalog.MaxStack(itemId); // 0 for unknown ids: nothing fits, all remains
            if (maxStack <= 0)
            {
                return count;
            }

            // Only storage slots 0–24 are filled; TryAdd never writes armour slots.
            int remaining = count;
            // One flag per touched slot — dedupes coalesce-then-fill of the same slot into one event
            // while still firing exactly once per REAL mutation. Stack-local: TryAdd neither recurses
            // nor re-enters while firing (see the class contract).
            Span<bool> touched = stackalloc bool[InventoryLayout.StorageSize];

            // Pass 1 — top up partial stacks of the SAME item (includes between hotbar and backpack:
            // [0..StorageSize) IS the storage span).
            for (int slot = 0; slot < InventoryLayout.StorageSize && remaining > 0; slot++)
            {
                ItemStack existing = _slots[slot];
                // Full stacks are skipped so pass 1 only tops up; a slot already at maxStack
                // cannot take more.
                if (existing.IsEmpty || existing.itemId != itemId || existing.count >= maxStack)
                {
                    continue;
                }

                int add = Math.Min(maxStack - existing.count, remaining);
                _slots[slot] = new ItemStack(itemId, existing.count + add);
                remaining -= add;
                touched[slot] = true;
            }

            // Pass 2 — fill empty storage slots (hotbar silhouette first, then backpack, by index).
            for (int slot = 0; slot < InventoryLayout.StorageSize && remaining > 0; slot++)
            {
                if (!_slots[slot].IsEmpty)
                {
                    continue;
                }

                // Example: adding 150 with maxStack 64 into empty slots writes 64, 64, 22.
                int add = Math.Min(maxStack, remaining);
                _slots[slot] = new ItemStack(itemId, add);
                remaining -= add;
                touched[slot] = true;
            }

            // Ascending slot order — deterministic event ordering.
            for (int slot = 0; slot < InventoryLayout.StorageSize; slot++)
            {
                if (touched[slot])
                {
                    RaiseChanged(slot);
                }
            }

            return remaining;
        }

        /// <summary>True if <see cref="TryAdd"/> could absorb all <paramref name="count"/> — the same
        /// free-room math, which only READS state: nothing is written and nothing fires.</summary>
        public bool CanFit(ushort itemId, int count)
        {
            if (count <= 0)
            {
                return true;
            }

            int maxStack = _catalog.MaxStack(itemId);
            if (maxStack <= 0)
            {
                return false;
            }

            // Sums the same room TryAdd would use, returning as soon as it covers count; unknown
            // ids fit nothing.
            int room = 0;
            for (int slot = 0; slot < InventoryLayout.StorageSize; slot++)
            {
                ItemStack existing = _slots[slot];
                if (existing.IsEmpty)
                {
                    room += maxStack;
                }
                else if (existing.itemId == itemId && existing.count < maxStack)
                {
                    room += maxStack - existing.count;
                }

                if (room >= count)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Move/swap from <paramref name="from"/> to <paramref name="to"/>: two empties or an invalid
        /// index → false; an empty destination takes the whole stack (source empties); the same item
        /// tops up the destination, capped at its capacity, the remainder staying put; a different
        /// item SWAPS only if each stack fits its new slot, else false. Successful: Changed for both,
        /// once each.
        /// </summary>
        public bool TryMove(int from, int to)
        {
            if (!InventoryLayout.IsValid(from) || !InventoryLayout.IsValid(to) || from == to)
            {
                return false;
            }

            ItemStack source = _slots[from];
            if (source.IsEmpty)
            {
                return false;
            }

            ItemStack destination = _slots[to];
            // Same item or empty: a partial move is allowed and the remainder stays in the source.
            if (destination.IsEmpty || destination.itemId == source.itemId)
            {
                // Example: destination holds 60 of a 64 stack, source 10: room 4, moves 4, source
                // keeps 6.
                int room = SlotCapacity(to, source.itemId) - (destination.IsEmpty ? 0 : destination.count);
                if (room <= 0)
                {
                    return false; // destination already full (or unacceptable): nothing moves
                }

                int moved = Math.Min(room, source.count);
                _slots[to] = new ItemStack(
                    source.itemId,
                    (destination.IsEmpty ? 0 : destination.count) + moved);
                // WithCount is relied on to normalise a zero count to the empty stack when the
                // whole source moved.
                _slots[from] = source.WithCount(source.count - moved);
            }
            else
            {
                // Both stacks must be legal in the OTHER slot before anything is written — a swap is
                // atomic: armour rules can refuse it (e.g. two pieces crossing the same slot).
                if (source.count > SlotCapacity(to, source.itemId)
                    || destination.count > SlotCapacity(from, destination.itemId))
                {
                    return false;
                }

                _slots[to] = source;
                _slots[from] = destination;
            }

            // Source first, then destination, whichever direction the move went.
            RaiseChanged(from);
            RaiseChanged(to);
            return true;
        }

        /// <summary>
        /// Moves exactly <paramref name="amount"/> from <paramref name="from"/> into <paramref name="to"/>
        /// (empty or same item only, within capacity); fails if not possible. The source reduces; the
        /// source empties if its whole stack moved. Two Changed events on success.
        /// </summary>
        public bool TrySplit(int from, int to, int amount)
        {
            if (!InventoryLayout.IsValid(from) || !InventoryLayout.IsValid(to) || from == to)
            {
                return false;
            }

            ItemStack source = _slots[from];
            if (source.IsEmpty || amount <= 0 || amount > source.count)
            {
                return false;
            }

            ItemStack destination = _slots[to];
            if (!destination.IsEmpty && destination.itemId != source.itemId)
            {
                return false;
            }

            int target = destination.IsEmpty ? 0 : destination.count;
            // Unlike TryMove, a split never moves part of the amount: over capacity means nothing
            // moves.
            if (target + amount > SlotCapacity(to, source.itemId))
            {
                return false;
            }

            _slots[to] = new ItemStack(source.itemId, target + amount);
            _slots[from] = source.WithCount(source.count - amount);
            RaiseChanged(from);
            RaiseChanged(to);
            return true;
        }

        /// <summary>Removes exactly <paramref name="amount"/> from one slot; false — unchanged — when
        /// the slot is invalid, empty, or holds fewer than <paramref name="amount"/>.</summary>
        public bool Remove(int slot, int amount)
        {
            if (!InventoryLayout.IsValid(slot) || amount <= 0)
            {
                return false;
            }

            ItemStack stack = _slots[slot];
            if (stack.IsEmpty || stack.count < amount)
            {
                return false;
            }

            _slots[slot] = stack.WithCount(stack.count - amount);
            RaiseChanged(slot);
            return true;
        }

        /// <summary>
        /// Removes exactly <paramref name="count"/> of <paramref name="itemId"/>, taking from the HIGH
        /// slots first (deterministic, replay-safe drain order). All-or-nothing: false — unchanged —
        /// for id 0, a non-positive count, or when fewer than <paramref name="count"/> are held. One
        /// Changed event per touched slot.
        /// </summary>
        public bool RemoveItem(ushort itemId, int count)
        {
            // The CountOf check up front makes the drain all-or-nothing; the loop below can
            // therefore always finish.
            if (itemId == 0 || count <= 0 || CountOf(itemId) < count)
            {
                return false;
            }

            int remaining = count;
            Span<bool> touched = stackalloc bool[InventoryLayout.StorageSize];

            // Descending: slot 24 (backpack top) → slot 0 (hotbar bottom) — backpack drains before
            // the hotbar silhouette (mirrors TryAdd's fill order in reverse).
            for (int slot = InventoryLayout.StorageSize - 1; slot >= 0 && remaining > 0; slot--)
            {
                ItemStack stack = _slots[slot];
                if (stack.IsEmpty || stack.itemId != itemId)
                {
                    continue;
                }

                int take = Math.Min(stack.count, remaining);
                _slots[slot] = stack.WithCount(stack.count - take);
                remaining -= take;
                touched[slot] = true;
            }

            // Ascending slot order for the emits — deterministic event order.
            for (int slot = 0; slot < InventoryLayout.StorageSize; slot++)
            {
                if (touched[slot])
                {
                    RaiseChanged(slot);
                }
            }

            return true;
        }

        /// <summary>Total count of <paramref name="itemId"/> across the storage slots (0–24); armour
        /// slots are not counted.</summary>
        public int CountOf(ushort itemId)
        {
            // Id 0 is the empty sentinel, so it is never counted as an item.
            if (itemId == 0)
            {
                return 0;
            }

            int total = 0;
            for (int slot = 0; slot < InventoryLayout.StorageSize; slot++)
            {
                ItemStack stack = _slots[slot];
                if (!stack.IsEmpty && stack.itemId == itemId)
                {
                    total += stack.count;
                }
            }

            return total;
        }

        /// <summary>First slot index (0–28) holding <paramref name="itemId"/>, else -1. The armour
        /// region is INCLUDED — equipped pieces are findable the same way carried ones are.</summary>
        public int FindFirst(ushort itemId)
        {
            if (itemId == 0)
            {
                return -1;
            }

            // Scans all 29 slots, unlike CountOf, which stops at 25.
            for (int slot = 0; slot < InventoryLayout.TotalSlots; slot++)
            {
                if (!_slots[slot].IsEmpty && _slots[slot].itemId == itemId)
                {
                    return slot;
                }
            }

            return -1;
        }

        /// <summary>
        /// Σ per-slot armour points, each counted only where InventoryLayout.ArmorSlotIndex(def.armor.slot)
        /// == slot — so a piece left in the wrong armour slot contributes 0. Unknown id or Definition==null
        /// → 0.
        /// </summary>
        public int TotalArmorPoints()
        {
            int total = 0;
            for (int slot = InventoryLayout.ArmorStart; slot < InventoryLayout.TotalSlots; slot++)
            {
                ItemStack stack = _slots[slot];
                if (stack.IsEmpty)
                {
                    continue;
                }

                ItemDefinition def = _catalog.Get(stack.itemId);
                if (def != null && def.IsWearable && InventoryLayout.ArmorSlotIndex(def.armor.slot) == slot)
                {
                    // Negative armour points count as 0, so a bad asset can only add nothing,
                    // never subtract.
                    total += def.armor.armorPoints < 0 ? 0 : def.armor.armorPoints;
                }
            }

            return total;
        }

        /// <summary>True when every slot is empty.</summary>
        public bool IsEmpty
        {
            get
            {
                for (int slot = 0; slot < _slots.Length; slot++)
                {
                    if (!_slots[slot].IsEmpty)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>Empties every slot, raising Changed once per slot that held something. Used by
        /// respawn.</summary>
        public void Clear()
        {
            for (int slot = 0; slot < _slots.Length; slot++)
            {
                if (WriteSlot(slot, ItemStack.Empty))
                {
                    RaiseChanged(slot);
                }
            }
        }

        /// <summary>An independent copy of this inventory over the same catalog. Used by callers that
        /// INSPECT an outcome before applying it — <see cref="InventoryRules.TryQuickMove"/> mutates a
        /// clone so a shift-click can be all-or-nothing. Raises no event: the result is discarded.</summary>
        public Inventory Clone()
        {
            var copy = new Inventory(_catalog);
            // ItemStack is a value type, so Array.Copy gives the clone independent slots; the
            // catalog is shared.
            Array.Copy(_slots, copy._slots, _slots.Length);
            return copy;
        }

        /// <summary>Replaces this inventory's contents with <paramref name="source"/>'s, firing once per
        /// slot that really changed. It DOES fire: the clone a quick-move mutated must reach every
        /// binding, or the screen shows the pre-move layout.</summary>
        public void CopyFrom(Inventory source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Copying onto itself would change nothing; returning early also avoids reading and
            // writing the same array.
            if (ReferenceEquals(source, this))
            {
                return;
            }

            // All writes happen before any event, so a SlotChanged handler reading the inventory
            // sees the whole new layout, not a half-copied one.
            Span<bool> touched = stackalloc bool[InventoryLayout.TotalSlots];
            for (int slot = 0; slot < _slots.Length; slot++)
            {
                touched[slot] = WriteSlot(slot, source._slots[slot]);
            }

            for (int slot = 0; slot < _slots.Length; slot++)
            {
                if (touched[slot])
                {
                    RaiseChanged(slot);
                }
            }
        }

        // ---- Save helper — a pure read for persistence, no events. ----

        public void CopyTo(ItemStack[] destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            // Longer arrays are allowed; only the first TotalSlots elements are written.
            if (destination.Length < _slots.Length)
            {
                throw new ArgumentException("Destination array is too small.", nameof(destination));
            }

            Array.Copy(_slots, destination, _slots.Length);
        }

        /// <summary>
        /// Writes <paramref name="stack"/> into <paramref name="slot"/> without raising Changed — the
        /// caller owns the event. Normalises like every other write (a non-positive count lands as the
        /// empty stack), and reports whether the slot REALLY changed so a batch fires exactly once per
        /// differing slot, matching every other mutation in this class.
        /// </summary>
        private bool WriteSlot(int slot, ItemStack stack)
        {
            ItemStack normalised = stack.Normalized;
            ItemStack current = _slots[slot];
            // Compares the normalised value, so writing an empty stack over an empty slot reports
            // no change.
            if (current.itemId == normalised.itemId && current.count == normalised.count)
            {
                return false;
            }

            _slots[slot] = normalised;
            return true;
        }

        private void RaiseChanged(int slot)
        {
            SlotChanged?.Invoke(slot);
        }

        private static void ThrowIfInvalid(int slot)
        {
            if (!InventoryLayout.IsValid(slot))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(slot),
                    slot,
                    $"Slot must be in [0, {InventoryLayout.TotalSlots}).");
            }
        }
    }
}
