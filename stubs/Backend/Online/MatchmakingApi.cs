// Stands in for the game's matchmaking front door: the client config with the mode catalog, the
// QoS regions, the queue for a whole party, join tickets for a formed match, the hub summary and
// news, and the development bot sign-in under /dev/v1.
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Contracts.Rules;
using static QuasaVik.Backend.Online.OnlineApi;

namespace QuasaVik.Backend.Online;

public static class MatchmakingApi
{
    public const int ProtocolVersion = 6;
    /// <summary>An "auto" queue needs a latency report this fresh from every member.</summary>
    public static readonly TimeSpan LatencyMaxAge = TimeSpan.FromMinutes(3);

    public static void Map(RouteGroupBuilder v1, RouteGroupBuilder dev)
    {
        v1.MapGet("/meta/client-config", (OnlineServices online) => Ok(new ClientConfig
        {
            MinProtocolVersion = ProtocolVersion,
            LatestBuildId = online.LatestBuildId!,
            Modes = online.Matchmaker.Modes,
        }));

        v1.MapGet("/regions", (HttpContext http, OnlineServices online) => online.Authed(http, _ => Ok(new RegionsResponse
        {
            Regions = [new RegionInfo { Id = QosResponder.RegionId, Name = QosResponder.RegionName, Qos = [new QosEndpoint { Host = online.Qos.Host, Port = online.Qos.Port }] }],
            Probe = new ProbeSettings { Count = 10, IntervalMs = 40, TimeoutMs = 1000, PacketBytes = 64 },
        })));

        v1.MapGet("/hub/summary", (HttpContext http, OnlineServices online) => online.Authed(http, caller => Ok(new HubSummary
        {
            ServerTime = DateTime.UtcNow,
            Queues = online.Matchmaker.Modes.SelectMany(m => m.Variants.Select(v => new HubQueueSummary
            {
                QueueId = v.QueueId,
                Enabled = m.State == ModeStates.Enabled && v.Enabled,
                SearchingCount = online.Matchmaker.Queue.Where(e => e.QueueId == v.QueueId).Sum(e => e.Members.Count),
                Estimate = online.Matchmaker.Estimate(),
                BestRegionId = BestRegion(online, [caller.Account]),
            })).ToList(),
            News = online.News.Select(n => new NewsCard
            {
                Id = n.Id, Slug = n.Slug, Title = n.Title, Summary = n.Summary, ImagePath = n.ImagePath, PublishedAt = n.PublishedAt, Pinned = n.Pinned, Mode = n.Mode,
            }).ToList(),
            Notices = online.Notices(caller.Account),
        })));

        v1.MapGet("/news/{slug}", (string slug, HttpContext http, OnlineServices online) => online.Authed(http, _ =>
            online.News.FirstOrDefault(n => n.Slug == slug) is { } article ? Ok(article) : NotFound()));

        v1.MapPost("/queue", async (HttpContext http, OnlineServices online) =>
        {
            if (await ReadAsync<QueueRequest>(http) is not { } request)
            {
                return Malformed();
            }
            return online.Authed(http, caller => Enqueue(online, caller, request));
        });

        v1.MapGet("/queue", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
            online.Matchmaker.EntryOf(caller.Account.Id) is { } entry ? Ok(online.Matchmaker.Status(entry)) : NotFound()));

