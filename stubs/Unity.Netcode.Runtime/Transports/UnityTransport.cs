// Stand-in for Netcode's UnityTransport component (Unity.Netcode.Transports.UTP): connection data,
// connect attempts and the driver with its three pipelines, made by s_DriverConstructor when one is
// installed. A socket to other processes is not built, so the driver carries no bytes, a server
// listens for no one outside the process and a client reaches no server.
using System.Net;
using Unity.Collections;
using Unity.Networking.Transport;

namespace Unity.Netcode.Transports.UTP
{
    public interface INetworkStreamDriverConstructor
    {
        void CreateDriver(UnityTransport transport, out NetworkDriver driver,
            out NetworkPipeline unreliableFragmentedPipeline,
            out NetworkPipeline unreliableSequencedFragmentedPipeline,
            out NetworkPipeline reliableSequencedPipeline);
    }

    public class UnityTransport : NetworkTransport, INetworkStreamDriverConstructor
    {
        public enum ProtocolType
        {
            UnityTransport,
            RelayUnityTransport
        }

        public static INetworkStreamDriverConstructor s_DriverConstructor;

        private string m_Address = "127.0.0.1";
        private string m_ListenAddress;
        private NetworkDriver m_Driver;
        private NetworkPipeline m_UnreliableFragmented;
        private NetworkPipeline m_UnreliableSequencedFragmented;
        private NetworkPipeline m_ReliableSequenced;

        public ProtocolType Protocol { get; private set; } = ProtocolType.UnityTransport;
        public bool UseWebSockets { get; set; }
        public int ConnectTimeoutMS { get; set; } = 1000;
        public int MaxConnectAttempts { get; set; } = 60;

        /// <summary> Address and port to connect to, and the address a server listens on (the connect address when null). </summary>
        public bool SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string serverListenAddress = null)
        {
            m_Address = ipv4Address;
            m_ListenAddress = serverListenAddress;
            return IPAddress.TryParse(ipv4Address, out _);
        }

        public ref NetworkDriver GetNetworkDriver() => ref m_Driver;

        public NetworkSettings GetDefaultNetworkSettings() => new NetworkSettings(Allocator.Temp);

        public void GetDefaultPipelineConfigurations(ref NetworkDriver driver,
            out NativeArray<NetworkPipelineStageId> unreliableFragmentedPipelineStages,
            out NativeArray<NetworkPipelineStageId> unreliableSequencedFragmentedPipelineStages,
            out NativeArray<NetworkPipelineStageId> reliableSequencedPipelineStages)
        {
            unreliableFragmentedPipelineStages = Stages(NetworkPipelineStageId.Get<FragmentationPipelineStage>());
            unreliableSequencedFragmentedPipelineStages = Stages(
                NetworkPipelineStageId.Get<FragmentationPipelineStage>(),
                NetworkPipelineStageId.Get<UnreliableSequencedPipelineStage>());
            reliableSequencedPipelineStages = Stages(NetworkPipelineStageId.Get<ReliableSequencedPipelineStage>());
        }

        private static NativeArray<NetworkPipelineStageId> Stages(params NetworkPipelineStageId[] ids)
        {
            var stages = new NativeArray<NetworkPipelineStageId>(ids.Length, Allocator.Temp);
            for (int i = 0; i < ids.Length; i++)
            {
                stages[i] = ids[i];
            }
            return stages;
        }

        public void CreateDriver(UnityTransport transport, out NetworkDriver driver,
            out NetworkPipeline unreliableFragmentedPipeline,
            out NetworkPipeline unreliableSequencedFragmentedPipeline,
            out NetworkPipeline reliableSequencedPipeline)
        {
            driver = NetworkDriver.Create(default(UDPNetworkInterface), transport.GetDefaultNetworkSettings());
            transport.GetDefaultPipelineConfigurations(ref driver,
                out NativeArray<NetworkPipelineStageId> unreliable,
                out NativeArray<NetworkPipelineStageId> unreliableSequenced,
                out NativeArray<NetworkPipelineStageId> reliable);
            unreliableFragmentedPipeline = driver.CreatePipeline(unreliable);
            unreliableSequencedFragmentedPipeline = driver.CreatePipeline(unreliableSequenced);
            reliableSequencedPipeline = driver.CreatePipeline(reliable);
        }

        public override ulong GetCurrentRtt(ulong clientId) => 0;

        internal override double ConnectTimeoutSeconds => ConnectTimeoutMS * (double)MaxConnectAttempts / 1000.0;

        private bool CreateDriver()
        {
            (s_DriverConstructor ?? this).CreateDriver(this, out m_Driver,
                out m_UnreliableFragmented, out m_UnreliableSequencedFragmented, out m_ReliableSequenced);
            return m_Driver.IsCreated;
        }

        internal override bool StartServer() => IPAddress.TryParse(m_ListenAddress ?? m_Address, out _) && CreateDriver();
        internal override bool StartClient() => IPAddress.TryParse(m_Address, out _) && CreateDriver();

        internal override void Shutdown()
        {
            m_Driver.Dispose();
            m_Driver = default;
        }

        internal override void SendNamedMessage(ulong clientId, string name, byte[] payload)
        {
        }

        internal override void DisconnectRemoteClient(ulong clientId, string reason)
        {
        }
    }
}
