using QuasaVik.Core.Security;

namespace QuasaVik.Core.Tests
{
    public class SecurityTests
    {
        [Theory]
        // burst 3 at 2/s: three at once pass, the fourth waits for the refill
        [InlineData(0.0, 4, 3)]
        // half a second later one token has come back
        [InlineData(0.5, 4, 4)]
        // a long idle refills only up to the burst
        [InlineData(100.0, 6, 6)]
        public void TokenBucketAllowsBurstThenRefillsAtRate(double pause, int tries, int expected)
        {
            var bucket = new TokenBucket(3f, 2f);
            int taken = 0;
            for (int i = 0; i < 3; i++) if (bucket.TryTake(10.0, 1f)) taken++;
            for (int i = 3; i < tries; i++) if (bucket.TryTake(10.0 + pause, 1f)) taken++;
            Assert.Equal(expected, taken);
        }

        [Fact]
        public void InboundBudgetBreachIsSticky()
        {
            var budget = new InboundBudget(new InboundBudgetSettings { bytesBurst = 100f, bytesPerSecond = 10f, eventsBurst = 10f, eventsPerSecond = 10f });
            Assert.True(budget.Admit(0.0, 60));
            Assert.True(budget.Admit(0.0, 40));
            // The byte bucket is empty: this breaches, and no refill lets traffic through again.
            Assert.False(budget.Admit(0.0, 1));
            Assert.False(budget.Admit(1000.0, 1));
        }

        [Theory]
        [InlineData(10f, RelevanceTier.Hidden, RelevanceTier.Near)]
        [InlineData(31f, RelevanceTier.Near, RelevanceTier.Near)]   // inside the near hysteresis band
        [InlineData(31f, RelevanceTier.Far, RelevanceTier.Far)]
        [InlineData(82f, RelevanceTier.Far, RelevanceTier.Far)]     // inside the far hysteresis band
        [InlineData(82f, RelevanceTier.Hidden, RelevanceTier.Hidden)]
        [InlineData(200f, RelevanceTier.Near, RelevanceTier.Hidden)]
        public void RelevanceTiersHoldInsideHysteresis(float distance, RelevanceTier previous, RelevanceTier expected)
        {
            var settings = new RelevanceSettings();
            settings.Validate();
            Assert.Equal(expected, RelevanceRules.Classify(distance * distance, previous, settings));
        }
    }
}
