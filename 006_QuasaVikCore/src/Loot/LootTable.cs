using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// Designer-facing reference: weighted, count-ranged loot that <c>LootRoller</c> rolls
    /// deterministically from the RNG it is handed.
    ///
    /// Mirrors QuasaVik.Core.Items: pure core types, so loot rules — weighting,
    /// the duplicate policy, clamping, determinism under a seed — are unit-testable without a scene.
    /// Items are referenced by STABLE STRING ID; the database assigns network ids.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Loot Table")]
    public sealed class LootTable : ScriptableObject
    {
        /// <summary>Weighted entries; an entry with non-positive weight can never be rolled.</summary>
        public List<LootEntry> entries = new List<LootEntry>();

        /// <summary>
        /// How many entries one roll draws, INCLUSIVE, before count/weight rolls. The range is what
        /// provides the loot's variety. A fixed/rare slot
        /// belongs beside the roll, not inside it.
        /// Clamped at runtime to >= 0; <c>minRolls == maxRolls</c> gives a fixed count.
        /// </summary>
        public int minRolls = 3;

        /// <summary>Upper bound of the number of entries to draw per roll (inclusive). Clamped at
        /// runtime to >= <see cref="minRolls"/>. Raising only this one is what adds the BIG chests
        /// without also shrinking the common ones.</summary>
        public int maxRolls = 5;

        /// <summary>
        /// When false, each entry is rolled at most once per table.
        /// </summary>
        ///
        /// <remarks>
        /// Deduplication is by ENTRY: a drawn entry leaves the pool. The policy is exhaustion-tolerant —
        /// a roll asking for more stacks than the table has entries yields fewer stacks, never an error
        /// and never a retry.
        /// </remarks>
        public bool allowDuplicates;

        /// <summary>
        /// Unity calls this on inspector edits; LootRoller clamps the same ranges again at runtime,
        /// so a table built in code without this still rolls sanely.
        /// </summary>
        void OnValidate()
        {
            // Keep inspector values inside their valid ranges.
            if (minRolls < 0)
            {
                minRolls = 0;
            }

            // Runs after the minRolls clamp, so maxRolls is raised to the already-corrected
            // minimum.
            if (maxRolls < minRolls)
            {
                maxRolls = minRolls;
            }

            if (entries == null)
            {
                return;
            }

            foreach (LootEntry entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }

                // Zero rather than a positive floor: a zero-weight entry stays in the list but
                // BuildPool skips it.
                if (entry.weight < 0)
                {
                    entry.weight = 0;
                }

                if (entry.minCount < 1)
                {
                    entry.minCount = 1;
                }

                // Checked after the minCount fix, so maxCount ends at least 1.
                if (entry.maxCount < entry.minCount)
                {
                    entry.maxCount = entry.minCount;
                }
            }
        }
    }
}
