/*
 * Holds the baseline Survival Games tuning as a Unity asset, a table of string keys through which
 * part of that tuning can be overridden, and the settings object itself. At match setup
 * CreateRuntime passes the asset's baseline, the core match settings and any override strings to
 * Resolve. Resolve copies the baseline, writes overrides into the copy through the key table, then
 * has Validate clamp every field against the match duration. Only the copy is written, so the
 * asset's own settings are left as they were.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;
using UnityEngine;

namespace QuasaVik.Modes.SurvivalGames.Config
{
    [CreateAssetMenu(menuName = "QuasaVik/Modes/Survival Games Config", fileName = "SurvivalGamesConfig")]
    public sealed class SurvivalGamesConfig : ModeSettingsConfig
    {
        /// <summary>
        /// Serialized baseline; CreateRuntime never returns it directly, only a resolved copy of
        /// it.
        /// </summary>
        public SurvivalGamesSettings settings = new SurvivalGamesSettings();

        /// <summary>
        /// Exposes the same key table Resolve applies, so the set of overridable names is defined
        /// once.
        /// </summary>
        public override IReadOnlyList<SettingKey> Keys => SurvivalGamesSettingKeys.All;

        public override IModeRuntimeSettings CreateRuntime(
            MatchSettings core,
            IReadOnlyDictionary<string, string> overrides,
            SettingSource source)
        {
            // A null core makes Resolve throw ArgumentNullException.
            return SurvivalGamesSettings.Resolve(settings, core, overrides, source);
        }
    }

    // Registered setting keys.
    public static class SurvivalGamesSettingKeys
    {
        /// <summary>
        /// Override dictionaries address settings by these names, so the strings, not the field
        /// names, are what external data must match.
        /// </summary>
        public const string GraceSeconds = "graceSeconds";
        public const string DeathmatchReserve = "deathmatchReserve";
        public const string DeathmatchCountdown = "deathmatchCountdown";
        public const string RefillFraction = "refillFraction";
        public const string DeathmatchThreshold = "deathmatchThreshold";
        public const string DeathmatchTeamThreshold = "deathmatchTeamThreshold";
        public const string EndWithoutHumans = "endWithoutHumans";

        /// <summary>
        /// Seven Tunable keys, each setter writing one field of the resolved copy;
        /// chestRefillWarningSeconds and the four zone fields have no key, so they only ever come
        /// from the baseline asset. Values written here are not range-checked until Validate runs
        /// afterwards.
        /// </summary>
        public static IReadOnlyList<SettingKey> All { get; } = new SettingKey[]
        {
            SettingKey<SurvivalGamesSettings>.Float(GraceSeconds, SettingScope.Tunable,
                (settings, value) => settings.gracePeriodSeconds = value),
            SettingKey<SurvivalGamesSettings>.Float(DeathmatchReserve, SettingScope.Tunable,
                (settings, value) => settings.deathmatchReservedSeconds = value),
            SettingKey<SurvivalGamesSettings>.Float(DeathmatchCountdown, SettingScope.Tunable,
                (settings, value) => settings.deathmatchCountdownSeconds = value),
            SettingKey<SurvivalGamesSettings>.Int(DeathmatchThreshold, SettingScope.Tunable,
                (settings, value) => settings.deathmatchPlayerThreshold = value),
            SettingKey<SurvivalGamesSettings>.Float(RefillFraction, SettingScope.Tunable,
                (settings, value) => settings.chestRefillAtFraction = value),
            SettingKey<SurvivalGamesSettings>.Int(DeathmatchTeamThreshold, SettingScope.Tunable,
                (settings, value) => settings.deathmatchTeamThreshold = value),
            SettingKey<SurvivalGamesSettings>.Bool(EndWithoutHumans, SettingScope.Tunable,
                (settings, value) => settings.endWithoutHumans = value),
        };
    }

    [Serializable]
    public sealed class SurvivalGamesSettings : IModeRuntimeSettings
    {
        /// <summary>
        /// Caps the deathmatch reserve at 90% of the match duration and is also the upper bound for
        /// chestRefillAtFraction.
        /// </summary>
        public const float MaxDeathmatchReservedFraction = 0.9f;
        public const float MinZoneRadius = 0.5f;

        public float gracePeriodSeconds = 30f;
        /// <summary>
        /// Range only limits the inspector; Validate clamps to the same 0.1–0.9 span because
        /// override values bypass the inspector.
        /// </summary>
        [Range(0.1f, 0.9f)] public float chestRefillAtFraction = 0.5f;
        public float chestRefillWarningSeconds = 15f;
        public int deathmatchPlayerThreshold = 4;
        public int deathmatchTeamThreshold = 2;
        public float deathmatchReservedSeconds = 180f;
        public float deathmatchCountdownSeconds = 10f;
        public float zoneStartRadius = 40f;
        public float zoneEndRadius = 6f;
        public float zoneShrinkSeconds = 120f;
        public float zoneDamagePerSecond = 4f;
        public bool endWithoutHumans;

        /// <summary>
        /// Every field is a value type, so the shallow copy is fully independent of the source.
        /// </summary>
        public SurvivalGamesSettings Clone()
        {
            return (SurvivalGamesSettings)MemberwiseClone();
        }

        /// <summary>
        /// Repairs values in place instead of throwing, and the order is load-bearing: grace is
        /// bounded by duration, the deathmatch budget by grace, the countdown by the reserve, the
        /// refill warning by the refill fraction, and the end radius by the start radius.
        /// </summary>
        public void Validate(MatchSettings core)
        {
            if (core == null)
                throw new ArgumentNullException(nameof(core));

            // NaN or infinity falls back to 900, a negative duration becomes 0 and then 1, so
            // later bounds never work from a zero duration.
            float duration = Mathf.Max(1f, NonNegative(core.matchDurationSeconds, 900f));
            deathmatchPlayerThreshold = Math.Max(0, deathmatchPlayerThreshold);
            deathmatchTeamThreshold = Math.Max(0, deathmatchTeamThreshold);
            gracePeriodSeconds = Mathf.Clamp(NonNegative(gracePeriodSeconds, 30f), 0f, duration);

            // Example: duration 600 and grace 30 give min(570, 540) = 540, so a 180 s reserve
            // stays; with grace 580 the budget is min(20, 540) = 20 and the reserve drops to 20.
            float deathmatchBudget = Mathf.Min(duration - gracePeriodSeconds,
                duration * MaxDeathmatchReservedFraction);
            deathmatchReservedSeconds = Mathf.Clamp(
                NonNegative(deathmatchReservedSeconds, 180f), 0f, Mathf.Max(0f, deathmatchBudget));
            // The countdown can never be longer than the reserved deathmatch time, and becomes 0
            // when the reserve is 0.
            deathmatchCountdownSeconds = Mathf.Clamp(
                NonNegative(deathmatchCountdownSeconds, 10f), 0f, deathmatchReservedSeconds);
            // NaN becomes 0.5; infinities end up at 0.1 or 0.9 through the clamp.
            chestRefillAtFraction = Mathf.Clamp(
                float.IsNaN(chestRefillAtFraction) ? 0.5f : chestRefillAtFraction,
                0.1f, MaxDeathmatchReservedFraction);
            // Example: duration 100 with fraction 0.1 caps the warning at 10 s, so the default 15
            // becomes 10.
            chestRefillWarningSeconds = Mathf.Clamp(
                NonNegative(chestRefillWarningSeconds, 15f), 0f, duration * chestRefillAtFraction);

            // The start radius is at least 0.5, and the end radius is then capped at the start
            // radius so the zone never grows.
            zoneStartRadius = Mathf.Max(MinZoneRadius, NonNegative(zoneStartRadius, 40f));
            zoneEndRadius = Mathf.Clamp(NonNegative(zoneEndRadius, 6f), 0f, zoneStartRadius);
            // Shrink time and damage only lose negatives and non-finite values; zero is allowed
            // and there is no upper bound.
            zoneShrinkSeconds = NonNegative(zoneShrinkSeconds, 120f);
            zoneDamagePerSecond = NonNegative(zoneDamagePerSecond, 4f);
        }

        /// <summary>
        /// A null baseline resolves from the field defaults and null overrides are skipped.
        /// Validation runs after the overrides, so overridden values get the same clamping, and
        /// each call returns a new object.
        /// </summary>
        public static SurvivalGamesSettings Resolve(
            SurvivalGamesSettings baseline,
            MatchSettings core,
            IReadOnlyDictionary<string, string> overrides,
            SettingSource source)
        {
            if (core == null)
                throw new ArgumentNullException(nameof(core));

            SurvivalGamesSettings resolved = (baseline ?? new SurvivalGamesSettings()).Clone();
            if (overrides != null)
                SettingsOverrides.Apply(overrides, SurvivalGamesSettingKeys.All, resolved, source);
            resolved.Validate(core);
            return resolved;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator on any locale; endWithoutHumans is
        /// not part of the string.
        /// </summary>
        public string Describe()
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "graceSeconds={0} refillFraction={1} refillWarning={2} deathmatchThreshold={3} deathmatchTeamThreshold={4} deathmatchReserve={5} deathmatchCountdown={6} zone={7}->{8}m/{9}s zoneDps={10}",
                gracePeriodSeconds, chestRefillAtFraction, chestRefillWarningSeconds,
                deathmatchPlayerThreshold, deathmatchTeamThreshold,
                deathmatchReservedSeconds, deathmatchCountdownSeconds,
                zoneStartRadius, zoneEndRadius, zoneShrinkSeconds, zoneDamagePerSecond);
        }

        /// <summary>
        /// Non-finite input takes the fallback, but a negative finite value becomes 0, not the
        /// fallback: -5 gives 0, NaN gives the fallback.
        /// </summary>
        static float NonNegative(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(0f, value);
        }
    }
}
