using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// Copy-on-load + launch-argument dev overrides for CombatConfig. Overrides
    /// go onto a clone, so the shared config asset is never mutated.
    /// </summary>
    public static class CombatSettingsSource
    {
        private const string LogCategory = "Combat";
        private static bool s_Logged;

        /// <summary>Clone + launch-arg overrides with the process-wide
        /// launch arguments.</summary>
        public static CombatSettings Create(CombatConfig config)
            => Create(config, LaunchArguments.Current);

        /// <summary>Clone the configured settings (or defaults), apply the
        /// launch-argument overrides and validate; logs the overridden
        /// values once.</summary>
        public static CombatSettings Create(CombatConfig config, LaunchArguments args)
        {
            // A clone is taken so the overrides below never write into the shared config asset;
            // with no config or settings, built-in defaults are used.
            var settings = config != null && config.settings != null
                ? config.settings.Clone() : new CombatSettings();
            // A null argument set applies no overrides and leaves count at 0.
            int count = args != null ? args.ApplyCombatOverrides(settings) : 0;
            // Validate runs after the overrides, so override values pass through the same checks
            // as configured ones.
            settings.Validate();
            // The override summary is logged once per session; later Create calls with overrides
            // stay silent.
            if (count > 0 && !s_Logged)
            {
                s_Logged = true;
                GqLog.Info(LogCategory,
                    string.Format(CultureInfo.InvariantCulture,
                        "Dev overrides window={0:0.###} rewind={1:0.###} knockbackScale={2:0.###}",
                        settings.damageWindowSeconds, settings.maxRewindSeconds,
                        settings.knockbackScale));
            }
            return settings;
        }

        /// <summary>
        /// Resetting the flag at SubsystemRegistration lets the next play session log its overrides
        /// again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => s_Logged = false;
    }
}