        v1.MapDelete("/queue", (HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (online.Matchmaker.EntryOf(caller.Account.Id) is not { } entry)
            {
                return NotFound();
            }
            online.Matchmaker.Cancel(entry, QueueCancelReasons.MemberCancelled, caller.Account.Id);
            return Results.NoContent();
        }));

        v1.MapPost("/matches/{id:guid}/join-ticket", (Guid id, HttpContext http, OnlineServices online) => online.Authed(http, caller =>
        {
            if (!online.Matchmaker.Matches.TryGetValue(id, out var match)
                || match.Roster.FirstOrDefault(r => r.AccountId == caller.Account.Id) is not { } member)
            {
                return NotFound();
            }
            if (!match.IsLive)
            {
                return Error(409, ErrorCodes.MatchOver, "The match is over.");
            }
            if (match.NotRejoinable(member.AccountId) is { } reason)
            {
                return Error(409, ErrorCodes.NotRejoinable, "You cannot rejoin this match.", new ErrorDetails { Reason = reason });
            }
            if (match.State == MatchStates.Allocating || match.Address is null)
            {
                return Error(409, ErrorCodes.MatchNotReady, "The match server is starting.", retryAfterSeconds: 1);
            }
            return Ok(online.Matchmaker.MintTicket(match, member));
        }));

        dev.MapPost("/bots/token", async (HttpContext http, OnlineServices online) =>
        {
            var request = await ReadAsync<DevBotTokenRequest>(http) ?? new DevBotTokenRequest();
            lock (online.Store.Gate)
            {
                var name = string.IsNullOrWhiteSpace(request.Username) ? "bot" + Random.Shared.Next(1000, 10000) : request.Username.Trim();
                if (NameRules.Check(name, null) != NameVerdict.Ok)
                {
                    return Error(400, ErrorCodes.InvalidUsername, "That username is not allowed.");
                }
                var account = online.Store.FindByLogin(name);
                if (account is { IsBot: false })
                {
                    return Error(409, ErrorCodes.UsernameTaken, "That name belongs to a player.");
                }
                if (account is null)
                {
                    account = new Account { Username = name, IsBot = true };
                    online.Store.Accounts[account.Id] = account;
                }
                return Ok(online.SignIn(account, "dev", request.DeviceName, null, null));
            }
        });
    }

    static IResult Enqueue(OnlineServices online, Caller caller, QueueRequest request)
    {
        var matchmaker = online.Matchmaker;
        var me = caller.Account;
        if (matchmaker.Variant(request.Mode, request.Variant) is not { } variant)
        {
            return Error(400, ErrorCodes.UnknownQueue, "No such queue.");
        }
        if (!variant.Enabled)
        {
            return Error(409, ErrorCodes.QueueDisabled, "This queue is closed.");
        }
        var party = online.Store.PartyOf(me);
        if (party != null && party.LeaderId != me.Id)
        {
            return Error(403, ErrorCodes.NotPartyLeader, "The party leader queues for the party.");
        }
        var members = party?.Members.Select(id => online.Store.Find(id)).OfType<Account>().ToList() ?? [me];
        if (members.Count < variant.PartyMin || members.Count > variant.PartyMax)
        {
            return Error(409, ErrorCodes.ModeNotAllowedForPartySize, "The party size does not fit this queue.",
                new ErrorDetails { PartyMin = variant.PartyMin, PartyMax = variant.PartyMax });
        }
        if (members.Any(m => matchmaker.EntryOf(m.Id) != null))
        {
            return Error(409, ErrorCodes.AlreadyQueued, "Already in a queue.");
        }
        if (members.FirstOrDefault(m => matchmaker.ActiveMatchOf(m.Id) != null) is { } playing)
        {
            return Error(409, ErrorCodes.MemberNotReady, "A member is still in a match.",
                new ErrorDetails { AccountId = playing.Id, Reason = MemberNotReadyReasons.InMatch });
        }
        var bots = new List<PartyBot>(party?.Bots ?? []);
        if (bots.Count > 0 && variant.Bots is not { PartyBots: true })
        {
            return Error(400, ErrorCodes.BotsNotAllowed, "Party bots cannot play this queue.");
        }
        if (request.BotCount is { } count)
        {
            if (variant.Bots?.Choice is not { } choice)
            {
                return Error(400, ErrorCodes.BotsNotAllowed, "This queue takes no bots.");
            }
            var difficulty = request.BotDifficulty ?? choice.DefaultDifficulty;
            if (count < choice.MinBots || count > choice.MaxBots || !choice.Difficulties.Contains(difficulty))
            {
                return Invalid(count < choice.MinBots || count > choice.MaxBots ? "botCount" : "botDifficulty");
            }
            var taken = bots.Select(b => NameRules.Normalize(b.Name)).ToHashSet();
            for (var i = 0; i < count; i++)
            {
                var name = BotNames.Pick(bots.Count, taken);
                taken.Add(NameRules.Normalize(name));
                bots.Add(new PartyBot { BotId = Guid.NewGuid(), Name = name, Difficulty = difficulty });
            }
        }
        string region;
        if (string.IsNullOrEmpty(request.Region) || request.Region == RegionPreferences.Auto)
        {
            var stale = members.Where(m => m.Latency is null || DateTime.UtcNow - m.LatencyAt > LatencyMaxAge).Select(m => m.Id).ToList();
            if (stale.Count > 0)
            {
                return Error(409, ErrorCodes.LatencyStale, "Measure the latency again.", new ErrorDetails { AccountIds = stale });
            }
            if (BestRegion(online, members) is not { } best)
            {
                return Error(409, ErrorCodes.NoReachableRegion, "No region answers every member.");
            }
            region = best;
        }
        else if (request.Region == QosResponder.RegionId)
        {
            region = request.Region;
        }
        else
        {
            return Invalid("region");
        }
        var entry = new QueueEntry { Mode = request.Mode, Variant = request.Variant, RegionId = region, Members = members.Select(m => m.Id).ToList(), Bots = bots };
        var created = new QueueTicketCreated { TicketId = entry.TicketId, QueueId = entry.QueueId, State = QueueStates.Searching, CreatedAt = entry.CreatedAt };
        matchmaker.Enqueue(entry);
        return Ok(created, 202);
    }

    /// <summary>The region every member reaches, with the lowest worst round trip; null when there is none.</summary>
    static string? BestRegion(OnlineServices online, List<Account> members)
    {
        var regions = new[] { QosResponder.RegionId };
        return regions.Select(r => (Region: r, Rtts: members.Select(m => m.Latency?.Samples.FirstOrDefault(s => s.RegionId == r)?.RttMs).ToList()))
            .Where(r => r.Rtts.All(rtt => rtt is > 0 and < Limits.UnreachableRttMs))
            .OrderBy(r => r.Rtts.Max())
            .Select(r => r.Region)
            .FirstOrDefault();
    }
}
