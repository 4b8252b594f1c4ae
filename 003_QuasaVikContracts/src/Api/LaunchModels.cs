namespace QuasaVik.Contracts.Api;

public sealed class HubSummary
{
    public DateTime ServerTime { get; set; }
    public List<HubQueueSummary> Queues { get; set; } = new();
    public List<NewsCard> News { get; set; } = new();
    public List<Notice> Notices { get; set; } = new();
}

public sealed class HubQueueSummary
{
    public string QueueId { get; set; } = null!;
    public bool Enabled { get; set; }
    public int SearchingCount { get; set; }
    public WaitEstimate? Estimate { get; set; }
    /// <summary>
    /// Null when no region can be suggested, for example before any latency report.
    /// </summary>
    public string? BestRegionId { get; set; }
}

public sealed class NewsCard
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string Summary { get; set; } = null!;
    public string? ImagePath { get; set; }
    public DateTime PublishedAt { get; set; }
    public bool Pinned { get; set; }
    // null mode = mode-agnostic. The launcher filters by capability via the shelf's ContentMode;
    // this field tags the writer's intent, nothing more.
    public string? Mode { get; set; }
}

public sealed class NewsList
{
    public List<NewsCard> Items { get; set; } = new();
    /// <summary>
    /// Paging follows the returned URL as given; clients do not build page numbers.
    /// </summary>
    public string? Next { get; set; }                // next page URL; null = last page
}

public sealed class NewsArticle
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string Summary { get; set; } = null!;
    public string? ImagePath { get; set; }
    public DateTime PublishedAt { get; set; }
    public bool Pinned { get; set; }
    public string? Mode { get; set; }
    public string Html { get; set; } = null!;        // SERVER-SANITISED
    public List<NewsBlock> Blocks { get; set; } = new(); // the structured source of Html, when the
                                                         // article was AUTHORED structured (the
                                                         // admin editor's shape). Empty when Html
                                                         // came from a plain body; a native client
                                                         // should render Blocks when present (a
                                                         // native readable surface) and fall back
                                                         // to Html.
}

/// <summary>One authored content block. Mirrors the web's block shape — Type is "paragraph" |
/// "heading" | "image" | "callout"; only the fields that apply to a type are populated.</summary>
public sealed class NewsBlock
{
    /// <summary>
    /// Unknown types should be skipped, since only the fields for a known type are filled.
    /// </summary>
    public string Type { get; set; } = null!;        // paragraph | heading | image | callout
    public string? Text { get; set; }                // paragraph / heading / callout
    public string? Path { get; set; }                // image — a relative /news-images path
}

public sealed class PlayerProfile
{
    public Guid AccountId { get; set; }
    public string Username { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public bool IsFriend { get; set; }
    public string? Presence { get; set; }
    /// <summary>
    /// A null Stats is a normal case, not an error.
    /// </summary>
    public StatsResponse? Stats { get; set; }            // null under the mode did-not-finish
    public List<ProfileMatch> RecentMatches { get; set; } = new();
}

public sealed class ProfileMatch
{
    public Guid MatchId { get; set; }
    public string Mode { get; set; } = null!;
    public string Variant { get; set; } = null!;
    public int? Placement { get; set; }
    public DateTime? EndedAt { get; set; }
}

public sealed class ClientConfig
{
    /// <summary>
    /// A client whose protocol is below this gets client_update_required.
    /// </summary>
    public int MinProtocolVersion { get; set; }
    public string LatestBuildId { get; set; } = null!;
    public string? UpdateUrl { get; set; }
    public string? Motd { get; set; }
    public List<Modes.GameModeInfo> Modes { get; set; } = new();
}

public sealed class RegionsResponse
{
    public List<RegionInfo> Regions { get; set; } = new();
    public ProbeSettings Probe { get; set; } = null!;
}

public sealed class RegionInfo
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public List<QosEndpoint> Qos { get; set; } = new();
}

public sealed class QosEndpoint
{
    public string Host { get; set; } = null!;
    public int Port { get; set; }
}

public sealed class ProbeSettings
{
    /// <summary>
    /// These tell the launcher how to probe each QosEndpoint before it posts a LatencyReport.
    /// </summary>
    public int Count { get; set; }
    public int IntervalMs { get; set; }
    public int TimeoutMs { get; set; }
    public int PacketBytes { get; set; }
}

public sealed class MeState
{
    public MeResponse Account { get; set; } = null!;
    public PartyView? Party { get; set; }
    public List<PartyInviteIncoming> InvitesIncoming { get; set; } = new();
    public int FriendRequestsIncomingCount { get; set; }
    public QueueStatus? Queue { get; set; }
    public ActiveMatch? ActiveMatch { get; set; }
    public List<Notice> Notices { get; set; } = new();
    public PenaltyInfo? Penalty { get; set; }
    /// <summary>
    /// Server clock at the moment of the snapshot, so a client can work out deadlines such as
    /// RejoinDeadline against it and not its own clock.
    /// </summary>
    public DateTime ServerTime { get; set; }
}

/// <summary>A match the caller may (probably) rejoin.</summary>
public sealed class ActiveMatch
{
    public Guid MatchId { get; set; }
    public string Mode { get; set; } = null!;
    public string Variant { get; set; } = null!;
    public string RegionId { get; set; } = null!;
    /// <summary>In its "enter the match" cutoff → show REJOIN; otherwise → RE-ENTER.</summary>
    public bool CanJoin { get; set; }
    public string State { get; set; } = null!;
    public int Team { get; set; }
    /// <summary>The deadline for CanJoin; null once the server is final or the match ended.</summary>
    public DateTime? RejoinDeadline { get; set; }
    public List<PlayerRef> Teammates { get; set; } = new();   // same match and team, still alive
}

public sealed class PenaltyInfo
{
    public DateTime Until { get; set; }
    public string QueueId { get; set; } = null!;
    public string Kind { get; set; } = null!;        // desertion
}

public sealed class Notice
{
    public string Id { get; set; } = null!;
    public string Kind { get; set; } = null!;        // info | warning | maintenance
    public string Text { get; set; } = null!;
    public DateTime? ExpiresAt { get; set; }         // set on server_notice events
}
