// Stands in for the game's online services: the REST API under /v1 and /dev/v1 that the game's
// online client calls, the realtime socket and the QoS responder, all computing their answers
// from the requests and the state in OnlineStore, and the fleet agent's local API. JSON is
// lowerCamelCase with nulls left out; every failure is {"error":{code,message,retryAfterSeconds,details}}.
using System.Text.Json;
using System.Text.Json.Serialization;
using QuasaVik.Backend.Fleet;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Rules;

namespace QuasaVik.Backend.Online;

/// <summary>The caller a bearer token names.</summary>
public sealed record Caller(Account Account, Session Session);

/// <summary>What every online endpoint works with, and the rules several of them share.</summary>
public sealed class OnlineServices(OnlineStore store, RealtimeHub hub, Matchmaker matchmaker, PowGate pow, QosResponder qos,
    IConfiguration configuration, ILogger<OnlineServices> log)
{
    public const int PowAfterFailedLogins = 3;
    public OnlineStore Store { get; } = store;
    public RealtimeHub Hub { get; } = hub;
    public Matchmaker Matchmaker { get; } = matchmaker;
    public PowGate Pow { get; } = pow;
    public QosResponder Qos { get; } = qos;
    public ILogger Log { get; } = log;
    public Dictionary<string, int> FailedLogins { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>--access-token-seconds, 900 by default.</summary>
    public TimeSpan AccessLifetime { get; } = TimeSpan.FromSeconds(int.TryParse(configuration["access-token-seconds"], out var s) ? s : 900);

    /// <summary>--latest-build: the build id client-config reports as current (none by default).</summary>
    public string? LatestBuildId { get; } = configuration["latest-build"];

    /// <summary>--news-file (Online/news.json beside the stand-in by default): the published news, pinned first, then newest first.</summary>
    public List<NewsArticle> News { get; } = (JsonSerializer.Deserialize<List<NewsArticle>>(
            File.ReadAllText(configuration["news-file"] ?? Path.Combine(AppContext.BaseDirectory, "Online", "news.json")), OnlineApi.Json) ?? [])
        .OrderByDescending(n => n.Pinned).ThenByDescending(n => n.PublishedAt).ToList();

    /// <summary>The bearer token's session, or the 401 that refuses it. Call under the store's lock.</summary>
    public Caller? Authenticate(HttpContext http, out IResult? refusal)
    {
        refusal = null;
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
            || !Store.SessionByAccess.TryGetValue(OnlineStore.Digest(header[7..].Trim()), out var access)
            || !Store.Sessions.TryGetValue(access.SessionId, out var session))
        {
            refusal = OnlineApi.Error(401, ErrorCodes.Unauthorized, "Sign in first.");
            return null;
        }
        if (session.Revoked || Store.Find(session.AccountId) is not { } account)
        {
            refusal = OnlineApi.Error(401, ErrorCodes.SessionRevoked, "This session has ended.");
            return null;
        }
        if (access.ExpiresAt <= DateTime.UtcNow)
        {
            refusal = OnlineApi.Error(401, ErrorCodes.TokenExpired, "The access token has expired.");
            return null;
        }
        session.LastUsedAt = DateTime.UtcNow;
        return new Caller(account, session);
    }

    /// <summary>Runs the action for the authenticated caller under the store's lock.</summary>
    public IResult Authed(HttpContext http, Func<Caller, IResult> action)
    {
        lock (Store.Gate)
        {
            return Authenticate(http, out var refusal) is { } caller ? action(caller) : refusal!;
        }
    }

    /// <summary>A new session for the account and its first token pair.</summary>
    public AuthResponse SignIn(Account account, string? kind, string? deviceName, string? platform, string? deviceToken)
    {
        var session = new Session
        {
            AccountId = account.Id,
            Kind = account.IsBot ? "dev" : kind ?? SessionKinds.Client,
            DeviceName = deviceName is { Length: > Limits.MaxDeviceNameChars } ? deviceName[..Limits.MaxDeviceNameChars] : deviceName,
            Platform = platform is { Length: > Limits.MaxPlatformChars } ? platform[..Limits.MaxPlatformChars] : platform,
        };
        Store.Sessions[session.Id] = session;
        var tokens = Store.Issue(session, AccessLifetime, rotateRefresh: true);
        // A device that already identified itself to this account keeps its token.
        if (deviceToken is null || !Store.DeviceTokens.TryGetValue(OnlineStore.Digest(deviceToken), out var owner) || owner != account.Id)
        {
            deviceToken = OnlineStore.NewToken();
            Store.DeviceTokens[OnlineStore.Digest(deviceToken)] = account.Id;
        }
        return new AuthResponse
        {
            Account = new AccountSummary { Id = account.Id, Username = account.Username, EmailVerified = account.EmailVerified },
            Tokens = tokens,
            DeviceToken = account.IsBot ? null! : deviceToken,
        };
    }

    /// <summary>Ends a session: its tokens stop working and its sockets close with the reason.</summary>
    public void Revoke(Session session, string reason)
    {
        if (session.Revoked)
        {
            return;
        }
        session.Revoked = true;
        Hub.CloseSession(session.Id, reason);
    }

    public void RevokeAll(Guid accountId, string reason, Guid? except = null)
    {
        foreach (var session in Store.Sessions.Values.Where(s => s.AccountId == accountId && s.Id != except).ToList())
        {
            Revoke(session, reason);
        }
    }

    /// <summary>Mails a code (the stand-in's mail is its log) and remembers its digest.</summary>
    public void SendCode(Account account, string purpose, string email)
    {
        var code = OnlineStore.NewCode();
        account.Code = (OnlineStore.Digest(code), purpose, DateTime.UtcNow.AddMinutes(15));
        Log.LogInformation("Mail to {Email}: your {Purpose} code is {Code}", email, purpose, code);
    }

    public static bool HoldsCode(Account account, string? code, params string[] purposes)
        => account.Code is { } held && code != null && held.ExpiresAt >= DateTime.UtcNow && purposes.Contains(held.Purpose)
            && held.Hash == OnlineStore.Digest(code.Trim());

    public bool TakeCode(Account account, string? code, params string[] purposes)
    {
        if (!HoldsCode(account, code, purposes))
        {
            return false;
        }
        account.Code = null;
        return true;
    }

    /// <summary>The weak_password reason for a password, or null when it is acceptable.</summary>
    public static string? WeakPasswordReason(string? password, string? username)
    {
        if (password is null || password.Length < Limits.PasswordMinChars)
        {
            return WeakPasswordReasons.TooShort;
        }
        if (password.Length > Limits.PasswordMaxChars)
        {
            return WeakPasswordReasons.TooLong;
        }
        return username != null && password.Contains(username, StringComparison.OrdinalIgnoreCase) ? WeakPasswordReasons.MatchesIdentity : null;
    }

    /// <summary>What the viewer may see of the account's presence.</summary>
    public string Presence(Account account, Guid viewer)
    {
        if (viewer != account.Id && account.Presence.Visibility == PresenceVisibility.Invisible)
        {
            return PresenceStates.Offline;
        }
        if (Matchmaker.ActiveMatchOf(account.Id) != null)
        {
            return PresenceStates.InMatch;
        }
        if (Matchmaker.EntryOf(account.Id) != null)
        {
            return PresenceStates.InQueue;
        }
        return Hub.IsOnline(account.Id) ? PresenceStates.Online : PresenceStates.Offline;
    }

    /// <summary>Tells each of the account's friends its presence as that friend may see it.</summary>
    public void PushPresence(Guid accountId)
    {
        lock (Store.Gate)
        {
            if (Store.Find(accountId) is not { } account)
            {
                return;
            }
            foreach (var friend in account.Friends.Keys)
            {
                Hub.Push(friend, WsEventTypes.Presence, new PresenceEvent { AccountId = accountId, Presence = Presence(account, friend) });
            }
        }
    }

    public PartyView PartyView(Account account)
    {
        if (Store.PartyOf(account) is not { } party)
        {
            return new PartyView
            {
                LeaderId = account.Id,
                MaxMembers = OnlineStore.MaxPartyMembers,
                Members = [new PartyMember { AccountId = account.Id, Username = account.Username, Presence = Presence(account, account.Id) }],
            };
        }
        return new PartyView
        {
            PartyId = party.Id,
            Version = party.Version,
            LeaderId = party.LeaderId,
            MaxMembers = OnlineStore.MaxPartyMembers,
            Members = party.Members.Select(id => Store.Find(id)).OfType<Account>()
                .Select(m => new PartyMember { AccountId = m.Id, Username = m.Username, Presence = Presence(m, account.Id) }).ToList(),
            Invites = party.Invites.Where(i => i.ExpiresAt > DateTime.UtcNow)
                .Select(i => new PartyInviteOutgoing { InviteId = i.Id, To = Store.Ref(i.To), ExpiresAt = i.ExpiresAt }).ToList(),
            Bots = [.. party.Bots],
        };
    }

    /// <summary>The party changed: its version moves, its members hear of it, and its queue ticket is dropped.</summary>
    public void PartyChanged(Party party, IEnumerable<Guid>? alsoTell = null)
    {
        party.Version++;
        foreach (var member in party.Members.Concat(alsoTell ?? []).Distinct())
        {
            if (Matchmaker.EntryOf(member) is { } entry)
            {
                Matchmaker.Cancel(entry, QueueCancelReasons.PartyChanged, null);
            }
            Hub.Push(member, WsEventTypes.PartyUpdated, new PartyUpdatedEvent { PartyId = party.Id, Version = party.Version });
        }
        if (party.Members.Count == 0 || (party.Members.Count == 1 && party.Invites.Count == 0 && party.Bots.Count == 0))
        {
            foreach (var member in party.Members)
            {
                Store.Accounts[member].PartyId = null;
            }
            Store.Parties.Remove(party.Id);
        }
    }

    public List<Notice> Notices(Account account)
        => account.Email != null && !account.EmailVerified
            ? [new Notice { Id = "verify-email", Kind = NoticeKinds.VerifyEmail, Text = "Confirm your email address to keep your account safe." }]
            : [];
}

