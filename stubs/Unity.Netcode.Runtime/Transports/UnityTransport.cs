// Stand-in for Netcode's UnityTransport component (Unity.Netcode.Transports.UTP): connection data,
// connect attempts and the driver with its three pipelines, made by s_DriverConstructor when one is
// installed. The bytes between processes go over TCP on the connection data's address and port, each
// message framed by its length and the id of the pipeline its delivery selects: a server accepts
// connections (one transport id each), a client makes MaxConnectAttempts attempts ConnectTimeoutMS apart.
// Sockets are read on background threads; their events wait in a queue until the NetworkManager polls
// them on the main thread, held back by the driver's simulator stage where the pipeline has one. Each
// side pings the other on connecting and once a second after; the answer gives the connection's round
// trip, and the first answer completes the connection (its Connect event), as a handshake would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using Unity.Networking.Transport;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Unlike the package's UnityTransport, which sends and receives UDP (or WebSocket) packets
    /// through its NetworkDriver, this one keeps its own TCP sockets and never passes data through
    /// the driver. Here the driver and its pipelines only count bytes, give each frame its pipeline
    /// id and run the receive-side simulator. Relay is not handled, so Protocol always stays
    /// UnityTransport. Connect, Data and Disconnect events reach Netcode only through
    /// RaiseTransportEvent in PollEvents, in the order they were queued.
    /// </summary>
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
        private readonly ConcurrentQueue<(NetworkEvent, ulong, byte, byte[], long)> m_Events = new ConcurrentQueue<(NetworkEvent, ulong, byte, byte[], long)>();
        private readonly Dictionary<ulong, long> m_Rtt = new Dictionary<ulong, long>();
        private const int MaxFrameBytes = 16 * 1024 * 1024;
        // Frame kinds of the transport's own pings and their answers; a message's kind is its pipeline id.
        private const byte Ping = 254;
        private const byte Pong = 255;
        private long m_LastDue;
        private long m_NextPing;
        private ulong m_LastTransportId;
        private int m_Generation;

        public ProtocolType Protocol { get; private set; } = ProtocolType.UnityTransport;
        /// <summary>
        /// Stored but never read here; the package's transport uses it to connect over WebSockets
        /// instead of UDP.
        /// </summary>
        public bool UseWebSockets { get; set; }
        public int ConnectTimeoutMS { get; set; } = 1000;
        public int MaxConnectAttempts { get; set; } = 60;

        /// <summary> Address and port to connect to, and the address a server listens on (the connect address when null). </summary>
        public bool SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string serverListenAddress = null)
        {
            // forceOverrideCommandLineArgs is ignored, since no address or port is ever taken from
            // the command line here. The package's transport can take them from there unless this
            // flag is true.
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
            // The UDP interface passed here opens no socket, because this stub driver ignores it
            // and only keeps settings, pipelines and byte counts. The package's driver binds and
            // sends through its interface.
            driver = NetworkDriver.Create(default(UDPNetworkInterface), transport.GetDefaultNetworkSettings());
            transport.GetDefaultPipelineConfigurations(ref driver,
                out NativeArray<NetworkPipelineStageId> unreliable,
                out NativeArray<NetworkPipelineStageId> unreliableSequenced,
                out NativeArray<NetworkPipelineStageId> reliable);
            unreliableFragmentedPipeline = driver.CreatePipeline(unreliable);
            unreliableSequencedFragmentedPipeline = driver.CreatePipeline(unreliableSequenced);
            reliableSequencedPipeline = driver.CreatePipeline(reliable);
        }

        /// <summary> Milliseconds of the last ping answered on a client's connection (on a client: the server's). </summary>
        public override ulong GetCurrentRtt(ulong clientId)
        {
            ulong transportId = clientId;
            if (Manager != null && Manager.IsServer && !Manager.Messaging.TryGetTransportId(clientId, out transportId))
            {
                return 0;
            }
            return m_Rtt.TryGetValue(transportId, out long rtt) ? (ulong)rtt : 0;
        }

        private NetworkPipeline SelectSendPipeline(NetworkDelivery delivery) => delivery switch
        {
            NetworkDelivery.Unreliable => m_UnreliableFragmented,
            NetworkDelivery.UnreliableSequenced => m_UnreliableSequencedFragmented,
            _ => m_ReliableSequenced
        };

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
                    Enqueue(NetworkEvent.Disconnect, NetworkManager.ServerClientId, 0, Array.Empty<byte>(), 0);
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
            Write(transportId, Ping, BitConverter.GetBytes(Stopwatch.GetTimestamp()));
            StartThread(() =>
            {
                try
                {
                    Stream stream = client.GetStream();
                    var header = new byte[5];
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
                        // Pings go as the reliable pipeline's traffic, whose acknowledgements time the round trip.
                        byte kind = header[4];
                        if (!m_Driver.SimulateReceive(kind >= Ping ? m_ReliableSequenced : new NetworkPipeline { Id = kind }, out int delayMs))
                        {
                            continue;
                        }
                        // A connection closed on this side is read until the peer closes too, its data dropped.
                        lock (m_Connections)
                        {
                            if (m_Connections.TryGetValue(transportId, out TcpClient current) && current == client)
                            {
                                Enqueue(NetworkEvent.Data, transportId, kind, frame, delayMs);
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
                    Enqueue(NetworkEvent.Disconnect, transportId, 0, Array.Empty<byte>(), 0);
                }
            });
        }

        /// <summary> Queues an event due `delayMs` from now, never before the events queued earlier. </summary>
        private void Enqueue(NetworkEvent type, ulong transportId, byte kind, byte[] payload, int delayMs)
        {
            lock (m_Events)
            {
                m_LastDue = Math.Max(m_LastDue, Stopwatch.GetTimestamp() + delayMs * Stopwatch.Frequency / 1000);
                m_Events.Enqueue((type, transportId, kind, payload, m_LastDue));
            }
        }

        /// <summary> Raises every event due (main thread): pings are answered, answers give the round trip. </summary>
        internal override void PollEvents()
        {
            long now = Stopwatch.GetTimestamp();
            if (now >= m_NextPing)
            {
                m_NextPing = now + Stopwatch.Frequency;
                ulong[] transportIds;
                lock (m_Connections)
                {
                    transportIds = new List<ulong>(m_Connections.Keys).ToArray();
                }
                foreach (ulong transportId in transportIds)
                {
                    Write(transportId, Ping, BitConverter.GetBytes(now));
                }
            }
            while (m_Events.TryPeek(out (NetworkEvent type, ulong transportId, byte kind, byte[] payload, long due) item)
                && item.due <= now && m_Events.TryDequeue(out item))
            {
                if (item.kind == Ping)
                {
                    Write(item.transportId, Pong, item.payload);
                }
                else if (item.kind == Pong && item.payload.Length == 8)
                {
                    bool connected = m_Rtt.ContainsKey(item.transportId);
                    m_Rtt[item.transportId] = (now - BitConverter.ToInt64(item.payload, 0)) * 1000 / Stopwatch.Frequency;
                    if (!connected)
                    {
                        RaiseTransportEvent(NetworkEvent.Connect, item.transportId, new ArraySegment<byte>(item.payload, 0, 0), UnityEngine.Time.realtimeSinceStartup);
                    }
                }
                else
                {
                    if (item.type == NetworkEvent.Disconnect)
                    {
                        m_Rtt.Remove(item.transportId);
                    }
                    RaiseTransportEvent(item.type, item.transportId, new ArraySegment<byte>(item.payload), UnityEngine.Time.realtimeSinceStartup);
                }
            }
        }

        internal override void Send(ulong transportId, byte[] frame, NetworkDelivery delivery) =>
            Write(transportId, (byte)SelectSendPipeline(delivery).Id, frame);

        private void Write(ulong transportId, byte kind, byte[] frame)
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
                    stream.WriteByte(kind);
                    stream.Write(frame);
                }
                m_Driver.CountSent(frame.Length + 5);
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
                m_Rtt.Clear();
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
            m_Rtt.Remove(transportId);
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
