using System;
using System.Globalization;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Online
{
    /// <summary>
    /// The backend origins (Config/BackendSettings.json). The launcher's -backend (already held to
    /// https, or http on loopback) wins; otherwise a development process uses its own origin.
    /// </summary>
    public sealed class BackendSettings : ScriptableObject
    {
        [SerializeField]
        [Tooltip("The production backend origin.")]
        string productionUrl = "https://api.backend.example";

        [SerializeField]
        [Tooltip("The backend a development process uses without -backend.")]
        string developmentUrl = "https://api.backend.example";

        public Uri Resolve(LaunchArguments args, bool developmentProcess)
        {
            if (args != null && args.BackendUrl != null) return args.BackendUrl;
            return new Uri(developmentProcess && !string.IsNullOrEmpty(developmentUrl) ? developmentUrl : productionUrl);
        }

        /// <summary>scheme://host:port in lowercase with the port written out, e.g. https://api.backend.example:443.</summary>
        public static string NormalizeOrigin(Uri url)
        {
            if (url == null || !url.IsAbsoluteUri) return null;
            return url.Scheme.ToLowerInvariant() + "://" + url.IdnHost.ToLowerInvariant() + ":"
                + url.Port.ToString(CultureInfo.InvariantCulture);
        }
    }
}
