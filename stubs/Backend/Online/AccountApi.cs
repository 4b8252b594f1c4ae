// Stands in for the game's identity service: registration and login (behind the proof-of-work
// gate), rotating refresh tokens with reuse detection, logout, step-up, mailed codes, sessions,
// and the account's own profile routes under /v1/me.
using System.Text.RegularExpressions;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Rules;
using static QuasaVik.Backend.Online.OnlineApi;

namespace QuasaVik.Backend.Online;

public static class AuthApi
{
    public static void Map(RouteGroupBuilder v1)
    {
        v1.MapPost("/auth/register", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<RegisterRequest>(http) is not { } request)
            {
                return Malformed();
            }
            lock (online.Store.Gate)
            {
                if (!online.Pow.TryRedeem(request.Pow))
                {
                    return PowRequired(online);
                }
                if (request.Username is null || NameRules.Check(request.Username, null) != NameVerdict.Ok)
                {
                    return Error(400, ErrorCodes.InvalidUsername, "That username is not allowed.");
                }
                if (OnlineServices.WeakPasswordReason(request.Password, request.Username) is { } weak)
                {
                    return Error(400, ErrorCodes.WeakPassword, "Choose a stronger password.", new ErrorDetails { Reason = weak });
                }
                var email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();
                if (email != null && (email.Length > Limits.MaxEmailChars || !email.Contains('@')))
                {
                    return Invalid("email");
                }
                if (online.Store.NameHolder(request.Username) != null)
                {
                    return Error(409, ErrorCodes.UsernameTaken, "That username is taken.");
                }
                if (email != null && online.Store.FindByLogin(email) != null)
                {
                    return Error(409, ErrorCodes.EmailOwnedElsewhere, "That address belongs to another account.");
                }
                var account = new Account { Username = request.Username, Email = email };
                OnlineStore.SetPassword(account, request.Password!);
                online.Store.Accounts[account.Id] = account;
                if (email != null)
                {
                    online.SendCode(account, EmailCodePurposes.Verify, email);
                }
                return Ok(online.SignIn(account, request.SessionKind, request.DeviceName, request.Platform, null), 201);
            }
        });

        v1.MapPost("/auth/login", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<LoginRequest>(http) is not { } request || request.Login is null)
            {
                return Malformed();
            }
            lock (online.Store.Gate)
            {
                var login = request.Login.Trim();
                if (online.FailedLogins.GetValueOrDefault(login) >= OnlineServices.PowAfterFailedLogins && !online.Pow.TryRedeem(request.Pow))
                {
                    return PowRequired(online);
                }
                var account = online.Store.FindByLogin(login);
                if (account is null || account.IsBot || !OnlineStore.CheckPassword(account, request.Password))
                {
                    online.FailedLogins[login] = online.FailedLogins.GetValueOrDefault(login) + 1;
                    return Error(401, ErrorCodes.InvalidCredentials, "Wrong username or password.");
                }
                online.FailedLogins.Remove(login);
                // Signing in before the deletion date keeps the account.
                account.Status = AccountStatuses.Active;
                return Ok(online.SignIn(account, request.SessionKind, request.DeviceName, request.Platform, request.DeviceToken));
            }
        });

        v1.MapPost("/auth/refresh", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<RefreshRequest>(http) is not { RefreshToken: not null } request)
            {
                return Malformed();
            }
            lock (online.Store.Gate)
            {
                var digest = OnlineStore.Digest(request.RefreshToken);
                if (!online.Store.SessionByRefresh.TryGetValue(digest, out var id) || online.Store.Sessions[id] is not { } session
                    || session.Revoked || online.Store.Find(session.AccountId) is null)
                {
                    return Error(401, ErrorCodes.SessionRevoked, "This session has ended.");
                }
                if (session.SpentRefreshHashes.Contains(digest))
                {
                    // A rotated-away token came back: someone else holds a copy.
                    online.Revoke(session, SessionRevokeReasons.RefreshReuse);
                    return Error(401, ErrorCodes.SessionRevoked, "This session has ended.");
                }
                return Ok(new RefreshResponse { Tokens = online.Store.Issue(session, online.AccessLifetime, rotateRefresh: true) });
            }
        });

        v1.MapPost("/auth/logout", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            online.Revoke(caller.Session, SessionRevokeReasons.Logout);
            return Results.NoContent();
        }));

        v1.MapPost("/auth/logout-all", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            online.RevokeAll(caller.Account.Id, SessionRevokeReasons.LogoutAll);
            return Results.NoContent();
        }));

        v1.MapPost("/auth/step-up", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<StepUpRequest>(http);
            return online.Authed(http, caller =>
            {
                if (!OnlineStore.CheckPassword(caller.Account, request?.Password))
                {
                    return Error(401, ErrorCodes.InvalidCredentials, "Wrong password.");
                }
                caller.Session.StepUpUntil = DateTime.UtcNow.AddMinutes(5);
                return Results.NoContent();
            });
        });

        v1.MapPost("/auth/password/forgot", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<ForgotPasswordRequest>(http);
            lock (online.Store.Gate)
            {
                // The same answer whether or not the address is known.
                if (online.Store.FindByLogin(request?.Email) is { Email: not null } account && !account.IsBot)
                {
                    online.SendCode(account, EmailCodePurposes.Reset, account.Email);
                }
                return Results.NoContent();
            }
        });

        v1.MapPost("/auth/password/reset", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<ResetPasswordRequest>(http) is not { } request)
            {
                return Malformed();
            }
            lock (online.Store.Gate)
            {
                var account = online.Store.FindByLogin(request.Email);
                if (account is null || !OnlineServices.HoldsCode(account, request.Code, EmailCodePurposes.Reset))
                {
                    return Error(400, ErrorCodes.CodeInvalid, "That code is not valid.");
                }
                // A weak password keeps the code for another try.
                if (OnlineServices.WeakPasswordReason(request.NewPassword, account.Username) is { } weak)
                {
                    return Error(400, ErrorCodes.WeakPassword, "Choose a stronger password.", new ErrorDetails { Reason = weak });
                }
                account.Code = null;
                OnlineStore.SetPassword(account, request.NewPassword);
                online.RevokeAll(account.Id, SessionRevokeReasons.PasswordReset);
                return Results.NoContent();
            }
        });

        v1.MapPost("/auth/email/send-code", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<SendCodeRequest>(http);
            return online.Authed(http, caller =>
            {
                var account = caller.Account;
                var email = account.PendingEmail ?? account.Email;
                if (email is null)
                {
                    return Invalid("email");
                }
                // One code a minute.
                if (account.Code is { } held && held.ExpiresAt - TimeSpan.FromMinutes(14) > DateTime.UtcNow)
                {
                    var wait = (int)Math.Ceiling((held.ExpiresAt - TimeSpan.FromMinutes(14) - DateTime.UtcNow).TotalSeconds);
                    return Error(429, ErrorCodes.CodeCooldown, "A code was sent a moment ago.", retryAfterSeconds: wait);
                }
                online.SendCode(account, account.PendingEmail != null ? EmailCodePurposes.EmailChange : request?.Purpose ?? EmailCodePurposes.Verify, email);
                return Results.NoContent();
            });
        });

        v1.MapPost("/auth/email/verify", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<VerifyEmailRequest>(http);
            return online.Authed(http, caller =>
            {
                var account = caller.Account;
                var purpose = account.Code?.Purpose;
                if (!online.TakeCode(account, request?.Code, EmailCodePurposes.Verify, EmailCodePurposes.EmailChange))
                {
                    return Error(400, ErrorCodes.CodeInvalid, "That code is not valid.");
                }
                if (purpose == EmailCodePurposes.EmailChange && account.PendingEmail != null)
                {
                    account.Email = account.PendingEmail;
                    account.PendingEmail = null;
                }
                account.EmailVerified = true;
                return Results.NoContent();
            });
        });

        v1.MapGet("/auth/sessions", (HttpContext http, OnlineServices online) => online.Authed(http, caller => Ok(new SessionList
        {
            Sessions = online.Store.Sessions.Values.Where(s => s.AccountId == caller.Account.Id && !s.Revoked).Select(s => new SessionInfo
            {
                Id = s.Id,
                Kind = s.Kind,
                DeviceName = s.DeviceName,
                Platform = s.Platform,
                CreatedAt = s.CreatedAt,
                LastUsedAt = s.LastUsedAt,
                Current = s.Id == caller.Session.Id,
            }).ToList(),
        })));

        v1.MapDelete("/auth/sessions/{id:guid}", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (!online.Store.Sessions.TryGetValue(id, out var session) || session.AccountId != caller.Account.Id || session.Revoked)
            {
                return NotFound();
            }
            online.Revoke(session, SessionRevokeReasons.Revoked);
            return Results.NoContent();
        }));
    }

    static IResult PowRequired(OnlineServices online)
        => Error(428, ErrorCodes.PowRequired, "Solve the proof-of-work challenge and send the request again.",
            new ErrorDetails { Challenge = online.Pow.Issue() });
}

