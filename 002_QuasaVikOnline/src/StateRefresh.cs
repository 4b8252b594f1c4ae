using System;

namespace QuasaVik.Online
{
    /// <summary>What a hint or action makes OnlineSession read again.</summary>
    [Flags]
    public enum StateRefresh
    {
        None = 0,
        /// <summary>GET /v1/me/state (which includes the party).</summary>
        State = 1,
        Party = 2,
        Friends = 4,
        /// <summary>GET /v1/meta/client-config: the mode catalog.</summary>
        Catalog = 8,
        /// <summary>The hub summary, through the rate-limited <see cref="HubSummaryPoll"/>.</summary>
        Hub = 16,
        /// <summary>Own stats and match history.</summary>
        Profile = 32,
    }
}
