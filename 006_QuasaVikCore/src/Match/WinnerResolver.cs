using System.Collections.Generic;

namespace QuasaVik.Core.Match
{
    /// <summary>
    /// Pure standings order: survivors outrank eliminated; among survivors
    /// most health; eliminated rank by time, then order; then kills, then client id. The server
    /// stays authoritative; this is the shared, renderable definition of the order.
    /// </summary>
    public static class WinnerResolver
    {
        /// <summary>
        /// The winner is simply the head of the full placement order — all
        /// tiebreaks live inside <see cref="Compare"/>. Null only for an empty scoreboard.
        /// </summary>
        public static PlayerStanding? Resolve(IReadOnlyList<PlayerStanding> standings)
        {
            // A tie on every key keeps the lowest index; the loop is a single linear pass with no
            // sort.
            if (standings == null || standings.Count == 0) return null;
            var winner = standings[0];
            for (int i = 1; i < standings.Count; i++)
                // Strictly-less only, so the earlier index wins a full tie.
                if (Compare(standings[i], winner) < 0) winner = standings[i];
            return winner;
        }

        /// <summary>
        /// The complete competition order — the single placement authority:
        /// survivors (health desc, kills desc, client id asc); deaths most-recent-first
        /// (elimination time desc, order desc, kills desc, id asc).
        /// </summary>
        public static List<PlayerStanding> RankPlacements(IReadOnlyList<PlayerStanding> standings)
        {
            // A null list yields an empty list rather than an exception.
            var copy = new List<PlayerStanding>(standings == null ? 0 : standings.Count);
            if (standings == null) return copy;
            for (int i = 0; i < standings.Count; i++) copy.Add(standings[i]);
            // The id tiebreak makes the order total, so a plain sort is deterministic.
            copy.Sort(Compare);
            return copy;
        }

        /// <summary>Negative means a ranks better (earlier).</summary>
        public static int Compare(PlayerStanding a, PlayerStanding b)
        {
            // Any survivor outranks any eliminated player, whatever the other fields.
            if (a.Alive != b.Alive) return a.Alive ? -1 : 1;

            int cmp;
            if (a.Alive)
            {
                cmp = b.Health.CompareTo(a.Health);
                if (cmp != 0) return cmp;
            }
            else
            {
                // A later elimination ranks higher, so the last player to die places just behind
                // the survivors.
                cmp = b.EliminatedAt.CompareTo(a.EliminatedAt);
                if (cmp != 0) return cmp;
                cmp = b.EliminationOrder.CompareTo(a.EliminationOrder);
                if (cmp != 0) return cmp;
            }

            // Kills break ties for both groups; more kills ranks earlier.
            cmp = b.Kills.CompareTo(a.Kills);
            if (cmp != 0) return cmp;

            // The lowest client id wins the final tie, so two distinct ids never compare equal.
            return a.ClientId.CompareTo(b.ClientId);
        }
    }
}
