using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Presentation-side facts for one player process. Simulation code asks these questions instead
    /// of testing IsClient/IsServer directly because every listening process is also a NetworkManager.
    /// </summary>
    public static class ClientContext
    {
        public static bool IsDedicatedServer
        {
            get
            {
                // The bootstrap's answer wins. Before the bootstrap exists, the launch line
                // decides.
                GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
                return bootstrap != null ? bootstrap.IsDedicatedServer
                    : LaunchArguments.Current.IsDedicatedServer;
            }
        }

        /// <summary>
        /// Batch mode and a null graphics device both count as headless.
        /// </summary>
        public static bool IsHeadless => Application.isBatchMode
            || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>Production code should create and advance simulation even while its renderer
        /// is disabled, and should create body/cosmetics/start text only when this is true.</summary>
        public static bool ShouldPresent => !IsDedicatedServer && !IsHeadless;

        public static NetworkManager Network
        {
            get
            {
                GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
                // Prefers the bootstrap's manager and falls back to the Singleton, which may be
                // null.
                if (bootstrap != null && bootstrap.NetworkManager != null)
                    return bootstrap.NetworkManager;
                return NetworkManager.Singleton;
            }
        }

        /// <summary>True only when the process listens as a server without its own client.</summary>
        public static bool IsServerOnly
        {
            get
            {
                NetworkManager network = Network;
                // A host is both server and client, so it returns false here.
                return network != null && network.IsServer && !network.IsClient;
            }
        }

        /// <summary>True while this process is a client connected to a server.</summary>
        public static bool IsClientConnected
        {
            get
            {
                NetworkManager network = Network;
                // IsClient is already true while connecting, so IsConnectedClient is required too.
                return network != null && network.IsClient && network.IsConnectedClient;
            }
        }

        /// <summary>The local client id, or ulong.MaxValue when this process is not a client.</summary>
        public static ulong LocalClientId
        {
            get
            {
                NetworkManager network = Network;
                // A process that is not a client gets ulong.MaxValue rather than a default of
                // zero.
                return network != null && network.IsClient ? network.LocalClientId : ulong.MaxValue;
            }
        }

        /// <summary>Authority clock for visual windows; zero while not listening.</summary>
        public static double ServerTime
        {
            get
            {
                NetworkManager network = Network;
                // Returns zero outside a listening session, including before start and after
                // shutdown.
                return network != null && network.IsListening ? network.ServerTime.Time : 0d;
            }
        }
    }
}
