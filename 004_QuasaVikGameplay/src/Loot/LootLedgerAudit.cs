/*
 * Counts the live units of an item id across spawned containers, every player inventory's server
 * model and the director's world items, and gives the ledger that count as a lookup during
 * verification. Run caches each id's count so repeated ledger queries for one id scan the arena
 * only once. Each newly counted id is added to a total, which is logged when verification passes;
 * on failure, each mismatch line the ledger filled is logged as an error.
 */
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;

namespace QuasaVik.Gameplay.Loot
{
    // The conservation audit: whatever the ledger recorded must be live in the arena (container
    // contents, player inventories and world items). Any discrepancy is reported on the log.
    internal static class LootLedgerAudit
    {
        internal const float PeriodSeconds = 15f;

        private const string LogCategory = "Loot";

        internal static int LiveCount(LootDirector director, ushort itemId)
        {
            // Item id 0 and a missing director both count as zero live units.
            if (director == null || itemId == 0) return 0;
            int live = 0;
            IReadOnlyList<LootContainer> containers = director.Containers;
            for (int i = 0; i < containers.Count; i++)
            {
                LootContainer container = containers[i];
                // Containers that are not spawned are skipped, so their contents do not count as
                // live.
                if (container != null && container.IsSpawned && container.Contents != null) live += container.Contents.CountOf(itemId);
            }
            IReadOnlyList<PlayerInventory> inventories = PlayerInventory.All;
            for (int i = 0; i < inventories.Count; i++)
            {
                PlayerInventory inventory = inventories[i];
                if (inventory != null && inventory.ServerModel != null) live += inventory.ServerModel.CountOf(itemId);
            }
            if (director.WorldItems != null) live += director.WorldItems.LiveCount(itemId);
            return live;
        }

        // Runs the audit over the live arena, reporting every discrepancy.
        internal static bool Run(LootDirector director, List<string> mismatches)
        {
            // A missing director or ledger counts as a pass and logs nothing.
            if (director == null || director.Ledger == null) return true;
            // The list is cleared first so that only this run's entries are logged below.
            if (mismatches != null) mismatches.Clear();
            int itemIdCount = director.Catalog != null ? director.Catalog.Count : 0;
            Dictionary<ushort, int> live = new Dictionary<ushort, int>();
            int total = 0;
            bool ok = director.Ledger.Verify(delegate(ushort id)
            {
                int count;
                if (!live.TryGetValue(id, out count))
                {
                    count = LiveCount(director, id);
                    live[id] = count;
                    // The total grows only on the first lookup of an id. For example, if id 3 is
                    // queried twice with 4 live units, the total gains 4, not 8.
                    total += count;
                }
                return count;
            }, itemIdCount, mismatches);
            if (ok) GqLog.Info(LogCategory, "Ledger ok items=" + total.ToString(CultureInfo.InvariantCulture));
            else if (mismatches != null) for (int i = 0; i < mismatches.Count; i++) GqLog.Error(LogCategory, "Ledger mismatch " + mismatches[i]);
            return ok;
        }

    }
}
