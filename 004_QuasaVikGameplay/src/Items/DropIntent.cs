using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // Wire form of the authoritative reconcile's drop request: which
    // inventory slot the player drops from, how many items and the expected
    // item id.
    public struct DropIntent : INetworkSerializable
    {
        /// <summary>
        /// 1+1+2+2 = 6 bytes, assuming Op serialises as one byte.
        /// </summary>
        public const int WireSize = 6; // Op(1) + Slot(1) + Amount(2) + ExpectItemId(2)

        public DropIntentOp Op;
        public byte Slot;
        public ushort Amount;
        public ushort ExpectItemId;

        // Drop is the only verb, so only `== Drop` is valid. Amount is not
        // range-checked here: that is the authoritative reconcile's bound.
        public bool IsWellFormed => Op == DropIntentOp.Drop;

        // Drop: drop Amount items from Slot.
        public static DropIntent Drop(byte slot, ushort amount, ushort expectItemId) =>
            new DropIntent { Op = DropIntentOp.Drop, Slot = slot, Amount = amount, ExpectItemId = expectItemId };

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Field order is the wire order and must match WireSize.
            serializer.SerializeValue(ref Op);
            serializer.SerializeValue(ref Slot);
            serializer.SerializeValue(ref Amount);
            serializer.SerializeValue(ref ExpectItemId);
        }
    }
}
