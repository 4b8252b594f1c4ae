using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Match
{
    /// <summary>
    /// A single broadcast match announcement: a pooled-UI-free value type
    /// that travels in the MatchStateService.Announcements NetworkList
    /// (Mdl flow). Text is server-composed plain text, so clients render it
    /// verbatim without parsing tags.
    /// </summary>
    public struct Announcement : INetworkSerializable, IEquatable<Announcement>
    {
        public AnnouncementType type;

        /// <summary>Human-readable announcement body.</summary>
        public FixedString128Bytes text;

        /// <summary>Server network timestamp, used to age entries out of the log.</summary>
        public double time;

        public Announcement(AnnouncementType type, FixedString128Bytes text, double time)
        {
            this.type = type;
            this.text = text;
            this.time = time;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref type);
            serializer.SerializeValue(ref text);
            serializer.SerializeValue(ref time);
        }

        public bool Equals(Announcement other)
        {
            return type == other.type
                && text.Equals(other.text)
                && time.Equals(other.time);
        }

        public override bool Equals(object obj)
        {
            return obj is Announcement other && Equals(other);
        }

        // type-salted so an empty announcement (text==default) still hashes
        // per type instead of colliding at 0 across types.
        public override int GetHashCode()
        {
            // The type enters the hash, so two entries with default text and equal time still hash
            // differently when their types differ.
            int acc = (int)type * 397 ^ text.GetHashCode();
            return acc * 397 ^ time.GetHashCode();
        }

        public override string ToString()
        {
            return type + ": " + text;
        }
    }
}
