/*
 * Immutable snapshot of six counts, all set once by the constructor. ToString writes them as one
 * key=value line, with bots second rather than in parameter order.
 */
using System.Globalization;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Counts of what must not outlive a match, taken by <see cref="GameNetworkBootstrap.CaptureCleanupCounts"/>.
    /// </summary>
    public readonly struct ServerCleanupCounts
    {
        public ServerCleanupCounts(int humanSessions, int spawnedObjects, int connectedClients, int pendingApprovals,
            int heartbeats, int bots)
        {
            HumanSessions = humanSessions;
            SpawnedObjects = spawnedObjects;
            ConnectedClients = connectedClients;
            PendingApprovals = pendingApprovals;
            Heartbeats = heartbeats;
            Bots = bots;
        }

        public int HumanSessions { get; }
        public int SpawnedObjects { get; }
        public int ConnectedClients { get; }
        public int PendingApprovals { get; }
        public int Heartbeats { get; }
        public int Bots { get; }

        public override string ToString()
        {
            // The invariant culture keeps the log line's format the same whatever the server's
            // locale.
            return string.Format(CultureInfo.InvariantCulture,
                "sessions={0} bots={1} spawned={2} clients={3} pending={4} heartbeats={5}",
                HumanSessions, Bots, SpawnedObjects, ConnectedClients, PendingApprovals, Heartbeats);
        }
    }
}
