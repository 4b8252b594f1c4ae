/*
 * Declares the request and response bodies for account management, session listing, web login and
 * dev-only match tooling, as plain mutable classes with no behaviour of their own. Required string
 * members are non-nullable with null! defaults, so the serializer populates them and nothing here
 * checks that they are present. Optional inputs are declared nullable instead. Several string
 * fields carry small closed vocabularies noted beside them rather than enums, so an unlisted value
 * deserializes without complaint.
 */
namespace QuasaVik.Contracts.Api;

public sealed class RefreshResponse
{
    public TokenPair Tokens { get; set; } = null!;
}

public sealed class SendCodeRequest
{
    /// <summary>
    /// A plain string, so a purpose outside the three listed is not rejected at deserialization and
    /// has to be checked where the request is handled.
    /// </summary>
    public string Purpose { get; set; } = null!;  // "verify_email" | "change_email" | "reset_password"
}

public sealed class VerifyEmailRequest
{
    public string Code { get; set; } = null!;
}

public sealed class ForgotPasswordRequest
{
    public string Email { get; set; } = null!;
}

public sealed class ResetPasswordRequest
{
    public string Email { get; set; } = null!;
    public string Code { get; set; } = null!;
    public string NewPassword { get; set; } = null!;
}

public sealed class StepUpRequest
{
    public string Password { get; set; } = null!;
}

public sealed class SessionList
{
    /// <summary>
    /// Starts as an empty list, so a body with no sessions serializes as an empty array. A reader
    /// only sees null if the JSON explicitly sets it.
    /// </summary>
    public List<SessionInfo> Sessions { get; set; } = new();
}

public sealed class SessionInfo
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = null!;         // "launcher" | "web" | "dev"
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastUsedAt { get; set; }
    public bool Current { get; set; }                  // the session this request authenticates with
}

public sealed class MeResponse
{
    public Guid Id { get; set; }
    public string Username { get; set; } = null!;
    public string? Email { get; set; }
    public bool EmailVerified { get; set; }
    public string Status { get; set; } = null!;        // "active" | "deletion_pending"
    public DateTime CreatedAt { get; set; }
    public DateTime? UsernameChangeAvailableAt { get; set; }
}

public sealed class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = null!;
    public string NewPassword { get; set; } = null!;
}

public sealed class ChangeEmailRequest
{
    public string NewEmail { get; set; } = null!;
}

public sealed class ChangeUsernameRequest
{
    public string Username { get; set; } = null!;
}

public sealed class ChangeUsernameResponse
{
    public string Username { get; set; } = null!;
    public DateTime NextChangeAt { get; set; }
}

public sealed class DeleteAccountRequest
{
    public string Password { get; set; } = null!;
}

public sealed class DeleteAccountResponse
{
    public DateTime EffectiveAt { get; set; }
}

// ---------- Web sessions ----------

public sealed class WebRegisterRequest
{
    public string Username { get; set; } = null!;
    public string? Email { get; set; }
    public string Password { get; set; } = null!;
    /// <summary>
    /// Nullable, so a first attempt can omit the proof-of-work answer entirely.
    /// </summary>
    public PowSolution? Pow { get; set; }
}

public sealed class WebLoginRequest
{
    public string Login { get; set; } = null!;     // username or e-mail
    public string Password { get; set; } = null!;
    public PowSolution? Pow { get; set; }
}

public sealed class WebAuthResponse
{
    /// <summary>
    /// Unlike RefreshResponse, the web flow returns only an access token and its expiry in the
    /// body. No refresh token is part of this shape.
    /// </summary>
    public AccountSummary Account { get; set; } = null!;
    public string AccessToken { get; set; } = null!;
    public DateTime AccessExpiresAt { get; set; }
}

public sealed class WebRefreshResponse
{
    /// <summary>
    /// The same token fields as WebAuthResponse, without the account summary.
    /// </summary>
    public string AccessToken { get; set; } = null!;
    public DateTime AccessExpiresAt { get; set; }
}

// ---------- Dev ----------

public sealed class DevMatchRequest
{
    public string Mode { get; set; } = null!;            // e.g. "deathmatch"
    public string? Variant { get; set; }                 // e.g. "squads"; defaults to the mode
    public string? RegionId { get; set; }               // null = the 'local' dev lane
    /// <summary>
    /// Roster and Bots both default to empty lists, so a request may omit either one.
    /// </summary>
    public List<DevRosterEntry> Roster { get; set; } = new();
    public List<DevBotEntry> Bots { get; set; } = new();
    /// <summary>
    /// Free-form key/value strings. This type imposes no fixed key set.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new();
}

public sealed class DevRosterEntry
{
    public Guid? AccountId { get; set; }                 // null = ephemeral guest
    public string? Username { get; set; }                // required when AccountId is null
    /// <summary>
    /// Nullable, so an entry can leave its team unspecified.
    /// </summary>
    public int? Team { get; set; }
}

public sealed class DevBotEntry
{
    public int? Team { get; set; }
    public string Difficulty { get; set; } = null!;      // easy | normal | hard
}

public sealed class DevMatchResponse
{
    // Shape-identical to MatchSpawnResponse + the lane fields, so the launcher consumes both the
    // same way (BuildId/RegionId included).
    public Guid MatchId { get; set; }
    public Guid AllocationId { get; set; }
    public Guid MachineId { get; set; }
    public string BuildId { get; set; } = null!;
    public string RegionId { get; set; } = null!;
}

public sealed class DevBotTokenRequest
{
    /// <summary>
    /// Both fields are nullable, and this type supplies no defaults when they are missing.
    /// </summary>
    public string? Username { get; set; }
    public string? DeviceName { get; set; }
}

public sealed class DevTicketRequest
{
    public Guid AccountId { get; set; }
    /// <summary>
    /// If expiry is the issue time plus TtlSeconds, then -120 with TtlSeconds 60 describes a ticket
    /// issued two minutes ago that lapsed one minute ago.
    /// </summary>
    public int IssuedAtOffsetSeconds { get; set; }       // negative = issue in the past (expiry scenario)
    public int TtlSeconds { get; set; }
}
