/*
 * Serializable loot row: an item definition plus a weight and min/max counts, all three numbers
 * defaulting to 1.
 */
using System;
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Core.Loot
{
    [Serializable]
    public sealed class LootEntry
    {
        public ItemDefinition item;
        public int weight = 1;
        public int minCount = 1;
        public int maxCount = 1;
    }
}
