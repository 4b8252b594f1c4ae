namespace QuasaVik.Contracts.Wire
{
    /// <summary>Protocol version both sides agree on.</summary>
    public static class ProtocolVersions
    {
        /// <summary>
        /// LegacyDevLobby stays defined so old dev lobby peers can still be recognized.
        /// </summary>
        public const int Current = 6;

        public const int LegacyDevLobby = 1;
    }

    /// <summary>Timestamps serialize as ISO-8601 UTC ending in Z.</summary>
    public static class JsonConventions
    {
        public const string MediaType = "application/json";

        /// <summary>
        /// FFFFFFF drops trailing zero fractional digits; with none at all the dot goes too, e.g.
        /// 12:00:00Z. Values must already be UTC since Z is a literal.
        /// </summary>
        public const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF'Z'";
    }
}
