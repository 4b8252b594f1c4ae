namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// What an authenticator decided about one connection request, carrying everything the
    /// handler needs to respond and everything the log line needs to account for.
    /// </summary>
    public readonly struct JoinAuthResult
    {
        private JoinAuthResult(bool ok, JoinIdentity identity, string reason, string ticketLogId)
        {
            Ok = ok;
            Identity = identity;
            Reason = reason;
            TicketLogId = ticketLogId;
        }

        public static JoinAuthResult Accept(JoinIdentity identity)
        {
            // A null identity logs as "-".
            return new JoinAuthResult(true, identity, null, identity != null ? identity.TicketLogId : "-");
        }

        /// <summary>
        /// Rejects with a reason that is exactly what goes back to the client.
        /// </summary>
        public static JoinAuthResult Reject(string reason, string ticketLogId)
        {
            // A name for what an operator might have: the redacted eight, or "-" when the
            // payload carried none.
            return new JoinAuthResult(false, null, reason, string.IsNullOrEmpty(ticketLogId) ? "-" : ticketLogId);
        }

        public bool Ok { get; }
        public JoinIdentity Identity { get; }
        public string Reason { get; }
        public string TicketLogId { get; }
    }
}
