/*
 * Authenticate reads the clock, runs every ticket check through JoinTicketValidator against the
 * cloned key, match, allocation, used set and roster, then maps the outcome to a short wire
 * reason. A valid ticket still has to pass the optional kick callback before it is accepted. The
 * caller must call OnApproved after the approval succeeds, because only that call spends the
 * ticket in the shared UsedTicketSet. Dispose zeroes the key and makes every later request reject.
 */
using System;
using System.Diagnostics;
using QuasaVik.Contracts.Rules;
using QuasaVik.Contracts.Tickets;
using QuasaVik.Contracts.Wire;
using UnityEngine;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// The production authenticator. A ticket is spent only in OnApproved, after the approval
    /// went through; the kick gate runs after the ticket checks and before that commit, so a
    /// kicked account's valid ticket stays unspent. Failures become named rejects rather than
    /// throws, so one bad request cannot take the match process down.
    /// </summary>
    public sealed class TicketAuthenticator : IJoinAuthenticator, IDisposable
    {
        private readonly byte[] m_Key;
        private readonly Guid m_MatchId;
        private readonly Guid m_AllocationId;
        private readonly AllocatedRoster m_Roster;
        private readonly UsedTicketSet m_Used;
        private readonly Func<long> m_UtcNowUnix;
        private readonly Func<Guid, string> m_KickReasonOf;
        private bool m_Disposed;

        public TicketAuthenticator(byte[] ticketKey,
                                   Guid matchId,
                                   Guid allocationId,
                                   AllocatedRoster roster,
                                   UsedTicketSet used,
                                   Func<long> utcNowUnix,
                                   Func<Guid, string> kickReasonOf)
        {
            if (ticketKey == null)
            {
                throw new ArgumentNullException("ticketKey");
            }
            if (ticketKey.Length != 32)
            {
                throw new ArgumentException("The allocation ticket key is 32 bytes.", "ticketKey");
            }
            // The key is cloned so the caller can reuse or clear its array, and Dispose wipes only
            // this copy.
            m_Key = (byte[])ticketKey.Clone();
            m_MatchId = matchId;
            m_AllocationId = allocationId;
            m_Roster = roster ?? throw new ArgumentNullException("roster");
            m_Used = used ?? throw new ArgumentNullException("used");
            m_UtcNowUnix = utcNowUnix ?? throw new ArgumentNullException("utcNowUnix");
            // May be null, which turns the kick gate off.
            m_KickReasonOf = kickReasonOf;
        }

        public string Kind { get { return "ticket"; } }
        public bool UsesWireReasons { get { return true; } }

        public JoinAuthResult Authenticate(ConnectionPayload payload)
        {
            // A disposed instance rejects here, before the zeroed key is ever handed to the
            // validator.
            if (m_Disposed || payload == null)
            {
                return JoinAuthResult.Reject("ticket_invalid", null);
            }
            // A negative clock reading is clamped to 0, because Validate throws on a negative
            // nowUnix instead of rejecting.
            long now = Math.Max(0, m_UtcNowUnix());
            JoinTicketCheck check = JoinTicketValidator.Validate(
                payload.joinTicket, m_Key, m_MatchId, m_AllocationId, now, m_Used, m_Roster);
            switch (check.Outcome)
            {
                case JoinTicketOutcome.WrongMatch:
                    return JoinAuthResult.Reject("ticket_wrong_match", check.TicketLogId);
                case JoinTicketOutcome.Expired:
                    return JoinAuthResult.Reject("ticket_expired", check.TicketLogId);
                case JoinTicketOutcome.Used:
                    return JoinAuthResult.Reject("ticket_used", check.TicketLogId);
                case JoinTicketOutcome.NotInRoster:
                    return JoinAuthResult.Reject("not_in_roster", check.TicketLogId);
                // Malformed tickets and any outcome not listed above share the "ticket_invalid"
                // reason.
                case JoinTicketOutcome.Invalid:
                default:
                    return JoinAuthResult.Reject("ticket_invalid", check.TicketLogId);
                case JoinTicketOutcome.Valid:
                    // The callback's non-empty string itself becomes the reject reason. The ticket
                    // has already passed every check but is not spent.
                    string kickReason = KickReasonOf(check.Member.AccountId);
                    if (!string.IsNullOrEmpty(kickReason))
                    {
                        return JoinAuthResult.Reject(kickReason, check.TicketLogId);
                    }
                    // Accepting does not spend the ticket; until OnApproved adds its id, the same
                    // ticket would validate again.
                    return JoinAuthResult.Accept(JoinIdentity.FromRoster(check.Member, check.Ticket.TicketId));
            }
        }

        public void OnApproved(JoinIdentity identity)
        {
            // TicketId is Guid.Empty on identities that carry no ticket.
            if (identity != null && identity.TicketId != Guid.Empty)
            {
                // Once the id is in the set, Validate reports Used for that ticket. Once the set
                // is full, Validate reports Used for every ticket.
                m_Used.Add(identity.TicketId);
            }
        }

        public void Dispose()
        {
            // Clears the cloned key bytes; the flag set next makes Authenticate reject from then
            // on.
            Array.Clear(m_Key, 0, m_Key.Length);
            m_Disposed = true;
        }

        /// <summary>
        /// A throwing callback is logged and answered with "integrity", so the exception never
        /// escapes Authenticate.
        /// </summary>
        private string KickReasonOf(Guid accountId)
        {
            Func<Guid, string> kickReasonOf = m_KickReasonOf;
            if (kickReasonOf == null)
            {
                return null;
            }
            try
            {
                return kickReasonOf(accountId);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
                // An integrity failure rejects the join, leaves the ticket unspent, and never crashes.
                return "integrity";
            }
        }
    }
}
