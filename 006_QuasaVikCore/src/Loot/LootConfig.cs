using System;
using System.Collections.Generic;
using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Core.Loot
{
    // Designer asset: single file per the authoring convention.

    [CreateAssetMenu(menuName = "QuasaVik/Config/Loot")]
    public sealed class LootConfig : ScriptableObject
    {
        public LootTable tier1Table;
        public LootTable tier2Table;
        public LootTable tier3Table;

        /// <summary>
        /// Hard ceiling on <see cref="ClampedChestSlotCount"/> — the net
        /// payload's provisioning.
        /// </summary>
        public const int MaxChestSlotCount = 15;

        /// <summary>
        /// Raw inspector value; runtime code reads ClampedChestSlotCount.
        /// </summary>
        public int chestSlotCount = 9;

        /// <summary>
        /// Relative tier frequencies. Loose "good over blanket anywhere" bias; not a
        /// live-match spawn knob.
        /// </summary>
        public List<ChestTierWeight> tierWeights = new List<ChestTierWeight>
        {
            new ChestTierWeight(ChestTier.Tier1, 60),
            new ChestTierWeight(ChestTier.Tier2, 30),
            new ChestTierWeight(ChestTier.Tier3, 10),
        };

        public ChestRefillPolicy refillPolicy = ChestRefillPolicy.OpenedSinceFill;
        public bool randomizeTiersPerMatch;

        public float worldItemLifetimeSeconds = 300f;
        public float worldItemMergeRadius = 1f;
        /// <summary>
        /// Global live cap before a new world drop may evict the oldest.
        /// </summary>
        public int maxWorldItems = 256;
        public int maxWorldItemsPerDropper = 16;

        public bool dropInventoryOnElimination = true;
        public UnreachableDropPolicy unreachableDropPolicy = UnreachableDropPolicy.PlaceAtOrigin;

        /// <summary>
        /// Authoritative capacity computed from
        /// <see cref="chestSlotCount"/> (clamp [1, <see cref="MaxChestSlotCount"/>]). The inspector
        /// can exceed the bound; the net payload never does.
        /// </summary>
        public int ClampedChestSlotCount
            => Mathf.Clamp(chestSlotCount, 1, MaxChestSlotCount);

        /// <summary>
        /// Clamps the loose designer fields the runtime depends on. Lifetimes need a
        /// small non-zero floor, the world cap needs cap ≥ dropper ≥ 1,
        /// and <see cref="ClampedChestSlotCount"/> is already normalized.
        /// </summary>
        public void ClampRuntime()
        {
            // Only the floor is clamped here; the upper bound is applied by ClampedChestSlotCount.
            if (chestSlotCount < 1) chestSlotCount = 1; // inspector may exceed; payload never does
            // Out-of-range serialized enum values fall back to the defaults.
            if ((byte)refillPolicy > (byte)ChestRefillPolicy.All) refillPolicy = ChestRefillPolicy.OpenedSinceFill;
            if ((byte)unreachableDropPolicy > (byte)UnreachableDropPolicy.PlaceAtOrigin)
                unreachableDropPolicy = UnreachableDropPolicy.PlaceAtOrigin;
            worldItemLifetimeSeconds = Mathf.Max(1f, ConfigMath.NonNegative(worldItemLifetimeSeconds, 300f));
            worldItemMergeRadius = ConfigMath.NonNegative(worldItemMergeRadius, 1f);
            if (maxWorldItems < 1) maxWorldItems = 1;
            // Keeps the per-dropper cap between 1 and the global cap.
            maxWorldItemsPerDropper = Mathf.Clamp(maxWorldItemsPerDropper, 1, maxWorldItems);
        }

        public LootTable GetTable(ChestTier tier)
        {
            switch (tier)
            {
                case ChestTier.Tier1: return tier1Table;
                case ChestTier.Tier2: return tier2Table;
                case ChestTier.Tier3: return tier3Table;
                default: return null;
            }
        }

        /// <summary>Weighted draw; zero-weight tiers are never picked. Total weight 0 ⇒ Tier1.</summary>
        public ChestTier PickTier(System.Random rng)
        {
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            long total = 0;
            if (tierWeights != null)
                foreach (var w in tierWeights) if (w.weight > 0) total += w.weight;
            // The random draw is taken even when total is 0, so rng advances the same way for
            // every config.
            double pick = rng.NextDouble() * total;
            // No positive weight falls back to Tier1.
            if (total <= 0) return ChestTier.Tier1;
            var last = ChestTier.Tier1;
            foreach (var w in tierWeights)
            {
                if (w.weight <= 0) continue;
                last = w.tier;
                pick -= w.weight;
                // For example, with weights 60/30/10 a pick of 75 passes Tier1 at 15 and goes
                // below zero at Tier2.
                if (pick < 0) return w.tier;
            }
            // Rounding may leave pick at zero after the last weight; this returns the last
            // positive tier.
            return last; // floating guard
        }

        private void OnValidate() => ClampRuntime();
    }
}
