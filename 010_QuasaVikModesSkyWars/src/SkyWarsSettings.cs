/*
 * Serializable SkyWars tuning, currently just the hunger toggle. Resolve copies a baseline or
 * defaults, applies string overrides against the mode's key list, which is empty, and validates
 * against the core settings; Clone gives callers copies they can keep without sharing the source
 * object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;

namespace QuasaVik.Modes.SkyWars
{
    [Serializable]
    public sealed class SkyWarsSettings : IModeRuntimeSettings
    {
        public bool hungerEnabled;
        public static IReadOnlyList<SettingKey> Keys { get; } = Array.Empty<SettingKey>();

        public SkyWarsSettings Clone() => (SkyWarsSettings)MemberwiseClone();
        public void Validate(MatchSettings core)
        {
            if (core == null) throw new ArgumentNullException(nameof(core));
        }
        public static SkyWarsSettings Resolve(
            SkyWarsSettings baseline, MatchSettings core, IReadOnlyDictionary<string, string> overrides, SettingSource source)
        {
            if (core == null) throw new ArgumentNullException(nameof(core));
            // Cloning keeps the baseline, often a config asset's field, unchanged by the overrides
            // below.
            var result = (baseline ?? new SkyWarsSettings()).Clone();
            if (overrides != null) SettingsOverrides.Apply(overrides, Keys, result, source);
            result.Validate(core);
            return result;
        }
        /// <summary>
        /// Invariant culture keeps the text identical on every machine, for example "hunger=false"
        /// for the defaults.
        /// </summary>
        public string Describe() => string.Format(CultureInfo.InvariantCulture, "hunger={0}", hungerEnabled ? "true" : "false");
    }
}
