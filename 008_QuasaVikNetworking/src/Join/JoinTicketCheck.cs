using System;
using QuasaVik.Contracts.Tickets;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// The result of the ticket checks, testable without Unity: the verdict, the decoded
    /// ticket when there is one, the roster member on success, and the redacted log id.
    /// </summary>
    public readonly struct JoinTicketCheck
    {
        public JoinTicketCheck(JoinTicketOutcome outcome, JoinTicket ticket, RosterMember member, string ticketLogId)
        {
            Outcome = outcome;
            Ticket = ticket;
            Member = member;
            TicketLogId = ticketLogId;
        }

        public JoinTicketOutcome Outcome { get; }
        public JoinTicket Ticket { get; }
        public RosterMember Member { get; }
        public string TicketLogId { get; }
    }

    /// <summary>
    /// Every check the ticket path makes, as a pure static call: shape, signature and match
    /// binding, expiry, one-time redemption, then roster membership and team. The
    /// authenticator adds a clock, a used-set, and reason strings.
    /// </summary>
    public static class JoinTicketValidator
    {
        private const string NoLogId = "-";

        public static JoinTicketCheck Validate(string ticketText,
                                               byte[] key,
                                               Guid matchId,
                                               Guid allocationId,
                                               long nowUnix,
                                               UsedTicketSet used,
                                               AllocatedRoster roster)
        {
            // Programming errors in setup throw; anything wrong with the ticket itself becomes an
            // outcome instead.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (key.Length != 32)
            {
                throw new ArgumentException("The allocation ticket key is 32 bytes.", "key");
            }
            if (used == null)
            {
                throw new ArgumentNullException("used");
            }
            if (roster == null)
            {
                throw new ArgumentNullException("roster");
            }
            if (nowUnix < 0)
            {
                throw new ArgumentOutOfRangeException("nowUnix");
            }
            // Empty or over-176-character tickets are rejected before any decoding or signature
            // work.
            if (string.IsNullOrEmpty(ticketText) || ticketText.Length > ConnectionPayload.MaxTicketLength)
            {
                return Fail(JoinTicketOutcome.Invalid, null);
            }
            JoinTicket ticket;
            switch (JoinTicketCodec.Verify(ticketText, key, matchId, allocationId, nowUnix, out ticket))
            {
                case JoinTicketVerdict.Valid:
                    break;
                case JoinTicketVerdict.WrongMatch:
                    // WrongMatch and Expired keep the decoded ticket so its log id can be
                    // reported.
                    return Fail(JoinTicketOutcome.WrongMatch, ticket);
                case JoinTicketVerdict.Expired:
                    return Fail(JoinTicketOutcome.Expired, ticket);
                default:
                    // Any other codec verdict is treated as Invalid and drops the ticket, logging
                    // "-".
                    return Fail(JoinTicketOutcome.Invalid, null);
            }
            // A full used-set rejects every further ticket as Used instead of forgetting old ids.
            if (used.Contains(ticket.TicketId) || used.IsFull)
            {
                return Fail(JoinTicketOutcome.Used, ticket);
            }
            // Account and team together, and rejected as one outcome.
            RosterMember member;
            // A member marked dropped cannot rejoin even with a valid ticket naming the right
            // team.
            if (!roster.TryGet(ticket.AccountId, out member) || member.Team != ticket.Team || roster.IsDropped(ticket.AccountId))
            {
                return Fail(JoinTicketOutcome.NotInRoster, ticket);
            }
            return new JoinTicketCheck(JoinTicketOutcome.Valid, ticket, member, ticket.LogId);
        }

        private static JoinTicketCheck Fail(JoinTicketOutcome outcome, JoinTicket authenticated)
        {
            return new JoinTicketCheck(outcome, authenticated, default(RosterMember), authenticated != null ? authenticated.LogId : NoLogId);
        }
    }
}
