using System;
using System.Collections.Generic;

namespace QuasaVik.Core.Loot
{
    public static class ChestRefillPlanner
    {
        /// <summary>
        /// Fills <paramref name="result"/> with the indices of the chests a refill round
        /// should roll. Placed chests only (null slots are skipped). Pure selection — the
        /// caller draws the tables.
        /// </summary>
        /// <returns>The number of eligible chests found.</returns>
        public static int SelectEligible(IReadOnlyList<ContainerContents> chests,
            ChestRefillPolicy p, List<int> result)
        {
            if (chests == null) throw new ArgumentNullException(nameof(chests));
            if (result == null) throw new ArgumentNullException(nameof(result));
            // The list is cleared first, so results from an earlier round never leak in.
            result.Clear();
            for (int i = 0; i < chests.Count; i++)
            {
                var c = chests[i];
                if (c == null) continue;
                // Under the All policy every placed chest is picked, even one that is still full.
                if (p == ChestRefillPolicy.All || c.OpenedSinceFill) result.Add(i);
            }
            return result.Count;
        }
    }
}
