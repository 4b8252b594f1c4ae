using System;
using System.Collections.Generic;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Loot;

namespace QuasaVik.Modes.SurvivalGames.Server
{
    /// <summary>
    /// Server-side: counts the distinct Arena chest fills one survivor cracks open. Plugs into
    /// PlayerInventory's ServerContainerOpened event. Distinct fill = (chest index, container generation).
    /// Bounded by <see cref="MaxPerMatch"/> so a farming loop can produce at most 200 events per survivor.
    /// Pure logic; the system subscribes on the server.
    /// </summary>
    public sealed class ChestOpenCounter
    {
        public const int MaxPerMatch = 200;

        private readonly Dictionary<ulong, HashSet<long>> m_Opened = new();
        private Action<PlayerInventory, LootContainer> m_Handler;
        private bool m_Subscribed;

        /// <summary>Records one fill for the owner; returns true only the first time that fill is seen
        /// and the per-match cap hasn't been hit. Non-chest containers (deathbags) are ignored.</summary>
        public bool Record(ulong ownerKey, ContainerKind kind, int chestIndex, ushort generation)
        {
            // Deathbags and other kinds, or a negative index, never count and never create an
            // owner entry.
            if (kind != ContainerKind.Chest || chestIndex < 0)
            {
                return false;
            }

            if (!m_Opened.TryGetValue(ownerKey, out var seen))
            {
                seen = new HashSet<long>();
                m_Opened.Add(ownerKey, seen);
            }

            // Chest index goes in the high bits and the 16-bit generation in the low bits, so
            // pairs never collide, e.g. chest 9, generation 3 gives 9*65536+3 = 589827. The cap is
            // checked before Add, so after 200 distinct fills even new ones return false.
            return seen.Count < MaxPerMatch && seen.Add((((long)chestIndex) << 16) | generation);
        }

        /// <summary>
        /// An owner with no recorded chest returns 0.
        /// </summary>
        public int CountOf(ulong ownerKey) => m_Opened.TryGetValue(ownerKey, out var seen) ? Math.Min(seen.Count, MaxPerMatch) : 0;

        /// <summary>
        /// Only drops the counts; an active subscription stays in place.
        /// </summary>
        public void Clear() => m_Opened.Clear();

        public void Subscribe()
        {
            if (m_Subscribed)
            {
                return;
            }

            // Caching the delegate lets Unsubscribe remove the same instance. The flag stops
            // repeated Subscribe calls from adding the handler twice.
            m_Handler ??= OnContainerOpened;
            PlayerInventory.ServerContainerOpened += m_Handler;
            m_Subscribed = true;
        }

        public void Unsubscribe()
        {
            if (!m_Subscribed)
            {
                return;
            }

            PlayerInventory.ServerContainerOpened -= m_Handler;
            m_Subscribed = false;
        }

        private void OnContainerOpened(PlayerInventory inventory, LootContainer container)
        {
            // Containers without fill data are ignored. Counts are keyed by the inventory's
            // NetworkObjectId, so a survivor with a new network object starts a new count.
            if (inventory == null || container is not LootChest || !PlayerInventory.ServerTryGetContainerFill(container, out int chestIndex, out ushort generation))
            {
                return;
            }

            Record(inventory.NetworkObjectId, container.Kind, chestIndex, generation);
        }
    }
}
