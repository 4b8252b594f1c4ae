/*
 * Editor asset holding baseline SkyWars settings; CreateRuntime hands them, with the core settings
 * and overrides, to SkyWarsSettings.Resolve, which works on a copy, so the asset's own values stay
 * unchanged.
 */
using System.Collections.Generic;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;
using UnityEngine;

namespace QuasaVik.Modes.SkyWars
{
    [CreateAssetMenu(menuName = "QuasaVik/Modes/SkyWars Config", fileName = "SkyWarsConfig")]
    public sealed class SkyWarsConfig : ModeSettingsConfig
    {
        public SkyWarsSettings settings = new SkyWarsSettings();

        public override IReadOnlyList<SettingKey> Keys => SkyWarsSettings.Keys;

        public override IModeRuntimeSettings CreateRuntime(
            MatchSettings core, IReadOnlyDictionary<string, string> overrides, SettingSource source)
            => SkyWarsSettings.Resolve(settings, core, overrides, source);
    }
}
