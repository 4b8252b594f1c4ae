namespace QuasaVik.Contracts.Api;

// ---------- Latency ----------

/// <summary>POST /v1/latency — the launcher's own measurements. Upserts; the
/// sampled-worst rule is server policy so a bad-Wi-Fi minute can't blacklist a region for an hour.</summary>
public sealed class LatencyReport
{
    public List<LatencySample> Samples { get; set; } = new();
}

public sealed class LatencySample
{
    public string RegionId { get; set; } = null!;
    /// <summary>
    /// Per region; one report may carry several regions, and a region sent again is overwritten,
    /// not added.
    /// </summary>
    public int RttMs { get; set; }
    /// <summary>
    /// Whole percent, so 0 to 100.
    /// </summary>
    public int LossPct { get; set; }
    public int Samples { get; set; }
}

// ---------- Match queueing ----------

/// <summary>POST /v1/matches/queue</summary>
public sealed class QueueRequest
{
    public string Mode { get; set; } = null!;
    public string Variant { get; set; } = null!;
    /// <summary>
    /// "auto" lets the server choose from reported latency; with bots it must be an explicit dev
    /// id.
    /// </summary>
    public string Region { get; set; } = null!;      // "auto" | "dev-local" | an explicit region id
    /// <summary>
    /// Both bot fields must stay null on production regions or the request fails with 400.
    /// </summary>
    public int? BotCount { get; set; }               // dev lanes only; the API rejects it elsewhere
    public string? BotDifficulty { get; set; }       // easy | normal | hard; dev lanes only
    // Fill-bots exist ONLY on dev lanes, and NEVER on squads (human-only end-to-end). Production
    // queue calls MUST leave these null — the API 400s a request that carries them off a dev
    // region; the launcher drives the fill system exclusively through the dev-match endpoints.
    // When a dev queue DOES carry bots, Region must be an explicit dev id (not "auto"): fill
    // rules out the production widen/wait machinery, and the pass that mints the ticket has no
    // chosen region to spawn into.
}

/// <summary>202 Accepted.</summary>
public sealed class QueueTicketCreated
{
    public Guid TicketId { get; set; }
    /// <summary>
    /// Built from the request as mode, a slash, then variant; for example "deathmatch/squads".
    /// </summary>
    public string QueueId { get; set; } = null!;     // "<mode>/<variant>"
    public string State { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}

public sealed class QueueStatus
{
    public Guid TicketId { get; set; }
    public string QueueId { get; set; } = null!;
    public string State { get; set; } = null!;
    /// <summary>
    /// Elapsed time counts from ticket creation, so it grows steadily across status pushes.
    /// </summary>
    public int ElapsedSeconds { get; set; }
    public WaitEstimate Estimate { get; set; } = null!;
    public int SearchingCount { get; set; }
    /// <summary>
    /// True once the search has been widened beyond the first choice of regions.
    /// </summary>
    public bool Widened { get; set; }
    public string? Hint { get; set; }
    public List<RegionRtt> Regions { get; set; } = new();
}

public sealed class WaitEstimate
{
    /// <summary>
    /// Median and 90th percentile wait; P90 should not be below P50.
    /// </summary>
    public int P50Seconds { get; set; }
    public int P90Seconds { get; set; }
}

public sealed class RegionRtt
{
    public string Id { get; set; } = null!;
    public int RttMs { get; set; }
}

// ---------- Join ticket ----------

/// <summary>POST /v1/matches/{id}/join-ticket. The ticket rides INSIDE the datagram, not the
/// token slot — the challenge/response move.</summary>
public sealed class JoinTicketResponse
{
    public Guid MatchId { get; set; }
    /// <summary>
    /// A bare IP, so the client connects with no DNS lookup.
    /// </summary>
    public string Address { get; set; } = null!;     // ip
    public int Port { get; set; }
    /// <summary>
    /// Opaque to the client; it is sent as given inside the connect datagram before ExpiresAt.
    /// </summary>
    public string Ticket { get; set; } = null!;
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// The team the server seats this player on.
    /// </summary>
    public int Team { get; set; }
}

// ---------- Match history / stats ----------

public sealed class MatchDetails
{
    public Guid Id { get; set; }
    public string Mode { get; set; } = null!;
    public string Variant { get; set; } = null!;
    public string RegionId { get; set; } = null!;
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string? EndReason { get; set; }
    /// <summary>Winning clique's team/score/parties.</summary>
    public Fleet.MatchWinner? Winner { get; set; }
    public List<MatchParticipantView> Participants { get; set; } = new();
}

/// <summary>One account's slice of a finished match. Bots carry no account.</summary>
public sealed class MatchParticipantView
{
    public string? Username { get; set; }            // null for a fill bot (IsBot, no account)
    public bool IsBot { get; set; }
    public int Team { get; set; }
    /// <summary>
    /// Null here means the player left with the field elimination and got no rank, not that data is
    /// missing.
    /// </summary>
    public int? Placement { get; set; }              // LMS: null = field-elimination
    public int? TeamPlacement { get; set; }          // Squads
    public int Kills { get; set; }
    public double DamageDealt { get; set; }
    public double SurvivalSeconds { get; set; }
    // This player's Score.Counters with mode-owned labels folded in (match.html's exact shape):
    // FFA/LMS = {swaps, saved, kills} labelled en-GB; Team Battle =
    // {captures, returns, carrier-kills}. Empty on unfinished matches.
    public Dictionary<string, long> ModeStats { get; set; } = new();
}

public sealed class MatchHistoryResponse
{
    public List<MatchHistoryItem> Items { get; set; } = new();
    public string? Next { get; set; }                // next page URL; null = last page
}

public sealed class MatchHistoryItem
{
    public Guid MatchId { get; set; }
    public string Mode { get; set; } = null!;
    public string Variant { get; set; } = null!;
    public int? Placement { get; set; }
    public int? TeamPlacement { get; set; }
    public int Kills { get; set; }
    public DateTime? EndedAt { get; set; }
}

public sealed class StatsResponse
{
    public StatsTotal Total { get; set; } = null!;
    public List<ModeStatsGroup> Modes { get; set; } = new();
}

public sealed class StatsTotal
{
    public int Matches { get; set; }
    public int Wins { get; set; }
    public int Kills { get; set; }
    /// <summary>
    /// Counted apart from Kills, so bot kills can be shown or left out.
    /// </summary>
    public int BotKills { get; set; }
    public int Deaths { get; set; }
    public long SurvivalSeconds { get; set; }
}

public sealed class ModeStatsGroup
{
    public string Mode { get; set; } = null!;
    public List<VariantStats> Variants { get; set; } = new();
}

public sealed class VariantStats
{
    public string Variant { get; set; } = null!;
    public int Matches { get; set; }
    public int Wins { get; set; }
    public int Top3 { get; set; }
    public int Kills { get; set; }
    public int BotKills { get; set; }
    public int Deaths { get; set; }
    public long SurvivalSeconds { get; set; }
    // Counters merged across this variant's records, key → total — the stats surface
    // iterates it rather than hard-coding key names — PLUS the server's mode-owned display
    // labels under the same keys: the launcher must render from THESE, never parrot keys.
    public Dictionary<string, long> Counters { get; set; } = new();
    /// <summary>
    /// Holds the same keys as Counters; a counter with no label entry has nothing given to show for
    /// it.
    /// </summary>
    public Dictionary<string, string> CounterLabels { get; set; } = new();
}
