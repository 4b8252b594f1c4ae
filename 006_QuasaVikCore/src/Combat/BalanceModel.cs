using System;
using System.Collections.Generic;
using QuasaVik.Core.Config;
using QuasaVik.Core.Crafting;
using QuasaVik.Core.Gathering;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Pure derivations over the shipped tuning and catalogs. Costs nothing at
    /// runtime — it is consumed by the tuning suite and by the content
    /// validators to assert the game's promises instead of restating literals.
    ///
    /// External reference point: effective clicks-per-second used when arguing
    /// that a weapon responds to input. An owner of the game may choose any
    /// other figure; the point is only that the interval becomes the cap and
    /// the reference click rate the floor.
    /// </summary>
    public static class BalanceModel
    {
        /// <summary>
        /// Upper bound on simulated hits, so a victim whose regeneration matches or beats the
        /// mitigated damage ends the loop as a non-finite result instead of running forever.
        /// </summary>
        public const int MaxHits = 4096;

        /// <summary>
        /// The external competitive reference used to argue that a weapon
        /// responds to input at every interval.
        /// </summary>
        public const float ReferenceClicksPerSecond = 15f;

        /// <summary>
        /// Between consecutive hits the victim is immune for
        /// <paramref name="damageWindowSeconds"/>, so a hit can land no more
        /// often than that, and a press arriving late waits on the victim's
        /// window rather than on its own interval; the mean wait for a press is
        /// half a press period, added to that cadence. A
        /// <paramref name="clicksPerSecond"/> that is not positive adds nothing.
        /// </summary>
        public static float HitPeriod(float interval, float damageWindowSeconds, float clicksPerSecond)
        {
            float cadence = WeaponScore.EffectivePeriod(interval, damageWindowSeconds);
            // The negated comparison also sends NaN here, so a missing or broken click rate
            // charges nothing extra rather than poisoning the period.
            if (!(clicksPerSecond > 0f)) return cadence;
            // Example: a cadence of 0.5 s at 15 clicks per second gives 0.5 + 0.5 / 15 ≈ 0.533 s
            // between landed hits.
            return cadence + 0.5f / clicksPerSecond;
        }

        /// <summary>
        /// Standing-and-traded time to kill on a one-versus-one without
        /// healing, cover, or movement, resolved hit by hit. Live hit
        /// processing reduces armor before health subtraction and regeneration
        /// advances while the victim remains alive between live hit steps.
        ///
        /// Health and the regeneration window are baked exactly as authored;
        /// there is no baked copy to drift from. A non-zero
        /// <paramref name="clicksPerSecond"/> is the measured attacker and
        /// defender input, charged through <see cref="HitPeriod"/>.
        /// </summary>
        public static TimeToKillResult TimeToKill(float damage, float interval, int armorPoints,
            CombatSettings combat, SurvivalSettings survival, float clicksPerSecond, bool regen)
        {
            // Both settings objects are read on every path, so null fails at once rather than
            // partway through the loop.
            if (combat == null) throw new ArgumentNullException("combat");
            if (survival == null) throw new ArgumentNullException("survival");

            float mitigated = DamageCalculator.Apply(damage, armorPoints, DamageType.Melee, combat);
            // Zero, negative or NaN damage after armor can never kill; the default result has
            // Finite false and zero hits.
            if (!(mitigated > 0f)) return default;

            // A non-positive authored maximum is treated as 1 so the loop still starts from a
            // living victim.
            float max = survival.maxHealth > 0f ? survival.maxHealth : 1f;
            float period = HitPeriod(interval, combat.damageWindowSeconds, clicksPerSecond);
            // Regeneration applies only when the caller asks for it and the authored rate is
            // positive; otherwise health only falls.
            float regenRate = regen && survival.regenHealthPerSecond > 0f ? survival.regenHealthPerSecond : 0f;
            // Regeneration runs only while the clock is below this window, which may be infinite
            // or zero.
            float regenWindow = RegenSeconds(survival);

            float health = max;
            float clock = 0f;
            // The first hit lands at time zero, so the reported seconds count only the gaps
            // between hits. Example: 20 health, 6 mitigated damage and a 0.5 s period without
            // regeneration give hits at 0, 0.5, 1.0 and 1.5 s, so the result is 4 hits in 1.5 s.
            for (int hit = 1; hit <= MaxHits; hit++)
            {
                health -= mitigated;
                // Damage is subtracted before regeneration is credited, so a killing blow is never
                // softened by the gap that would follow it.
                if (health <= 0f) return new TimeToKillResult { Hits = hit, Seconds = clock, Finite = true };

                float next = clock + period;

                // The victim is alive throughout the stretch it regenerates
                // over: it refills at a steady rate, and no wait of its own
                // pauses that.
                if (regenRate > 0f && clock < regenWindow)
                {
                    // Only the part of the gap that falls inside the regeneration window is
                    // credited, and health is capped at the authored maximum.
                    float regenSeconds = Math.Min(next, regenWindow) - clock;
                    health = Math.Min(max, health + regenSeconds * regenRate);
                }

                clock = next;
            }

            // Reaching MaxHits without a kill reports the result as not finite.
            return default;
        }

        /// <summary>
        /// Seconds below the threshold that regeneration needs while nothing is
        /// added. Infinite when the threshold is unreachable by draining, and
        /// zero at or above it.
        /// </summary>
        public static float RegenSeconds(SurvivalSettings survival)
        {
            if (survival == null) throw new ArgumentNullException("survival");

            // Hunger headroom above the regeneration threshold. A threshold above the maximum
            // means regeneration is never available, so the window is zero.
            float headroom = survival.maxHunger - survival.regenHungerThreshold;
            if (headroom < 0f) return 0f;
            // With no positive drain, hunger never falls below the threshold, so regeneration
            // lasts forever.
            if (!(survival.hungerDrainPerSecond > 0f)) return float.PositiveInfinity;
            // Example: a maximum of 20, a threshold of 18 and a drain of 0.1 per second give 20
            // seconds.
            return headroom / survival.hungerDrainPerSecond;
        }

        /// <summary>Sums the catalog's authored points for one set by its id prefix.</summary>
        public static int ArmorSetPoints(IItemCatalog catalog, string prefix)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");

            // A set is exactly these four ids; a missing piece or one that is not armor adds zero
            // rather than failing.
            return Points(catalog, prefix + "_helmet") + Points(catalog, prefix + "_chest")
                 + Points(catalog, prefix + "_legs") + Points(catalog, prefix + "_boots");
        }

        private static int Points(IItemCatalog catalog, string id)
        {
            ItemDefinition item;
            // A lookup miss, a null item or a category other than armor all count as no points.
            if (!catalog.TryGetById(id, out item, out _) || item == null || item.category != ItemCategory.Armor) return 0;
            // Negative authored points are clamped so they cannot reduce a set total.
            return Math.Max(0, item.armor.armorPoints);
        }

        /// <summary>
        /// One weapon beats another when it is at least as good on every axis
        /// and strictly better on one. Speed is raw on both sides: it decides
        /// which hit of a window lands, never damage per second.
        /// </summary>
        public static bool Dominates(in WeaponStats a, in WeaponStats b, float damageWindowSeconds)
        {
            float dps = WeaponScore.MeleeDps(a, damageWindowSeconds);
            float otherDps = WeaponScore.MeleeDps(b, damageWindowSeconds);
            // A window of zero gives raw DPS, so swing speed counts separately from the
            // immunity-capped DPS.
            float raw = WeaponScore.MeleeDps(a, 0f);
            float otherRaw = WeaponScore.MeleeDps(b, 0f);
            // The axe counts as one tier above every other kind in this comparison.
            int tier = a.kind == WeaponKind.Axe ? 1 : 0;
            int otherTier = b.kind == WeaponKind.Axe ? 1 : 0;

            // Every axis allows a 1e-4 tolerance, so float noise neither blocks dominance nor
            // counts as a strict improvement.
            if (dps < otherDps - 1e-4f
                || raw < otherRaw - 1e-4f
                || a.range < b.range - 1e-4f
                || a.knockback < b.knockback - 1e-4f
                || tier < otherTier) return false;

            // This is reached only when nothing is worse, so any axis that is strictly better
            // makes the weapon dominant.
            return dps > otherDps + 1e-4f
                || raw > otherRaw + 1e-4f
                || a.range > b.range + 1e-4f
                || a.knockback > b.knockback + 1e-4f
                || tier > otherTier;
        }

        /// <summary>
        /// Mean piece statistics one tier's table yields per chest, taken over
        /// the tables' real composition with the game's own generator and
        /// definitions — rarity, min/max stacks, unique sampling, and the full
        /// pick budget — so what is compared is what a player can open. The
        /// melee score of a chest is the best weapon it holds, a mean over
        /// <paramref name="chests"/> independent chests produced by one
        /// repeatable <paramref name="seed"/>; cost reads the piece set alone.
        /// </summary>
        public static LootTierStats RollLootStats(LootTable table, IItemCatalog catalog,
            float damageWindowSeconds, int seed, int chests, int maxStacks)
        {
            if (table == null) throw new ArgumentNullException("table");
            if (catalog == null) throw new ArgumentNullException("catalog");
            // A non-positive chest count yields all-zero stats and avoids dividing by zero.
            if (chests <= 0) return default;

            // A fixed seed makes the whole sample repeatable, and every chest draws from the same
            // generator in order.
            var rng = new Random(seed);
            var stacks = new List<ItemStack>(16);
            double melee = 0, dps = 0, armor = 0, hunger = 0, heal = 0, pieces = 0;

            for (int chest = 0; chest < chests; chest++)
            {
                stacks.Clear();
                LootRoller.RollInto(table, catalog, rng, maxStacks, stacks);

                // The sentinel -1 marks a chest with no melee weapon, since a real DPS is never
                // negative.
                float best = -1f;
                for (int i = 0; i < stacks.Count; i++)
                {
                    ItemDefinition item = catalog.Get(stacks[i].itemId);
                    if (item == null) continue;

                    // Counts stacks, not item units; food and healing below are scaled by the
                    // stack count, but this total is not.
                    pieces++;
                    if (WeaponScore.IsMelee(item) && item.weapon.kind != WeaponKind.Shield)
                        best = Math.Max(best, WeaponScore.MeleeDps(item.weapon, damageWindowSeconds));
                    if (item.category == ItemCategory.Armor) armor += Math.Max(0, item.armor.armorPoints);
                    if (item.category == ItemCategory.Food || item.category == ItemCategory.Utility)
                    {
                        hunger += Math.Max(0f, item.food.hungerRestore) * stacks[i].count;
                        heal += Math.Max(0f, item.food.healthRestore) * stacks[i].count;
                    }
                }

                // The mean best DPS is averaged only over chests that held a melee weapon, and
                // MeleeChance gives their share.
                if (best >= 0f) { melee++; dps += best; }
            }

            return new LootTierStats
            {
                MeleeChance = (float)(melee / chests),
                MeanBestMeleeDps = melee > 0 ? (float)(dps / melee) : 0f,
                ArmorPoints = (float)(armor / chests),
                Hunger = (float)(hunger / chests),
                Heal = (float)(heal / chests),
                Stacks = (float)(pieces / chests)
            };
        }

        /// <summary>
        /// The item ids a survival player with no starting inventory can reach,
        /// computed from the shipped tables alone: every loot table's entries
        /// are obtainable, a node is harvestable when its tool is, and a recipe
        /// is craftable when its inputs are and its station is the inventory
        /// ("none") or one the caller lists as owned. Iterates to a fixed
        /// point, so a chain through a tool, a station, or a non-renewable
        /// input counts only when that input is itself reachable.
        /// </summary>
        public static HashSet<string> Obtainable(IEnumerable<LootTable> tables, RecipeDatabase recipes,
            GatherNodeDatabase nodes, ICollection<CraftingStationType> stations)
        {
            // Ordinal comparison makes id matching exact and case-sensitive.
            var obtainable = new HashSet<string>(StringComparer.Ordinal);

            if (tables != null)
            {
                foreach (LootTable table in tables)
                {
                    if (table == null || table.entries == null) continue;
                    foreach (LootEntry entry in table.entries)
                    {
                        // Zero-weight entries can never roll, so they do not seed the reachable
                        // set.
                        if (entry != null && entry.item != null && entry.weight > 0 && !string.IsNullOrEmpty(entry.item.id))
                            obtainable.Add(entry.item.id);
                    }
                }
            }

            // Reused across the fixpoint iterations rather than allocated per
            // pass; cleared at the top of each one instead.
            var tools = new List<ItemDefinition>();

            // Repeats until a full pass adds nothing. Each pass adds at least one id from finitely
            // many nodes and recipes, so the loop ends.
            bool grew = true;
            while (grew)
            {
                grew = false;

                // Tools are gathered again each pass, because an item made reachable in the last
                // pass may unlock further nodes.
                tools.Clear();
                CollectTools(tables, recipes, obtainable, tools);

                if (nodes != null && nodes.nodes != null)
                {
                    foreach (GatherNodeDefinition node in nodes.nodes)
                    {
                        // Nodes that are invalid or already reached are skipped, so `grew` flips
                        // only on new ids.
                        if (!GatheringRules.IsValid(node) || obtainable.Contains(node.output.id)) continue;
                        if (!HasTool(tools, node)) continue;
                        obtainable.Add(node.output.id);
                        grew = true;
                    }
                }

                if (recipes != null && recipes.recipes != null)
                {
                    foreach (RecipeDefinition recipe in recipes.recipes)
                    {
                        if (recipe == null || recipe.output == null || obtainable.Contains(recipe.output.id)) continue;
                        // Recipes from the inventory need no station. Any other station must
                        // appear in the caller's list, and a null list owns none.
                        if (recipe.station != CraftingStationType.None && (stations == null || !stations.Contains(recipe.station))) continue;
                        if (!InputsObtainable(recipe, obtainable)) continue;
                        obtainable.Add(recipe.output.id);
                        grew = true;
                    }
                }
            }

            return obtainable;
        }

        // The strictest requirement decides, exactly as the interaction itself
        // does: the difference matters once a recipe or loot entry can yield a
        // hand-kind tool.
        private static bool HasTool(List<ItemDefinition> tools, GatherNodeDefinition node)
        {
            // Nodes that need no tool are reachable from the first pass.
            if (node.requiredTool == ToolKind.None) return true;
            for (int i = 0; i < tools.Count; i++)
                if (tools[i].tool.kind == node.requiredTool && tools[i].tool.gatherPower >= Math.Max(0, node.minimumPower)) return true;
            return false;
        }

        private static void CollectTools(IEnumerable<LootTable> tables, RecipeDatabase recipes,
            HashSet<string> obtainable, List<ItemDefinition> tools)
        {
            if (tables != null)
            {
                foreach (LootTable table in tables)
                {
                    if (table == null || table.entries == null) continue;
                    foreach (LootEntry entry in table.entries)
                        if (entry != null) AddTool(entry.item, obtainable, tools);
                }
            }

            if (recipes != null && recipes.recipes != null)
                foreach (RecipeDefinition recipe in recipes.recipes)
                    if (recipe != null) AddTool(recipe.output, obtainable, tools);
        }

        private static void AddTool(ItemDefinition item, HashSet<string> obtainable, List<ItemDefinition> tools)
        {
            // Only reachable tool items qualify, and reference identity keeps duplicates across
            // tables and recipes out of the list.
            if (item != null && item.tool.kind != ToolKind.None && obtainable.Contains(item.id) && !tools.Contains(item))
                tools.Add(item);
        }

        private static bool InputsObtainable(RecipeDefinition recipe, HashSet<string> obtainable)
        {
            // A recipe with no input list is craftable from nothing. Any null ingredient makes the
            // recipe unreachable.
            if (recipe.inputs == null) return true;
            foreach (RecipeIngredient ingredient in recipe.inputs)
                if (ingredient == null || ingredient.item == null || !obtainable.Contains(ingredient.item.id)) return false;
            return true;
        }
    }
}
