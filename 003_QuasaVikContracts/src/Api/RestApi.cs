/*
 * Groups the string and integer constants that both sides compare for accounts, matches, queues,
 * presence, sessions, news and notices, one static class per set. Nothing here holds state or runs
 * logic. Every member is a const, so its value is compiled into any assembly that reads it, and a
 * changed value reaches only code rebuilt against it. The values are lower-case strings, mostly
 * snake_case, the dev paths are URL paths, and WsCloseCodes alone holds integers.
 */
namespace QuasaVik.Contracts.Api
{
    /// <summary>Strings meaning the same thing on both sides of the wire. Values travel as
    /// strings, never numbers, so an enum cannot shift between versions undetected.</summary>
    public static class AccountStatuses
    {
        public const string Active = "active";
        public const string Banned = "banned";
        public const string Deleted = "deleted";
    }

    /// <summary>
    /// Two routes under a /dev/v1 prefix: BotsToken is a complete path, while MatchTicketsFormat
    /// needs a match value filled in first.
    /// </summary>
    public static class DevApiPaths
    {
        public const string BotsToken = "/dev/v1/bots/token";
        /// <summary>
        /// A composite format string: string.Format(MatchTicketsFormat, id) replaces {0} with
        /// id.ToString(). A Guid id therefore yields /dev/v1/matches/, then the Guid's hyphenated
        /// text, then /tickets.
        /// </summary>
        public const string MatchTicketsFormat = "/dev/v1/matches/{0}/tickets";
    }

    /// <summary>
    /// Six separate strings; nothing in this class encodes which state may follow which.
    /// </summary>
    public static class MatchStates
    {
        public const string Allocating = "allocating";
        public const string WaitingPlayers = "waiting_players";
        public const string InProgress = "in_progress";
        public const string Completed = "completed";
        public const string Aborted = "aborted";
        public const string Failed = "failed";
    }

    /// <summary>
    /// in_match and banned use exactly the same spelling as PresenceStates.InMatch and
    /// AccountStatuses.Banned, so one string can be compared against more than one set.
    /// </summary>
    public static class MemberNotReadyReasons
    {
        public const string Offline = "offline";
        public const string InMatch = "in_match";
        public const string Banned = "banned";
        public const string Outdated = "outdated";
        public const string Cooldown = "cooldown";
        public const string Restricted = "restricted";
    }

    /// <summary>
    /// Block type codes reuse HTML tag names, with Heading fixed to h2 rather than a generic
    /// heading level.
    /// </summary>
    public static class NewsBlockTypes
    {
        public const string Paragraph = "p";
        public const string Heading = "h2";
        public const string ListItem = "li";
        public const string Image = "img";
    }

    public static class NewsSurfaces
    {
        public const string Hub = "hub";
        public const string Web = "web";
    }

    /// <summary>
    /// Four of these values, eliminated, left, no_show and dropped, are spelled exactly like the
    /// matching ParticipantStates. window_expired and kicked have no participant-state counterpart.
    /// </summary>
    public static class NotRejoinableReasons
    {
        public const string Eliminated = "eliminated";
        public const string Left = "left";
        public const string NoShow = "no_show";
        public const string Dropped = "dropped";
        public const string WindowExpired = "window_expired";
        public const string Kicked = "kicked";
    }

    /// <summary>Kind discriminates the notice channel.</summary>
    public static class NoticeKinds
    {
        public const string Warning = "warning";
        public const string ServerNotice = "server_notice";
        public const string VerifyEmail = "verify_email";
    }

    /// <summary>
    /// connected, disconnected and dropped are three distinct strings, so code that branches on one
    /// does not catch the others.
    /// </summary>
    public static class ParticipantStates
    {
        public const string Assigned = "assigned";
        public const string Connected = "connected";
        public const string Disconnected = "disconnected";
        public const string NoShow = "no_show";
        public const string Dropped = "dropped";
        public const string Eliminated = "eliminated";
        public const string Left = "left";
        public const string Finished = "finished";
    }

