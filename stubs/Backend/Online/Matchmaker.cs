// Stands in for the game's matchmaking: queue tickets for whole parties, matches formed from them by
// the mode catalog's player counts (bots fill a dev-lane request), and the match records join
// tickets are minted against. A formed match goes to Allocate, the seam a fleet agent takes over; by
// default the match is served at --match-server (127.0.0.1:7777).
using System.Security.Cryptography;
using System.Text.Json;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Contracts.Rules;
using QuasaVik.Contracts.Tickets;

namespace QuasaVik.Backend.Online;

public sealed class QueueEntry
{
    public Guid TicketId { get; init; } = Guid.NewGuid();
    public required string Mode { get; init; }
    public required string Variant { get; init; }
    public string QueueId => Mode + "/" + Variant;
    public required string RegionId { get; init; }
    public required List<Guid> Members { get; init; }
    public List<PartyBot> Bots { get; init; } = [];
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

public sealed record RosterEntry(Guid AccountId, string Username, int Team);

public sealed record MatchBot(Guid BotId, string Name, string Difficulty, int Team);

/// <summary>One account's line of a finished match, as the match server reports it.</summary>
public sealed class ParticipantResult
{
    public int? Placement { get; set; }
    public int? TeamPlacement { get; set; }
    public bool Won { get; set; }
    public int Kills { get; set; }
    public int BotKills { get; set; }
    public int Deaths { get; set; }
    public long SurvivalSeconds { get; set; }
    /// <summary>The mode's own record stats, by the manifest's stat keys.</summary>
    public Dictionary<string, long> ModeStats { get; set; } = [];
}

public sealed class MatchRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid AllocationId { get; init; } = Guid.NewGuid();
    public required string Mode { get; init; }
    public required string Variant { get; init; }
    public string QueueId => Mode + "/" + Variant;
    public required string RegionId { get; init; }
    /// <summary>The allocation's key: join tickets are minted with it and the match server checks them with it.</summary>
    public byte[] TicketKey { get; } = RandomNumberGenerator.GetBytes(32);
    public List<RosterEntry> Roster { get; } = [];
    public List<MatchBot> Bots { get; } = [];
    public string State { get; set; } = MatchStates.Allocating;
    public string? Address { get; set; }
    public int Port { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string? EndReason { get; set; }
    public Dictionary<Guid, ParticipantResult> Results { get; } = [];
    /// <summary>The manifest's reconnect window: how long after dropping a player may rejoin.</summary>
    public TimeSpan ReconnectWindow { get; set; }
    /// <summary>When each roster member the match server reported disconnected dropped.</summary>
    public Dictionary<Guid, DateTime> Disconnected { get; } = [];
    /// <summary>Roster members who may not come back, with the NotRejoinableReasons reason.</summary>
    public Dictionary<Guid, string> Out { get; } = [];

    public DateTime? RejoinDeadline(Guid accountId) => Disconnected.TryGetValue(accountId, out var at) ? at + ReconnectWindow : null;

    /// <summary>Why the member may not rejoin now, or null when they may.</summary>
    public string? NotRejoinable(Guid accountId)
        => Out.TryGetValue(accountId, out var reason) ? reason
            : RejoinDeadline(accountId) <= DateTime.UtcNow ? NotRejoinableReasons.WindowExpired : null;

    public bool IsLive => State is MatchStates.Allocating or MatchStates.WaitingPlayers or MatchStates.InProgress;
}

public sealed class Matchmaker
{
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(60);
    readonly OnlineStore m_Store;
    readonly RealtimeHub m_Hub;
    readonly List<double> m_Waits = [];

    public Matchmaker(OnlineStore store, RealtimeHub hub, IConfiguration configuration)
    {
        m_Store = store;
        m_Hub = hub;
        Modes = JsonSerializer.Deserialize<List<GameModeInfo>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Online", "modes.json")), OnlineApi.Json) ?? [];
        var server = (configuration["match-server"] ?? "127.0.0.1:7777").Split(':');
        Allocate = match => MarkReady(match, server[0], int.Parse(server[1]));
    }

