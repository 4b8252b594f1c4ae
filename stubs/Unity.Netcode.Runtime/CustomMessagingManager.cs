// Stand-in for Netcode's CustomMessagingManager: named messages. A send copies the writer's bytes at
// once; the message is received at the start of the next frame by the handler registered under its
// name, with the sender's client id. Messages between the server and the host's own client stay in
// the process (sender 0 both ways); messages to and from other processes pass through NetworkMessaging.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private struct Message
        {
            public string Name;
            public ulong Sender;
            public byte[] Payload;
        }

        private readonly NetworkManager m_NetworkManager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private List<Message> m_Incoming = new List<Message>();
        private List<Message> m_Processing = new List<Message>();

        internal CustomMessagingManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            m_Handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            m_Handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.WrittenBytes.ToArray();
            Send(messageName, clientId, payload, networkDelivery);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null)
            {
                throw new ArgumentNullException(nameof(clientIds));
            }
            byte[] payload = messageStream.WrittenBytes.ToArray();
            for (int i = 0; i < clientIds.Count; i++)
            {
                Send(messageName, clientIds[i], payload, networkDelivery);
            }
        }

        private void Send(string name, ulong clientId, byte[] payload, NetworkDelivery delivery)
        {
            NetworkManager nm = m_NetworkManager;
            if (!nm.IsListening)
            {
                return;
            }
            bool toSelf = nm.IsServer ? clientId == nm.LocalClientId && nm.IsHost : false;
            if (toSelf)
            {
                m_Incoming.Add(new Message { Name = name, Sender = nm.LocalClientId, Payload = payload });
                return;
            }
            if (nm.IsServer ? nm.ConnectedClients.ContainsKey(clientId) : clientId == NetworkManager.ServerClientId && nm.IsConnectedClient)
            {
                nm.Messaging.SendNamed(clientId, name, payload, delivery);
            }
        }

        /// <summary> A named message from another process, handled at the next ProcessIncoming. </summary>
        internal void Receive(string name, ulong sender, byte[] payload)
        {
            m_Incoming.Add(new Message { Name = name, Sender = sender, Payload = payload ?? Array.Empty<byte>() });
        }

        /// <summary> Hands every message received before this frame to its handler. </summary>
        internal void ProcessIncoming()
        {
            (m_Processing, m_Incoming) = (m_Incoming, m_Processing);
            foreach (Message message in m_Processing)
            {
                if (!m_Handlers.TryGetValue(message.Name, out HandleNamedMessageDelegate handler) || handler == null)
                {
                    continue;
                }
                try
                {
                    handler(message.Sender, new FastBufferReader(message.Payload));
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            m_Processing.Clear();
        }

        internal void Clear()
        {
            m_Incoming.Clear();
        }
    }
}
