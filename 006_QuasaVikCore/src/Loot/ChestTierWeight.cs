/*
 * Pairs a chest tier with its relative draw weight; LootConfig.PickTier skips weights of zero or
 * below.
 */
using System;

namespace QuasaVik.Core.Loot
{
    [Serializable]
    public struct ChestTierWeight
    {
        public ChestTier tier;
        public int weight;

        public ChestTierWeight(ChestTier tier, int weight)
        {
            this.tier = tier;
            this.weight = weight;
        }
    }
}
