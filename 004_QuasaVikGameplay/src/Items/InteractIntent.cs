using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // Wire form of the authoritative reconcile's interaction request: an
    // open request naming its target, a close notification, a pickup
    // request naming an item by id, or a gather request naming a node by
    // id. Every variant carries the same fixed payload.
    public struct InteractIntent : INetworkSerializable
    {
        /// <summary>
        /// TargetId is always sent, even for Close, so every variant has the same 9-byte size.
        /// </summary>
        public const int WireSize = 9; // Op(1) + TargetId(8)

        public InteractIntentOp Op;

        // The target of Open, Pickup and Gather. Always 0 for Close.
        public ulong TargetId;

        // Whether the fields this variant actually reads are defined, checked
        // before the opcode is acted on.
        public bool IsWellFormed
        {
            get
            {
                switch (Op)
                {
                    case InteractIntentOp.Open:
                    case InteractIntentOp.Pickup:
                    case InteractIntentOp.Gather:
                        // A target of 0 is accepted here; whether it names anything is resolved
                        // elsewhere.
                        return true;
                    case InteractIntentOp.Close:
                        return TargetId == 0UL; // no target on the wire: malformed if not
                    default:
                        return false;
                }
            }
        }

        public static InteractIntent Open(ulong targetId) =>
            new InteractIntent { Op = InteractIntentOp.Open, TargetId = targetId };

        /// <summary>
        /// Leaving TargetId at default 0 is what makes Close pass IsWellFormed.
        /// </summary>
        public static InteractIntent Close() =>
            new InteractIntent { Op = InteractIntentOp.Close };

        public static InteractIntent Pickup(ulong targetId) =>
            new InteractIntent { Op = InteractIntentOp.Pickup, TargetId = targetId };

        public static InteractIntent Gather(ulong targetId) =>
            new InteractIntent { Op = InteractIntentOp.Gather, TargetId = targetId };

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Field order is the wire order and must match WireSize.
            serializer.SerializeValue(ref Op);
            serializer.SerializeValue(ref TargetId);
        }
    }
}
