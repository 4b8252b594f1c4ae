// Stand-in for Netcode's NetworkTransport base: what the NetworkManager asks of a transport. Traffic to
// and from other processes would pass through these members; in one process no remote client exists.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);

        /// <summary> Seconds a client keeps trying to reach its server. </summary>
        internal abstract double ConnectTimeoutSeconds { get; }

        internal abstract bool StartServer();
        internal abstract bool StartClient();
        internal abstract void Shutdown();

        /// <summary> Sends a named message to a client (server) or to the server (client) of another process. </summary>
        internal abstract void SendNamedMessage(ulong clientId, string name, byte[] payload);

        /// <summary> Closes a remote client's connection, telling it `reason`. </summary>
        internal abstract void DisconnectRemoteClient(ulong clientId, string reason);

        public void DisconnectRemoteClient(ulong clientId) => DisconnectRemoteClient(clientId, null);

        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);

        /// <summary> Each event a transport of another process receives; in one process there are none. </summary>
        public event TransportEventDelegate OnTransportEvent;
    }

    public enum NetworkEvent
    {
        Data,
        Connect,
        Disconnect,
        TransportFailure,
        Nothing,
    }
}
