using QuasaVik.Gameplay.Loot;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // Server-to-owner messages of the container view and the inventory feedback; the host's own
    // avatar gets them too. Only the server (client id 0) may send them.
    public sealed partial class PlayerInventory
    {
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void ContainerOpenedRpc(ContainerViewSnapshot snapshot, RpcParams rpcParams = default)
        {
            // The server-only permission is checked again by sender id and ownership. A copy that
            // is not the owner, or a message from a client, is ignored.
            if (!IsOwner || rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            ClientApplySnapshot(in snapshot);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void ContainerSlotRpc(ContainerSlotDelta delta, RpcParams rpcParams = default)
        {
            if (!IsOwner || rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            ClientApplySlot(in delta);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void ContainerClosedRpc(NetworkObjectReference container, ContainerCloseReason reason, RpcParams rpcParams = default)
        {
            if (!IsOwner || rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            // The close reason is not used on the client. Only the container reference is applied.
            ClientApplyClosed(container);
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void InventoryFeedbackRpc(InventoryFeedback feedback, RpcParams rpcParams = default)
        {
            if (!IsOwner || rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            // Raised only on the owning instance, so feedback reaches the local player alone.
            Feedback?.Invoke(feedback);
        }
    }
}
