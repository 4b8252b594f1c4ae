/*
 * A lobby roster row that is serialized field by field and compared by value, so a row that has
 * changed can be found with Equals. The short constructor marks the player as connected and not a
 * bot.
 */
using System;
using QuasaVik.Gameplay.Common;
using Unity.Collections;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Lobby
{
    public struct LobbyPlayerEntry : INetworkSerializable, IEquatable<LobbyPlayerEntry>
    {
        public ulong clientId;
        public FixedString32Bytes name;
        public bool ready;
        public bool connected;
        public bool isBot;

        /// <summary>
        /// Passes connected as true, and the long constructor's default makes isBot false.
        /// </summary>
        public LobbyPlayerEntry(ulong clientId, FixedString32Bytes name, bool ready)
            : this(clientId, name, ready, true)
        {
        }

        public LobbyPlayerEntry(ulong clientId, FixedString32Bytes name, bool ready,
            bool connected, bool isBot = false)
        {
            this.clientId = clientId;
            this.name = name;
            this.ready = ready;
            this.connected = connected;
            this.isBot = isBot;
        }

        /// <summary>
        /// The field order here is the wire layout; reading and writing must use the same order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref clientId);
            serializer.SerializeValue(ref name);
            serializer.SerializeValue(ref ready);
            serializer.SerializeValue(ref connected);
            serializer.SerializeValue(ref isBot);
        }

        public bool Equals(LobbyPlayerEntry other)
        {
            return clientId == other.clientId
                && ready == other.ready
                && connected == other.connected
                && isBot == other.isBot
                && name.Equals(other.name);
        }

        public override bool Equals(object obj) => obj is LobbyPlayerEntry other && Equals(other);

        /// <summary>
        /// Every field that Equals compares is mixed in with a multiply-and-xor step, so equal
        /// entries hash equally; int overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = clientId.GetHashCode();
            hash = (hash * 397) ^ name.GetHashCode();
            hash = (hash * 397) ^ (ready ? 1 : 0);
            hash = (hash * 397) ^ (connected ? 1 : 0);
            return (hash * 397) ^ (isBot ? 1 : 0);
        }

        /// <summary>
        /// Only readiness is shown; the connected and bot flags are not printed.
        /// </summary>
        public override string ToString() =>
            name + "#" + clientId + (ready ? " (ready)" : string.Empty);
    }
}
