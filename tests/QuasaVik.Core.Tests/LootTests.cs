/*
 * Tests loot rolling and chest transactions against the small Items database. A weighted table is
 * rolled with System.Random seeded from LootSeed to check determinism, the roll cap and per-entry
 * counts. ContainerContents is filled and then driven by ContainerTransactions.Take and Put. These
 * compare the caller's generation with the chest's to refuse stale views, and they move only what
 * fits. The last test checks that LootConfig resets an undefined drop policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using UnityEngine;

namespace QuasaVik.Core.Tests
{
    public class LootTests
    {
        readonly ItemDatabase m_Db = Items.Database();

        /// <summary>
        /// Wood can roll up to 100, above its 64 stack limit, and apple always rolls exactly 3. The
        /// axe has weight 0.
        /// </summary>
        LootTable Table(bool duplicates, int minRolls, int maxRolls)
        {
            var table = ScriptableObject.CreateInstance<LootTable>();
            table.allowDuplicates = duplicates;
            table.minRolls = minRolls;
            table.maxRolls = maxRolls;
            table.entries.Add(new LootEntry { item = m_Db.Get(Items.Wood), weight = 5, minCount = 2, maxCount = 100 });
            table.entries.Add(new LootEntry { item = m_Db.Get(Items.Stone), weight = 3, minCount = 1, maxCount = 4 });
            table.entries.Add(new LootEntry { item = m_Db.Get(Items.Apple), weight = 1, minCount = 3, maxCount = 3 });
            table.entries.Add(new LootEntry { item = m_Db.Get(Items.Axe), weight = 0 });
            return table;
        }

        [Fact]
        public void SameSeedRollsSameChestAndCapKeepsThePrefix()
        {
            LootTable table = Table(true, 3, 5);
            // Changing any input to Derive, or adding the tier salt, must give a different seed.
            int seed = LootSeed.Derive(1234, 7, 0);
            Assert.NotEqual(seed, LootSeed.Derive(1234, 8, 0));
            Assert.NotEqual(seed, LootSeed.Derive(1234, 7, 0, LootSeed.SaltTier));

            List<ItemStack> a = LootRoller.Roll(table, m_Db, new System.Random(seed));
            List<ItemStack> b = LootRoller.Roll(table, m_Db, new System.Random(seed));
            // A cap of 2 must return the first two stacks of the uncapped roll from the same seed.
            List<ItemStack> capped = LootRoller.Roll(table, m_Db, new System.Random(seed), 2);
            Assert.Equal(a, b);
            Assert.InRange(a.Count, 3, 5);
            Assert.Equal(a.Take(2), capped);
            // Counts stay within each entry's range clamped to the item's stack; weight 0 never rolls.
            Assert.All(a, s => Assert.InRange(s.count, 1, 64));
            Assert.DoesNotContain(a, s => s.itemId == Items.Axe);
        }

        [Fact]
        public void WithoutDuplicatesEachEntryRollsOnce()
        {
            for (int seed = 0; seed < 20; seed++)
            {
                // Five rolls without duplicates against three rollable entries yield only three
                // stacks, one per item.
                List<ItemStack> rolled = LootRoller.Roll(Table(false, 5, 5), m_Db, new System.Random(seed));
                Assert.Equal(3, rolled.Count);
                Assert.Equal(3, rolled.Select(s => s.itemId).Distinct().Count());
                Assert.Equal(3, rolled.Single(s => s.itemId == Items.Apple).count);
            }
        }

        [Fact]
        public void FillPlacesEveryStackAndBumpsGeneration()
        {
            var chest = new ContainerContents(4);
            var rolled = new[] { new ItemStack(Items.Wood, 3), new ItemStack(Items.Stone, 2), ItemStack.Empty, new ItemStack(Items.Apple, 1), new ItemStack(Items.Plank, 1), new ItemStack(Items.Wood, 9) };
            // After the first fill, both the returned value and Generation are 1, and the chest is
            // not yet marked as opened.
            Assert.Equal(1, chest.Fill(rolled, new System.Random(5)));
            Assert.Equal(1, chest.Generation);
            Assert.Equal(7, chest.TotalItems());
            Assert.False(chest.OpenedSinceFill);
        }

        [Theory]
        [InlineData(ContainerTransactions.AutoSlot, false, ContainerTxResult.Ok, 40, 0)]
        // the target slot holds 50 wood: 14 fit, the remainder stays in the chest
        [InlineData(0, false, ContainerTxResult.Partial, 14, 26)]
        [InlineData(1, false, ContainerTxResult.TargetOccupied, 0, 40)]
        [InlineData(0, true, ContainerTxResult.Stale, 0, 40)]
        public void TakeMovesWhatFitsOrNothing(int targetSlot, bool staleView, ContainerTxResult expected, int moved, int leftInChest)
        {
            var chest = new ContainerContents(3);
            // Chest cell 0 holds 40 wood; inventory slot 0 holds 50 wood and slot 1 holds one
            // stone.
            chest.SetAll(new[] { new ItemStack(Items.Wood, 40) });
            var inv = new Inventory(m_Db);
            inv.Set(0, new ItemStack(Items.Wood, 50));
            inv.Set(1, new ItemStack(Items.Stone, 1));
            // A stale view passes a generation one behind the chest's; if Generation is 0 the cast
            // wraps to 65535, still a mismatch.
            ushort generation = staleView ? (ushort)(chest.Generation - 1) : chest.Generation;

            // With AutoSlot all 40 fit, but targeting the stone slot gives TargetOccupied and
            // moves nothing.
            ContainerTxResult result = ContainerTransactions.Take(chest, 0, Items.Wood, generation, inv, targetSlot, out int actual);

            Assert.Equal(expected, result);
            Assert.Equal(moved, actual);
            Assert.Equal(leftInChest, chest.Get(0).count);
            // Whatever Take reports as moved must show up as extra wood in the inventory.
            Assert.Equal(50 + moved, inv.CountOf(Items.Wood));
        }

        [Theory]
        // auto: tops up the wood cell to 64, then the first empty cell
        [InlineData(ContainerTransactions.AutoSlot, true, ContainerTxResult.Ok, 30, 64, 16)]
        [InlineData(1, true, ContainerTxResult.TargetOccupied, 0, 50, 0)]
        [InlineData(ContainerTransactions.AutoSlot, false, ContainerTxResult.PutNotAllowed, 0, 50, 0)]
        public void PutMergesIntoChestOrRefusesWhole(int chestSlot, bool acceptsPut, ContainerTxResult expected, int moved, int cell0, int cell2)
        {
            var chest = new ContainerContents(3);
            // Chest cells hold 50 wood, then 1 stone, then nothing; inventory slot 4 holds 30
            // wood.
            chest.SetAll(new[] { new ItemStack(Items.Wood, 50), new ItemStack(Items.Stone, 1) });
            var inv = new Inventory(m_Db);
            inv.Set(4, new ItemStack(Items.Wood, 30));

            // On auto, 14 wood top cell 0 up to 64 and 16 go to empty cell 2. A chest that refuses
            // puts moves nothing.
            ContainerTxResult result = ContainerTransactions.Put(chest, chestSlot, chest.Generation, acceptsPut, m_Db, inv, 4, Items.Wood, out int actual);

            Assert.Equal(expected, result);
            Assert.Equal(moved, actual);
            Assert.Equal(new[] { cell0, cell2 }, new int[] { chest.Get(0).count, chest.Get(2).count });
            Assert.Equal(30 - moved, inv.Get(4).count);
        }

        [Theory]
        [InlineData(UnreachableDropPolicy.PlaceAtOrigin, UnreachableDropPolicy.PlaceAtOrigin)]
        [InlineData(UnreachableDropPolicy.Destroy, UnreachableDropPolicy.Destroy)]
        [InlineData((UnreachableDropPolicy)9, UnreachableDropPolicy.PlaceAtOrigin)]
        public void ClampKeepsValidDropPolicyAndDefaultsTheRest(UnreachableDropPolicy set, UnreachableDropPolicy expected)
        {
            // ClampRuntime keeps a defined policy and replaces an undefined value such as 9 with
            // PlaceAtOrigin.
            var config = ScriptableObject.CreateInstance<LootConfig>();
            config.unreachableDropPolicy = set;
            config.ClampRuntime();
            Assert.Equal(expected, config.unreachableDropPolicy);
        }
    }
}
