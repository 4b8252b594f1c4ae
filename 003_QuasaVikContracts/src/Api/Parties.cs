/*
 * Describes a player's party as one PartyView snapshot holding members, pending outgoing invites
 * and bots, together with the small request and response shapes that act on it. Invites appear in
 * two mirrored forms, outgoing with To and incoming with From, each with an expiry. Accepting an
 * invite returns the whole PartyView, not a delta.
 */
using System;
using System.Collections.Generic;

namespace QuasaVik.Contracts.Api
{
    public sealed class PartyView
    {
        /// <summary>Null with no members means no party at all.</summary>
        public Guid? PartyId { get; set; }

        /// <summary>Optimistic-concurrency token.</summary>
        public int Version { get; set; }

        /// <summary>
        /// LeaderId is non-nullable, so it cannot signal the no-party case by itself; PartyId does
        /// that.
        /// </summary>
        public Guid LeaderId { get; set; }

        public int MaxMembers { get; set; }

        /// <summary>
        /// All three lists start empty rather than null on a new instance.
        /// </summary>
        public List<PartyMember> Members { get; set; } = new List<PartyMember>();

        /// <summary>Outgoing invites still pending.</summary>
        public List<PartyInviteOutgoing> Invites { get; set; } = new List<PartyInviteOutgoing>();

        /// <summary>Practice bots added by the leader.</summary>
        public List<PartyBot> Bots { get; set; } = new List<PartyBot>();
    }
    public sealed class PartyBot
    {
        public Guid BotId { get; set; }

        public string Name { get; set; }

        public string Difficulty { get; set; }
    }
    public sealed class PartyBotRequest
    {
        /// <summary>
        /// The request carries only a difficulty string; BotId and Name appear only in the PartyBot
        /// view.
        /// </summary>
        public string Difficulty { get; set; }
    }
    public sealed class PartyMember
    {
        public Guid AccountId { get; set; }

        public string Username { get; set; }

        /// <see cref="PresenceStates"/>
        public string Presence { get; set; }
    }
    public sealed class PartyInviteOutgoing
    {
        public Guid InviteId { get; set; }

        public PlayerRef To { get; set; }

        public DateTime ExpiresAt { get; set; }
    }
    public sealed class PartyInviteIncoming
    {
        public Guid InviteId { get; set; }

        public PlayerRef From { get; set; }

        public DateTime ExpiresAt { get; set; }
    }
    public sealed class PartyTargetRequest
    {
        /// <summary>The party member to kick, or the friend to invite.</summary>
        public Guid AccountId { get; set; }
    }
    /// <summary>
    /// Returns the same InviteId and ExpiresAt that PartyInviteOutgoing later shows for this
    /// invite, but without the To target.
    /// </summary>
    public sealed class PartyInviteCreated
    {
        public Guid InviteId { get; set; }

        public DateTime ExpiresAt { get; set; }
    }
    /// <summary>
    /// Wraps a full PartyView, so a client can replace its party state in one step after accepting.
    /// </summary>
    public sealed class PartyAcceptResponse
    {
        public PartyView Party { get; set; }
    }
}
