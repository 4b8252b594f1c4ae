using System;
using UnityEngine;

namespace QuasaVik.Core.Config
{
    /// <summary>
    /// The asset holding how hard the world is on a player: health, hunger, and their
    /// drain and regeneration rates.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Config/Survival", fileName = "SurvivalConfig")]
    public sealed class SurvivalConfig : ScriptableObject
    {
        public SurvivalSettings settings = new SurvivalSettings();
    }

    /// <summary>The survival tunables, clamped so no player inherits a NaN on start.</summary>
    [Serializable]
    public sealed class SurvivalSettings
    {
        public float maxHealth = 100f;
        public float maxHunger = 100f;

        public float hungerDrainPerSecond = 0.25f;

        public float sprintHungerMultiplier = 2f;

        public float regenHungerThreshold = 80f;

        public float regenHealthPerSecond = 1f;

        public float starvingDamagePerSecond = 0.5f;

        /// <summary>A shallow copy of these settings.</summary>
        public SurvivalSettings Clone() => (SurvivalSettings)MemberwiseClone();

        /// <summary>Validate a loaded settings asset before gameplay reads it.</summary>
        public void Validate()
        {
            // A maximum of at least 1 keeps later ratios against max from dividing by zero.
            maxHealth = Mathf.Max(1f, ConfigMath.NonNegative(maxHealth, 100f));
            maxHunger = Mathf.Max(1f, ConfigMath.NonNegative(maxHunger, 100f));
            hungerDrainPerSecond = ConfigMath.NonNegative(hungerDrainPerSecond, 0.25f);
            // The multiplier is at least 1, so sprinting never drains hunger slower than walking.
            sprintHungerMultiplier = Mathf.Max(1f, ConfigMath.NonNegative(sprintHungerMultiplier, 2f));
            // maxHunger is validated first, so the regen threshold can be capped to it. Example:
            // threshold 150 with max 100 becomes 100.
            regenHungerThreshold = Mathf.Clamp(ConfigMath.NonNegative(regenHungerThreshold, 80f), 0f, maxHunger);
            regenHealthPerSecond = ConfigMath.NonNegative(regenHealthPerSecond, 1f);
            starvingDamagePerSecond = ConfigMath.NonNegative(starvingDamagePerSecond, 0.5f);
        }
    }
}
