/*
 * Defines a fixed-size UDP probe exchange. A 64-byte request carries flags, a 16-bit sequence, a
 * 64-bit client nonce and the client's send ticks. The 32-byte response echoes the sequence and
 * nonce and adds a 32-bit hash of the region id. Fields are big-endian at fixed offsets, and
 * readers accept only the exact length, the matching magic, version 1, no unknown flags and
 * all-zero reserved bytes.
 */
namespace QuasaVik.Contracts.Qos
{
    public static class QosPacket
    {
        public const int RequestSize = 64;
        public const int ResponseSize = 32;
        public const byte Version = 1;
        public const byte KnownRequestFlags = 0;
        public const int DefaultPort = 7650;
        /// <summary>
        /// The two magics differ only in their third byte, so a request never parses as a response
        /// or the reverse.
        /// </summary>
        private static readonly byte[] RequestMagic = { (byte)'G', (byte)'Q', (byte)'Q', (byte)'1' };
        private static readonly byte[] ResponseMagic = { (byte)'G', (byte)'Q', (byte)'R', (byte)'1' };
        public static byte[] WriteRequest(QosRequest request)
        {
            // With KnownRequestFlags at zero the mask is all ones, so any set bit, for example
            // Flags of 1, throws.
            if ((request.Flags & ~KnownRequestFlags) != 0) throw new System.ArgumentException("Version 1 defines no request flags.", nameof(request));
            var p = new byte[RequestSize];
            System.Buffer.BlockCopy(RequestMagic, 0, p, 0, 4);
            // Request layout: magic at 0 to 3, version at 4, flags at 5, sequence at 6 and 7,
            // nonce at 8 to 15, send ticks at 16 to 23.
            p[4] = Version; p[5] = request.Flags;
            Bytes.WriteUInt16BigEndian(p, 6, request.Seq);
            Bytes.WriteUInt64BigEndian(p, 8, request.ClientNonce);
            Bytes.WriteInt64BigEndian(p, 16, request.ClientSendTicks);
            // Bytes 24 to 63 are reserved and stay zero, so valid datagrams
            // produce byte-identical captures across implementations.
            return p;
        }
        public static bool TryReadRequest(byte[] datagram, int length, out QosRequest request)
        {
            request = default;
            // The length must be exactly 64 even when the receive buffer is larger, and the array
            // length check stops an overstated length from reading past the buffer.
            if (datagram == null || length != RequestSize || datagram.Length < RequestSize) return false;
            if (!HasMagic(datagram, RequestMagic) || datagram[4] != Version
                || (datagram[5] & ~KnownRequestFlags) != 0 || !IsZero(datagram, 24, 40)) return false;
            request = new QosRequest { Flags = datagram[5], Seq = Bytes.ReadUInt16BigEndian(datagram, 6),
                ClientNonce = Bytes.ReadUInt64BigEndian(datagram, 8),
                ClientSendTicks = Bytes.ReadInt64BigEndian(datagram, 16) };
            return true;
        }
        public static byte[] WriteResponse(QosRequest request, uint regionHash)
        {
            var p = new byte[ResponseSize];
            WriteResponseInto(p, request.Seq, request.ClientNonce, regionHash);
            return p;
        }
        // The routed hot path: fill a caller-owned buffer on malformed input
        // nothing is written and the return is zero, so the service never
        // pools junk under a half-built response
        public static int TryCreateResponse(byte[] datagram, int length, uint regionHash, byte[] response)
        {
            // A too-small buffer is a caller error and throws, unlike malformed input, which
            // returns zero.
            if (response == null || response.Length < ResponseSize) throw new System.ArgumentException("The response buffer must hold 32 bytes.", nameof(response));
            if (!TryReadRequest(datagram, length, out QosRequest request)) return 0;
            WriteResponseInto(response, request.Seq, request.ClientNonce, regionHash);
            return ResponseSize;
        }
        public static bool TryReadResponse(byte[] datagram, int length, out QosResponse response)
        {
            response = default;
            if (datagram == null || length != ResponseSize || datagram.Length < ResponseSize) return false;
            // The response has no flags byte, so the sequence sits at 5 and 6, the nonce at 7 to
            // 14, the region hash at 15 to 18, and bytes 19 to 31 must be zero.
            if (!HasMagic(datagram, ResponseMagic) || datagram[4] != Version || !IsZero(datagram, 19, 13)) return false;
            response = new QosResponse { Seq = Bytes.ReadUInt16BigEndian(datagram, 5), ClientNonce = Bytes.ReadUInt64BigEndian(datagram, 7),
                RegionHash = Bytes.ReadUInt32BigEndian(datagram, 15) };
            return true;
        }
        public static uint RegionHash(string regionId)
        {
            if (regionId == null) throw new System.ArgumentNullException(nameof(regionId));
            var utf8 = System.Text.Encoding.UTF8.GetBytes(regionId);
            // 32-bit FNV-1a over the UTF-8 bytes: XOR each byte, then multiply, wrapping modulo
            // 2^32 in the default unchecked context, so "a" yields 0xE40C292C.
            uint hash = 2166136261u;
            for (int i = 0; i < utf8.Length; i++)
            {
                hash ^= utf8[i];
                hash *= 16777619u;
            }
            return hash;
        }
        private static void WriteResponseInto(byte[] packet, ushort seq, ulong nonce, uint regionHash)
        {
            System.Buffer.BlockCopy(ResponseMagic, 0, packet, 0, 4);
            packet[4] = Version;
            Bytes.WriteUInt16BigEndian(packet, 5, seq);
            Bytes.WriteUInt64BigEndian(packet, 7, nonce);
            Bytes.WriteUInt32BigEndian(packet, 15, regionHash);
            // The caller's buffer may be reused, so the tail is cleared explicitly, and
            // TryReadResponse rejects any nonzero byte there.
            for (int i = 19; i < ResponseSize; i++) packet[i] = 0;
        }
        private static bool HasMagic(byte[] datagram, byte[] magic)
            => datagram[0] == magic[0] && datagram[1] == magic[1] && datagram[2] == magic[2] && datagram[3] == magic[3];
        private static bool IsZero(byte[] buffer, int offset, int count)
        {
            int sum = 0;
            // ORs every byte instead of stopping at the first nonzero one, so the sum is zero only
            // when all count bytes are zero.
            for (int i = 0; i < count; i++) sum |= buffer[offset + i];
            return sum == 0;
        }
    }
}