    /// <summary>Why an invite stopped being actionable: Accepted or Declined by the target, Expired,
    /// or Revoked.</summary>
    public static class PartyInviteClosedReasons
    {
        public const string Accepted = "accepted";
        public const string Declined = "declined";
        public const string Expired = "expired";
        public const string Revoked = "revoked";
    }

    public static class PenaltyKinds
    {
        public const string QueueCooldown = "queue_cooldown";
        public const string QueueRestriction = "queue_restriction";
    }

    public static class PlayerReportReasons
    {
        public const string Cheating = "cheating";
        public const string Name = "name";
        public const string Griefing = "griefing";
        public const string Other = "other";
    }

    public static class PresenceStates
    {
        public const string Offline = "offline";
        public const string Online = "online";
        public const string InQueue = "in_queue";
        public const string InMatch = "in_match";
    }

    public static class PresenceVisibility
    {
        public const string Friends = "friends";
        public const string Invisible = "invisible";
    }

    public static class ProfileVisibility
    {
        public const string Public = "public";
        public const string Friends = "friends";
    }

    /// <summary>
    /// The three purposes line up with the verification, reset and email change codes that
    /// Limits.EmailCodeDigits describes as six digits.
    /// </summary>
    public static class EmailCodePurposes
    {
        public const string Verify = "verify";
        public const string Reset = "reset";
        public const string EmailChange = "email_change";
    }

    /// <summary>
    /// member_banned and member_restricted carry a member_ prefix. They therefore never equal
    /// MemberNotReadyReasons.Banned or Restricted, even though the words match.
    /// </summary>
    public static class QueueCancelReasons
    {
        public const string MemberCancelled = "member_cancelled";
        public const string PartyChanged = "party_changed";
        public const string MemberDisconnected = "member_disconnected";
        public const string MemberBanned = "member_banned";
        public const string MemberRestricted = "member_restricted";
        public const string LeaderLeft = "leader_left";
        public const string QueueDisabled = "queue_disabled";
    }

    /// <summary>
    /// None is the literal string none, not null, so a null check does not detect it.
    /// </summary>
    public static class QueueHints
    {
        public const string None = "none";
        public const string WaitingForTeammates = "waiting_for_teammates";
        public const string FewPlayers = "few_players";
        public const string NoCapacity = "no_capacity";
    }

    public static class QueueStates
    {
        public const string Searching = "searching";
        public const string Matched = "matched";
        public const string Cancelled = "cancelled";
        public const string Done = "done";
    }

    /// <summary>
    /// Auto is the only named preference in this class.
    /// </summary>
    public static class RegionPreferences
    {
        public const string Auto = "auto";
    }

    public static class SessionKinds
    {
        public const string Client = "client";
        public const string Web = "web";
    }

    public static class SessionRevokeReasons
    {
        public const string Logout = "logout";
        public const string LogoutAll = "logout_all";
        public const string Revoked = "revoked";
        public const string RefreshReuse = "refresh_reuse";
        public const string PasswordChanged = "password_changed";
        public const string PasswordReset = "password_reset";
        public const string Banned = "banned";
        public const string AccountDeleted = "account_deleted";
        public const string Admin = "admin";
    }

    public static class WeakPasswordReasons
    {
        public const string TooShort = "too_short";
        public const string TooLong = "too_long";
        public const string Breached = "breached";
        public const string MatchesIdentity = "matches_identity";
    }

    /// <summary>
    /// Unlike the rest of this file, these are integers: WebSocket close status codes.
    /// </summary>
    public static class WsCloseCodes
    {
        /// <summary>
        /// 1008 is the WebSocket protocol's standard policy-violation status. 4001 and 4003 fall in
        /// the 4000 to 4999 range that the protocol leaves to applications, so only this code's
        /// peers give them meaning.
        /// </summary>
        public const int PolicyViolation = 1008;
        public const int Replaced = 4001;
        public const int SessionRevoked = 4003;
    }
}
