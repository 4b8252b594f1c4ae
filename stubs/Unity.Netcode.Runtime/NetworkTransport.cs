// Stand-in for Netcode's NetworkTransport base: what the NetworkManager asks of a transport. Traffic to
// and from other processes passes through these members; a client's only connection is the server's (id 0).
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);

        /// <summary> The manager that started this transport. </summary>
        internal NetworkManager Manager;

        /// <summary> Seconds a client keeps trying to reach its server. </summary>
        internal abstract double ConnectTimeoutSeconds { get; }

        internal abstract bool StartServer();
        internal abstract bool StartClient();
        internal abstract void Shutdown();

        /// <summary> Sends one message on the connection `transportId`, on the pipeline of its delivery. </summary>
        internal abstract void Send(ulong transportId, byte[] frame, NetworkDelivery delivery);

        /// <summary> Raises OnTransportEvent for each event received since the last poll. </summary>
        internal abstract void PollEvents();

        /// <summary> Closes the connection `transportId`. </summary>
        public abstract void DisconnectRemoteClient(ulong transportId);

        public delegate void TransportEventDelegate(NetworkEvent eventType, ulong clientId, ArraySegment<byte> payload, float receiveTime);

        /// <summary> Each connect, data and disconnect event of a connection, with its transport id. </summary>
        public event TransportEventDelegate OnTransportEvent;

        protected void RaiseTransportEvent(NetworkEvent eventType, ulong transportId, ArraySegment<byte> payload, float receiveTime)
        {
            if (OnTransportEvent == null)
            {
                return;
            }
            foreach (TransportEventDelegate handler in OnTransportEvent.GetInvocationList())
            {
                try
                {
                    handler(eventType, transportId, payload, receiveTime);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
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
