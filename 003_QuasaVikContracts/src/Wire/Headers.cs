namespace QuasaVik.Contracts.Wire
{
    /// <summary>The X-GQ-Client self-report a game client sends with each backend call.</summary>
    public static class Headers
    {
        /// <summary>For example "build=2026.12.1; protocol=6".</summary>
        public static string FormatGameClient(string buildId, int protocol)
            => "build=" + buildId + "; protocol=" + protocol.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Letters, digits and '.', '_', '-', '+': none of them can end a header field or
        /// the "build=" part of the value.
        /// </summary>
        public static bool IsBuildIdChar(char c)
            => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
               || c == '.' || c == '_' || c == '-' || c == '+';
    }
}
