using System.Security.Cryptography;
using System.Text;
using QuasaVik.Contracts.Wire;

namespace QuasaVik.Contracts.Tickets
{
    /// <summary>What a join ticket says once its MAC held: who joins, on which team, under which ticket id.</summary>
    public sealed class JoinTicket
    {
        public JoinTicket(Guid ticketId, Guid accountId, int team)
        {
            TicketId = ticketId;
            AccountId = accountId;
            Team = team;
        }

        public Guid TicketId { get; }
        public Guid AccountId { get; }
        public int Team { get; }

        /// <summary>The first 8 hex digits of the ticket id: enough to follow one join through the logs.</summary>
        public string LogId => TicketId.ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// The join ticket the backend mints and the allocated server checks, base64url without
    /// padding (142 characters). Bytes: version 1, team, ticket id (2..17), account id, match id,
    /// allocation id (16 bytes each, <see cref="GuidCodec"/> order), expiry in Unix seconds
    /// (8, big-endian), then HMAC-SHA256 under the allocation's 32-byte ticket key over the domain
    /// tag, a zero and all the bytes before the MAC.
    /// </summary>
    public static class JoinTicketCodec
    {
        private const string Domain = "GQTKT1";
        private const byte Version = 1;
        private const int KeySize = 32;
        private const int MaxChars = 176;
        private const int BodySize = 2 + 16 * 4 + 8;
        private const int TicketSize = BodySize + 32;

        public static string Mint(byte[] key32, Guid ticketId, Guid accountId, int team, Guid matchId, Guid allocationId, long expiresUnix)
        {
            CheckKey(key32);
            if (team < 0 || team > Rules.Limits.MaxTeam) throw new ArgumentOutOfRangeException(nameof(team));
            var ticket = new byte[TicketSize];
            ticket[0] = Version;
            ticket[1] = (byte)team;
            GuidCodec.Write(ticketId, ticket, 2);
            GuidCodec.Write(accountId, ticket, 18);
            GuidCodec.Write(matchId, ticket, 34);
            GuidCodec.Write(allocationId, ticket, 50);
            Bytes.WriteInt64BigEndian(ticket, 66, expiresUnix);
            System.Buffer.BlockCopy(ComputeMac(key32, ticket), 0, ticket, BodySize, 32);
            return Base64Codec.EncodeUrl(ticket);
        }

        /// <summary>
        /// Invalid covers every ticket whose shape or MAC fails, and then <paramref name="ticket"/>
        /// is null. A ticket with a good MAC is decoded even when it is for another match or
        /// allocation (WrongMatch) or expired at <paramref name="nowUnix"/> (Expired).
        /// </summary>
        public static JoinTicketVerdict Verify(string ticketText, byte[] key32, Guid matchId, Guid allocationId, long nowUnix, out JoinTicket ticket)
        {
            ticket = null!;
            CheckKey(key32);
            if (!Base64Codec.TryDecodeUrl(ticketText, MaxChars, out byte[] bytes)
                || bytes.Length != TicketSize || bytes[0] != Version) return JoinTicketVerdict.Invalid;
            var mac = new byte[32];
            System.Buffer.BlockCopy(bytes, BodySize, mac, 0, 32);
            if (!Bytes.FixedTimeEquals(ComputeMac(key32, bytes), mac)) return JoinTicketVerdict.Invalid;
            ticket = new JoinTicket(GuidCodec.Read(bytes, 2), GuidCodec.Read(bytes, 18), bytes[1]);
            if (GuidCodec.Read(bytes, 34) != matchId || GuidCodec.Read(bytes, 50) != allocationId) return JoinTicketVerdict.WrongMatch;
            // Expiry is exclusive: at the expiry second the ticket no longer admits.
            return nowUnix < Bytes.ReadInt64BigEndian(bytes, 66) ? JoinTicketVerdict.Valid : JoinTicketVerdict.Expired;
        }

        private static byte[] ComputeMac(byte[] key, byte[] ticket)
        {
            var domain = Encoding.ASCII.GetBytes(Domain);
            var message = new byte[domain.Length + 1 + BodySize];
            System.Buffer.BlockCopy(domain, 0, message, 0, domain.Length);
            System.Buffer.BlockCopy(ticket, 0, message, domain.Length + 1, BodySize);
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(message);
        }

        private static void CheckKey(byte[] key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length != KeySize) throw new ArgumentException("The allocation ticket key is 32 bytes.", nameof(key));
        }
    }
}
