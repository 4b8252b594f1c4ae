using QuasaVik.Core.Items;
using QuasaVik.Core.Security;
using QuasaVik.Networking;
using QuasaVik.Networking.Security;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // The client's transfer intent: one logical swap of two stacks between a container's slots and the
    // local character's inventory slots. The server decides the outcome; this only carries what was asked.
    /// <summary>
    /// A single container↔character-inventory swap intent. A quick-move must name <see cref="AutoSlot"/> as its
    /// container slot; any other pattern is reported as not well-formed.
    /// </summary>
    public struct ContainerTxIntent : INetworkSerializable
    {
        /// <summary>Nominal extent: one enum byte plus two slot bytes and two u16s = 7 bytes.</summary>
        public const int WireSize = 7;
        /// <summary>
        /// Marks a quick-move, where the server picks the container slot; a real container slot
        /// must never use this value, or a Take or Put to it would read as a quick-move.
        /// </summary>
        public const byte AutoSlot = 0xFF;

        /// <summary>Moves the container slot's stack into the given inventory slot.</summary>
        public static ContainerTxIntent Take(byte containerSlot, byte inventorySlot, ushort expectItemId, ushort generation) =>
            new ContainerTxIntent
            {
                Op = ContainerTxIntentOp.Take,
                ContainerSlot = containerSlot,
                InventorySlot = inventorySlot,
                ExpectItemId = expectItemId,
                Generation = generation
            };
        /// <summary>Moves the inventory slot's stack into the given container slot.</summary>
        public static ContainerTxIntent Put(byte inventorySlot, byte containerSlot, ushort expectItemId, ushort generation) =>
            new ContainerTxIntent
            {
                Op = ContainerTxIntentOp.Put,
                ContainerSlot = containerSlot,
                InventorySlot = inventorySlot,
                ExpectItemId = expectItemId,
                Generation = generation
            };
        /// <summary>Quick-move of an inventory slot; the container slot is always <see cref="AutoSlot"/>.</summary>
        public static ContainerTxIntent QuickMove(byte inventorySlot, ushort expectItemId, ushort generation) =>
            new ContainerTxIntent { Op = ContainerTxIntentOp.QuickMove, ContainerSlot = AutoSlot, InventorySlot = inventorySlot, ExpectItemId = expectItemId, Generation = generation };

        /// <summary>
        /// Serialized first, as the enum's underlying size; the 7-byte WireSize holds only while
        /// that size is one byte.
        /// </summary>
        public ContainerTxIntentOp Op;
        public byte ContainerSlot;   // AutoSlot ⇔ Op = QuickMove
        public byte InventorySlot;
        /// <summary>
        /// A u16 like the item ids elsewhere on the wire; it states what the sender expects and
        /// proves nothing.
        /// </summary>
        public ushort ExpectItemId;  // item the sender believes is there
        /// <summary>
        /// Sent back unchanged for the server to compare; this struct gives it no ordering or
        /// meaning of its own.
        /// </summary>
        public ushort Generation;

        /// <summary>
        /// True for Take and Put, and for QuickMove only when the container slot is <see cref="AutoSlot"/>.
        /// </summary>
        public bool IsWellFormed => Op == ContainerTxIntentOp.Take || Op == ContainerTxIntentOp.Put
                                    || (Op == ContainerTxIntentOp.QuickMove && ContainerSlot == AutoSlot);

        /// <summary>
        /// Field order is the wire order and must be the same on both ends; reordering or adding
        /// fields breaks peers that are not rebuilt too.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Op);
            s.SerializeValue(ref ContainerSlot);
            s.SerializeValue(ref InventorySlot);
            s.SerializeValue(ref ExpectItemId);
            s.SerializeValue(ref Generation);
        }
    }
}
