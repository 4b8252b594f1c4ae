namespace QuasaVik.Contracts.Api;

public static class WsEventTypes
{
    public const string Hello = "hello";
    public const string Presence = "presence";
    public const string FriendRequest = "friend_request";
    public const string FriendAdded = "friend_added";
    public const string FriendRemoved = "friend_removed";
    public const string FriendRequestCancelled = "friend_request_cancelled";
    public const string PartyInvite = "party_invite";
    public const string PartyInviteClosed = "party_invite_closed";
    public const string PartyUpdated = "party_updated";
    public const string LatencyRequested = "latency_requested";
    public const string QueueStatus = "queue_status";
    public const string QueueCancelled = "queue_cancelled";
    public const string MatchFound = "match_found";
    public const string MatchReady = "match_ready";
    public const string MatchFailed = "match_failed";
    public const string MatchCompleted = "match_completed";
    public const string SessionRevoked = "session_revoked";
    public const string Banned = "banned";
    public const string ClientUpdateRequired = "client_update_required";
    public const string ServerNotice = "server_notice";
    public const string CatalogChanged = "catalog_changed";
    public const string NewsPublished = "news_published";
    public const string NoticesChanged = "notices_changed";
    public const string Ping = "ping";

    /// <summary>Maps a type tag to the CLR data type the receiver expects. Raw tag + runtime switch
    /// rather than a [JsonPolymorphic]/[JsonDerivedType] union keeps each message body free of a
    /// discriminator field.</summary>
    public static Type? DataTypeOf(string type) => type switch
    {
        Hello => typeof(HelloEvent),
        Presence => typeof(PresenceEvent),
        FriendRequest or FriendRemoved or FriendAdded or FriendRequestCancelled => typeof(FriendEvent),
        PartyInvite => typeof(PartyInviteIncoming),
        PartyInviteClosed => typeof(PartyInviteClosedEvent),
        PartyUpdated => typeof(PartyUpdatedEvent),
        LatencyRequested or CatalogChanged or NoticesChanged => typeof(EmptyEvent),
        QueueStatus => typeof(QueueStatus),
        QueueCancelled => typeof(QueueCancelledEvent),
        MatchFound => typeof(MatchFoundEvent),
        MatchCompleted or MatchReady => typeof(MatchRefEvent),
        MatchFailed => typeof(MatchFailedEvent),
        SessionRevoked => typeof(ReasonEvent),
        Banned => typeof(BannedEvent),
        ClientUpdateRequired => typeof(ClientUpdateRequiredEvent),
        ServerNotice => typeof(ServerNoticeEvent),
        NewsPublished => typeof(NewsPublishedEvent),
        _ => null,
    };
}

/// <summary>The fixed prefix of every envelope, with Data left raw — the client's two-phase
/// decode: read Type/Seq here, then deserialise Data to <see cref="WsEventTypes.DataTypeOf"/>.</summary>
public sealed class WsEnvelopeHeader
{
    public string Type { get; set; } = null!;
    /// <summary>
    /// Seq orders events; a gap between received values suggests a missed push.
    /// </summary>
    public long Seq { get; set; }
    public DateTime At { get; set; }
}

public sealed class WsEnvelope<TData>
    where TData : class
{
    public string Type { get; set; } = null!;
    public long Seq { get; set; }
    public DateTime At { get; set; }
    /// <summary>
    /// Filled by the second decode step, using the type from DataTypeOf.
    /// </summary>
    public TData Data { get; set; } = null!;
}

/// <summary>Client→server frame; today only idle keepalive, and unknown types are ignored.</summary>
public sealed class WsClientFrame
{
    public string Type { get; set; } = null!;        // "ping"
}

public sealed class HelloEvent
{
    public DateTime ServerTime { get; set; }
}

public sealed class PresenceEvent
{
    public Guid AccountId { get; set; }
    public string Presence { get; set; } = null!;    // online | offline | in_lobby | queued | in_match
}

public sealed class FriendEvent
{
    public Guid? RequestId { get; set; }             // set on friend_request
    public Guid AccountId { get; set; }              // request: the requester; added: the friend; removed/cancelled: the other side
    public string Username { get; set; } = null!;
}

public sealed class PartyInviteClosedEvent
{
    public Guid InviteId { get; set; }
    public string Reason { get; set; } = null!;      // accepted | cancelled | party_full | target_unavailable | invite_expired
}

public sealed class PartyUpdatedEvent
{
    public Guid PartyId { get; set; }                // "your party changed; refetch" — version marker rides here
    /// <summary>
    /// Version lets a client ignore an update older than the party state it already fetched.
    /// </summary>
    public int Version { get; set; }
}

/// <summary>
/// An empty class so a tag with no payload still decodes through the same path.
/// </summary>
public sealed class EmptyEvent;

public sealed class QueueCancelledEvent
{
    public Guid TicketId { get; set; }
    public string Reason { get; set; } = null!;      // friend_left_party | disabled
}

public sealed class MatchFoundEvent
{
    public Guid MatchId { get; set; }
    public string Mode { get; set; } = null!;
    public string Variant { get; set; } = null!;
    public string RegionId { get; set; } = null!;
}

public sealed class MatchRefEvent
{
    public Guid MatchId { get; set; }
}

public sealed class MatchFailedEvent
{
    public Guid MatchId { get; set; }
    public string Reason { get; set; } = null!;      // queue_timeout | no_capacity
    /// <summary>
    /// A receiver should treat the ticket as gone and not wait for a requeue.
    /// </summary>
    public bool Requeued { get; set; }               // never true today: a failed fill is a cancelled ticket
}

public sealed class ReasonEvent
{
    public string Reason { get; set; } = null!;      // superseded | revoked | password_changed
}

public sealed class BannedEvent
{
    /// <summary>
    /// Null Until means the ban has no end.
    /// </summary>
    public DateTime? Until { get; set; }             // null = permanent
    public string Reason { get; set; } = null!;      // cheating | abuse | admin
}

public sealed class ClientUpdateRequiredEvent
{
    public int MinProtocolVersion { get; set; }
}

public sealed class ServerNoticeEvent
{
    public string Id { get; set; } = null!;
    public string Text { get; set; } = null!;
    public DateTime? ExpiresAt { get; set; }
}

public sealed class NewsPublishedEvent
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = null!;
}

public sealed class PlayerRef
{
    public Guid AccountId { get; set; }
    public string Username { get; set; } = null!;
}

public sealed class FriendsResponse
{
    public List<Friend> Friends { get; set; } = new();
    public List<FriendRequestIncoming> Incoming { get; set; } = new();
    public List<FriendRequestOutgoing> Outgoing { get; set; } = new();
}

public sealed class Friend
{
    public Guid AccountId { get; set; }
    public string Username { get; set; } = null!;
    public string? Presence { get; set; }            // null when the friend is offline; the list holds open sockets only
    public DateTime Since { get; set; }
}
