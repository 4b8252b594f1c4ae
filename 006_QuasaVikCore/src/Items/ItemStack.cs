using System;
using Unity.Collections;
using Unity.Netcode;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// One stack of one item type — the unit that lives in inventory slots, on the ground as a
    /// pickup, and on the wire. Fixed-size unmanaged struct (allocation-free on
    /// hot paths, so a whole bag serializes with one MemoryCopy through <see cref="INetworkSerializeByMemcpy"/>).
    /// ItemId 0 is reserved for "empty" — no item definition ever gets it. Equality is by content.
    /// </summary>
    public struct ItemStack : INetworkSerializeByMemcpy, IEquatable<ItemStack>
    {
        /// <summary>0 = empty (and what a zero-initialized struct is). Never a real item.</summary>
        public ushort itemId;

        /// <summary>Quantity. 0 = empty. Zero-quantity-but-nonzero-itemId is possible from the
        /// wire and from struct default-then-patch code; every normalizing operation folds it to Empty.</summary>
        public ushort count;

        /// <summary>
        /// default gives itemId 0 and count 0, the canonical empty form that Normalized returns.
        /// </summary>
        public static readonly ItemStack Empty = default;

        /// <summary>Negative and >65535 inputs clamp (the latter is reachable from a corrupt save file).</summary>
        public ItemStack(ushort itemId, int count)
        {
            this.itemId = itemId;
            // Clamps to 0..65535 before the cast, so 70000 stores 65535 rather than wrapping to
            // 4464, and -3 stores 0.
            this.count = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, count));
        }

        /// <summary>
        /// Either field at zero counts as empty, so a nonzero itemId with count 0 still reads as
        /// empty.
        /// </summary>
        public bool IsEmpty => itemId == 0 || count == 0;

        /// <summary>Canonical form: every empty stack is exactly <see cref="Empty"/> =
        /// {itemId:0,count:0}. Serializers and slot code store the normalized form so equality
        /// and byte compares agree.</summary>
        public ItemStack Normalized => IsEmpty ? Empty : this;

        /// <summary>Same item, new quantity. Non-positive counts give Empty (the "consumed the
        /// whole stack" case), as does asking for a count on the Empty item.</summary>
        public ItemStack WithCount(int newCount) =>
            newCount > 0 && itemId != 0 ? new ItemStack(itemId, newCount) : Empty;

        /// <summary>"All empty" IS equality: every empty stack compares equal regardless of
        /// whether either side is the canonical Empty or a zero-count remnant off the wire.</summary>
        public bool Equals(ItemStack other)
        {
            // Any two empty stacks are equal whatever their raw bytes; an empty one never equals a
            // non-empty one.
            if (IsEmpty || other.IsEmpty) return IsEmpty && other.IsEmpty;
            return itemId == other.itemId && count == other.count;
        }

        /// <summary>
        /// Boxed comparisons go through the same content rule, so a boxed zero-count remnant equals
        /// Empty.
        /// </summary>
        public override bool Equals(object obj) => obj is ItemStack s && Equals(s);

        // Must agree with "all empty are equal": any two empty stacks must hash alike, and
        // non-empty ones pack high = itemId, low = count.
        public override int GetHashCode() => IsEmpty ? 0 : (itemId << 16) | count;

        /// <summary>
        /// Operators share Equals, so == and != follow the empty-is-equal rule as well.
        /// </summary>
        public static bool operator ==(ItemStack a, ItemStack b) => a.Equals(b);
        public static bool operator !=(ItemStack a, ItemStack b) => !a.Equals(b);

        /// <summary>
        /// Empty stacks print alike whatever their raw fields; item 7 with 3 prints as "7x3".
        /// </summary>
        public override string ToString() => IsEmpty ? "Empty" : $"{itemId}x{count}";
    }
}
