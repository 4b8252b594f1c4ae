/*
 * Exercises the crafting and gathering rules against the small Items database. The crafting tests
 * build a planks recipe in code, fill an Inventory, and call CanCraft or TryCraft with the station
 * the player is near. They check the verdict, the reason text, and that a refused craft leaves
 * every count untouched. The gathering tests drive one tree GatherNodeState through timed hits,
 * passing the time in seconds and the held item, to check tool kind, power, cooldown, depletion
 * and respawn.
 */
using QuasaVik.Core.Crafting;
using QuasaVik.Core.Gathering;
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Core.Tests
{
    public class CraftingGatheringTests
    {
        readonly ItemDatabase m_Db = Items.Database();

        /// <summary>
        /// Makes 4 planks from 3 wood and 1 stone, at the given station.
        /// </summary>
        RecipeDefinition Planks(CraftingStationType station)
        {
            var recipe = ScriptableObject.CreateInstance<RecipeDefinition>();
            recipe.id = "planks";
            recipe.output = m_Db.Get(Items.Plank);
            recipe.outputCount = 4;
            recipe.station = station;
            // Two rows of the same item add up to one requirement of 3 wood.
            recipe.inputs.Add(new RecipeIngredient { item = m_Db.Get(Items.Wood), count = 2 });
            recipe.inputs.Add(new RecipeIngredient { item = m_Db.Get(Items.Wood), count = 1 });
            recipe.inputs.Add(new RecipeIngredient { item = m_Db.Get(Items.Stone), count = 1 });
            return recipe;
        }

        /// <summary>
        /// A matching station crafts, but a Forge nearby does not satisfy a Workbench recipe. Two
        /// wood against the three required fails, and the reason names the shortfall of 1.
        /// </summary>
        [Theory]
        [InlineData(CraftingStationType.None, CraftingStationType.None, 3, true, "")]
        [InlineData(CraftingStationType.Workbench, CraftingStationType.Workbench, 3, true, "")]
        [InlineData(CraftingStationType.Workbench, CraftingStationType.Forge, 3, false, "Requires a Workbench nearby.")]
        [InlineData(CraftingStationType.None, CraftingStationType.None, 2, false, "Missing 1x wood.")]
        public void CraftConsumesInputsAndAddsOutputOrChangesNothing(CraftingStationType needs, CraftingStationType near, int wood, bool ok, string reason)
        {
            var inv = new Inventory(m_Db);
            inv.Set(0, new ItemStack(Items.Wood, wood));
            inv.Set(1, new ItemStack(Items.Stone, 1));

            Assert.Equal(ok, CraftingRules.TryCraft(inv, Planks(needs), m_Db, near, out string why));

            Assert.Equal(reason, why);
            // On success all 3 wood and the stone are consumed and 4 planks are added; on failure
            // the inventory is unchanged.
            Assert.Equal(ok ? 0 : wood, inv.CountOf(Items.Wood));
            Assert.Equal(ok ? 0 : 1, inv.CountOf(Items.Stone));
            Assert.Equal(ok ? 4 : 0, inv.CountOf(Items.Plank));
        }

        [Fact]
        public void CraftNeedsRoomForTheOutputAfterInputsLeave()
        {
            var inv = new Inventory(m_Db);
            // Every storage slot first holds a full stack of 16 apples. Any room for the output
            // must therefore come from a slot the recipe empties.
            for (int slot = 0; slot < InventoryLayout.StorageSize; slot++)
                inv.Set(slot, new ItemStack(Items.Apple, 16));
            inv.Set(0, new ItemStack(Items.Wood, 4));
            inv.Set(1, new ItemStack(Items.Stone, 1));
            // The stone slot empties and takes the planks.
            Assert.True(CraftingRules.CanCraft(inv, Planks(CraftingStationType.None), m_Db, CraftingStationType.None, out _));
            // With 2 stone, the stone slot keeps 1 and the wood slot keeps 1 of its 4. No slot
            // frees up, so the planks have nowhere to go.
            inv.Set(1, new ItemStack(Items.Stone, 2));
            Assert.False(CraftingRules.TryCraft(inv, Planks(CraftingStationType.None), m_Db, CraftingStationType.None, out string why));
            Assert.Equal("Not enough inventory space for 4x plank.", why);
            // The refused craft consumed nothing, so all 4 wood remain.
            Assert.Equal(4, inv.CountOf(Items.Wood));
        }

        /// <summary>
        /// Tree needs an axe of power at least 2 and depletes after 2 hits. It yields 2 plus 1 per
        /// power above the minimum, waits 0.5 s between hits and respawns after 30 s.
        /// </summary>
        GatherNodeDefinition Tree()
        {
            var node = ScriptableObject.CreateInstance<GatherNodeDefinition>();
            node.id = "tree";
            node.output = m_Db.Get(Items.Wood);
            node.requiredTool = ToolKind.Axe;
            node.minimumPower = 2;
            node.hitsToDeplete = 2;
            node.yieldPerHit = 2;
            node.bonusYieldPerPower = 1;
            node.hitCooldownSeconds = 0.5f;
            node.respawnSeconds = 30f;
            return node;
        }

        [Theory]
        [InlineData(0, GatherReject.WrongTool)]          // bare hands
        [InlineData(Items.Stone, GatherReject.WrongTool)]
        [InlineData(Items.Axe, GatherReject.None)]
        public void GatherNeedsTheNodesTool(int held, GatherReject expected)
        {
            var state = new GatherNodeState(Tree());
            // A held id of 0 passes null as the held item.
            GatherResult result = state.TryGather(1.0, held == 0 ? null : m_Db.Get((ushort)held));
            Assert.Equal(expected, result.Reject);
            // A refused hit leaves both hits remaining; the accepted axe hit uses one.
            Assert.Equal(expected == GatherReject.None ? 1 : 2, state.RemainingHits);
        }

        [Fact]
        public void GatherPacesHitsDepletesAndRespawns()
        {
            ItemDefinition axe = m_Db.Get(Items.Axe);
            var state = new GatherNodeState(Tree());

            GatherResult first = state.TryGather(10.0, axe);
            Assert.Equal(3, first.Yield);                    // 2 + (power 3 - minimum 2) x 1
            // 10.2 is 0.2 s after the first hit, inside the 0.5 s cooldown.
            Assert.Equal(GatherReject.Cooldown, state.TryGather(10.2, axe).Reject);
            // At 10.5 exactly 0.5 s has passed, which is enough, and this second hit depletes the
            // node.
            Assert.True(state.TryGather(10.5, axe).Depleted);
            // At 20.0 only 9.5 s have passed since depletion, short of the 30 s respawn.
            Assert.Equal(GatherReject.Depleted, state.TryGather(20.0, axe).Reject);
            // 40.5 is exactly 30 s after depletion at 10.5, so the node is back.
            Assert.True(state.TryGather(40.5, axe).Accepted);

            // Lowering the shared axe definition below the node's minimum of 2 turns the refusal
            // into ToolTooWeak. The edit stays within this test's own database field.
            axe.tool.gatherPower = 1;
            Assert.Equal(GatherReject.ToolTooWeak, state.TryGather(50.0, axe).Reject);
        }
    }
}
