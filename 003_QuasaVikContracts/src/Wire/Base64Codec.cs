namespace QuasaVik.Contracts.Wire
{
    /// <summary>
    /// Strict base64 for the wire: standard (RFC 4648 §4, padded) and URL-safe (§5, unpadded).
    /// The length limit is in characters and is checked before anything is decoded; whitespace
    /// and misplaced padding are refused.
    /// </summary>
    public static class Base64Codec
    {
        public static string EncodeStandard(byte[] bytes) => System.Convert.ToBase64String(bytes);

        public static string EncodeUrl(byte[] bytes)
            => System.Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static bool TryDecodeStandard(string? text, int maxChars, out byte[] bytes)
        {
            bytes = System.Array.Empty<byte>();
            if (text == null || text.Length > maxChars || text.Length % 4 != 0) return false;
            int padding = text.Length > 0 && text[text.Length - 1] == '=' ? (text.Length > 1 && text[text.Length - 2] == '=' ? 2 : 1) : 0;
            for (int i = 0; i < text.Length - padding; i++)
            {
                char c = text[i];
                if (!IsAlphaNumeric(c) && c != '+' && c != '/') return false;
            }
            bytes = System.Convert.FromBase64String(text);
            return true;
        }

        public static bool TryDecodeUrl(string? text, int maxChars, out byte[] bytes)
        {
            bytes = System.Array.Empty<byte>();
            // Unpadded: a length of 1 mod 4 can never come from whole bytes.
            if (text == null || text.Length > maxChars || text.Length % 4 == 1) return false;
            var standard = new System.Text.StringBuilder(text.Length + 3);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (IsAlphaNumeric(c)) standard.Append(c);
                else if (c == '-') standard.Append('+');
                else if (c == '_') standard.Append('/');
                else return false;
            }
            standard.Append('=', (4 - text.Length % 4) % 4);
            bytes = System.Convert.FromBase64String(standard.ToString());
            return true;
        }

        private static bool IsAlphaNumeric(char c)
            => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
    }
}
