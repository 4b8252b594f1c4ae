/*
 * Defines the wire vocabulary for API failures: a fixed set of snake_case error code strings, a
 * membership check over them, and the classes an error body is built from. A body nests
 * ErrorResponse, then ApiError, then an optional ErrorDetails. ApiError.Code carries one of the
 * ErrorCodes strings, and which details fields apply depends on that code. One private ordinal
 * HashSet backs both All and IsKnown, so a constant added without also being listed there is
 * reported as unknown.
 */
namespace QuasaVik.Contracts.Api;

public static class ErrorCodes
{
    // General
    public const string ValidationFailed = "validation_failed";
    public const string MalformedRequest = "malformed_request";
    public const string Unauthorized = "unauthorized";
    public const string Forbidden = "forbidden";
    public const string NotFound = "not_found";
    public const string MethodNotAllowed = "method_not_allowed";
    public const string Conflict = "conflict";
    public const string PayloadTooLarge = "payload_too_large";
    public const string UnsupportedMediaType = "unsupported_media_type";
    public const string IdempotencyMismatch = "idempotency_mismatch";
    public const string IdempotencyInProgress = "idempotency_in_progress";
    public const string ClientUpdateRequired = "client_update_required";
    public const string RateLimited = "rate_limited";
    public const string InternalError = "internal_error";
    public const string ServerBusy = "server_busy";

    // Identity
    public const string UsernameTaken = "username_taken";
    public const string InvalidUsername = "invalid_username";
    public const string WeakPassword = "weak_password";
    /// <summary>
    /// The challenge to solve travels in ErrorDetails.Challenge. The register and login bodies each
    /// have an optional PowSolution slot for the answer.
    /// </summary>
    public const string PowRequired = "pow_required";
    public const string PowInvalid = "pow_invalid";
    public const string InvalidCredentials = "invalid_credentials";
    public const string Locked = "locked";
    public const string Banned = "banned";
    public const string SessionRevoked = "session_revoked";
    public const string TokenExpired = "token_expired";
    public const string StepUpRequired = "step_up_required";
    public const string EmailNotVerified = "email_not_verified";
    public const string CodeInvalid = "code_invalid";
    public const string CodeCooldown = "code_cooldown";
    public const string EmailOwnedElsewhere = "email_owned_elsewhere";
    public const string RenameCooldown = "rename_cooldown";
    public const string NotLinked = "not_linked";

    // Auth — the unlink floor.
    public const string LastCredential = "last_credential";

    // Web sessions
    /// <summary>A cookie-authenticated request lacked a matching X-Csrf token.</summary>
    public const string CsrfRejected = "csrf_rejected";

    // Social
    public const string UserNotFound = "user_not_found";
    public const string AlreadyFriends = "already_friends";
    public const string FriendLimit = "friend_limit";
    public const string NotFriends = "not_friends";
    public const string PartyFull = "party_full";
    public const string TargetUnavailable = "target_unavailable";
    public const string PartyLocked = "party_locked";
    public const string NotPartyLeader = "not_party_leader";
    public const string InviteExpired = "invite_expired";
    public const string ProfilePrivate = "profile_private";

    // Matchmaking
    public const string UnknownQueue = "unknown_queue";
    public const string QueueDisabled = "queue_disabled";
    /// <summary>
    /// PartyMin and PartyMax in ErrorDetails describe the allowed party range for this code.
    /// </summary>
    public const string ModeNotAllowedForPartySize = "mode_not_allowed_for_party_size";
    public const string MemberNotReady = "member_not_ready";
    public const string LatencyStale = "latency_stale";
    public const string NoReachableRegion = "no_reachable_region";
    public const string AlreadyQueued = "already_queued";
    public const string QueueCooldown = "queue_cooldown";
    public const string QueueRestricted = "queue_restricted";

    // Match
    public const string AlreadyMatched = "already_matched";
    public const string MatchNotReady = "match_not_ready";
    public const string NotRejoinable = "not_rejoinable";
    public const string MatchOver = "match_over";
    public const string StillAlive = "still_alive";

    // Fleet
    public const string NoCapacity = "no_capacity";

    /// <summary>Dev bot spawn for a human-only variant. <c>SquadsTeam3v3</c> is human-only END-TO-END
    /// (the matchmaker excludes bots outright); on a dev lane the launcher-side +Bots checkbox is a
    /// client convenience, never the authority, so it's a server-check anyway. A typed refusal beats
    /// silently seating AI.</summary>
    public const string BotsNotAllowed = "bots_not_allowed";

