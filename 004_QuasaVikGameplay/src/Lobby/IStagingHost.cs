/*
 * Internal abstraction over the server hosting lobby staging. It covers connection queries
 * (account Guid to client id, health, stale-session drops), single and bulk disconnects, marking
 * dropped accounts, reporting a match start or abort, starting the match with account and bot
 * rosters, and exiting the process.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Networking;

namespace QuasaVik.Gameplay.Lobby
{
    internal interface IStagingHost
    {
        double ReadyAt { get; }

        bool EventsDelivered { get; }

        void CollectConnected(IDictionary<Guid, ulong> connected);

        LobbyConnectionHealth Health(ulong clientId);

        int DropStaleSessions(out int held);

        void Disconnect(ulong clientId, string reason);

        void MarkDropped(Guid accountId);

        void ReportMatchStarted(IReadOnlyList<Guid> connected, IReadOnlyList<Guid> dropped);

        void ReportMatchAborted(string reason, IReadOnlyList<Guid> connected);

        StagingStartResult StartMatch(IReadOnlyList<Guid> playingAccounts, IReadOnlyList<Guid> playingBots);

        void DisconnectAll(string reason);

        void ExitProcess(int code);
    }
}