public static class AccountApi
{
    public static readonly TimeSpan RenameCooldown = TimeSpan.FromDays(30);
    /// <summary>How long an old name stays reserved for its owner.</summary>
    public static readonly TimeSpan NameHold = TimeSpan.FromDays(30);
    public static readonly TimeSpan DeletionGrace = TimeSpan.FromDays(7);

    public static void Map(RouteGroupBuilder v1)
    {
        v1.MapGet("/me", (HttpContext http, OnlineServices online) => online.Authed(http, caller => Ok(online.Store.Me(caller.Account))));

        v1.MapDelete("/me", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<DeleteAccountRequest>(http);
            return online.Authed(http, caller =>
            {
                if (!OnlineStore.CheckPassword(caller.Account, request?.Password))
                {
                    return Error(401, ErrorCodes.InvalidCredentials, "Wrong password.");
                }
                caller.Account.Status = "deletion_pending";
                online.RevokeAll(caller.Account.Id, SessionRevokeReasons.AccountDeleted);
                return Ok(new DeleteAccountResponse { EffectiveAt = DateTime.UtcNow + DeletionGrace });
            });
        });

        v1.MapGet("/me/state", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            var account = caller.Account;
            var entry = online.Matchmaker.EntryOf(account.Id);
            return Ok(new MeState
            {
                Account = online.Store.Me(account),
                Party = online.PartyView(account),
                InvitesIncoming = online.Store.Parties.Values.SelectMany(p => p.Invites)
                    .Where(i => i.To == account.Id && i.ExpiresAt > DateTime.UtcNow)
                    .Select(i => new PartyInviteIncoming { InviteId = i.Id, From = online.Store.Ref(i.From), ExpiresAt = i.ExpiresAt }).ToList(),
                FriendRequestsIncomingCount = online.Store.FriendRequests.Count(r => r.To == account.Id),
                Queue = entry is null ? null : online.Matchmaker.Status(entry),
                ActiveMatch = online.Matchmaker.ActiveMatchView(account.Id),
                Notices = online.Notices(account),
                ServerTime = DateTime.UtcNow,
            });
        }));

        v1.MapGet("/me/stats", (HttpContext http, OnlineServices online) =>
            online.Authed(http, caller => Ok(Stats(online, caller.Account.Id))));

        v1.MapGet("/me/matches", (HttpContext http, OnlineServices online, int? limit, string? mode, string? variant) =>
            online.Authed(http, caller => Ok(new MatchHistoryResponse
            {
                Items = Finished(online, caller.Account.Id)
                    .Where(m => (mode is null || m.Mode == mode) && (variant is null || m.Variant == variant))
                    .Take(Math.Clamp(limit ?? 20, 1, 100))
                    .Select(m => new MatchHistoryItem
                    {
                        MatchId = m.Id,
                        Mode = m.Mode,
                        Variant = m.Variant,
                        Placement = m.Results.GetValueOrDefault(caller.Account.Id)?.Placement,
                        TeamPlacement = m.Results.GetValueOrDefault(caller.Account.Id)?.TeamPlacement,
                        Kills = m.Results.GetValueOrDefault(caller.Account.Id)?.Kills ?? 0,
                        EndedAt = m.EndedAt,
                    }).ToList(),
            })));

        v1.MapGet("/me/presence-settings", (HttpContext http, OnlineServices online) =>
            online.Authed(http, caller => Ok(caller.Account.Presence)));

        v1.MapPut("/me/presence-settings", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<PresenceSettings>(http) is not { } settings)
            {
                return Malformed();
            }
            return online.Authed(http, caller =>
            {
                if (settings.Visibility is not (PresenceVisibility.Friends or PresenceVisibility.Invisible))
                {
                    return Invalid("visibility");
                }
                if (settings.ProfileVisibility is not (ProfileVisibility.Public or ProfileVisibility.Friends))
                {
                    return Invalid("profileVisibility");
                }
                caller.Account.Presence = settings;
                online.PushPresence(caller.Account.Id);
                return Results.NoContent();
            });
        });

        v1.MapPatch("/me/username", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<ChangeUsernameRequest>(http);
            return online.Authed(http, caller =>
            {
                var account = caller.Account;
                var name = request?.Username?.Trim();
                if (name is null || NameRules.Check(name, null) != NameVerdict.Ok)
                {
                    return Error(400, ErrorCodes.InvalidUsername, "That username is not allowed.");
                }
                // A change of upper/lower case only is always allowed and starts no cooldown.
                var caseOnly = string.Equals(name, account.Username, StringComparison.OrdinalIgnoreCase);
                if (!caseOnly && account.UsernameChangeAvailableAt is { } until && until > DateTime.UtcNow)
                {
                    return Error(409, ErrorCodes.RenameCooldown, "The name was changed recently.", new ErrorDetails { Until = until });
                }
                if (online.Store.NameHolder(name) is { } other && other.Id != account.Id)
                {
                    return Error(409, ErrorCodes.UsernameTaken, "That username is taken.");
                }
                if (!caseOnly)
                {
                    account.HeldNames[account.Username] = DateTime.UtcNow + NameHold;
                    account.UsernameChangeAvailableAt = DateTime.UtcNow + RenameCooldown;
                }
                account.Username = name;
                return Ok(new ChangeUsernameResponse { Username = name, NextChangeAt = account.UsernameChangeAvailableAt ?? DateTime.UtcNow });
            });
        });

        v1.MapPost("/me/email", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<ChangeEmailRequest>(http);
            return online.Authed(http, caller =>
            {
                if (caller.Session.StepUpUntil < DateTime.UtcNow)
                {
                    return Error(403, ErrorCodes.StepUpRequired, "Confirm your password first.");
                }
                var email = request?.NewEmail?.Trim();
                if (email is null || email.Length > Limits.MaxEmailChars || !email.Contains('@'))
                {
                    return Invalid("newEmail");
                }
                if (online.Store.FindByLogin(email) is { } other && other.Id != caller.Account.Id)
                {
                    return Error(409, ErrorCodes.EmailOwnedElsewhere, "That address belongs to another account.");
                }
                caller.Account.PendingEmail = email;
                online.SendCode(caller.Account, EmailCodePurposes.EmailChange, email);
                return Results.NoContent();
            });
        });

        v1.MapPost("/me/password", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<ChangePasswordRequest>(http);
            return online.Authed(http, caller =>
            {
                if (!OnlineStore.CheckPassword(caller.Account, request?.CurrentPassword))
                {
                    return Error(401, ErrorCodes.InvalidCredentials, "Wrong password.");
                }
                if (OnlineServices.WeakPasswordReason(request!.NewPassword, caller.Account.Username) is { } weak)
                {
                    return Error(400, ErrorCodes.WeakPassword, "Choose a stronger password.", new ErrorDetails { Reason = weak });
                }
                OnlineStore.SetPassword(caller.Account, request.NewPassword);
                online.RevokeAll(caller.Account.Id, SessionRevokeReasons.PasswordChanged, except: caller.Session.Id);
                return Results.NoContent();
            });
        });

        v1.MapPut("/me/latency", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<LatencyReport>(http) is not { } report)
            {
                return Malformed();
            }
            return online.Authed(http, caller =>
            {
                if (report.Samples.Any(s => s.RegionId is null || s.RttMs < 0 || s.LossPct is < 0 or > Limits.MaxLossPct))
                {
                    return Invalid("samples");
                }
                caller.Account.Latency = report;
                caller.Account.LatencyAt = DateTime.UtcNow;
                return Results.NoContent();
            });
        });
    }

    public static IEnumerable<MatchRecord> Finished(OnlineServices online, Guid accountId)
        => online.Matchmaker.Matches.Values.Where(m => m.EndedAt != null && m.Roster.Any(r => r.AccountId == accountId))
            .OrderByDescending(m => m.EndedAt);

    /// <summary>Totals and per-mode lines over the account's completed matches.</summary>
    public static StatsResponse Stats(OnlineServices online, Guid accountId)
    {
        var lines = Finished(online, accountId).Where(m => m.State == MatchStates.Completed).Select(m => (Match: m, Result: m.Results.GetValueOrDefault(accountId) ?? new ParticipantResult())).ToList();
        return new StatsResponse
        {
            Total = new StatsTotal
            {
                Matches = lines.Count,
                Wins = lines.Count(l => l.Result.Won),
                Kills = lines.Sum(l => l.Result.Kills),
                BotKills = lines.Sum(l => l.Result.BotKills),
                Deaths = lines.Sum(l => l.Result.Deaths),
                SurvivalSeconds = lines.Sum(l => l.Result.SurvivalSeconds),
            },
            Modes = lines.GroupBy(l => l.Match.Mode).Select(mode => new ModeStatsGroup
            {
                Mode = mode.Key,
                Variants = mode.GroupBy(l => l.Match.Variant).Select(v => new VariantStats
                {
                    Variant = v.Key,
                    Matches = v.Count(),
                    Wins = v.Count(l => l.Result.Won),
                    Top3 = v.Count(l => l.Result.Placement is <= 3),
                    Kills = v.Sum(l => l.Result.Kills),
                    BotKills = v.Sum(l => l.Result.BotKills),
                    Deaths = v.Sum(l => l.Result.Deaths),
                    SurvivalSeconds = v.Sum(l => l.Result.SurvivalSeconds),
                    Counters = v.SelectMany(l => l.Result.ModeStats).GroupBy(c => c.Key).ToDictionary(c => c.Key, c => c.Sum(x => x.Value)),
                    CounterLabels = v.SelectMany(l => l.Result.ModeStats.Keys).Distinct().ToDictionary(k => k, CounterLabel),
                }).ToList(),
            }).ToList(),
        };
    }

    /// <summary>A stat key as words: "chestsOpened" reads "Chests opened".</summary>
    static string CounterLabel(string key)
        => char.ToUpperInvariant(key[0]) + Regex.Replace(key[1..], "[A-Z]", m => " " + char.ToLowerInvariant(m.Value[0]));
}
