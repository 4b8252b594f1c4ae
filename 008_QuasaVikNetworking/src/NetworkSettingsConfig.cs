/*
 * Editable Unity asset holding the default network endpoint, tick rate, protocol version and
 * connect timeout; the Effective properties turn out-of-range or empty inspector values into
 * usable ones.
 */
using System;
using UnityEngine;

namespace QuasaVik.Networking
{
    [CreateAssetMenu(menuName = "QuasaVik/Config/Network", fileName = "NetworkSettingsConfig")]
    public sealed class NetworkSettingsConfig : ScriptableObject
    {
        public const int MinTickRate = 10;
        public const int MaxTickRate = 128;

        public ushort defaultPort = 7777;
        public string defaultAddress = "127.0.0.1";
        public int tickRate = 128;
        public int protocolVersion = 6;
        public float clientConnectTimeoutSeconds = 10f;

        /// <summary>
        /// For example, 200 becomes 128 and 0 becomes 10.
        /// </summary>
        public int EffectiveTickRate => Mathf.Clamp(tickRate, MinTickRate, MaxTickRate);
        /// <summary>
        /// Mathf.Clamp would return NaN unchanged, so NaN is mapped to 10 s explicitly; infinity
        /// clamps to 120.
        /// </summary>
        public float EffectiveConnectTimeoutSeconds =>
            !float.IsNaN(clientConnectTimeoutSeconds)
                ? Mathf.Clamp(clientConnectTimeoutSeconds, 1f, 120f)
                : 10f;
        public string EffectiveDefaultAddress => !string.IsNullOrWhiteSpace(defaultAddress)
            ? defaultAddress.Trim()
            : "127.0.0.1";
        /// <summary>
        /// Port 0 is replaced by 7777.
        /// </summary>
        public ushort EffectiveDefaultPort => defaultPort != 0 ? defaultPort : (ushort)7777;
    }
}
