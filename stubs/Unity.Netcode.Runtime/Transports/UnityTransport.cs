// Stand-in for Netcode's UnityTransport component (Unity.Netcode.Transports.UTP): connection data,
// connect attempts and the driver with its three pipelines, made by s_DriverConstructor when one is
// installed. The bytes between processes go over TCP on the connection data's address and port, each
// message framed by its length: a server accepts connections (one transport id each), a client makes
// MaxConnectAttempts attempts ConnectTimeoutMS apart. Sockets are read on background threads; their
// events wait in a queue until the NetworkManager polls them on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
        private ushort m_Port;
        private TcpListener m_Listener;
        private readonly Dictionary<ulong, TcpClient> m_Connections = new Dictionary<ulong, TcpClient>();
        private readonly ConcurrentQueue<(NetworkEvent, ulong, byte[])> m_Events = new ConcurrentQueue<(NetworkEvent, ulong, byte[])>();
        private const int MaxFrameBytes = 16 * 1024 * 1024;
        private ulong m_LastTransportId;
        private int m_Generation;

        public ProtocolType Protocol { get; private set; } = ProtocolType.UnityTransport;
        public bool UseWebSockets { get; set; }
        public int ConnectTimeoutMS { get; set; } = 1000;
        public int MaxConnectAttempts { get; set; } = 60;

        /// <summary> Address and port to connect to, and the address a server listens on (the connect address when null). </summary>
        public bool SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string serverListenAddress = null)
        {
            m_Address = ipv4Address;
            m_Port = port;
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

        internal override bool StartServer()
        {
            if (!IPAddress.TryParse(m_ListenAddress ?? m_Address, out IPAddress address) || !CreateDriver())
            {
                return false;
            }
            try
            {
                m_Listener = new TcpListener(address, m_Port);
                m_Listener.Start();
            }
            catch (SocketException exception)
            {
                UnityEngine.Debug.LogError("[Netcode] Cannot listen on " + address + ":" + m_Port + ": " + exception.Message);
                m_Listener = null;
                return false;
            }
            TcpListener listener = m_Listener;
            int generation = m_Generation;
            StartThread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        Accept(client, Interlocked.Increment(ref m_LastTransportId), generation);
                    }
                }
                catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                }
            });
            return true;
        }

        internal override bool StartClient()
        {
            if (!IPAddress.TryParse(m_Address, out IPAddress address) || !CreateDriver())
            {
                return false;
            }
            int generation = m_Generation;
            StartThread(() =>
            {
                for (int attempt = 0; attempt < Math.Max(1, MaxConnectAttempts) && generation == m_Generation; attempt++)
                {
                    var client = new TcpClient(address.AddressFamily) { NoDelay = true };
                    try
                    {
                        if (client.ConnectAsync(address, m_Port).Wait(Math.Max(1, ConnectTimeoutMS)))
                        {
                            Accept(client, NetworkManager.ServerClientId, generation);
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                        Thread.Sleep(Math.Max(1, ConnectTimeoutMS));
                    }
                    client.Dispose();
                }
                if (generation == m_Generation)
                {
                    m_Events.Enqueue((NetworkEvent.Disconnect, NetworkManager.ServerClientId, Array.Empty<byte>()));
                }
            });
            return true;
        }

        private static void StartThread(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        /// <summary> Keeps an open connection, raises its Connect event and reads its frames until it closes. </summary>
        private void Accept(TcpClient client, ulong transportId, int generation)
        {
            lock (m_Connections)
            {
                if (generation != m_Generation)
                {
                    client.Dispose();
                    return;
                }
                m_Connections[transportId] = client;
            }
            m_Events.Enqueue((NetworkEvent.Connect, transportId, Array.Empty<byte>()));
            StartThread(() =>
            {
                try
                {
                    Stream stream = client.GetStream();
                    var header = new byte[4];
                    while (true)
                    {
                        stream.ReadExactly(header);
                        int length = BitConverter.ToInt32(header, 0);
                        if (length < 0 || length > MaxFrameBytes)
                        {
                            break;
                        }
                        var frame = new byte[length];
                        stream.ReadExactly(frame);
                        m_Driver.CountReceived(frame.Length + header.Length);
                        // A connection closed on this side is read until the peer closes too, its data dropped.
                        lock (m_Connections)
                        {
                            if (m_Connections.TryGetValue(transportId, out TcpClient current) && current == client)
                            {
                                m_Events.Enqueue((NetworkEvent.Data, transportId, frame));
                            }
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException || exception is OverflowException)
                {
                }
                bool known;
                lock (m_Connections)
                {
                    known = m_Connections.TryGetValue(transportId, out TcpClient current) && current == client && m_Connections.Remove(transportId);
                }
                client.Dispose();
                if (known)
                {
                    m_Events.Enqueue((NetworkEvent.Disconnect, transportId, Array.Empty<byte>()));
                }
            });
        }

        /// <summary> Raises every event received since the last poll (main thread). </summary>
        internal override void PollEvents()
        {
            while (m_Events.TryDequeue(out (NetworkEvent type, ulong transportId, byte[] payload) item))
            {
                RaiseTransportEvent(item.type, item.transportId, new ArraySegment<byte>(item.payload), UnityEngine.Time.realtimeSinceStartup);
            }
        }

        internal override void Send(ulong transportId, byte[] frame)
        {
            TcpClient client;
            lock (m_Connections)
            {
                if (!m_Connections.TryGetValue(transportId, out client))
                {
                    return;
                }
            }
            try
            {
                lock (client)
                {
                    Stream stream = client.GetStream();
                    stream.Write(BitConverter.GetBytes(frame.Length));
                    stream.Write(frame);
                }
                m_Driver.CountSent(frame.Length + 4);
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
            }
        }

        internal override void Shutdown()
        {
            lock (m_Connections)
            {
                m_Generation++;
                foreach (TcpClient client in m_Connections.Values)
                {
                    CloseSending(client);
                }
                m_Connections.Clear();
                m_Events.Clear();
            }
            m_Listener?.Stop();
            m_Listener = null;
            m_Driver.Dispose();
            m_Driver = default;
        }

        /// <summary> Closes a connection after what was sent on it; no Disconnect event is raised for it here. </summary>
        public override void DisconnectRemoteClient(ulong transportId)
        {
            TcpClient client;
            lock (m_Connections)
            {
                if (!m_Connections.Remove(transportId, out client))
                {
                    return;
                }
            }
            CloseSending(client);
        }

        /// <summary> Ends the sending side; the reading thread disposes the socket once the peer has closed its side. </summary>
        private static void CloseSending(TcpClient client)
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
            }
        }
    }
}
