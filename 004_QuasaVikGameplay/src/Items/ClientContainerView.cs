using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Loot;

namespace QuasaVik.Gameplay.Items
{
    // The client's local mirror of the container the player currently has
    // open: its kind, tier, generation and slots. Never authoritative.
    public sealed class ClientContainerView
    {
        /// <summary>
        /// Fields are filled and replaced as the mirror updates; nothing here checks them against
        /// the authoritative side.
        /// </summary>
        public LootContainer Container;
        public ContainerKind Kind;
        public ChestTier Tier;
        public ushort Generation;
        public ItemStack[] Slots;
    }
}
