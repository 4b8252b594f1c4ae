/*
 * Callbacks for container open snapshots, per-slot deltas, close notices with a reason, and
 * inventory feedback; snapshots and deltas arrive by readonly reference.
 */
using QuasaVik.Gameplay.Loot;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    public interface IInventoryObserver
    {
        void OnContainerOpened(in ContainerViewSnapshot s);

        void OnContainerSlot(in ContainerSlotDelta d);

        void OnContainerClosed(NetworkObjectReference c, ContainerCloseReason r);

        void OnFeedback(InventoryFeedback f);
    }
}