    /// <summary>
    /// Exposes the backing set through a read-only interface. HashSet enumeration order is
    /// unspecified, so callers must not rely on it following declaration order.
    /// </summary>
    public static IReadOnlyCollection<string> All => AllCodes;

    /// <summary>
    /// The match is exact and case-sensitive: "not_found" gives true, but "NOT_FOUND" or "
    /// not_found" give false. A null code returns false before the set is consulted.
    /// </summary>
    public static bool IsKnown(string code) => code is not null && AllCodes.Contains(code);

    /// <summary>
    /// StringComparer.Ordinal makes membership a byte-for-byte comparison. Every constant declared
    /// above appears in this initializer, and a new constant must be added here too or IsKnown
    /// rejects it. The entries are consts, so the initializer does not depend on field declaration
    /// order.
    /// </summary>
    private static readonly HashSet<string> AllCodes = new(StringComparer.Ordinal)
    {
        ValidationFailed, MalformedRequest, Unauthorized, Forbidden, NotFound, MethodNotAllowed,
        Conflict, PayloadTooLarge, UnsupportedMediaType, IdempotencyMismatch, IdempotencyInProgress,
        ClientUpdateRequired, RateLimited, InternalError, ServerBusy,
        UsernameTaken, InvalidUsername, WeakPassword, PowRequired, PowInvalid, InvalidCredentials,
        Locked, Banned, SessionRevoked, TokenExpired, StepUpRequired, EmailNotVerified,
        CodeInvalid, CodeCooldown, EmailOwnedElsewhere, RenameCooldown, NotLinked, LastCredential, CsrfRejected,
        UserNotFound, AlreadyFriends, FriendLimit, NotFriends, PartyFull, TargetUnavailable,
        PartyLocked, NotPartyLeader, InviteExpired, ProfilePrivate,
        UnknownQueue, QueueDisabled, ModeNotAllowedForPartySize, MemberNotReady, LatencyStale,
        NoReachableRegion, AlreadyQueued, QueueCooldown, QueueRestricted,
        AlreadyMatched, MatchNotReady, NotRejoinable, MatchOver, StillAlive, NoCapacity, BotsNotAllowed,
    };
}

/// <summary>
/// The single ApiError sits under the Error property rather than at the root of the body.
/// </summary>
public sealed class ErrorResponse
{
    /// <summary>
    /// null! only silences nullable warnings. A deserialized body without this property still
    /// leaves Error null.
    /// </summary>
    public ApiError Error { get; set; } = null!;
}

public sealed class ApiError
{
    /// <summary>
    /// A received value can be checked against the known set with ErrorCodes.IsKnown.
    /// </summary>
    public string Code { get; set; } = null!;            // ErrorCodes.*
    public string Message { get; set; } = null!;         // human, never shown in UI
    /// <summary>
    /// The int default 0 doubles as "no hint". A value of 30 means wait 30 seconds before retrying.
    /// </summary>
    public int RetryAfterSeconds { get; set; }           // omitted when 0
    /// <summary>
    /// Null when the code needs no extra data. Otherwise, which members are filled depends on the
    /// code, as the per-field notes show.
    /// </summary>
    public ErrorDetails? Details { get; set; }
}

/// <summary>
/// An option bag shared by every code. Each member is nullable, so a serializer that skips nulls
/// emits only the members that were set.
/// </summary>
public sealed class ErrorDetails
{
    public Guid? AccountId { get; set; }                 // banned | friend_limit | not_friends | profile_private
    // invite_expired: the handful of accounts whose invites DID still work — "your invite
    // graph has rotted, re-invite these people". Bounded (see CookieStore.MaxStaleInviteTargets);
    // empty for friend-left-party (no stale auto-invites — the party degraded cleanly).
    public List<Guid>? AccountIds { get; set; }
    public string? Reason { get; set; }
    public DateTime? Until { get; set; }
    /// <summary>
    /// Nullable, so "0 attempts left" can be sent as a value distinct from "not reported".
    /// </summary>
    public int? AttemptsLeft { get; set; }
    public int? PartyMin { get; set; }                   // mode_not_allowed_for_party_size, queue_restricted
    /// <summary>
    /// Paired with PartyMin. For example, a mode taking parties of 1–3 would send PartyMin 1 and
    /// PartyMax 3 when a party of 4 is refused.
    /// </summary>
    public int? PartyMax { get; set; }
    public int? MinProtocolVersion { get; set; }
    public PowChallenge? Challenge { get; set; }         // pow_required
    /// <summary>
    /// Names the inputs that failed validation. It stays null unless the server fills it.
    /// </summary>
    public List<string>? Fields { get; set; }            // validation_failed
}
