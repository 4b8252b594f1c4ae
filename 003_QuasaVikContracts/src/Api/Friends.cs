/*
 * Defines the request and response shapes for friend requests, blocks, recent players, presence
 * settings and player reports, as plain property bags with no logic. A friend request starts from
 * a FriendRequestCreate that names the target by username. The reply, FriendRequestCreated,
 * returns only a request id. That same Guid id type then appears in both the incoming and the
 * outgoing request views. Blocking and reporting identify the other player by account id rather
 * than by name.
 */
using System;
using System.Collections.Generic;

namespace QuasaVik.Contracts.Api
{
    public sealed class FriendRequestIncoming
    {
        public Guid RequestId { get; set; }

        /// <summary>
        /// Incoming requests carry the sender as From, while outgoing ones carry the receiver as
        /// To; the two classes otherwise have the same three properties.
        /// </summary>
        public PlayerRef From { get; set; }

        public DateTime CreatedAt { get; set; }
    }
    public sealed class FriendRequestOutgoing
    {
        public Guid RequestId { get; set; }

        public PlayerRef To { get; set; }

        public DateTime CreatedAt { get; set; }
    }
    public sealed class FriendRequestCreate
    {
        /// <summary>
        /// The target is given as a username, unlike BlockRequest and PlayerReportRequest, which
        /// take an AccountId.
        /// </summary>
        public string Username { get; set; }
    }
    public sealed class FriendRequestCreated
    {
        public Guid RequestId { get; set; }
    }
    public sealed class FriendRequestAccepted
    {
        public Friend Friend { get; set; }
    }
    public sealed class BlockRequest
    {
        public Guid AccountId { get; set; }
    }
    public sealed class BlocksResponse
    {
        /// <summary>
        /// A newly constructed response starts with an empty list rather than null, so callers can
        /// iterate it without a null check.
        /// </summary>
        public List<BlockedPlayer> Blocks { get; set; } = new List<BlockedPlayer>();
    }
    public sealed class BlockedPlayer
    {
        public Guid AccountId { get; set; }

        public string Username { get; set; }

        public DateTime Since { get; set; }
    }
    public sealed class RecentPlayersResponse
    {
        public List<RecentPlayer> Players { get; set; } = new List<RecentPlayer>();
    }
    public sealed class RecentPlayer
    {
        public Guid AccountId { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// MatchId here is a non-nullable Guid, so every recent player carries one. On
        /// PlayerReportRequest it is Guid? and may be absent.
        /// </summary>
        public Guid MatchId { get; set; }

        public DateTime PlayedAt { get; set; }

        public bool WasTeammate { get; set; }

        /// <summary>Already a friend.</summary>
        public bool IsFriend { get; set; }
    }
    public sealed class PresenceSettings
    {
        /// <summary>PresenceVisibility.Friends shows your state to accepted friends, Invisible shows
        /// offline instead, without touching DoNotDisturb.</summary>
        public string Visibility { get; set; }

        /// <summary>
        /// DoNotDisturb is a separate bool, independent of the Visibility string above.
        /// </summary>
        public bool DoNotDisturb { get; set; }

        /// <summary>Who may open your profile.</summary>
        public string ProfileVisibility { get; set; }
    }
    public sealed class PlayerReportRequest
    {
        public Guid AccountId { get; set; }

        /// <summary>The match you played together, when there is one.</summary>
        public Guid? MatchId { get; set; }

        /// <see cref="QuasaVik.Contracts.Api.PlayerReportReasons"/>
        public string Reason { get; set; }

        /// <summary>Free text, bounded at intake.</summary>
        public string Details { get; set; }
    }
}
