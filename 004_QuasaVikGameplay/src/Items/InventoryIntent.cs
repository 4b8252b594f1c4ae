using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // Wire form of the authoritative reconcile's move request: which slot
    // the player grabbed, which the player dropped it on, and the expected
    // item id. Amount is consumed only by Split.
    public struct InventoryIntent : INetworkSerializable
    {
        /// <summary>
        /// Each byte field takes 1 byte and each ushort 2, so 1+1+1+2+2 = 7, assuming Op serialises
        /// as one byte.
        /// </summary>
        public const int WireSize = 7; // Op(1) + From(1) + To(1) + Amount(2) + ExpectItemId(2)

        public InventoryIntentOp Op;
        public byte From;
        public byte To;
        public ushort Amount;
        public ushort ExpectItemId;

        // Whether every field this verb actually reads is defined, checked
        // before anything indexes an inventory.
        public bool IsWellFormed
        {
            get
            {
                switch (Op)
                {
                    // A nonzero Amount on Move is treated as malformed rather than ignored.
                    case InventoryIntentOp.Move: return Amount == 0; // Split is the only verb that reads it
                    // Split accepts any Amount here; the zero and range checks are left to the
                    // side that applies it.
                    case InventoryIntentOp.Split: return true;
                    // QuickMove must send To and Amount as zero, so stray data marks the request
                    // malformed.
                    case InventoryIntentOp.QuickMove: return To == 0 && Amount == 0;
                    default: return false;
                }
            }
        }

        // Move/Swap/Stack-merge, resolved by destination-slot state on the
        // authoritative side. Amount 0.
        public static InventoryIntent Move(byte from, byte to, ushort expectItemId) =>
            new InventoryIntent { Op = InventoryIntentOp.Move, From = from, To = to, ExpectItemId = expectItemId };

        // Split: move Amount items from From into an empty To. Amount >= 1.
        public static InventoryIntent Split(byte from, byte to, ushort amount, ushort expectItemId) =>
            new InventoryIntent { Op = InventoryIntentOp.Split, From = from, To = to, Amount = amount, ExpectItemId = expectItemId };

        // Shift-click quick move from the given slot. To is unused.
        public static InventoryIntent QuickMove(byte slot, ushort expectItemId) =>
            new InventoryIntent { Op = InventoryIntentOp.QuickMove, From = slot, ExpectItemId = expectItemId };

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Field order is the wire order and must match WireSize and the reader.
            serializer.SerializeValue(ref Op);
            serializer.SerializeValue(ref From);
            serializer.SerializeValue(ref To);
            serializer.SerializeValue(ref Amount);
            serializer.SerializeValue(ref ExpectItemId);
        }
    }
}
