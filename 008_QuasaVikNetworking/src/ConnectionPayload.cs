using System;
using System.Globalization;
using System.Text;
using QuasaVik.Contracts.Rules;
using UnityEngine;

namespace QuasaVik.Networking
{
    /// <summary>
    /// The joiner's admission data, sent as the connection payload, encoded as UTF-8 JSON and capped at
    /// <see cref="MaxPayloadBytes"/>. Two shapes exist on the wire: the ticket shape (protocol version and join
    /// ticket) and the token shape (protocol version, player name and player token).
    /// </summary>
    [Serializable]
    public sealed class ConnectionPayload
    {
        public const int MaxPayloadBytes = Limits.MaxConnectionPayloadBytes;
        /// <summary>Raw name cap applied when encoding the token shape.</summary>
        public const int MaxRawNameLength = 64;
        /// <summary>Accepts the 32-char Guid "N" format and longer 36-char Guid forms.</summary>
        public const int MaxTokenLength = 64;
        /// <summary>
        /// Upper bound for a base64url-encoded ticket.
        /// </summary>
        public const int MaxTicketLength = 176;

        public int protocolVersion;
        public string playerName;
        public string playerToken;
        /// <summary>Signed lobby access redeemed by the host (wire shape "ticket"); null on the token shape.</summary>
        public string joinTicket;

        /// <summary>True when the payload carries a ticket (wire shape "ticket"); otherwise it is the wire token shape.</summary>
        public bool IsTicketShape => !string.IsNullOrEmpty(joinTicket);

        public ConnectionPayload()
        {
        }

        public ConnectionPayload(int protocolVersion, string playerName, string playerToken)
        {
            this.protocolVersion = protocolVersion;
            this.playerName = playerName;
            this.playerToken = playerToken;
        }

        /// <summary>
        /// Wire bytes for a lobby join authenticated with a ticket.
        /// </summary>
        public static byte[] ForTicket(int protocolVersion, string joinTicket)
        {
            if (joinTicket == null)
            {
                throw new ArgumentNullException(nameof(joinTicket));
            }

            if (joinTicket.Length == 0 || joinTicket.Length > MaxTicketLength)
            {
                throw new ArgumentException($"A join ticket has 1..{MaxTicketLength} characters.", nameof(joinTicket));
            }

            for (var i = 0; i < joinTicket.Length; i++)
            {
                if (!IsBase64UrlChar(joinTicket[i]))
                {
                    throw new ArgumentException("A join ticket is base64url ([A-Za-z0-9_-]).", nameof(joinTicket));
                }
            }

            // Built by hand; the ticket was checked to be base64url above, so no character needs
            // JSON escaping.
            var json = "{\"protocolVersion\":" + protocolVersion.ToString(CultureInfo.InvariantCulture)
                + ",\"joinTicket\":\"" + joinTicket + "\"}";
            return Encoding.UTF8.GetBytes(json);
        }

        // UTF-8 validity is enforced explicitly (decoding otherwise substitutes U+FFFD silently), so an invalid
        // byte sequence becomes a clean parse failure rather than a rewritten string.
        private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        public static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        public byte[] ToBytes()
        {
            // Both fields are cut to their caps first; null fields become empty strings.
            var shape = new TokenShape(protocolVersion, Truncate(playerName, MaxRawNameLength), Truncate(playerToken, MaxTokenLength));
            var bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(shape));
            // Only a name of multibyte characters can push the JSON past the cap, since 64 chars
            // may need up to about 256 UTF-8 bytes.
            if (bytes.Length > MaxPayloadBytes)
            {
                // Still too large after truncation: drop the name.
                shape.playerName = string.Empty;
                // The token is kept, because admission depends on it and the name does not.
                bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(shape));
            }
            return bytes;
        }

        /// <summary>Parses client join bytes; false if invalid UTF-8, empty, oversized, or malformed JSON.</summary>
        public static bool TryFromBytes(byte[] bytes, out ConnectionPayload payload)
        {
            payload = null;

            // Size is checked on raw bytes before decoding, bounding the work spent on any
            // payload.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxPayloadBytes)
            {
                return false;
            }

            try
            {
                var json = StrictUtf8.GetString(bytes).Trim();
                // Rejects non-object input such as "null" or arrays before JsonUtility sees it.
                if (json.Length < 2 || json[0] != '{' || json[json.Length - 1] != '}')
                {
                    return false;
                }

                payload = JsonUtility.FromJson<ConnectionPayload>(json);
                // FromJson leaves missing fields at their defaults, so version 0 and null strings
                // are possible here and are judged later.
                return payload != null;
            }
            catch (Exception)
            {
                payload = null;
                return false;
            }
        }

        private static string Truncate(string s, int max)
        {
            if (s == null)
            {
                return string.Empty;
            }

            // Cuts by UTF-16 units, which may split a surrogate pair at the boundary.
            return s.Length > max ? s.Substring(0, max) : s;
        }

        private static bool IsBase64UrlChar(char c)
        {
            return (c >= '0' && c <= '9')
                || (c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || c == '-'
                || c == '_';
        }

        [Serializable]
        private sealed class TokenShape
        {
            public int protocolVersion;
            public string playerName;
            public string playerToken;

            public TokenShape(int protocolVersion, string playerName, string playerToken)
            {
                this.protocolVersion = protocolVersion;
                this.playerName = playerName;
                this.playerToken = playerToken;
            }
        }
    }
}
