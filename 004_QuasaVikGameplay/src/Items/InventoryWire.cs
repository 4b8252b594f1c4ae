using System;
using QuasaVik.Core;
using QuasaVik.Core.Items;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    /// <summary>
    /// Wire codec for the inventory message body. Layout: u8 kind · u16 revision · u32 mask · one stack record
    /// per set mask bit, in ascending slot order. A full message must set every slot bit; a delta may set any
    /// subset; bits above the last slot make the message malformed.
    /// </summary>
    public static class InventoryWire
    {
        public const byte KindFull = 0;
        public const byte KindDelta = 1;
        /// <summary>
        /// With 29 slots this gives the low 29 bits set. SlotCount must stay below 32, or the shift
        /// overflows the u32 mask.
        /// </summary>
        public const uint AllSlotsMask = (1u << SlotCount) - 1;

        /// <summary>Byte size of a full message: 7-byte header + 29 stacks of 4 bytes = 123 bytes.</summary>
        public const int MaxFullSize = HeaderBytes + SlotCount * StackBytes;

        const int HeaderBytes = 1 + sizeof(ushort) + sizeof(uint);     // kind + revision + mask
        const int StackBytes = 4;
        /// <summary>
        /// Fixed by the wire format. NetworkInventorySlots.SlotCount repeats this value and must
        /// match it.
        /// </summary>
        const int SlotCount = 29;

        public static void WriteFull(FastBufferWriter w, ushort rev, ReadOnlySpan<ItemStack> slots)
        {
            if (slots.Length < SlotCount) throw new ArgumentException($"A full inventory message needs {SlotCount} slots.", nameof(slots));
            WriteMasked(w, KindFull, rev, AllSlotsMask, slots);
        }

        /// <summary>
        /// Bits above the last slot are masked off before writing.
        /// </summary>
        public static void WriteDelta(FastBufferWriter w, ushort rev, uint mask, ReadOnlySpan<ItemStack> slots)
        {
            // Masking first keeps SizeOf, the header mask and the records written in agreement.
            mask &= AllSlotsMask;   // the wire carries no bits above the last slot, whatever a caller passes
            if (slots.Length < SlotCount) throw new ArgumentException($"A delta inventory message needs {SlotCount} slots.", nameof(slots));
            WriteMasked(w, KindDelta, rev, mask, slots);
        }

        /// <summary>
        /// Reads one message into <paramref name="slots"/>. False = malformed; no slot is changed then.
        /// </summary>
        public static bool TryRead(FastBufferReader r, Span<ItemStack> slots,
            out ushort rev, out uint changedMask)
            => TryRead(r, slots, out rev, out changedMask, out _);

        /// <summary>
        /// As <see cref="TryRead(FastBufferReader, Span{ItemStack}, out ushort, out uint)"/>; <paramref name="full"/>
        /// is true iff the message kind is <see cref="KindFull"/>.
        /// </summary>
        internal static bool TryRead(FastBufferReader r, Span<ItemStack> slots,
            out ushort rev, out uint changedMask, out bool full)
        {
            rev = 0;
            changedMask = 0;
            full = false;
            if (slots.Length < SlotCount || !r.IsInitialized) return false;
            // Checks that the header bytes are present before the unchecked ReadValue calls below.
            if (!r.TryBeginRead(HeaderBytes)) return false;
            r.ReadValue(out byte kind);
            r.ReadValue(out ushort revision);
            r.ReadValue(out uint mask);
            // A full message must name every slot. A delta may not set bits above the last slot,
            // and any other kind is rejected.
            if (kind == KindFull) { if (mask != AllSlotsMask) return false; }
            else if (kind == KindDelta) { if ((mask & ~AllSlotsMask) != 0) return false; }
            else return false;
            // One length check for every record. For example, a delta with mask 0b101 needs 2 × 4
            // = 8 bytes after the header.
            if (!r.TryBeginRead(PopCount(mask) * StackBytes)) return false;
            // Records are parsed into scratch space first, so a failure leaves the caller's slots
            // untouched.
            Span<ItemStack> parsed = stackalloc ItemStack[SlotCount];
            for (int i = 0; i < SlotCount; i++) if ((mask & (1u << i)) != 0)
            {
                r.ReadValue(out ItemStack v);
                parsed[i] = v.Normalized;
            }
            for (int i = 0; i < SlotCount; i++)
            {
                uint bit = 1u << i;
                if ((mask & bit) == 0) continue;
                // Marks only slots whose normalized value really differs, so a resent identical
                // stack reports no change.
                if (slots[i] != parsed[i]) changedMask |= bit;
                slots[i] = parsed[i];
            }
            rev = revision;
            full = kind == KindFull;
            return true;
        }

        /// <summary>
        /// The mask is clipped the same way as on write. For example, mask 0b11 gives 7 + 2 × 4 =
        /// 15 bytes.
        /// </summary>
        public static int SizeOf(uint mask) => HeaderBytes + PopCount(mask & AllSlotsMask) * StackBytes;

        static void WriteMasked(FastBufferWriter w, byte kind, ushort rev, uint mask, ReadOnlySpan<ItemStack> slots)
        {
            // A write that overflows the caller's buffer is rejected, not silently truncated.
            if (!w.TryBeginWrite(SizeOf(mask))) throw new OverflowException("Not enough space for an inventory message.");
            w.WriteValue(kind);
            w.WriteValue(rev);
            w.WriteValue(mask);
            for (int i = 0; i < SlotCount; i++)
                if ((mask & (1u << i)) != 0) { ItemStack v = slots[i].Normalized; w.WriteValue(v); }
        }

        static int PopCount(uint v)
        {
            int c = 0;
            // Each step clears the lowest set bit, so the loop runs once per set bit.
            for (; v != 0; v &= v - 1) c++;
            return c;
        }
    }
}
