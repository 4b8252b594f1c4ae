using System;
using System.Collections.Generic;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// The pure rules of a DROPPED-ITEM world object — the half a
    /// unit test can reach without a NetworkBehaviour. Mirrors <c>FurnaceRules</c> /
    /// <c>PoolRules</c>: the object owns its REPLICATED data (an ItemStack, the dropper's uid, a
    /// drop time) and tells only the SERVER about it.
    ///
    /// Three things live here:
    /// <list type="bullet">
    /// <item><description><b>Merging</b> — a dropper's fragments coalesce into ONE object, so a cave's
    /// mining spray cannot carpet the region with hundreds of indistinguishable piles.</description></item>
    /// <item><description><b>Offsetting</b> — a drop slides along its sight ray so the falling body
    /// rests beside material rather than inside the rock it was broken out of.</description></item>
    /// <item><description><b>Eviction</b> — the deterministic rule that cleans up a world whose players
    /// never stop producing. The RULE is pure; WHEN it runs is the caller's business, which keeps a
    /// spawn collision from silently discarding a stack.</description></item>
    /// </list>
    /// </summary>
    public static class WorldItemRules
    {
        /// <summary>
        /// Whether a fragment merges into a resting stack: the SAME item, with the
        /// combined count still within the item's stack limit.
        /// </summary>
        ///
        /// <remarks>
        /// An empty stack never merges — a drop always carries one.
        /// </remarks>
        public static bool CanMerge(ItemStack a, ItemStack b, int maxStack)
        {
            // The item ids are compared before the counts, so two different items never merge even
            // when their combined count fits.
            if (a.IsEmpty || b.IsEmpty || a.itemId != b.itemId)
            {
                return false;
            }

            // Inclusive: a 60 pile plus a 4 fragment with limit 64 merges; plus 5 does not.
            return a.count + b.count <= maxStack;
        }

        /// <summary><see cref="CanMerge"/> plus the SAME dropper. Keying on the DROPPER is what stops
        /// one player's cave from inheriting the copper a different player mined a hundred metres
        /// away.</summary>
        public static bool CanMergeDrop(ItemStack into, ulong intoDropper, ItemStack drop, ulong dropper,
            int maxStack)
        {
            return intoDropper == dropper && CanMerge(into, drop, maxStack);
        }

        /// <summary>
        /// How far an as-dug fragment slides along its sight ray so the falling body rests BESIDE
        /// material instead of inside it.
        /// </summary>
        ///
        /// <remarks>
        /// <paramref name="clearDistance"/> is the distance along the ray from the voxel hit to the rock
        /// it left behind, from <c>VoxelTerrain.RayHitClearDistance</c> on the POST-carve field;
        /// <paramref name="margin"/> comes back off so a body resting in a small pocket is not half in
        /// two voxels. The result is never negative.
        /// </remarks>
        public static float DropOffset(float clearDistance, float forwardOffset, float margin)
        {
            // NaN and negative inputs collapse to 0, so bad physics values can never push a drop
            // backwards along the ray.
            float lead = float.IsNaN(forwardOffset) || forwardOffset < 0f ? 0f : forwardOffset;
            float clear = float.IsNaN(clearDistance) || clearDistance < 0f ? 0f : clearDistance;
            float pad = float.IsNaN(margin) || margin < 0f ? 0f : margin;

            float room = clear - pad;
            // `lead` is the caller's requested spawn offset: when the clear room (less the margin)
            // reaches it, the offset is used as asked.
            if (room >= lead - 1e-4f)
            {
                return lead;
            }

            // No room left beside the wall: drop the pile where the ray struck rather than inside the
            // rock. 0 means "at the voxel hit", which the core test pins.
            return room > 0f ? room : 0f;
        }

        /// <summary>
        /// Which pile to EVICT so a new drop can exist — the pure half of the world-item caps. Returns its index
        /// in <paramref name="items"/>, or <c>-1</c> when both caps clear and nothing needs evicting.
        /// </summary>
        ///
        /// <remarks>
        /// The per-dropper cap is checked FIRST and evicts the dropper's OWN OLDEST pile: one player
        /// cannot be served by evicting another's. Ties on the drop time fall to the LOWEST INDEX.
        /// </remarks>
        public static int PickEviction(IReadOnlyList<(ulong dropper, double dropTime)> items, ulong dropper,
            int perDropperCap, int globalCap)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            int mine = 0;
            int mineOldest = -1;
            int oldest = -1;
            for (int i = 0; i < items.Count; i++)
            {
                ulong owner = items[i].dropper;
                double time = items[i].dropTime;

                // Strict less-than keeps the earlier index on equal drop times, which is the
                // lowest-index tie rule.
                if (oldest < 0 || time < items[oldest].dropTime)
                {
                    oldest = i;
                }

                if (owner == dropper)
                {
                    mine++;
                    if (mineOldest < 0 || time < items[mineOldest].dropTime)
                    {
                        mineOldest = i;
                    }
                }
            }

            // Check the per-dropper cap FIRST: reaching it needs `mine >= perDropperCap && mine >= 1`,
            // which guarantees a pile of THIS dropper exists to evict.
            if (perDropperCap > 0 && mine >= perDropperCap)
            {
                return mineOldest;
            }

            // A non-positive cap disables that check, so with both caps 0 nothing is ever evicted.
            if (globalCap > 0 && items.Count >= globalCap)
            {
                // The global cap takes the oldest pile of any dropper. Example: globalCap 100 with
                // 100 piles evicts the oldest of them.
                return oldest;
            }

            return -1;
        }
    }
}
