/*
 * Builds the match settings to use. When the bootstrap has server settings, they are cloned and
 * validated. Otherwise the fallback config's settings, or defaults, are cloned, given
 * launch-argument overrides and validated. Launch overrides never reach the server path.
 */
using QuasaVik.Core.Config;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Gameplay.Common
{
    public static class EffectiveMatchSettings
    {
        public static MatchSettings Resolve(MatchConfig fallback)
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap != null && bootstrap.MatchSettings != null)
            {
                var server = bootstrap.MatchSettings.Clone();
                server.Validate();
                return server;
            }

            var settings = (fallback != null && fallback.settings != null
                ? fallback.settings
                : new MatchSettings()).Clone();
            LaunchArguments.Current.ApplyOverrides(settings);
            settings.Validate();
            return settings;
        }
    }
}
