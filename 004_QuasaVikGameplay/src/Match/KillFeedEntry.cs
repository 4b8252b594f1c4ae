using System;
using System.Runtime.CompilerServices;
using QuasaVik.Core.Combat;
using Unity.Collections;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Match
{
    /// <summary>
    /// One replicated kill-feed row: attribution data only, so the client
    /// composes the display sentence itself (the server replicates
    /// killer/victim client ids + damage type and the client resolves names
    /// and words from its own tables).
    ///
    /// No-source/environmental or disconnect-only rows MUST
    /// carry <c>hasKiller = false</c> (no "killed by" line is ever emitted
    /// downstream of such a row).
    /// </summary>
    public struct KillFeedEntry : INetworkSerializable, IEquatable<KillFeedEntry>
    {
        /// <summary>False when the death had no attacker (environmental /
        /// bot timeout / disconnect-only); true when killerClientId /
        /// killerName / killerIsBot describe the attributed attacker.</summary>
        public bool hasKiller;

        public ulong killerClientId;
        public FixedString32Bytes killerName;
        public bool killerIsBot;

        public ulong victimClientId;
        public FixedString32Bytes victimName;
        public bool victimIsBot;

        public DamageType cause;

        /// <summary>True when the victim disconnected mid-match.</summary>
        public bool disconnected;

        /// <summary>Server network timestamp, used to age entries out of the log.</summary>
        public double time;

        /// <summary>
        /// The field order here is the wire layout; reader and writer must keep the same order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref hasKiller);
            serializer.SerializeValue(ref killerClientId);
            serializer.SerializeValue(ref killerName);
            serializer.SerializeValue(ref killerIsBot);
            serializer.SerializeValue(ref victimClientId);
            serializer.SerializeValue(ref victimName);
            serializer.SerializeValue(ref victimIsBot);
            serializer.SerializeValue(ref cause);
            serializer.SerializeValue(ref disconnected);
            serializer.SerializeValue(ref time);
        }

        public bool Equals(KillFeedEntry other)
        {
            return hasKiller == other.hasKiller
                && killerClientId == other.killerClientId
                && killerName.Equals(other.killerName)
                && killerIsBot == other.killerIsBot
                && victimClientId == other.victimClientId
                && victimName.Equals(other.victimName)
                && victimIsBot == other.victimIsBot
                && cause == other.cause
                && disconnected == other.disconnected
                && time.Equals(other.time);
        }

        public override bool Equals(object obj)
        {
            return obj is KillFeedEntry other && Equals(other);
        }

        /// <summary>
        /// Names and flags are left out of the hash but are compared in Equals, so equal entries
        /// still hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            int acc = victimClientId.GetHashCode() * 397 ^ killerClientId.GetHashCode();
            acc = acc * 397 ^ (int)cause;
            return acc * 397 ^ time.GetHashCode();
        }

        public override string ToString()
        {
            // Without a killer the line names only the victim, so killer fields are never shown
            // for a no-killer row.
            return hasKiller
                ? killerName + " eliminated " + victimName + " (" + cause + ")"
                : victimName + " eliminated (" + cause + (disconnected ? ", disconnected" : string.Empty) + ")";
        }
    }
}
