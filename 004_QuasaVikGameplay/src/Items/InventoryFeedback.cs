/*
 * Pairs an inventory action with its rejection reason, serialized over Netcode as raw bytes.
 */
using QuasaVik.Core.Interaction;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    public struct InventoryFeedback : INetworkSerializeByMemcpy
    {
        public InventoryAction Action;
        public InteractionReject Reason;
    }
}
