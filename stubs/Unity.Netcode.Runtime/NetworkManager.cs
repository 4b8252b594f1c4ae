// Stand-in for Netcode's NetworkManager: the server, host and client roles. A server or host approves
// connections (the approval callback sees the connection payload), keeps the connected clients, raises
// the connection events, owns the messaging, spawning, scene and tick parts, and shuts down at the end
// of the frame Shutdown is called in. Its frame work runs before the game's scripts (receive,
// approvals, scene events, ticks) as the engine's network update stage does. Clients of other
// processes reach it through NetworkTransport, with the messages of NetworkMessaging; a pure client
// is connected once the server has approved and synchronized it, and gives up after the transport's
// connect time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [DefaultExecutionOrder(-32000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public uint? PlayerPrefabHash;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        private struct PendingApproval
        {
            public ulong ClientId;
            public ConnectionApprovalResponse Response;
            public double Deadline;
        }

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public LogLevel LogLevel = LogLevel.Normal;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action OnServerStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        /// <summary>
        /// This stub never raises this event, since no code in the class invokes it; Netcode raises
        /// it when the transport reports a failure.
        /// </summary>
        public event Action OnTransportFailure;
        public event Action<NetworkManager, ConnectionEventData> OnConnectionEvent;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly Dictionary<ulong, NetworkClient> m_ConnectedClients = new Dictionary<ulong, NetworkClient>();
        private readonly List<ulong> m_ConnectedClientIds = new List<ulong>();
        private readonly List<PendingApproval> m_PendingApprovals = new List<PendingApproval>();
        private readonly Dictionary<uint, GameObject> m_Prefabs = new Dictionary<uint, GameObject>();
        private NetworkTransport m_Transport;
        private bool m_ShutdownRequested;
        private double m_ConnectDeadline;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary> The reason the server gave when it disconnected or refused this client. </summary>
        public string DisconnectReason { get; private set; } = string.Empty;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_ConnectedClients;
        public IReadOnlyList<ulong> ConnectedClientsIds => m_ConnectedClientIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSceneManager SceneManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkTickSystem NetworkTickSystem { get; private set; }
        public NetworkTime ServerTime => NetworkTickSystem != null ? NetworkTickSystem.Now : default;
        /// <summary>
        /// This stub returns the same value as ServerTime on every side; in Netcode, a client's
        /// LocalTime runs ahead of ServerTime by an offset taken from the round-trip time.
        /// </summary>
        public NetworkTime LocalTime => ServerTime;

        /// <summary> Maps transport connections to clients (the game reads it through reflection). </summary>
        internal NetworkConnectionManager ConnectionManager { get; } = new NetworkConnectionManager();

        internal NetworkMessaging Messaging { get; private set; }

        /// <summary> The manager outlives scene loads, as the session it runs does. </summary>
        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
            if (transform.parent == null)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        public bool StartServer() => StartRole(true, false);
        public bool StartHost() => StartRole(true, true);
        public bool StartClient() => StartRole(false, true);

        private bool StartRole(bool server, bool client)
        {
            if (IsListening || ShutdownInProgress)
            {
                Log(LogLevel.Normal, "[Netcode] Cannot start while an instance is already running");
                return false;
            }
            m_Transport = NetworkConfig.NetworkTransport;
            if (m_Transport == null)
            {
                Log(LogLevel.Error, "[Netcode] No transport has been selected!");
                return false;
            }
            if (!(server ? m_Transport.StartServer() : m_Transport.StartClient()))
            {
                Log(LogLevel.Error, "[Netcode] The transport failed to start");
                return false;
            }

            Singleton = this;
            m_Transport.Manager = this;
            DisconnectReason = string.Empty;
            IsServer = server;
            IsClient = client;
            IsListening = true;
            LocalClientId = ServerClientId;
            NetworkTickSystem = new NetworkTickSystem(NetworkConfig.TickRate);
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager(this);
            SceneManager = new NetworkSceneManager(this);
            Messaging = new NetworkMessaging(this);
            ConnectionManager.TransportIdToClient.Clear();
            m_Transport.OnTransportEvent += Messaging.OnTransportEvent;
            RegisterPrefabs();
            if (server)
            {
                RpcRouting.Install();
            }

            if (!server)
            {
                m_ConnectDeadline = Time.unscaledTimeAsDouble + m_Transport.ConnectTimeoutSeconds;
                return true;
            }
            if (client)
            {
                HandleConnectionRequest(LocalClientId, NetworkConfig.ConnectionData);
                if (m_ShutdownRequested)
                {
                    ShutdownNow();
                    return false;
                }
            }
            SpawnManager.SpawnSceneObjects(null);
            InvokeEach(OnServerStarted);
            return true;
        }

        /// <summary> Server: runs connection approval for a client that asks to join with `payload`. </summary>
        internal void HandleConnectionRequest(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                response.CreatePlayerObject = false;
                try
                {
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    response.Approved = false;
                    response.Pending = false;
                }
                if (response.Pending)
                {
                    m_PendingApprovals.Add(new PendingApproval
                    {
                        ClientId = clientId,
                        Response = response,
                        Deadline = Time.unscaledTimeAsDouble + NetworkConfig.ClientConnectionBufferTimeout
                    });
                    return;
                }
            }
            ResolveApproval(clientId, response);
        }

        private void ResolveApproval(ulong clientId, ConnectionApprovalResponse response)
        {
            if (!response.Approved)
            {
                RefuseClient(clientId, response.Reason);
                return;
            }
            var client = new NetworkClient { ClientId = clientId };
            m_ConnectedClients[clientId] = client;
            m_ConnectedClientIds.Add(clientId);
            if (clientId == LocalClientId)
            {
                IsConnectedClient = true;
            }
            if (Messaging.IsRemote(clientId))
            {
                Messaging.SendApproval(clientId);
            }
            SpawnManager.OnClientConnected(clientId);
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                GameObject player = Instantiate(NetworkConfig.PlayerPrefab,
                    response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                player.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            }
            if (Messaging.IsRemote(clientId))
            {
                Messaging.SendSynchronized(clientId);
            }
            InvokeEach(OnClientConnectedCallback, clientId);
            RaiseConnectionEvent(ConnectionEvent.ClientConnected, clientId);
        }

        private void RefuseClient(ulong clientId, string reason)
        {
            if (clientId == LocalClientId)
            {
                DisconnectReason = reason ?? string.Empty;
                Log(LogLevel.Normal, "[Netcode] The host's own client was not approved: " + DisconnectReason);
                Shutdown();
                return;
            }
            Messaging.Disconnect(clientId, reason);
        }

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer)
            {
                throw new InvalidOperationException("Only the server can disconnect remote clients");
            }
            if (clientId == ServerClientId)
            {
                Log(LogLevel.Normal, "[Netcode] Disconnecting the local server-host client is not allowed. Use NetworkManager.Shutdown instead.");
                return;
            }
            // A client still waiting for approval is refused and its connection closed as well.
            m_PendingApprovals.RemoveAll(p => p.ClientId == clientId);
            Messaging.Disconnect(clientId, reason);
            OnClientLeft(clientId);
        }

        /// <summary> Server: a remote client's connection closed. </summary>
        internal void OnRemoteClientLost(ulong clientId)
        {
            m_PendingApprovals.RemoveAll(p => p.ClientId == clientId);
            OnClientLeft(clientId);
        }

        /// <summary> Client: the server approved this client as `clientId`, at its time `tick`. </summary>
        internal void OnApproved(ulong clientId, int tick, double tickOffset)
        {
            LocalClientId = clientId;
            NetworkTickSystem.Set(tick, tickOffset);
            m_ConnectDeadline = double.PositiveInfinity;
        }

        /// <summary> Client: every object this client observes has been spawned. </summary>
        internal void OnSynchronized()
        {
            IsConnectedClient = true;
            InvokeEach(OnClientConnectedCallback, LocalClientId);
            RaiseConnectionEvent(ConnectionEvent.ClientConnected, LocalClientId);
        }

        internal void OnDisconnectReason(string reason) => DisconnectReason = reason ?? string.Empty;

        /// <summary> Client: the connection to the server closed or could not be made. </summary>
        internal void OnServerConnectionLost()
        {
            if (!IsConnectedClient)
            {
                if (string.IsNullOrEmpty(DisconnectReason))
                {
                    DisconnectReason = "[Disconnect Event] Failed to connect to server.";
                    Log(LogLevel.Normal, DisconnectReason);
                }
                InvokeEach(OnClientDisconnectCallback, LocalClientId);
                RaiseConnectionEvent(ConnectionEvent.ClientDisconnected, LocalClientId);
            }
            Shutdown();
        }

        /// <summary> Gives every network prefab its hash (from its name) so that both sides name it alike. </summary>
        private void RegisterPrefabs()
        {
            m_Prefabs.Clear();
            var prefabs = new List<GameObject> { NetworkConfig.PlayerPrefab };
            foreach (NetworkPrefabsList list in NetworkConfig.Prefabs.NetworkPrefabsLists)
            {
                if (list != null)
                {
                    prefabs.AddRange(list.PrefabList);
                }
            }
            foreach (GameObject prefab in prefabs)
            {
                NetworkObject networkObject = prefab != null ? prefab.GetComponent<NetworkObject>() : null;
                if (networkObject == null)
                {
                    continue;
                }
                // The hash comes only from the prefab's name. Prefabs with equal names therefore
                // share a hash, and the last one listed replaces the others in m_Prefabs. Netcode
                // instead gives each prefab its GlobalObjectIdHash in the editor, from the asset's
                // identity rather than its name.
                uint hash = 2166136261;
                foreach (char c in prefab.name)
                {
                    hash = (hash ^ c) * 16777619;
                }
                networkObject.GlobalObjectIdHash = hash;
                m_Prefabs[hash] = prefab;
            }
        }

        internal GameObject FindPrefab(uint hash) => m_Prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

        /// <summary> Server: forgets a client that left, hands its objects to the server or despawns them. </summary>
        internal void OnClientLeft(ulong clientId)
        {
            if (!m_ConnectedClients.Remove(clientId))
            {
                return;
            }
            m_ConnectedClientIds.Remove(clientId);
            SpawnManager.OnClientDisconnected(clientId);
            InvokeEach(OnClientDisconnectCallback, clientId);
            RaiseConnectionEvent(ConnectionEvent.ClientDisconnected, clientId);
        }

        /// <summary>
        /// This stub only ever raises ClientConnected and ClientDisconnected; Netcode also raises
        /// PeerConnected and PeerDisconnected on clients when other clients join or leave.
        /// </summary>
        private void RaiseConnectionEvent(ConnectionEvent type, ulong clientId)
        {
            var data = new ConnectionEventData { EventType = type, ClientId = clientId };
            if (OnConnectionEvent == null)
            {
                return;
            }
            foreach (Action<NetworkManager, ConnectionEventData> handler in OnConnectionEvent.GetInvocationList())
            {
                try
                {
                    handler(this, data);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        /// <summary> Stops every role at the end of this frame. </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // This stub never reads discardMessageQueue; in Netcode, a false value lets messages
            // still queued be sent before the shutdown completes.
            if (!IsServer && !IsClient)
            {
                return;
            }
            ShutdownInProgress = true;
            m_ShutdownRequested = true;
        }

        private void ShutdownNow()
        {
            m_ShutdownRequested = false;
            bool wasServer = IsServer;
            bool wasClient = IsClient;
            bool wasHost = IsHost;
            ShutdownInProgress = true;
            if (wasServer)
            {
                foreach (ulong clientId in m_ConnectedClientIds.ToArray())
                {
                    Messaging.Disconnect(clientId, string.Empty);
                    OnClientLeft(clientId);
                }
            }
            else if (IsConnectedClient)
            {
                InvokeEach(OnClientDisconnectCallback, LocalClientId);
                RaiseConnectionEvent(ConnectionEvent.ClientDisconnected, LocalClientId);
            }
            SpawnManager.DespawnAll();
            m_PendingApprovals.Clear();
            CustomMessagingManager.Clear();
            SceneManager.Dispose();
            SpawnManager.Dispose();
            m_Transport.OnTransportEvent -= Messaging.OnTransportEvent;
            m_Transport.Shutdown();
            m_ConnectedClients.Clear();
            m_ConnectedClientIds.Clear();
            IsServer = false;
            IsClient = false;
            IsListening = false;
            IsConnectedClient = false;
            ShutdownInProgress = false;
            if (wasClient)
            {
                InvokeEach(OnClientStopped, wasHost);
            }
            if (wasServer)
            {
                InvokeEach(OnServerStopped, wasHost);
            }
        }

        /// <summary> Receive and tick stage, before the game's Updates. </summary>
        private void Update()
        {
            if (m_ShutdownRequested)
            {
                ShutdownNow();
            }
            if (!IsListening)
            {
                return;
            }
            m_Transport.PollEvents();
            if (!IsServer)
            {
                Messaging.ProcessReceived();
                if (IsListening && !ShutdownInProgress && !IsConnectedClient && Time.unscaledTimeAsDouble >= m_ConnectDeadline)
                {
                    OnServerConnectionLost();
                }
                if (!IsListening || ShutdownInProgress)
                {
                    return;
                }
            }
            UpdatePendingApprovals();
            CustomMessagingManager.ProcessIncoming();
            SceneManager.Update();
            NetworkTickSystem.Advance(Time.unscaledDeltaTime);
        }

        /// <summary> Send stage: dirty network state goes out, a requested shutdown completes. </summary>
        private void LateUpdate()
        {
            if (IsListening && IsServer)
            {
                SpawnManager.SendDirtyState();
            }
            if (m_ShutdownRequested)
            {
                ShutdownNow();
            }
        }

        private void UpdatePendingApprovals()
        {
            for (int i = m_PendingApprovals.Count - 1; i >= 0 && i < m_PendingApprovals.Count; i--)
            {
                PendingApproval pending = m_PendingApprovals[i];
                if (pending.Response.Pending && Time.unscaledTimeAsDouble < pending.Deadline)
                {
                    continue;
                }
                m_PendingApprovals.RemoveAt(i);
                if (pending.Response.Pending)
                {
                    pending.Response.Approved = false;
                }
                ResolveApproval(pending.ClientId, pending.Response);
            }
        }

        private void OnApplicationQuit()
        {
            if (IsServer || IsClient)
            {
                ShutdownNow();
            }
        }

        private void OnDestroy()
        {
            if (IsServer || IsClient)
            {
                ShutdownNow();
            }
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        /// <summary> A warning (Normal) or error (Error) of the netcode, shown when LogLevel lets it through. </summary>
        internal void Log(LogLevel level, string message)
        {
            if (LogLevel > level)
            {
                return;
            }
            if (level >= LogLevel.Error)
            {
                Debug.LogError(message);
            }
            else
            {
                Debug.LogWarning(message);
            }
        }

        internal static void InvokeEach(Action handlers)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        internal static void InvokeEach<T>(Action<T> handlers, T argument)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action<T> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(argument);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }

    /// <summary> The transport connection of each remote client. </summary>
    internal sealed class NetworkConnectionManager
    {
        internal readonly Dictionary<ulong, ulong> TransportIdToClient = new Dictionary<ulong, ulong>();

        internal (ulong, bool) TransportIdToClientId(ulong transportId) =>
            TransportIdToClient.TryGetValue(transportId, out ulong clientId) ? (clientId, true) : (0UL, false);
    }
}
