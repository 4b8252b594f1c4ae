using Unity.Collections;
using Unity.Netcode;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;

namespace QuasaVik.Gameplay.Loot
{
    // Full replicated picture of one container: generation identity, tier, and exactly
    // SlotCount slots.
    public struct ContainerViewSnapshot : INetworkSerializable
    {
        public NetworkObjectReference Container;
        public ContainerKind Kind;
        public ushort Generation;
        public byte Tier;
        public byte SlotCount;
        public ItemStack[] Slots;
        public bool Malformed;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Container);
            serializer.SerializeValue(ref Kind);
            serializer.SerializeValue(ref Generation);
            serializer.SerializeValue(ref Tier);
            if (serializer.IsWriter)
            {
                // The writer sends exactly SlotCount stacks and pads with Empty when Slots is
                // shorter or null; extra Slots entries are not sent.
                byte writeCount = SlotCount;
                serializer.SerializeValue(ref writeCount);
                for (int i = 0; i < writeCount; i++)
                {
                    ItemStack stack = Slots != null && i < Slots.Length ? Slots[i] : ItemStack.Empty;
                    serializer.SerializeValue(ref stack);
                }
                return;
            }
            // A count above 32 slots or an unknown kind is flagged as malformed; at most 32 slots
            // are read.
            byte wireCount = 0;
            serializer.SerializeValue(ref wireCount);
            // Reading caps at 32 stacks. With a wire count of 40, only 32 are read and the
            // remaining stacks stay unconsumed in the buffer, so Malformed must be checked before
            // trusting anything after this struct.
            int count = System.Math.Min((int)wireCount, ContainerContents.MaxSlots);
            // Kind was already read before this point; a value past Bag is kept but flagged.
            Malformed = wireCount > ContainerContents.MaxSlots || (byte)Kind > (byte)ContainerKind.Bag;
            SlotCount = (byte)count;
            Slots = new ItemStack[count];
            for (int i = 0; i < count; i++)
            {
                ItemStack stack = ItemStack.Empty;
                serializer.SerializeValue(ref stack);
                Slots[i] = stack;
            }
        }
    }

    // One server->owner slot update. Carries the container and generation so a stale delta
    // can be discarded.
    public struct ContainerSlotDelta : INetworkSerializable
    {
        public NetworkObjectReference Container;
        public ushort Generation;
        public byte Slot;
        public ItemStack Stack;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Container);
            serializer.SerializeValue(ref Generation);
            serializer.SerializeValue(ref Slot);
            serializer.SerializeValue(ref Stack);
        }
    }
}
