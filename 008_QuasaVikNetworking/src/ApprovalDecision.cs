using QuasaVik.Networking.Join;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Pure outcome of admitting one connecting client. Carries exactly what the host needs to complete the
    /// approval: whether to approve, the wire reason string to reject with, the joiner's identity, and, on
    /// reconnection or takeover, the session involved. <see cref="ConnectionApprovalHandler.Evaluate"/> produces
    /// these. The Netcode approval callback just copies one onto the wire response, which keeps every admission
    /// rule unit-testable.
    /// </summary>
    public readonly struct ApprovalDecision
    {
        /// <summary>
        /// Shorthand for a decision that replaces no connection and carries no identity, so its
        /// ticket log id is "-".
        /// </summary>
        public ApprovalDecision(ApprovalOutcome outcome, ulong clientId, string reason, ConnectionPayload payload,
            PlayerSession reconnectSession)
            : this(outcome, clientId, reason, payload, reconnectSession, false)
        {
        }

        public ApprovalDecision(ApprovalOutcome outcome, ulong clientId, string reason, ConnectionPayload payload,
            PlayerSession reconnectSession, bool replacesConnection)
            : this(outcome, clientId, reason, payload, reconnectSession, replacesConnection, null)
        {
        }

        public ApprovalDecision(ApprovalOutcome outcome, ulong clientId, string reason, ConnectionPayload payload,
            PlayerSession reconnectSession, bool replacesConnection, JoinIdentity identity)
            : this(outcome, clientId, reason, payload, reconnectSession, replacesConnection, identity, identity?.TicketLogId)
        {
        }

        public ApprovalDecision(ApprovalOutcome outcome, ulong clientId, string reason, ConnectionPayload payload,
            PlayerSession reconnectSession, bool replacesConnection, JoinIdentity identity, string ticketLogId)
        {
            Identity = identity;
            // Normalised so log lines always show a placeholder rather than a blank field.
            TicketLogId = string.IsNullOrEmpty(ticketLogId) ? "-" : ticketLogId;
            Outcome = outcome;
            ClientId = clientId;
            // Kept non-null so the wire response and ToString never see a null reason.
            Reason = reason ?? string.Empty;
            Payload = payload;
            ReconnectSession = reconnectSession;
            // A takeover flag survives only on an approved decision that names a session, so
            // readers of ReplacesConnection may rely on ReconnectSession being non-null.
            ReplacesConnection = replacesConnection && outcome != ApprovalOutcome.Rejected && reconnectSession != null;
        }

        public ApprovalOutcome Outcome { get; }

        public ulong ClientId { get; }

        /// <summary>
        /// Wire reason sent to a rejected client. Empty when approved.
        /// </summary>
        public string Reason { get; }

        public ConnectionPayload Payload { get; }

        /// <summary>
        /// Who is joining, or null when authentication yielded no identity (for example a malformed payload or a
        /// protocol version mismatch). The host fallback after a rejected host payload carries a dev identity.
        /// </summary>
        public JoinIdentity Identity { get; }

        /// <summary>The ticket's best-effort log id, or "-".</summary>
        public string TicketLogId { get; }

        /// <summary>The held session a reconnection rebinds, or the session a takeover replaces.</summary>
        public PlayerSession ReconnectSession { get; }

        /// <summary>
        /// True when this connection will *replace* a still-connected but stale connection of the same player
        /// rather than first-join or resume a disconnected one. Whether the takeover may go ahead is decided in
        /// <see cref="ConnectionApprovalHandler.CheckTakeover"/> at completion time, because the incumbent can
        /// change between the two.
        /// </summary>
        public bool ReplacesConnection { get; }

        public bool Approved => Outcome != ApprovalOutcome.Rejected;

        public static ApprovalDecision Reject(ulong clientId, string reason, ConnectionPayload payload = null)
        {
            // No identity is known here, so the decision's ticket log id is "-".
            return new ApprovalDecision(ApprovalOutcome.Rejected, clientId, reason, payload, null);
        }

        public static ApprovalDecision Reject(ulong clientId, string reason, ConnectionPayload payload,
            JoinIdentity identity, string ticketLogId)
        {
            // Used once authentication has produced an identity, so the refusal log can still name
            // the ticket.
            return new ApprovalDecision(ApprovalOutcome.Rejected, clientId, reason, payload, null, false, identity, ticketLogId);
        }

        public override string ToString()
        {
            // Approved decisions omit the reason, which is empty for them.
            return Approved
                ? $"{Outcome} client={ClientId}"
                : $"Rejected client={ClientId} reason={Reason}";
        }
    }
}
