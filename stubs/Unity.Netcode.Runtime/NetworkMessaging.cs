// Stand-in for Netcode's message layer between a server and the clients of other processes (not a Unity
// API). A client asks to join with its connection payload; the approved client gets its id, the server's
// time and active scene, then every object it observes (prefab or scene object, owner, network variables), and
// a last message that ends its synchronization. After that the server sends spawns, despawns, owner
// changes, changed network variables, NetworkTransform states, scene loads, RPCs and named messages;
// a client sends named messages and its scene loads' completion. A client applies what it receives in
// order, holding the rest while a scene it needs is still loading.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using EngineSceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Unity.Netcode
{
    internal enum MessageType : byte
    {
        ConnectionRequest,
        ConnectionApproved,
        Synchronized,
        Disconnect,
        Named,
        SceneLoad,
        SceneLoaded,
        Spawn,
        Despawn,
        Ownership,
        Variable,
        Transform,
        Rpc
    }

    internal sealed class NetworkMessaging
    {
        private readonly NetworkManager m_Manager;
        private readonly Dictionary<ulong, ulong> m_ClientToTransport = new Dictionary<ulong, ulong>();
        private readonly Queue<byte[]> m_Received = new Queue<byte[]>();
        private ulong m_LastClientId;

        internal NetworkMessaging(NetworkManager manager)
        {
            m_Manager = manager;
        }

        private NetworkTransport Transport => m_Manager.NetworkConfig.NetworkTransport;
        private Dictionary<ulong, ulong> TransportToClient => m_Manager.ConnectionManager.TransportIdToClient;

        /// <summary> A client of another process (server side). </summary>
        internal bool IsRemote(ulong clientId) => m_ClientToTransport.ContainsKey(clientId);

        internal bool TryGetTransportId(ulong clientId, out ulong transportId) => m_ClientToTransport.TryGetValue(clientId, out transportId);

        internal static FastBufferWriter Begin(MessageType type)
        {
            var writer = new FastBufferWriter(256, Allocator.Temp, int.MaxValue);
            writer.WriteByteSafe((byte)type);
            return writer;
        }

        /// <summary> Writes what `write` writes, after its length (i32). </summary>
        internal static void WriteBlob(FastBufferWriter writer, Action<FastBufferWriter> write)
        {
            int start = writer.Position;
            writer.WriteUnmanaged(0);
            write(writer);
            int end = writer.Position;
            writer.Seek(start);
            writer.WriteUnmanaged(end - start - 4);
            writer.Seek(end);
        }

        internal static void WriteBlob(FastBufferWriter writer, byte[] bytes)
        {
            writer.WriteUnmanaged(bytes.Length);
            writer.WriteBytes(bytes);
        }

        internal static byte[] ReadBlob(FastBufferReader reader)
        {
            reader.ReadUnmanaged(out int length);
            if (length < 0)
            {
                return null;
            }
            var bytes = new byte[length];
            reader.ReadBytes(bytes);
            return bytes;
        }

        /// <summary> Sends the message to a remote client (server) or to the server (client), and disposes the writer. </summary>
        internal void Send(ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] frame = writer.WrittenBytes.ToArray();
            writer.Dispose();
            Send(clientId, frame, delivery);
        }

        internal void Send(ulong clientId, byte[] frame, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_Manager.IsServer)
            {
                Transport.Send(NetworkManager.ServerClientId, frame, delivery);
            }
            else if (m_ClientToTransport.TryGetValue(clientId, out ulong transportId))
            {
                Transport.Send(transportId, frame, delivery);
            }
        }

        /// <summary> Sends the message to every remote client in `clientIds`, and disposes the writer. </summary>
        internal void SendToRemotes(IEnumerable<ulong> clientIds, FastBufferWriter writer)
        {
            byte[] frame = writer.WrittenBytes.ToArray();
            writer.Dispose();
            foreach (ulong clientId in clientIds)
            {
                Send(clientId, frame);
            }
        }

        /// <summary>
        /// The name itself goes on the wire here, whereas Netcode's named messages carry a hash of
        /// the name.
        /// </summary>
        internal void SendNamed(ulong clientId, string name, byte[] payload, NetworkDelivery delivery)
        {
            FastBufferWriter writer = Begin(MessageType.Named);
            writer.WriteValueSafe(name);
            WriteBlob(writer, payload);
            Send(clientId, writer, delivery);
        }

        /// <summary> Tells a remote client why it leaves, then closes its connection. </summary>
        internal void Disconnect(ulong clientId, string reason)
        {
            if (!m_ClientToTransport.TryGetValue(clientId, out ulong transportId))
            {
                return;
            }
            FastBufferWriter writer = Begin(MessageType.Disconnect);
            writer.WriteValueSafe(reason ?? string.Empty);
            Send(clientId, writer);
            m_ClientToTransport.Remove(clientId);
            TransportToClient.Remove(transportId);
            Transport.DisconnectRemoteClient(transportId);
        }

        internal void OnTransportEvent(NetworkEvent type, ulong transportId, ArraySegment<byte> payload, float receiveTime)
        {
            if (m_Manager.IsServer)
            {
                OnServerEvent(type, transportId, payload);
                return;
            }
            switch (type)
            {
                case NetworkEvent.Connect:
                    FastBufferWriter writer = Begin(MessageType.ConnectionRequest);
                    WriteBlob(writer, m_Manager.NetworkConfig.ConnectionData ?? Array.Empty<byte>());
                    Send(NetworkManager.ServerClientId, writer);
                    break;
                case NetworkEvent.Data:
                    m_Received.Enqueue(payload.ToArray());
                    break;
                case NetworkEvent.Disconnect:
                    m_Received.Enqueue(null);
                    break;
            }
        }

        private void OnServerEvent(NetworkEvent type, ulong transportId, ArraySegment<byte> payload)
        {
            if (type == NetworkEvent.Disconnect)
            {
                if (TransportToClient.Remove(transportId, out ulong leaving))
                {
                    m_ClientToTransport.Remove(leaving);
                    m_Manager.OnRemoteClientLost(leaving);
                }
                return;
            }
            if (type != NetworkEvent.Data || payload.Count == 0)
            {
                return;
            }
            var reader = new FastBufferReader(payload);
            reader.ReadByteSafe(out byte kind);
            bool known = TransportToClient.TryGetValue(transportId, out ulong clientId);
            try
            {
                if ((MessageType)kind == MessageType.ConnectionRequest && !known)
                {
                    clientId = ++m_LastClientId;
                    TransportToClient[transportId] = clientId;
                    m_ClientToTransport[clientId] = transportId;
                    m_Manager.HandleConnectionRequest(clientId, ReadBlob(reader) ?? Array.Empty<byte>());
                }
                else if (known && m_Manager.ConnectedClients.ContainsKey(clientId))
                {
                    switch ((MessageType)kind)
                    {
                        case MessageType.Named:
                            reader.ReadValueSafe(out string name);
                            m_Manager.CustomMessagingManager.Receive(name, clientId, ReadBlob(reader));
                            break;
                        case MessageType.SceneLoaded:
                            reader.ReadValueSafe(out string scene);
                            m_Manager.SceneManager.OnClientLoaded(clientId, scene);
                            break;
                    }
                }
            }
            catch (OverflowException)
            {
                m_Manager.Log(LogLevel.Normal, "[Netcode] A malformed message from client " + clientId + " was dropped");
            }
        }

        /// <summary> Server: what a newly approved remote client is told before its callbacks run. </summary>
        internal void SendApproval(ulong clientId)
        {
            FastBufferWriter writer = Begin(MessageType.ConnectionApproved);
            writer.WriteUnmanaged(clientId);
            NetworkTime now = m_Manager.ServerTime;
            writer.WriteUnmanaged(now.Tick);
            writer.WriteUnmanaged(now.TickOffset);
            // Only the active scene goes to a joining client here, while Netcode's scene
            // management synchronizes every scene it has loaded.
            var scenes = new List<string>();
            Scene active = EngineSceneManager.GetActiveScene();
            if (active.IsValid() && !string.IsNullOrEmpty(active.name))
            {
                scenes.Add(active.name);
            }
            writer.WriteUnmanaged(scenes.Count);
            foreach (string scene in scenes)
            {
                writer.WriteValueSafe(scene);
            }
            Send(clientId, writer);
        }

        internal void SendSynchronized(ulong clientId) => Send(clientId, Begin(MessageType.Synchronized));

        /// <summary> Server: the object as a client that starts to observe it creates it. </summary>
        internal void SendSpawn(NetworkObject networkObject, ulong clientId)
        {
            if (!IsRemote(clientId))
            {
                return;
            }
            FastBufferWriter writer = Begin(MessageType.Spawn);
            writer.WriteUnmanaged(networkObject.NetworkObjectId);
            writer.WriteUnmanaged(networkObject.OwnerClientId);
            writer.WriteUnmanaged(networkObject.IsPlayerObject);
            writer.WriteUnmanaged(networkObject.IsSceneObject);
            if (networkObject.IsSceneObject)
            {
                writer.WriteValueSafe(networkObject.gameObject.scene.name ?? string.Empty);
                writer.WriteUnmanaged(networkObject.SceneIndex);
            }
            else
            {
                writer.WriteUnmanaged(networkObject.GlobalObjectIdHash);
            }
            writer.WriteUnmanaged(networkObject.transform.position);
            writer.WriteUnmanaged(networkObject.transform.rotation);
            NetworkBehaviour[] behaviours = networkObject.Behaviours;
            writer.WriteUnmanaged(behaviours.Length);
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                IReadOnlyList<NetworkVariableBase> variables = behaviour.Variables;
                writer.WriteUnmanaged(variables.Count);
                foreach (NetworkVariableBase variable in variables)
                {
                    if (variable.CanClientRead(clientId))
                    {
                        WriteBlob(writer, variable.WriteField);
                    }
                    else
                    {
                        writer.WriteUnmanaged(-1);
                    }
                }
            }
            Send(clientId, writer);
        }

        internal void SendDespawn(NetworkObject networkObject, ulong clientId, bool destroy)
        {
            FastBufferWriter writer = Begin(MessageType.Despawn);
            writer.WriteUnmanaged(networkObject.NetworkObjectId);
            writer.WriteUnmanaged(destroy);
            Send(clientId, writer);
        }

        internal void SendOwnership(NetworkObject networkObject)
        {
            FastBufferWriter writer = Begin(MessageType.Ownership);
            writer.WriteUnmanaged(networkObject.NetworkObjectId);
            writer.WriteUnmanaged(networkObject.OwnerClientId);
            SendToRemotes(networkObject.Observers, writer);
        }

        internal void SendVariable(NetworkObject networkObject, int behaviourIndex, int variableIndex, NetworkVariableBase variable)
        {
            var readers = new List<ulong>();
            foreach (ulong clientId in networkObject.Observers)
            {
                if (IsRemote(clientId) && variable.CanClientRead(clientId))
                {
                    readers.Add(clientId);
                }
            }
            if (readers.Count == 0)
            {
                return;
            }
            FastBufferWriter writer = Begin(MessageType.Variable);
            writer.WriteUnmanaged(networkObject.NetworkObjectId);
            writer.WriteUnmanaged(behaviourIndex);
            writer.WriteUnmanaged(variableIndex);
            WriteBlob(writer, variable.WriteDelta);
            SendToRemotes(readers, writer);
        }

        internal void SendTransform(NetworkObject networkObject, int behaviourIndex, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            FastBufferWriter writer = Begin(MessageType.Transform);
            writer.WriteUnmanaged(networkObject.NetworkObjectId);
            writer.WriteUnmanaged(behaviourIndex);
            writer.WriteUnmanaged(position);
            writer.WriteUnmanaged(rotation);
            writer.WriteUnmanaged(scale);
            SendToRemotes(networkObject.Observers, writer);
        }

        internal void SendSceneLoad(string sceneName, LoadSceneMode mode)
        {
            FastBufferWriter writer = Begin(MessageType.SceneLoad);
            writer.WriteValueSafe(sceneName);
            writer.WriteUnmanaged((int)mode);
            SendToRemotes(m_Manager.ConnectedClientsIds, writer);
        }

        /// <summary> Client: applies the received messages in order, until one waits for a scene that is loading. </summary>
        internal void ProcessReceived()
        {
            while (m_Received.Count > 0 && m_Manager.IsListening && !m_Manager.ShutdownInProgress)
            {
                byte[] frame = m_Received.Peek();
                if (frame == null)
                {
                    m_Received.Clear();
                    m_Manager.OnServerConnectionLost();
                    return;
                }
                bool applied;
                try
                {
                    applied = Apply(new FastBufferReader(frame));
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    applied = true;
                }
                if (!applied)
                {
                    return;
                }
                m_Received.Dequeue();
            }
        }

        private bool Apply(FastBufferReader reader)
        {
            reader.ReadByteSafe(out byte kind);
            NetworkSpawnManager spawns = m_Manager.SpawnManager;
            if (m_Manager.SceneManager.IsClientLoading && (MessageType)kind != MessageType.Disconnect)
            {
                return false;
            }
            switch ((MessageType)kind)
            {
                case MessageType.ConnectionApproved:
                {
                    reader.ReadUnmanaged(out ulong clientId);
                    reader.ReadUnmanaged(out int tick);
                    reader.ReadUnmanaged(out double tickOffset);
                    reader.ReadUnmanaged(out int count);
                    var scenes = new List<string>();
                    for (int i = 0; i < count; i++)
                    {
                        reader.ReadValueSafe(out string scene);
                        scenes.Add(scene);
                    }
                    m_Manager.OnApproved(clientId, tick, tickOffset);
                    for (int i = 0; i < scenes.Count; i++)
                    {
                        m_Manager.SceneManager.ClientLoad(scenes[i], i == 0 ? LoadSceneMode.Single : LoadSceneMode.Additive, true);
                    }
                    return true;
                }
                case MessageType.Synchronized:
                    m_Manager.OnSynchronized();
                    return true;
                case MessageType.Disconnect:
                    reader.ReadValueSafe(out string reason);
                    m_Manager.OnDisconnectReason(reason);
                    return true;
                case MessageType.Named:
                    reader.ReadValueSafe(out string name);
                    m_Manager.CustomMessagingManager.Receive(name, NetworkManager.ServerClientId, ReadBlob(reader));
                    return true;
                case MessageType.SceneLoad:
                    reader.ReadValueSafe(out string sceneName);
                    reader.ReadUnmanaged(out int mode);
                    m_Manager.SceneManager.ClientLoad(sceneName, (LoadSceneMode)mode, false);
                    return true;
                case MessageType.Spawn:
                    return ApplySpawn(reader);
            }
            reader.ReadUnmanaged(out ulong id);
            if (!spawns.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject) || networkObject == null)
            {
                return true;
            }
            switch ((MessageType)kind)
            {
                case MessageType.Despawn:
                    reader.ReadUnmanaged(out bool destroy);
                    spawns.Despawn(networkObject, destroy || !networkObject.IsSceneObject);
                    break;
                case MessageType.Ownership:
                    reader.ReadUnmanaged(out ulong owner);
                    networkObject.ApplyOwnership(owner);
                    break;
                case MessageType.Variable:
                {
                    reader.ReadUnmanaged(out int behaviourIndex);
                    reader.ReadUnmanaged(out int variableIndex);
                    byte[] delta = ReadBlob(reader);
                    NetworkBehaviour[] behaviours = networkObject.Behaviours;
                    if (behaviourIndex < behaviours.Length && variableIndex < behaviours[behaviourIndex].Variables.Count)
                    {
                        behaviours[behaviourIndex].Variables[variableIndex].ReadDelta(new FastBufferReader(delta), false);
                    }
                    break;
                }
                case MessageType.Transform:
                {
                    reader.ReadUnmanaged(out int behaviourIndex);
                    reader.ReadUnmanaged(out Vector3 position);
                    reader.ReadUnmanaged(out Quaternion rotation);
                    reader.ReadUnmanaged(out Vector3 scale);
                    if (behaviourIndex < networkObject.Behaviours.Length
                        && networkObject.Behaviours[behaviourIndex] is Components.NetworkTransform networkTransform)
                    {
                        networkTransform.ApplyState(position, rotation, scale);
                    }
                    break;
                }
                case MessageType.Rpc:
                    RpcRouting.Receive(networkObject, reader);
                    break;
            }
            return true;
        }

        private bool ApplySpawn(FastBufferReader reader)
        {
            reader.ReadUnmanaged(out ulong id);
            reader.ReadUnmanaged(out ulong owner);
            reader.ReadUnmanaged(out bool playerObject);
            reader.ReadUnmanaged(out bool sceneObject);
            NetworkObject networkObject = null;
            GameObject prefab = null;
            if (sceneObject)
            {
                reader.ReadValueSafe(out string scene);
                reader.ReadUnmanaged(out int index);
                networkObject = m_Manager.SpawnManager.FindSceneObject(scene, index);
            }
            else
            {
                reader.ReadUnmanaged(out uint hash);
                prefab = m_Manager.FindPrefab(hash);
            }
            reader.ReadUnmanaged(out Vector3 position);
            reader.ReadUnmanaged(out Quaternion rotation);
            if (prefab != null)
            {
                networkObject = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            }
            else if (networkObject != null)
            {
                networkObject.transform.SetPositionAndRotation(position, rotation);
            }
            if (networkObject == null || networkObject.IsSpawned)
            {
                m_Manager.Log(LogLevel.Normal, "[Netcode] No object to spawn for network object " + id);
                return true;
            }
            networkObject.IsSceneObject = sceneObject;
            m_Manager.SpawnManager.SpawnReceived(networkObject, id, owner, playerObject, reader);
            return true;
        }
    }
}
