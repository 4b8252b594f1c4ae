/*
 * Checks SurvivalModel against the fixed settings from Model: hunger drain and starvation per
 * tick, regeneration above a hunger threshold, and clamping of damage and food.
 */
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Core.Survival;

namespace QuasaVik.Core.Tests
{
    public class SurvivalTests
    {
        /// <summary>
        /// Hunger 10 drains 1 per second, twice that while sprinting. Health regenerates 2 per
        /// second at hunger 8 or more, and starvation costs 5 per second.
        /// </summary>
        static SurvivalModel Model() => new SurvivalModel(new SurvivalSettings
        {
            maxHealth = 100f, maxHunger = 10f, hungerDrainPerSecond = 1f, sprintHungerMultiplier = 2f,
            regenHungerThreshold = 8f, regenHealthPerSecond = 2f, starvingDamagePerSecond = 5f,
        });

        /// <summary>
        /// In the sprint row, hunger 5 drains at 2 per second and empties after 2.5 s, so the other
        /// 1.5 s at 5 per second gives 7.5 damage.
        /// </summary>
        [Theory]
        // no zero crossing: no starvation
        [InlineData(10f, 4f, false, 6f, 0f)]
        // sprinting doubles the drain: zero is reached after 2.5 s of 4 s
        [InlineData(5f, 4f, true, 0f, 7.5f)]
        // already empty: the whole tick starves
        [InlineData(0f, 2f, false, 0f, 10f)]
        public void HungerDrainsAndOnlyTimeAtZeroStarves(float hunger, float dt, bool sprinting, float hungerAfter, float damage)
        {
            SurvivalModel model = Model();
            model.Hunger = hunger;
            Assert.Equal(damage, model.Tick(dt, sprinting, false), 4);
            Assert.Equal(hungerAfter, model.Hunger, 4);
        }

        [Fact]
        public void DamageRegenAndFoodClampToTheirBounds()
        {
            SurvivalModel model = Model();
            Assert.Equal(30f, model.ApplyDamage(30f));
            // After 30 damage, health is 70. One second drains hunger to 9, still at or above 8,
            // and regenerates 2, giving 72.
            model.Tick(1f, false, true);                 // hunger 9 >= 8: regenerates
            Assert.Equal(72f, model.Health, 4);
            model.Hunger = 5f;
            model.Tick(1f, false, true);                 // too hungry to regenerate
            Assert.Equal(72f, model.Health, 4);

            // Eating clamps: hunger 5 + 20 stops at the cap of 10, and health 72 + 50 stops at
            // 100.
            Assert.True(model.Eat(new FoodStats { hungerRestore = 20f, healthRestore = 50f }));
            Assert.Equal(10f, model.Hunger);
            Assert.Equal(100f, model.Health);

            // Only the 100 remaining health of the 250 is applied. A dead model neither starves
            // (Tick returns 0) nor eats.
            Assert.Equal(100f, model.ApplyDamage(250f));
            Assert.True(model.IsDead);
            Assert.Equal(0f, model.Tick(5f, false, true));
            Assert.False(model.Eat(new FoodStats { hungerRestore = 5f }));
        }
    }
}
