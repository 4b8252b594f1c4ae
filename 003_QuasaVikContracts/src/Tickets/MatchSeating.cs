namespace QuasaVik.Contracts.Tickets
{
    /// <summary>Why a join was rejected. Strings so callers may branch or log on them directly.</summary>
    public static class JoinRejectReasons
    {
        public const string TicketInvalid = "ticket_invalid";
        public const string TicketWrongMatch = "ticket_wrong_match";
        public const string TicketExpired = "ticket_expired";
        public const string TicketUsed = "ticket_used";
        public const string NotInRoster = "not_in_roster";
        public const string Eliminated = "eliminated";
        public const string MatchOver = "match_over";
    }

    /// <summary>Outcome of validating a join ticket.</summary>
    public enum JoinTicketVerdict
    {
        Valid = 0,
        Invalid = 1,
        WrongMatch = 2,
        Expired = 3,
    }
}
