/*
 * Checks the loot relevance helpers. TierOver places a position in a near, far or hidden band by
 * its distance to a client's viewpoints. DecideVisibility turns that band, and whether the loot is
 * already shown, into a show, a hide or no change.
 */
using System.Collections.Generic;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Loot;
using UnityEngine;

namespace QuasaVik.Gameplay.Tests
{
    // Loot shows to a client in the near and far bands and hides beyond the far radius.
    public class RelevanceTests
    {
        [Theory]
        [InlineData(10f, RelevanceTier.Near, true)]
        [InlineData(50f, RelevanceTier.Far, true)]
        [InlineData(120f, RelevanceTier.Hidden, false)]
        public void LootVisibilityFollowsTheDistanceBand(float distance, RelevanceTier tier, bool shown)
        {
            var settings = new RelevanceSettings { nearRadius = 30f, farRadius = 80f, hysteresis = 4f };
            var viewpoints = new List<Vector3> { Vector3.zero };
            // With near at 30 and far at 80, the sample distances 10, 50 and 120 fall one in each
            // band; every case starts from Hidden as the previous tier.
            RelevanceTier actual = LootRelevance.TierOver(viewpoints, 0, 1, new Vector3(distance, 0f, 0f), RelevanceTier.Hidden, settings);

            Assert.Equal(tier, actual);
            Assert.Equal(shown ? VisibilityChange.Show : VisibilityChange.None, LootRelevance.DecideVisibility(false, actual));
            // Shown loot is hidden only in the Hidden band, and unshown loot is shown in either
            // visible band.
            Assert.Equal(shown ? VisibilityChange.None : VisibilityChange.Hide, LootRelevance.DecideVisibility(true, actual));
        }

        [Fact]
        public void AClientWithNoViewpointSeesNoLoot()
        {
            var settings = new RelevanceSettings();
            // Even with Near as the previous tier, an empty viewpoint range gives Hidden.
            Assert.Equal(RelevanceTier.Hidden,
                LootRelevance.TierOver(new List<Vector3>(), 0, 0, Vector3.zero, RelevanceTier.Near, settings));
        }
    }
}
