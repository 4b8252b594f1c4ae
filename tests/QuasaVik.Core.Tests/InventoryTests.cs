/*
 * Checks Inventory's slot rules against the small Items database. Adding tops up stacks and fills
 * empty slots, then returns what did not fit. Moves merge up to the item's stack limit, and armour
 * slots accept only their own piece. Split and remove either complete or change nothing.
 */
using System.Collections.Generic;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Tests
{
    public class InventoryTests
    {
        readonly ItemDatabase m_Db = Items.Database();

        [Fact]
        public void AddTopsUpThenFillsAndReportsRemainder()
        {
            var inv = new Inventory(m_Db);
            var changed = new List<int>();
            inv.Set(3, new ItemStack(Items.Wood, 60));
            // Subscribing after the setup Set means only the changes made by TryAdd are recorded.
            inv.SlotChanged += changed.Add;

            // Slot 3 goes from 60 to 64, slot 0 takes a full 64 and slot 1 the last 2, for 130
            // wood in all. The events are expected in slot order 0, 1, 3.
            Assert.Equal(0, inv.TryAdd(Items.Wood, 70));
            Assert.Equal(new[] { 0, 1, 3 }, changed);
            Assert.Equal(new[] { 64, 2, 64 }, new int[] { inv.Get(0).count, inv.Get(1).count, inv.Get(3).count });
            Assert.Equal(130, inv.CountOf(Items.Wood));

            // 25 storage slots of 64: everything past that comes back.
            var full = new Inventory(m_Db);
            Assert.Equal(10, full.TryAdd(Items.Stone, 25 * 64 + 10));
            Assert.False(full.CanFit(Items.Stone, 1));
            // Id 999 is not in the database, so all 5 come back.
            Assert.Equal(5, full.TryAdd(999, 5));
        }

        [Theory]
        // empty destination takes the whole stack
        [InlineData(0, 10, 1, 0, true, 0, 10)]
        // same item tops up to the stack limit, the rest stays
        [InlineData(0, 10, 1, 60, true, 6, 64)]
        // destination already full
        [InlineData(0, 10, 1, 64, false, 10, 64)]
        public void MoveMergesWithinCapacity(int from, int fromCount, int to, int toCount, bool moved, int leftFrom, int endTo)
        {
            var inv = new Inventory(m_Db);
            inv.Set(from, new ItemStack(Items.Wood, fromCount));
            if (toCount > 0) inv.Set(to, new ItemStack(Items.Wood, toCount));
            // A destination already at 64 makes TryMove return false and leave both slots as they
            // were.
            Assert.Equal(moved, inv.TryMove(from, to));
            Assert.Equal(leftFrom, inv.Get(from).count);
            Assert.Equal(endTo, inv.Get(to).count);
        }

        [Fact]
        public void ArmourSlotsTakeOnlyTheirOwnPiece()
        {
            var inv = new Inventory(m_Db);
            inv.Set(0, new ItemStack(Items.Helmet, 1));
            inv.Set(1, new ItemStack(Items.Boots, 1));
            inv.Set(2, new ItemStack(Items.Wood, 5));
            int head = InventoryLayout.ArmorSlotIndex(ArmorSlot.Helmet);
            int feet = InventoryLayout.ArmorSlotIndex(ArmorSlot.Boots);

            Assert.False(inv.TryMove(2, head));
            Assert.False(inv.TryMove(0, feet));
            Assert.True(inv.TryMove(0, head));
            Assert.True(inv.TryMove(1, feet));
            // Helmet 2 plus boots 1 gives 3 armour points.
            Assert.Equal(3, inv.TotalArmorPoints());
            // A swap that would put the boots on the head is refused whole.
            inv.Set(0, new ItemStack(Items.Boots, 1));
            Assert.False(inv.TryMove(0, head));
            Assert.Equal(Items.Helmet, inv.Get(head).itemId);
        }

        [Fact]
        public void SplitAndRemoveAreAllOrNothing()
        {
            var inv = new Inventory(m_Db);
            inv.Set(0, new ItemStack(Items.Plank, 20));
            inv.Set(1, new ItemStack(Items.Plank, 20));
            Assert.False(inv.TrySplit(0, 1, 13));           // 33 > 32 per stack
            Assert.True(inv.TrySplit(0, 2, 5));
            // 41 is more than the 40 planks held, so nothing is removed.
            Assert.False(inv.RemoveItem(Items.Plank, 41));
            // After the split, slots 0, 1 and 2 hold 15, 20 and 5. Removing 30 empties slot 2 and
            // then slot 1, then takes 5 from slot 0.
            Assert.True(inv.RemoveItem(Items.Plank, 30));   // drains high slots first
            Assert.Equal(new[] { 10, 0, 0 }, new int[] { inv.Get(0).count, inv.Get(1).count, inv.Get(2).count });
        }
    }
}
