using QuasaVik.Gameplay.Common;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Match
{
    // Server-to-client messages of the match: announcements, the kill feed, the results and the
    // team channel. Each is accepted only from the server.
    public abstract partial class MatchControllerBase
    {
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void AnnounceRpc(Announcement announcement, RpcParams rpcParams = default)
        {
            // Every handler here returns before touching state unless IsFromServer accepts the
            // sender in rpcParams.
            if (!IsFromServer(rpcParams, nameof(AnnounceRpc)))
                return;
            GameplayEvents.RaiseAnnouncement(announcement);
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void KillFeedRpc(KillFeedEntry entry, RpcParams rpcParams = default)
        {
            if (!IsFromServer(rpcParams, nameof(KillFeedRpc)))
                return;
            GameplayEvents.RaiseKillFeed(entry);
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void ResultsRpc(MatchResults results, RpcParams rpcParams = default)
        {
            if (!IsFromServer(rpcParams, nameof(ResultsRpc)))
                return;
            // Stored before the event is raised, so listeners that read LatestResults see these
            // results.
            LatestResults = results;
            GameplayEvents.RaiseResults(results);
        }

        /// <summary>
        /// Team messages go only to the clients the server names in the params, unlike the
        /// broadcasts above.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void TeamRosterRpc(TeamRoster roster, RpcParams rpcParams = default)
        {
            if (!IsFromServer(rpcParams, nameof(TeamRosterRpc)))
                return;
            // Applied to the local team only after the sender check above.
            LocalTeam.ApplyRoster(in roster);
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void TeamStatusRpc(TeamStatus status, RpcParams rpcParams = default)
        {
            if (!IsFromServer(rpcParams, nameof(TeamStatusRpc)))
                return;
            LocalTeam.ApplyStatus(in status);
        }
    }
}