    public List<GameModeInfo> Modes { get; }
    public List<QueueEntry> Queue { get; } = [];
    public Dictionary<Guid, MatchRecord> Matches { get; } = [];

    /// <summary>Called (under the store's lock) with each formed match; whoever serves it calls <see cref="MarkReady"/>.</summary>
    public Action<MatchRecord> Allocate { get; set; }

    public VariantInfo? Variant(string? mode, string? variant)
        => Modes.FirstOrDefault(m => m.Id == mode && m.State == ModeStates.Enabled)?.Variants.FirstOrDefault(v => v.Id == variant);

    public QueueEntry? EntryOf(Guid accountId) => Queue.FirstOrDefault(e => e.Members.Contains(accountId));

    public MatchRecord? ActiveMatchOf(Guid accountId)
        => Matches.Values.Where(m => m.IsLive && m.Roster.Any(r => r.AccountId == accountId)).MaxBy(m => m.CreatedAt);

    public QueueStatus Status(QueueEntry entry)
    {
        var variant = Variant(entry.Mode, entry.Variant);
        var searching = Queue.Where(e => e.QueueId == entry.QueueId).Sum(e => e.Members.Count);
        var estimate = Estimate();
        return new QueueStatus
        {
            TicketId = entry.TicketId,
            QueueId = entry.QueueId,
            State = QueueStates.Searching,
            ElapsedSeconds = (int)(DateTime.UtcNow - entry.CreatedAt).TotalSeconds,
            Estimate = estimate,
            SearchingCount = searching,
            Hint = variant != null && searching < variant.MinPlayers ? QueueHints.FewPlayers : QueueHints.None,
            Regions = [new RegionRtt { Id = entry.RegionId, RttMs = entry.Members.Select(RttOf).DefaultIfEmpty(0).Max() }],
        };
    }

    /// <summary>The median and 90th percentile of the waits of the matches formed so far.</summary>
    public WaitEstimate Estimate()
    {
        if (m_Waits.Count == 0)
        {
            return new WaitEstimate();
        }
        var sorted = m_Waits.Order().ToList();
        return new WaitEstimate
        {
            P50Seconds = (int)sorted[(sorted.Count - 1) / 2],
            P90Seconds = (int)sorted[(int)Math.Ceiling(0.9 * sorted.Count) - 1],
        };
    }

    int RttOf(Guid accountId)
        => m_Store.Find(accountId)?.Latency?.Samples.FirstOrDefault(s => s.RegionId == QosResponder.RegionId)?.RttMs ?? 0;

    public void Enqueue(QueueEntry entry)
    {
        Queue.Add(entry);
        foreach (var member in entry.Members)
        {
            m_Hub.Push(member, WsEventTypes.QueueStatus, Status(entry));
            m_Hub.PresenceChanged(member);
        }
        TryForm(entry.QueueId);
    }

    public void Cancel(QueueEntry entry, string reason, Guid? by)
    {
        Queue.Remove(entry);
        foreach (var member in entry.Members.Where(m => m != by))
        {
            m_Hub.Push(member, WsEventTypes.QueueCancelled, new QueueCancelledEvent { TicketId = entry.TicketId, Reason = reason });
        }
        entry.Members.ForEach(m_Hub.PresenceChanged);
    }

    /// <summary>
    /// A ticket with bots plays at once with them; human tickets are pooled first come, first
    /// served, until the variant's minimum is met (up to its maximum).
    /// </summary>
    void TryForm(string queueId)
    {
        var entries = Queue.Where(e => e.QueueId == queueId).ToList();
        if (entries.Count == 0 || Variant(entries[0].Mode, entries[0].Variant) is not { } variant)
        {
            return;
        }
        foreach (var withBots in entries.Where(e => e.Bots.Count > 0).ToList())
        {
            Form(variant, [withBots]);
            entries.Remove(withBots);
        }
        var taken = new List<QueueEntry>();
        var humans = 0;
        foreach (var entry in entries)
        {
            if (humans + entry.Members.Count > variant.MaxPlayers)
            {
                continue;
            }
            taken.Add(entry);
            humans += entry.Members.Count;
        }
        if (humans >= Math.Max(1, variant.MinPlayers))
        {
            Form(variant, taken);
        }
    }

