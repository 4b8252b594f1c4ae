using QuasaVik.Core;
using QuasaVik.Core.Items;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    /// <summary>
    /// Server-authoritative inventory slots as a Netcode variable, readable by the owner. Every slot write marks
    /// the variable dirty; the serialization is the revision-plus-masked-slots shape of <see cref="InventoryWire"/>;
    /// a malformed message is dropped (warned once) and the local slot array is preserved.
    /// </summary>
    public sealed class NetworkInventorySlots : NetworkVariableBase
    {
        const string LogCategory = "Inventory";
        /// <summary>
        /// Must equal InventoryWire's slot count; TryRead rejects shorter arrays and reads or
        /// writes only the first 29 slots.
        /// </summary>
        public const int SlotCount = 29;

        readonly ItemStack[] m_Slots = new ItemStack[SlotCount];
        uint m_DirtyMask;
        bool m_ForceFull;
        bool m_SelfDirtying;
        /// <summary>
        /// Lets ServerCommitRevision raise the revision at most once per batch of changes, and
        /// never when nothing changed.
        /// </summary>
        bool m_Uncommitted;   // ServerSet marks one pending revision when a mutation changes bytes
        bool m_WarnedMalformed;

        public NetworkInventorySlots() : base(NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server) { }

        /// <summary>Fired after an accepted message with the changed-slot mask (every slot for a full message) and the revision.</summary>
        public event System.Action<uint, ushort> Changed;
        internal bool ServerFullPending => m_ForceFull;
        internal uint ServerDirtyMask => m_DirtyMask;

        /// <summary>
        /// Out-of-range reads return Empty instead of throwing; the unsigned cast also catches
        /// negative indices.
        /// </summary>
        public ItemStack this[int slot] => (uint)slot < (uint)SlotCount ? m_Slots[slot] : ItemStack.Empty;
        public ushort Revision { get; private set; }

        /// <summary>
        /// A dirty mark that does not come from this variable's own setters forces a full resend.
        /// </summary>
        public override void SetDirty(bool isDirty)
        {
            // Only dirty marks made through MarkSelfDirty skip the full resend; any outside
            // SetDirty(true) forces one, since the slot mask cannot be trusted then.
            if (isDirty && !m_SelfDirtying) m_ForceFull = true;
            base.SetDirty(isDirty);
        }

        /// <summary>
        /// Stores the normalized stack; a change marks the slot dirty and leaves a revision pending.
        /// </summary>
        internal void ServerSet(int slot, ItemStack stack)
        {
            if ((uint)slot >= SlotCount) return;
            ItemStack normalized = stack.Normalized;
            // Comparing after normalization avoids dirty bits and revision bumps for writes that
            // do not change the bytes.
            if (m_Slots[slot] == normalized) return;
            m_Slots[slot] = normalized;
            m_DirtyMask |= (1u << slot);
            m_Uncommitted = true;
            MarkSelfDirty();
        }

        internal void ServerCommitRevision()
        {
            if (!m_Uncommitted) return;
            m_Uncommitted = false;
            Revision += 1;
            // Dirties the variable even with no slot bits, so a revision-only change goes out as a
            // full message.
            MarkSelfDirty();
        }

        internal void ServerForceFull()
        {
            m_ForceFull = true;
            MarkSelfDirty();
        }

        public override void ResetDirty()
        {
            // Clears the pending slots and the forced resend only. An uncommitted revision stays
            // pending across the reset.
            m_DirtyMask = 0;
            m_ForceFull = false;
            base.ResetDirty();
        }

        public override void WriteDelta(FastBufferWriter writer)
        {
            // A forced resend, or a dirty mark without dirty slots, goes out as the full message.
            if (m_ForceFull || m_DirtyMask == 0)
            {
                InventoryWire.WriteFull(writer, Revision, m_Slots);
                return;
            }
            InventoryWire.WriteDelta(writer, Revision, m_DirtyMask, m_Slots);
        }

        public override void ReadDelta(FastBufferReader reader, bool keepDirtyDelta) => Read(reader);

        public override void WriteField(FastBufferWriter writer) => InventoryWire.WriteFull(writer, Revision, m_Slots);

        public override void ReadField(FastBufferReader reader) => Read(reader);

        void Read(FastBufferReader reader)
        {
            // On failure TryRead has already left m_Slots unchanged, so returning early keeps the
            // last good state.
            if (!InventoryWire.TryRead(reader, m_Slots, out ushort rev, out uint changedMask, out bool full))
            {
                if (!m_WarnedMalformed)
                {
                    m_WarnedMalformed = true;
                    GqLog.Warn(LogCategory, "Malformed inventory slots message ignored (kind, mask or length); slots unchanged.");
                }
                return;
            }
            // A revision change alone still fires Changed on a delta, even when no slot value
            // changed.
            bool revisionChanged = rev != Revision;   // verbatim wire equality, no ordering judgment
            Revision = rev;
            if (full)
            {
                // A full message reports every slot as changed, even ones whose values match.
                Changed?.Invoke(InventoryWire.AllSlotsMask, rev);
                return;
            }
            if (changedMask != 0 || revisionChanged) Changed?.Invoke(changedMask, rev);
        }

        void MarkSelfDirty()
        {
            // With no behaviour attached, nothing is marked dirty; the slot data and dirty mask
            // still change and go out on the next dirty mark.
            if (GetBehaviour() == null) return;
            m_SelfDirtying = true;
            // The finally resets the flag even if SetDirty throws, so later outside dirty marks
            // still force a full resend.
            try { SetDirty(true); }
            finally { m_SelfDirtying = false; }
        }

        internal void SetForTest(int slot, ItemStack s)
        {
            // Writes the slot only; it sets no dirty bit and leaves the revision alone.
            if ((uint)slot < SlotCount) m_Slots[slot] = s.Normalized;
        }
    }
}
