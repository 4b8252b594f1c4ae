/*
 * Wire form of a select request: a one-byte op followed by a one-byte index, and Select is the
 * only op that counts as well formed.
 */
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // The select intent: an op and the index to select.
    public struct SelectIntent : INetworkSerializable
    {
        public const int WireSize = 2; // Op(1) + Index(1)

        public SelectIntentOp Op;
        public byte Index;

        /// <summary>
        /// Index is not bounded here; only the op is checked.
        /// </summary>
        public bool IsWellFormed => Op == SelectIntentOp.Select;

        public static SelectIntent Select(byte index) =>
            new SelectIntent { Op = SelectIntentOp.Select, Index = index };

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Op);
            serializer.SerializeValue(ref Index);
        }
    }
}
