using System;
using System.Collections.Generic;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// Rolls a <see cref="LootTable"/> into concrete item stacks. Pure: no Unity random,
    /// no wall clock — the caller owns the RNG, so a seeded <see cref="Random"/> replays identically.
    /// </summary>
    public static class LootRoller
    {
        /// <summary>
        /// Convenience overload with no cap: int.MaxValue means the drawn roll count is never cut
        /// short.
        /// </summary>
        public static List<ItemStack> Roll(LootTable table, IItemCatalog catalog, Random rng)
        {
            return Roll(table, catalog, rng, int.MaxValue);
        }

        /// <summary>
        /// Rolls at most <paramref name="maxStacks"/> stacks. The count is drawn from
        /// [<see cref="LootTable.minRolls"/>, <see cref="LootTable.maxRolls"/>] and then capped at
        /// <paramref name="maxStacks"/> — the RNG is consumed by the UNCAPPED range, so a capped roll
        /// and an uncapped roll of the same seed agree on the entries they share. A world chest caps to
        /// its free slots this way, and "cap, never fail" stays replay-deterministic.
        /// </summary>
        public static List<ItemStack> Roll(LootTable table, IItemCatalog catalog, Random rng, int maxStacks)
        {
            var results = new List<ItemStack>();
            RollInto(table, catalog, rng, maxStacks, results);
            return results;
        }

        /// <summary>Rolls the loot described by <paramref name="table"/> and APPENDS the stacks to
        /// <paramref name="results"/>; returns the number of stacks appended.</summary>
        ///
        /// <remarks>
        /// Entries whose item is unknown to <paramref name="catalog"/> are skipped (the rest of the
        /// table still rolls), and a table that resolves to an empty pool yields nothing. The result
        /// is a pure function of <paramref name="rng"/>'s seed: two rolls with equal seeds produce
        /// equal stacks, which is what lets a host and its prediction agree on one opened chest.
        /// </remarks>
        /// <param name="maxStacks">At most this many stacks are rolled; the count still consumes the RNG
        /// as if it were unlimited, which keeps the roll replay-deterministic whatever the cap is.</param>
        public static int RollInto(LootTable table, IItemCatalog catalog, Random rng, int maxStacks,
            List<ItemStack> results)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            if (rng == null)
            {
                throw new ArgumentNullException(nameof(rng));
            }

            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }

            if (maxStacks <= 0)
            {
                return 0;
            }

            var pool = BuildPool(table, catalog);
            if (pool.Count == 0)
            {
                return 0;
            }

            // Inclusive range — `minRolls == maxRolls` always yields that exact count.
            int minRolls = Clamp(table.minRolls, 0, int.MaxValue - 1);
            int maxRolls = Clamp(table.maxRolls, minRolls, int.MaxValue - 1);
            // Random.Next's upper bound is exclusive, hence the +1; clamping both bounds to
            // int.MaxValue - 1 keeps that +1 from overflowing. Example: minRolls 3, maxRolls 5
            // draws 3, 4 or 5.
            int rolls = rng.Next(minRolls, maxRolls + 1);
            // Cap AFTER drawing: the roll count still consumes the RNG as if the container were empty,
            // so a seed's contents never depend on what the container already holds.
            rolls = Math.Min(rolls, maxStacks);

            // Accumulated as long so many large int weights cannot overflow the total.
            long totalWeight = 0L;
            foreach (Candidate candidate in pool)
            {
                totalWeight += candidate.Weight;
            }

            int appended = 0;
            // The pool.Count guard ends the loop early when duplicates are off and every entry has
            // been drawn, so a table with 2 entries asked for 5 rolls yields 2 stacks.
            for (int roll = 0; roll < rolls && pool.Count > 0; roll++)
            {
                int chosen = PickWeighted(pool, totalWeight, rng);
                Candidate pick = pool[chosen];

                // A fixed count skips the RNG call, so the number of draws consumed depends on the
                // table's data, not just the seed.
                int count = pick.MinCount == pick.MaxCount
                    ? pick.MinCount
                    : rng.Next(pick.MinCount, pick.MaxCount + 1);

                results.Add(new ItemStack(pick.NetworkId, count));
                appended++;

                // Without duplicates the drawn ENTRY leaves the pool, so it cannot be drawn again.
                if (!table.allowDuplicates)
                {
                    // Total weight must shrink with the pool, or PickWeighted would aim past the
                    // remaining entries and fall through to the last one too often.
                    totalWeight -= pick.Weight;
                    pool.RemoveAt(chosen);
                }
            }

            return appended;
        }

        /// <summary>
        /// A catalog-resolved table entry: counts already clamped to [1, item stack limit] and
        /// weight always positive.
        /// </summary>
        private struct Candidate
        {
            public ushort NetworkId;
            public int Weight;
            public int MinCount;
            public int MaxCount;
        }

        /// <summary>
        /// Resolves the table's entries against the catalog, clamping each count range to the item's
        /// own stack limit and dropping items the catalog does not know — in entry order, so the pool
        /// a seed is drawn from is always laid out the same way.
        /// </summary>
        private static List<Candidate> BuildPool(LootTable table, IItemCatalog catalog)
        {
            var pool = new List<Candidate>();
            if (table.entries == null)
            {
                return pool;
            }

            foreach (LootEntry entry in table.entries)
            {
                if (entry == null || entry.item == null || entry.weight <= 0)
                {
                    continue;
                }

                // Resolved through the catalog so the stored string id becomes the compact network
                // id the stack carries.
                if (!catalog.TryGetById(entry.item.id, out _, out ushort networkId))
                {
                    continue;
                }

                int stack = catalog.MaxStack(networkId);
                if (stack <= 0)
                {
                    continue;
                }

                // Example: stack limit 16, entry 0..40 becomes 1..16; a max below min is raised to
                // min, so the range is never inverted.
                int min = Clamp(entry.minCount, 1, stack);
                int max = Clamp(entry.maxCount, min, stack);
                pool.Add(new Candidate
                {
                    NetworkId = networkId,
                    Weight = entry.weight,
                    MinCount = min,
                    MaxCount = max,
                });
            }

            return pool;
        }

        /// <summary>
        /// Picks a pool index with probability proportional to weight, consuming exactly ONE
        /// <see cref="Random.NextDouble"/>. Walking the pool subtracting weights is deterministic and
        /// involves no floating-point summation spread over a hash or sort order.
        /// </summary>
        private static int PickWeighted(List<Candidate> pool, long totalWeight, Random rng)
        {
            // Example: weights 1 and 3, total 4; t = 0.5 * 4 = 2 subtracts 1 (t = 1) then 3 (t =
            // -2), picking index 1.
            double t = rng.NextDouble() * totalWeight;
            for (int i = 0; i < pool.Count; i++)
            {
                t -= pool[i].Weight;
                if (t < 0d)
                {
                    return i;
                }
            }

            // NextDouble < 1 and the weights are positive, so the loop above normally selects; the
            // fallback covers rounding at the very top of the range.
            return pool.Count - 1;
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
