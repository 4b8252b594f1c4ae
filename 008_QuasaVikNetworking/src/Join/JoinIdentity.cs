using System;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// Who a connection request authenticated as. The roster path carries a 32-lowercase-hex
    /// account id in the token slot, so downstream consumers keep their key schema.
    /// </summary>
    public sealed class JoinIdentity
    {
        private JoinIdentity(string token,
                             string name,
                             bool exactName,
                             Guid accountId,
                             int team,
                             bool teamFromRoster,
                             Guid partyId,
                             Guid ticketId)
        {
            Token = token;
            Name = name;
            ExactName = exactName;
            AccountId = accountId;
            Team = team;
            TeamFromRoster = teamFromRoster;
            PartyId = partyId;
            TicketId = ticketId;
            // The log id is the first eight hex digits of the ticket id, e.g. a ticket id written
            // "N"-style as 32 digits yields its leading 8.
            TicketLogId = ticketId == Guid.Empty ? "-" : ticketId.ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The local posture's identity: the name is what the client asked for and may
        /// collide.
        /// </summary>
        public static JoinIdentity Dev(string token, string requestedName)
        {
            return new JoinIdentity(token, requestedName, false, Guid.Empty, 0, false, Guid.Empty, Guid.Empty);
        }

        /// <summary>
        /// The roster path's identity: name and team come from the validated roster.
        /// </summary>
        public static JoinIdentity FromRoster(RosterMember member, Guid ticketId)
        {
            return new JoinIdentity(
                member.AccountId.ToString("N"),
                member.Name,
                true,
                member.AccountId,
                member.Team,
                true,
                member.PartyId,
                ticketId);
        }

        public string Token { get; }
        public string Name { get; }
        public bool ExactName { get; }
        public Guid AccountId { get; }
        public int Team { get; }
        // False means the client chose the team.
        public bool TeamFromRoster { get; }
        public Guid PartyId { get; }
        // Guid.Empty on the dev posture, which has no tickets to burn.
        public Guid TicketId { get; }
        public string TicketLogId { get; }
    }
}