    void Form(VariantInfo variant, List<QueueEntry> entries)
    {
        var first = entries[0];
        var match = new MatchRecord { Mode = first.Mode, Variant = first.Variant, RegionId = first.RegionId };
        var teamSize = Math.Max(1, variant.TeamSize);
        // Teams count from 1 in a team mode; free-for-all seats all carry team 0.
        int TeamOf(int seat) => teamSize > 1 ? seat / teamSize + 1 : 0;
        var slot = 0;
        foreach (var entry in entries)
        {
            // A party starts on a fresh team, so its members play together.
            slot = (slot + teamSize - 1) / teamSize * teamSize;
            foreach (var member in entry.Members)
            {
                match.Roster.Add(new RosterEntry(member, m_Store.Find(member)?.Username ?? "", TeamOf(slot++)));
            }
            foreach (var bot in entry.Bots.Take(Math.Max(0, variant.MaxPlayers - match.Roster.Count - match.Bots.Count)))
            {
                match.Bots.Add(new MatchBot(bot.BotId, bot.Name, bot.Difficulty, TeamOf(slot++)));
            }
            Queue.Remove(entry);
            m_Waits.Add((DateTime.UtcNow - entry.CreatedAt).TotalSeconds);
        }
        Matches[match.Id] = match;
        foreach (var member in match.Roster)
        {
            m_Hub.Push(member.AccountId, WsEventTypes.MatchFound,
                new MatchFoundEvent { MatchId = match.Id, Mode = match.Mode, Variant = match.Variant, RegionId = match.RegionId });
            m_Hub.PresenceChanged(member.AccountId);
        }
        Allocate(match);
    }

    /// <summary>The match server is up at address:port: its players may fetch join tickets.</summary>
    public void MarkReady(MatchRecord match, string address, int port)
    {
        match.Address = address;
        match.Port = port;
        match.State = MatchStates.WaitingPlayers;
        foreach (var member in match.Roster)
        {
            m_Hub.Push(member.AccountId, WsEventTypes.MatchReady, new MatchRefEvent { MatchId = match.Id });
        }
    }

    public JoinTicketResponse MintTicket(MatchRecord match, RosterEntry member)
    {
        var expires = DateTime.UtcNow + TicketLifetime;
        return new JoinTicketResponse
        {
            MatchId = match.Id,
            Address = match.Address!,
            Port = match.Port,
            Ticket = JoinTicketCodec.Mint(match.TicketKey, Guid.NewGuid(), member.AccountId, member.Team, match.Id, match.AllocationId,
                new DateTimeOffset(expires).ToUnixTimeSeconds()),
            ExpiresAt = expires,
            Team = member.Team,
        };
    }

    public ActiveMatch? ActiveMatchView(Guid accountId)
    {
        if (ActiveMatchOf(accountId) is not { } match)
        {
            return null;
        }
        var team = match.Roster.First(r => r.AccountId == accountId).Team;
        var rejoinable = match.NotRejoinable(accountId) is null;
        return new ActiveMatch
        {
            MatchId = match.Id,
            Mode = match.Mode,
            Variant = match.Variant,
            RegionId = match.RegionId,
            CanJoin = rejoinable && match.State is MatchStates.WaitingPlayers or MatchStates.InProgress,
            State = match.State,
            Team = team,
            RejoinDeadline = rejoinable ? match.RejoinDeadline(accountId) : null,
            Teammates = match.Roster.Where(r => r.Team == team && r.AccountId != accountId).Select(r => m_Store.Ref(r.AccountId)).ToList(),
        };
    }
}
