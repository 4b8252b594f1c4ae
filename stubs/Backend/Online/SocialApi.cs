// Stands in for the game's social service: friend requests and friends, blocks, player reports,
// player lookup and profiles, and parties with invites and practice bots. Every change is pushed to
// the accounts it concerns over the realtime socket.
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Rules;
using static QuasaVik.Backend.Online.OnlineApi;

namespace QuasaVik.Backend.Online;

public static class SocialApi
{
    public static void Map(RouteGroupBuilder v1)
    {
        MapFriends(v1);
        MapPlayers(v1);
        MapParty(v1);
    }

    static void MapFriends(RouteGroupBuilder v1)
    {
        v1.MapGet("/friends", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            var me = caller.Account.Id;
            var store = online.Store;
            return Ok(new FriendsResponse
            {
                Friends = caller.Account.Friends.Select(f => (Account: store.Find(f.Key), Since: f.Value)).Where(f => f.Account != null)
                    .Select(f => new Friend
                    {
                        AccountId = f.Account!.Id,
                        Username = f.Account.Username,
                        Presence = online.Presence(f.Account, me) is var presence && presence != PresenceStates.Offline ? presence : null,
                        Since = f.Since,
                    }).ToList(),
                Incoming = store.FriendRequests.Where(r => r.To == me)
                    .Select(r => new FriendRequestIncoming { RequestId = r.Id, From = store.Ref(r.From), CreatedAt = r.CreatedAt }).ToList(),
                Outgoing = store.FriendRequests.Where(r => r.From == me)
                    .Select(r => new FriendRequestOutgoing { RequestId = r.Id, To = store.Ref(r.To), CreatedAt = r.CreatedAt }).ToList(),
            });
        }));

        v1.MapPost("/friends/requests", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<FriendRequestCreate>(http);
            return online.Authed(http, caller =>
            {
                var store = online.Store;
                var me = caller.Account;
                if (store.FindByLogin(request?.Username) is not { IsBot: false } target || store.IsBlockedEitherWay(me.Id, target.Id))
                {
                    return NotFound(ErrorCodes.UserNotFound);
                }
                if (target.Id == me.Id)
                {
                    return Invalid("username");
                }
                if (store.AreFriends(me.Id, target.Id))
                {
                    return Error(409, ErrorCodes.AlreadyFriends, "You are friends already.");
                }
                if (store.FriendRequests.FirstOrDefault(r => r.From == me.Id && r.To == target.Id) is { } pending)
                {
                    return Ok(new FriendRequestCreated { RequestId = pending.Id }, 201);
                }
                // Asking someone who already asked you makes you friends.
                if (store.FriendRequests.FirstOrDefault(r => r.From == target.Id && r.To == me.Id) is { } reverse)
                {
                    Befriend(online, reverse);
                    return Ok(new FriendRequestCreated { RequestId = reverse.Id }, 201);
                }
                var created = new FriendRequest { From = me.Id, To = target.Id };
                store.FriendRequests.Add(created);
                online.Hub.Push(target.Id, WsEventTypes.FriendRequest, new FriendEvent { RequestId = created.Id, AccountId = me.Id, Username = me.Username });
                return Ok(new FriendRequestCreated { RequestId = created.Id }, 201);
            });
        });

        v1.MapPost("/friends/requests/{id:guid}/accept", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (online.Store.FriendRequests.FirstOrDefault(r => r.Id == id && r.To == caller.Account.Id) is not { } request)
            {
                return NotFound();
            }
            Befriend(online, request);
            var from = online.Store.Find(request.From)!;
            return Ok(new FriendRequestAccepted
            {
                Friend = new Friend { AccountId = from.Id, Username = from.Username, Since = caller.Account.Friends[from.Id] },
            });
        }));

        v1.MapPost("/friends/requests/{id:guid}/decline", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
            online.Store.FriendRequests.RemoveAll(r => r.Id == id && r.To == caller.Account.Id) > 0 ? Results.NoContent() : NotFound()));

        v1.MapDelete("/friends/requests/{id:guid}", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (online.Store.FriendRequests.FirstOrDefault(r => r.Id == id && r.From == caller.Account.Id) is not { } request)
            {
                return NotFound();
            }
            online.Store.FriendRequests.Remove(request);
            online.Hub.Push(request.To, WsEventTypes.FriendRequestCancelled,
                new FriendEvent { RequestId = request.Id, AccountId = caller.Account.Id, Username = caller.Account.Username });
            return Results.NoContent();
        }));

        v1.MapDelete("/friends/{accountId:guid}", (Guid accountId, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (!Unfriend(online, caller.Account.Id, accountId))
            {
                return Error(404, ErrorCodes.NotFriends, "You are not friends.", new ErrorDetails { AccountId = accountId });
            }
            return Results.NoContent();
        }));

        v1.MapPost("/blocks", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<BlockRequest>(http);
            return online.Authed(http, caller =>
            {
                if (request is null || online.Store.Find(request.AccountId) is null || request.AccountId == caller.Account.Id)
                {
                    return NotFound(ErrorCodes.UserNotFound);
                }
                caller.Account.Blocked.Add(request.AccountId);
                Unfriend(online, caller.Account.Id, request.AccountId);
                online.Store.FriendRequests.RemoveAll(r => (r.From == caller.Account.Id && r.To == request.AccountId)
                    || (r.To == caller.Account.Id && r.From == request.AccountId));
                return Results.NoContent();
            });
        });

        v1.MapPost("/reports", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<PlayerReportRequest>(http);
            return online.Authed(http, caller =>
            {
                if (request is null || online.Store.Find(request.AccountId) is null)
                {
                    return NotFound(ErrorCodes.UserNotFound);
                }
                if (request.Reason is not (PlayerReportReasons.Cheating or PlayerReportReasons.Name or PlayerReportReasons.Griefing
                    or PlayerReportReasons.Other) || request.Details is { Length: > Limits.MaxReportDetailsChars })
                {
                    return Invalid(request.Reason is null ? "reason" : "details");
                }
                online.Store.Reports.Add(new PlayerReport { From = caller.Account.Id, Report = request });
                return Results.Accepted();
            });
        });
    }

    static void Befriend(OnlineServices online, FriendRequest request)
    {
        var now = DateTime.UtcNow;
        var from = online.Store.Find(request.From)!;
        var to = online.Store.Find(request.To)!;
        from.Friends[to.Id] = now;
        to.Friends[from.Id] = now;
        online.Store.FriendRequests.RemoveAll(r => (r.From == from.Id && r.To == to.Id) || (r.From == to.Id && r.To == from.Id));
        online.Hub.Push(from.Id, WsEventTypes.FriendAdded, new FriendEvent { AccountId = to.Id, Username = to.Username });
        online.Hub.Push(to.Id, WsEventTypes.FriendAdded, new FriendEvent { AccountId = from.Id, Username = from.Username });
    }

    static bool Unfriend(OnlineServices online, Guid me, Guid other)
    {
        if (!online.Store.AreFriends(me, other))
        {
            return false;
        }
        online.Store.Accounts[me].Friends.Remove(other);
        online.Store.Accounts[other].Friends.Remove(me);
        online.Hub.Push(other, WsEventTypes.FriendRemoved, new FriendEvent { AccountId = me, Username = online.Store.Accounts[me].Username });
        return true;
    }

    static void MapPlayers(RouteGroupBuilder v1)
    {
        v1.MapGet("/players/recent", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            var me = caller.Account.Id;
            var seen = new HashSet<Guid>();
            var players = new List<RecentPlayer>();
            foreach (var match in online.Matchmaker.Matches.Values.Where(m => m.Roster.Any(r => r.AccountId == me)).OrderByDescending(m => m.CreatedAt))
            {
                var myTeam = match.Roster.First(r => r.AccountId == me).Team;
                foreach (var other in match.Roster.Where(r => r.AccountId != me && seen.Add(r.AccountId)))
                {
                    players.Add(new RecentPlayer
                    {
                        AccountId = other.AccountId,
                        Username = online.Store.Ref(other.AccountId).Username,
                        MatchId = match.Id,
                        PlayedAt = match.StartedAt ?? match.CreatedAt,
                        // Free-for-all seats all carry team 0: only a team variant has teammates.
                        WasTeammate = myTeam != 0 && other.Team == myTeam,
                        IsFriend = online.Store.AreFriends(me, other.AccountId),
                    });
                }
            }
            return Ok(new RecentPlayersResponse { Players = players });
        }));

        v1.MapGet("/players/by-name/{name}", (string name, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
            online.Store.FindByLogin(name) is { IsBot: false } account && account.Username.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)
                && !online.Store.IsBlockedEitherWay(caller.Account.Id, account.Id)
                ? Ok(online.Store.Ref(account.Id))
                : NotFound(ErrorCodes.UserNotFound)));

        v1.MapGet("/players/{id:guid}/profile", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (online.Store.Find(id) is not { IsBot: false } account || online.Store.IsBlockedEitherWay(caller.Account.Id, id))
            {
                return NotFound(ErrorCodes.UserNotFound);
            }
            var friend = online.Store.AreFriends(caller.Account.Id, id);
            if (id != caller.Account.Id && account.Presence.ProfileVisibility == ProfileVisibility.Friends && !friend)
            {
                return Error(403, ErrorCodes.ProfilePrivate, "This profile is private.", new ErrorDetails { AccountId = id });
            }
            return Ok(new PlayerProfile
            {
                AccountId = id,
                Username = account.Username,
                CreatedAt = account.CreatedAt,
                IsFriend = friend,
                Presence = friend ? online.Presence(account, caller.Account.Id) : null,
                Stats = AccountApi.Stats(online, id),
                RecentMatches = AccountApi.Finished(online, id).Take(10).Select(m => new ProfileMatch
                {
                    MatchId = m.Id,
                    Mode = m.Mode,
                    Variant = m.Variant,
                    Placement = m.Results.GetValueOrDefault(id)?.Placement,
                    EndedAt = m.EndedAt,
                }).ToList(),
            });
        }));
    }

    static void MapParty(RouteGroupBuilder v1)
    {
        v1.MapGet("/party", (HttpContext http, OnlineServices online) => online.Authed(http, caller => Ok(online.PartyView(caller.Account))));

        v1.MapPost("/party/invites", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<PartyTargetRequest>(http);
            return online.Authed(http, caller =>
            {
                var me = caller.Account;
                if (request is null || online.Store.Find(request.AccountId) is not { } target || target.Id == me.Id)
                {
                    return NotFound(ErrorCodes.UserNotFound);
                }
                if (!online.Store.AreFriends(me.Id, target.Id))
                {
                    return Error(403, ErrorCodes.NotFriends, "Only friends can be invited.", new ErrorDetails { AccountId = target.Id });
                }
                var party = online.Store.PartyOf(me);
                if (party != null && party.LeaderId != me.Id)
                {
                    return Error(403, ErrorCodes.NotPartyLeader, "Only the party leader can invite.");
                }
                if (party != null && party.Members.Contains(target.Id))
                {
                    return Error(409, ErrorCodes.Conflict, "Already in your party.");
                }
                if (party != null && party.Members.Count + party.Invites.Count + party.Bots.Count >= OnlineStore.MaxPartyMembers)
                {
                    return Error(409, ErrorCodes.PartyFull, "The party is full.");
                }
                party ??= NewParty(online, me);
                var invite = party.Invites.FirstOrDefault(i => i.To == target.Id);
                if (invite is null)
                {
                    invite = new PartyInvite { PartyId = party.Id, From = me.Id, To = target.Id };
                    party.Invites.Add(invite);
                    online.PartyChanged(party);
                }
                online.Hub.Push(target.Id, WsEventTypes.PartyInvite,
                    new PartyInviteIncoming { InviteId = invite.Id, From = online.Store.Ref(me.Id), ExpiresAt = invite.ExpiresAt });
                return Ok(new PartyInviteCreated { InviteId = invite.Id, ExpiresAt = invite.ExpiresAt }, 201);
            });
        });

        v1.MapPost("/party/invites/{id:guid}/accept", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            var me = caller.Account;
            if (FindInvite(online, id) is not { } found || found.Invite.To != me.Id)
            {
                return NotFound();
            }
            var (party, invite) = found;
            party.Invites.Remove(invite);
            if (invite.ExpiresAt <= DateTime.UtcNow)
            {
                return Error(409, ErrorCodes.InviteExpired, "The invite has expired.");
            }
            if (party.Members.Count + party.Bots.Count >= OnlineStore.MaxPartyMembers)
            {
                return Error(409, ErrorCodes.PartyFull, "The party is full.");
            }
            Leave(online, me);
            party.Members.Add(me.Id);
            me.PartyId = party.Id;
            online.Hub.Push(invite.From, WsEventTypes.PartyInviteClosed, new PartyInviteClosedEvent { InviteId = id, Reason = PartyInviteClosedReasons.Accepted });
            online.PartyChanged(party);
            return Ok(new PartyAcceptResponse { Party = online.PartyView(me) });
        }));

        v1.MapPost("/party/invites/{id:guid}/decline", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (FindInvite(online, id) is not { } found || found.Invite.To != caller.Account.Id)
            {
                return NotFound();
            }
            found.Party.Invites.Remove(found.Invite);
            online.Hub.Push(found.Invite.From, WsEventTypes.PartyInviteClosed, new PartyInviteClosedEvent { InviteId = id, Reason = PartyInviteClosedReasons.Declined });
            online.PartyChanged(found.Party);
            return Results.NoContent();
        }));

        v1.MapDelete("/party/invites/{id:guid}", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (FindInvite(online, id) is not { } found || found.Party.LeaderId != caller.Account.Id)
            {
                return NotFound();
            }
            found.Party.Invites.Remove(found.Invite);
            online.Hub.Push(found.Invite.To, WsEventTypes.PartyInviteClosed, new PartyInviteClosedEvent { InviteId = id, Reason = PartyInviteClosedReasons.Revoked });
            online.PartyChanged(found.Party);
            return Results.NoContent();
        }));

        v1.MapPost("/party/leave", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            Leave(online, caller.Account);
            return Results.NoContent();
        }));

        v1.MapPost("/party/kick", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<PartyTargetRequest>(http);
            return online.Authed(http, caller => LeaderAction(online, caller, request, (party, target) =>
            {
                party.Members.Remove(target.Id);
                target.PartyId = null;
                online.PartyChanged(party, [target.Id]);
            }));
        });

        v1.MapPost("/party/leader", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<PartyTargetRequest>(http);
            return online.Authed(http, caller => LeaderAction(online, caller, request, (party, target) =>
            {
                party.LeaderId = target.Id;
                online.PartyChanged(party);
            }));
        });

        v1.MapPost("/party/bots", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<PartyBotRequest>(http);
            return online.Authed(http, caller =>
            {
                var me = caller.Account;
                var party = online.Store.PartyOf(me);
                if (party != null && party.LeaderId != me.Id)
                {
                    return Error(403, ErrorCodes.NotPartyLeader, "Only the party leader can add bots.");
                }
                if (!BotDifficulties.IsKnown(request?.Difficulty))
                {
                    return Invalid("difficulty");
                }
                if (party != null && party.Members.Count + party.Invites.Count + party.Bots.Count >= OnlineStore.MaxPartyMembers)
                {
                    return Error(409, ErrorCodes.PartyFull, "The party is full.");
                }
                party ??= NewParty(online, me);
                var taken = party.Bots.Select(b => NameRules.Normalize(b.Name)).ToHashSet();
                var bot = new PartyBot { BotId = Guid.NewGuid(), Name = BotNames.Pick(party.Bots.Count, taken), Difficulty = request!.Difficulty };
                party.Bots.Add(bot);
                online.PartyChanged(party);
                return Ok(bot, 201);
            });
        });

        v1.MapDelete("/party/bots/{id:guid}", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (online.Store.PartyOf(caller.Account) is not { } party || party.LeaderId != caller.Account.Id || party.Bots.RemoveAll(b => b.BotId == id) == 0)
            {
                return NotFound();
            }
            online.PartyChanged(party);
            return Results.NoContent();
        }));
    }

    static Party NewParty(OnlineServices online, Account leader)
    {
        var party = new Party { LeaderId = leader.Id };
        party.Members.Add(leader.Id);
        online.Store.Parties[party.Id] = party;
        leader.PartyId = party.Id;
        return party;
    }

    static (Party Party, PartyInvite Invite)? FindInvite(OnlineServices online, Guid id)
    {
        foreach (var party in online.Store.Parties.Values)
        {
            if (party.Invites.FirstOrDefault(i => i.Id == id) is { } invite)
            {
                return (party, invite);
            }
        }
        return null;
    }

    static void Leave(OnlineServices online, Account account)
    {
        if (online.Store.PartyOf(account) is not { } party)
        {
            return;
        }
        party.Members.Remove(account.Id);
        account.PartyId = null;
        if (party.LeaderId == account.Id && party.Members.Count > 0)
        {
            party.LeaderId = party.Members[0];
        }
        if (party.Members.Count == 0 || party.LeaderId == account.Id)
        {
            party.Invites.Clear();
            party.Bots.Clear();
        }
        online.PartyChanged(party, [account.Id]);
    }

    static IResult LeaderAction(OnlineServices online, Caller caller, PartyTargetRequest? request, Action<Party, Account> action)
    {
        if (online.Store.PartyOf(caller.Account) is not { } party || party.LeaderId != caller.Account.Id)
        {
            return Error(403, ErrorCodes.NotPartyLeader, "Only the party leader can do that.");
        }
        if (request is null || request.AccountId == caller.Account.Id || !party.Members.Contains(request.AccountId)
            || online.Store.Find(request.AccountId) is not { } target)
        {
            return NotFound();
        }
        action(party, target);
        return Results.NoContent();
    }
}
