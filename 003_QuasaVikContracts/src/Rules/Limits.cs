namespace QuasaVik.Contracts.Rules
{
    /// <summary>Rules both sides must agree on so shape validation happens once,
    /// at the edge.</summary>
    public static class Limits
    {
        /// <summary>Feature ceiling for party size.</summary>
        public const int PartyMaxHard = 8;

        /// <summary>
        /// MaxTeam at 255 fits a team index in one byte.
        /// </summary>
        public const int MaxRoster = 64;
        public const int MaxTeam = 255;

        /// <summary>
        /// 16 * 1024 = 16,384 bytes per REST body.
        /// </summary>
        public const int MaxRequestBodyBytes = 16 * 1024;
        public const int MaxConnectionPayloadBytes = 1024;
        public const int MaxClientFrameBytes = 1024;

        /// <summary>Hub socket plus one situational socket, headroom of one for the overlap
        /// while a replacement connects before the old one's 4001 lands.</summary>
        public const int MaxSocketsPerAccount = 3;

        /// <summary>NIST SP 800-63B §5.1.1.2 for self-chosen passwords.</summary>
        public const int PasswordMinChars = 10;
        public const int PasswordMaxChars = 128;

        /// <summary>Verification, password reset and email change codes.</summary>
        public const int EmailCodeDigits = 6;

        /// <summary>
        /// 254 is the widest address SMTP paths allow.
        /// </summary>
        public const int MaxEmailChars = 254;
        public const int MaxDeviceNameChars = 64;
        public const int MaxPlatformChars = 32;

        /// <summary>Freeform text on a PlayerReport. The reason codes carry the structure; this only
        /// bounds what a player can dump onto a support ticket.</summary>
        public const int MaxReportDetailsChars = 500;

        /// <summary>Sanity band for client-sampled pings. Below 1ms is not a real route; 999 and beyond
        /// folds into the unreachable bucket rather than reading as a distance.</summary>
        public const int MinRttMs = 1;

        /// <summary>
        /// Samples at 999 or above count as unreachable rather than as a distance; MaxLossPct
        /// bounds a loss percentage from 0 to 100.
        /// </summary>
        public const int UnreachableRttMs = 999;
        public const int MaxLossPct = 100;

        /// <summary>Upper bound on events in one batched call.</summary>
        public const int MaxEventsPerCall = 100;

        /// <summary>Cap on a local report payload.</summary>
        public const int MaxReportPayloadBytes = 48 * 1024;

        /// <summary>Cap on signed Fleet bodies.</summary>
        public const int MaxFleetBodyBytes = 256 * 1024;
    }
}
