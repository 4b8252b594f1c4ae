using System;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// Authoritative chest/world-container contents. The server's, always: a client's
    /// copy is a catch-up snapshot keyed by <see cref="Generation"/>, never a peer that
    /// mutates. All hot-path storage is fixed-capacity; only
    /// <see cref="SlotChanged"/> invokes delegates.
    ///
    /// Not thread-safe — owned by the single server simulation thread.
    /// </summary>
    public sealed class ContainerContents
    {
        /// <summary>Runtime ceiling — what a per-container net hook provisions.</summary>
        public const int MaxSlots = 32;

        private readonly ItemStack[] _slots;

        public ContainerContents(int slotCount)
        {
            // The upper bound keeps the stackalloc spans in Fill and SetAll large enough to hold a
            // copy of every slot.
            if (slotCount < 1 || slotCount > MaxSlots)
                throw new ArgumentOutOfRangeException(nameof(slotCount), slotCount,
                    "Slot count must be in [1, " + MaxSlots + "].");
            SlotCount = slotCount;
            _slots = new ItemStack[slotCount];
        }

        public int SlotCount { get; private set; }

        /// <summary>
        /// Authoritative occupied-content version. The sole increment point for this container;
        /// wraps 65535 → 1 so it never reads as the seed 0.
        /// </summary>
        public ushort Generation { get; private set; }

        /// <summary>
        /// Authority-side: has the container been OPENED since the last fill? Drives the
        /// default <see cref="ChestRefillPolicy.OpenedSinceFill"/> refill policy. Opening
        /// is not depletion — a chest opened with every slot still full counts too.
        /// </summary>
        public bool OpenedSinceFill { get; set; }

        public bool IsEmpty
        {
            get
            {
                for (int i = 0; i < _slots.Length; i++)
                    if (!_slots[i].IsEmpty) return false;
                return true;
            }
        }

        /// <summary>Fired once per cell that actually changes. Never from Get.</summary>
        public event Action<int> SlotChanged;

        public ItemStack Get(int slot)
        {
            // Out-of-range reads return an empty stack rather than throwing.
            if (slot < 0 || slot >= _slots.Length) return ItemStack.Empty;
            return _slots[slot];
        }

        public int TotalItems()
        {
            int sum = 0;
            for (int i = 0; i < _slots.Length; i++)
                if (!_slots[i].IsEmpty) sum += _slots[i].count;
            return sum;
        }

        public int CountOf(ushort itemId)
        {
            // Item id 0 is the empty id and always counts as zero.
            if (itemId == 0) return 0;
            int sum = 0;
            for (int i = 0; i < _slots.Length; i++)
                if (!_slots[i].IsEmpty && _slots[i].itemId == itemId) sum += _slots[i].count;
            return sum;
        }

        /// <summary>
        /// Roll output lands in a RANDOMIZED distinct subset of slots — a chest's layout is
        /// visible, so a fixed table-order prefix would read as a pattern. Overflow beyond
        /// <see cref="SlotCount"/> is dropped and counted. <see cref="MaxSlots"/>-wide;
        /// zero-alloc.
        /// </summary>
        /// <returns>The number of rolled entries that did not fit.</returns>
        public int Fill(System.Collections.Generic.IReadOnlyList<ItemStack> rolled, Random placement)
        {
            if (rolled == null) throw new ArgumentNullException(nameof(rolled));
            if (placement == null) throw new ArgumentNullException(nameof(placement));

            // Diff baseline and shuffle state — both live in stack space, both
            // within MaxSlots. No container storage is allocated.
            Span<ItemStack> before = stackalloc ItemStack[MaxSlots];
            _slots.AsSpan().CopyTo(before);
            // A fill replaces the whole chest; earlier contents are discarded, not merged.
            Array.Clear(_slots, 0, _slots.Length);

            Span<int> picks = stackalloc int[MaxSlots];
            // Partial Fisher–Yates: the first `placed` entries of picks are the slots already
            // used.
            for (int i = 0; i < _slots.Length; i++) picks[i] = i;

            int placed = 0;
            int dropped = 0;
            for (int r = 0; r < rolled.Count; r++)
            {
                ItemStack s = rolled[r].Normalized;
                if (s.IsEmpty) continue;
                // Once every slot holds an item, further non-empty entries are only counted as
                // dropped.
                if (placed >= _slots.Length) { dropped++; continue; }
                // The pick comes from the unused tail, so no slot is filled twice.
                int pick = placement.Next(placed, _slots.Length);
                int t = picks[pick]; picks[pick] = picks[placed]; picks[placed] = t;
                _slots[t] = s;
                placed++;
            }

            // The generation bumps even when nothing changed, so any pending client move goes
            // stale.
            BumpGeneration();
            OpenedSinceFill = false;
            // Events fire only after the whole fill, once per slot that differs from before.
            RaiseDiff(before);
            return dropped;
        }

        /// <summary>World containers: the spawned stack layout IS the content.</summary>
        public void SetAll(System.Collections.Generic.IReadOnlyList<ItemStack> stacks)
        {
            if (stacks == null) throw new ArgumentNullException(nameof(stacks));
            // Too many stacks throws before any slot changes.
            if (stacks.Count > _slots.Length)
                throw new ArgumentOutOfRangeException(nameof(stacks), stacks.Count,
                    "At most " + _slots.Length + " stacks fit.");
            Span<ItemStack> before = stackalloc ItemStack[MaxSlots];
            _slots.AsSpan().CopyTo(before);
            for (int i = 0; i < _slots.Length; i++)
                _slots[i] = i < stacks.Count ? stacks[i].Normalized : ItemStack.Empty;
            BumpGeneration();
            OpenedSinceFill = false;
            RaiseDiff(before);
        }

        public void CopyTo(Span<ItemStack> dest)
        {
            // A short destination receives only a prefix of the slots.
            int n = Math.Min(dest.Length, _slots.Length);
            _slots.AsSpan(0, n).CopyTo(dest);
        }

        /// <summary>
        /// Writes one cell. The single mutation primitive — transactions and the
        /// refiller never touch <c>_slots</c> directly, so a write notifies once.
        /// Never bumps <see cref="Generation"/>: that is rolls, refiller content, and
        /// SetAll only.
        /// </summary>
        internal void SetSlot(int slot, ItemStack s)
        {
            if (slot < 0 || slot >= _slots.Length)
                throw new ArgumentOutOfRangeException(nameof(slot), slot,
                    "Slot must be in [0, " + _slots.Length + ").");
            ItemStack n = s.Normalized;
            ItemStack old = _slots[slot];
            // Rewriting an identical stack is a no-op and raises no event.
            if (old.itemId == n.itemId && old.count == n.count) return;
            _slots[slot] = n;
            SlotChanged?.Invoke(slot);
        }

        private void BumpGeneration()
        {
            // Wraps 65535 to 1, skipping the unused seed 0.
            Generation = Generation == ushort.MaxValue ? (ushort)1 : (ushort)(Generation + 1);
        }

        private void RaiseDiff(ReadOnlySpan<ItemStack> before)
        {
            // With no subscribers the diff scan is skipped.
            if (SlotChanged == null) return;
            for (int i = 0; i < _slots.Length; i++)
                if (before[i].itemId != _slots[i].itemId || before[i].count != _slots[i].count)
                    SlotChanged?.Invoke(i);
        }
    }
}
