// Stand-in for Netcode's configuration and small shared types: NetworkConfig, NetworkPrefabs,
// NetworkPrefabsList, NetworkClient, LogLevel, NetworkDelivery, ConnectionEvent/ConnectionEventData.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum LogLevel
    {
        Developer,
        Normal,
        Error,
        Nothing
    }

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public enum ConnectionEvent
    {
        ClientConnected,
        PeerConnected,
        ClientDisconnected,
        PeerDisconnected
    }

    public struct ConnectionEventData
    {
        public ConnectionEvent EventType;
        public ulong ClientId;
    }

    /// <summary> A connected client as the server sees it. </summary>
    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        public bool EnableSceneManagement = true;
        public int LoadSceneTimeOut = 120;
        public bool EnableNetworkLogs = true;
    }

    [Serializable]
    public class NetworkPrefabs
    {
        public List<NetworkPrefabsList> NetworkPrefabsLists = new List<NetworkPrefabsList>();
    }

    /// <summary> A list asset of the prefabs the network may spawn (filled by the loader). </summary>
    public class NetworkPrefabsList : ScriptableObject
    {
        public List<GameObject> PrefabList = new List<GameObject>();
    }
}
