// Stands in for the game's online services: the accounts, sessions and social graph the REST API
// reads and writes, held in memory behind one lock. Passwords are PBKDF2 hashes; tokens are kept
// only as SHA-256 digests.
using System.Security.Cryptography;
using System.Text;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Wire;

namespace QuasaVik.Backend.Online;

public sealed class Account
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Username { get; set; }
    public string? Email { get; set; }
    public bool EmailVerified { get; set; }
    public byte[] Salt { get; set; } = [];
    public byte[] PasswordHash { get; set; } = [];
    public bool IsBot { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string Status { get; set; } = "active";
    public DateTime? UsernameChangeAvailableAt { get; set; }
    /// <summary>Names this account gave up, held for it until the date.</summary>
    public Dictionary<string, DateTime> HeldNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? PendingEmail { get; set; }
    /// <summary>The last mailed code: its digest, purpose and expiry.</summary>
    public (string Hash, string Purpose, DateTime ExpiresAt)? Code { get; set; }
    public PresenceSettings Presence { get; set; } = new() { Visibility = PresenceVisibility.Friends, ProfileVisibility = ProfileVisibility.Public };
    public LatencyReport? Latency { get; set; }
    public DateTime LatencyAt { get; set; }
    public HashSet<Guid> Blocked { get; } = [];
    public Dictionary<Guid, DateTime> Friends { get; } = [];
    public Guid? PartyId { get; set; }
}

public sealed class Session
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid AccountId { get; init; }
    public required string Kind { get; init; }
    public string? DeviceName { get; init; }
    public string? Platform { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
    public string RefreshHash { get; set; } = "";
    /// <summary>Refresh tokens this session already rotated away; presenting one again is theft.</summary>
    public HashSet<string> SpentRefreshHashes { get; } = [];
    public DateTime AccessExpiresAt { get; set; }
    public bool Revoked { get; set; }
    public DateTime StepUpUntil { get; set; }
}

public sealed class FriendRequest
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid From { get; init; }
    public required Guid To { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

public sealed class Party
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int Version { get; set; } = 1;
    public required Guid LeaderId { get; set; }
    public List<Guid> Members { get; } = [];
    public List<PartyInvite> Invites { get; } = [];
    public List<PartyBot> Bots { get; } = [];
}

public sealed class PartyInvite
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid PartyId { get; init; }
    public required Guid From { get; init; }
    public required Guid To { get; init; }
    public DateTime ExpiresAt { get; init; } = DateTime.UtcNow.AddMinutes(5);
}

public sealed class PlayerReport
{
    public required Guid From { get; init; }
    public required PlayerReportRequest Report { get; init; }
    public DateTime At { get; init; } = DateTime.UtcNow;
}

/// <summary>Everything the online API keeps. Callers hold <see cref="Gate"/> while they read or change it.</summary>
public sealed class OnlineStore
{
    public const int MaxPartyMembers = 4;
    const int PasswordIterations = 20000;

    public object Gate { get; } = new();
    public Dictionary<Guid, Account> Accounts { get; } = [];
    public Dictionary<Guid, Session> Sessions { get; } = [];
    /// <summary>Every access token stays good until its own expiry, even after a refresh issued the next one.</summary>
    public Dictionary<string, (Guid SessionId, DateTime ExpiresAt)> SessionByAccess { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Guid> SessionByRefresh { get; } = new(StringComparer.Ordinal);
    public List<FriendRequest> FriendRequests { get; } = [];
    public Dictionary<Guid, Party> Parties { get; } = [];
    public List<PlayerReport> Reports { get; } = [];
    /// <summary>Device tokens handed out at sign-in, by digest, with the account they were issued to.</summary>
    public Dictionary<string, Guid> DeviceTokens { get; } = new(StringComparer.Ordinal);

    public Account? FindByLogin(string? login)
    {
        if (string.IsNullOrWhiteSpace(login)) return null;
        var key = login.Trim();
        return Accounts.Values.FirstOrDefault(a => a.Status != AccountStatuses.Deleted
            && (string.Equals(a.Username, key, StringComparison.OrdinalIgnoreCase)
                || (a.Email != null && string.Equals(a.Email, key, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>The account that bears the name or still holds it from before a rename.</summary>
    public Account? NameHolder(string name)
        => FindByLogin(name) ?? Accounts.Values.FirstOrDefault(a => a.Status != AccountStatuses.Deleted
            && a.HeldNames.TryGetValue(name.Trim(), out var until) && until > DateTime.UtcNow);

    public Account? Find(Guid id) => Accounts.TryGetValue(id, out var account) && account.Status != AccountStatuses.Deleted ? account : null;

    public static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = HashPassword(password, account.Salt);
    }

    public static bool CheckPassword(Account account, string? password)
        => password != null && account.PasswordHash.Length > 0
        && CryptographicOperations.FixedTimeEquals(HashPassword(password, account.Salt), account.PasswordHash);

    static byte[] HashPassword(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, PasswordIterations, HashAlgorithmName.SHA256, 32);

    public static string NewToken() => Base64Codec.EncodeUrl(RandomNumberGenerator.GetBytes(32));

    public static string Digest(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Six digits, as a mail would carry them.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

    /// <summary>A fresh access token (and, when asked, refresh token) for the session.</summary>
    public TokenPair Issue(Session session, TimeSpan accessLifetime, bool rotateRefresh)
    {
        foreach (var expired in SessionByAccess.Where(e => e.Value.ExpiresAt < DateTime.UtcNow.AddMinutes(-5)).Select(e => e.Key).ToList())
        {
            SessionByAccess.Remove(expired);
        }
        var access = NewToken();
        session.AccessExpiresAt = DateTime.UtcNow + accessLifetime;
        SessionByAccess[Digest(access)] = (session.Id, session.AccessExpiresAt);
        string? refresh = null;
        if (rotateRefresh)
        {
            if (session.RefreshHash.Length > 0)
            {
                session.SpentRefreshHashes.Add(session.RefreshHash);
            }
            refresh = NewToken();
            session.RefreshHash = Digest(refresh);
            SessionByRefresh[session.RefreshHash] = session.Id;
        }
        return new TokenPair
        {
            AccessToken = access,
            AccessExpiresAt = session.AccessExpiresAt,
            RefreshToken = refresh!,
            RefreshExpiresAt = DateTime.UtcNow.AddDays(30),
            SessionId = session.Id,
        };
    }

    public Party? PartyOf(Account account) => account.PartyId is { } id && Parties.TryGetValue(id, out var party) ? party : null;

    public bool AreFriends(Guid a, Guid b) => Accounts.TryGetValue(a, out var account) && account.Friends.ContainsKey(b);

    public bool IsBlockedEitherWay(Guid a, Guid b)
        => (Accounts.TryGetValue(a, out var x) && x.Blocked.Contains(b)) || (Accounts.TryGetValue(b, out var y) && y.Blocked.Contains(a));

    public PlayerRef Ref(Guid id) => new() { AccountId = id, Username = Accounts.TryGetValue(id, out var a) ? a.Username : "" };

    public MeResponse Me(Account account) => new()
    {
        Id = account.Id,
        Username = account.Username,
        Email = account.Email,
        EmailVerified = account.EmailVerified,
        Status = account.Status,
        CreatedAt = account.CreatedAt,
        UsernameChangeAvailableAt = account.UsernameChangeAvailableAt,
    };
}