public static class OnlineApi
{
    /// <summary>lowerCamelCase, nulls left out, as the game's client reads and writes.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static IServiceCollection AddOnlineServices(this IServiceCollection services)
    {
        services.AddSingleton<OnlineStore>();
        services.AddSingleton<RealtimeHub>();
        services.AddSingleton<Matchmaker>();
        services.AddSingleton<PowGate>();
        services.AddSingleton<QosResponder>();
        services.AddHostedService(provider => provider.GetRequiredService<QosResponder>());
        services.AddSingleton<OnlineServices>();
        services.AddSingleton<IdempotencyCache>();
        services.AddSingleton<FleetAgent>();
        return services;
    }

    public static void MapOnlineApi(this WebApplication app)
    {
        app.UseWebSockets();
        var idempotency = app.Services.GetRequiredService<IdempotencyCache>();
        app.Services.GetRequiredService<RealtimeHub>().PresenceChanged = app.Services.GetRequiredService<OnlineServices>().PushPresence;
        app.Use((http, next) => idempotency.InvokeAsync(http, next));
        var v1 = app.MapGroup("/v1");
        AuthApi.Map(v1);
        AccountApi.Map(v1);
        SocialApi.Map(v1);
        MatchmakingApi.Map(v1, app.MapGroup("/dev/v1"));
        LocalApi.Map(app);

        v1.Map("/realtime", async (HttpContext http, OnlineServices online) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                return Error(400, ErrorCodes.MalformedRequest, "A websocket upgrade is expected.");
            }
            Caller? caller;
            IResult? refusal;
            lock (online.Store.Gate)
            {
                caller = online.Authenticate(http, out refusal);
            }
            if (caller is null)
            {
                return refusal!;
            }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await online.Hub.RunAsync(socket, caller.Account.Id, caller.Session.Id, http.RequestAborted);
            return Results.Empty;
        });
    }

    public static IResult Error(int status, string code, string message, ErrorDetails? details = null, int retryAfterSeconds = 0)
        => Results.Json(new ErrorResponse
        {
            Error = new ApiError { Code = code, Message = message, RetryAfterSeconds = retryAfterSeconds, Details = details },
        }, Json, statusCode: status);

    public static IResult Ok<T>(T value, int status = 200) => Results.Json(value, Json, statusCode: status);

    public static IResult Invalid(params string[] fields)
        => Error(400, ErrorCodes.ValidationFailed, "Some fields are not valid.", new ErrorDetails { Fields = [.. fields] });

    public static IResult NotFound(string code = ErrorCodes.NotFound) => Error(404, code, "Not found.");

    /// <summary>The JSON body, or null when there is none or it does not parse.</summary>
    public static async Task<T?> ReadAsync<T>(HttpContext http) where T : class
    {
        try
        {
            return http.Request.ContentLength is 0 || !http.Request.HasJsonContentType()
                ? null
                : await http.Request.ReadFromJsonAsync<T>(Json, http.RequestAborted);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IResult Malformed() => Error(400, ErrorCodes.MalformedRequest, "The request body is missing or not valid JSON.");
}
