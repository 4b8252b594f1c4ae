using System;
using System.Collections.Generic;
using QuasaVik.Core.Match;

namespace QuasaVik.Core.Teams
{
    /// <summary>
    /// One team's totals, derived from its members' own standings.
    /// </summary>
    public struct TeamStanding
    {
        public int Team;
        public int Members;
        public int AliveMembers;
        public int Kills;

        /// <summary>Summed health of members still running, as a tie-break.</summary>
        public float TotalHealth;

        /// <summary>
        /// Latest elimination time on this team. Positive infinity while any
        /// member is still alive.
        /// </summary>
        public double LastEliminatedAt;

        /// <summary>
        /// Latest player elimination order on this team; zero while any member
        /// is still alive.
        /// </summary>
        public int LastEliminationOrder;

        public override string ToString()
        {
            return $"Team {Team} alive={AliveMembers}/{Members} hp={TotalHealth} kills={Kills}";
        }
    }

    /// <summary>
    /// Everything a scoreboard or results screen reads, computed in one place so
    /// the HUD, the win flow and the results page cannot disagree.
    /// </summary>
    public sealed class TeamRanking
    {
        /// <summary>
        /// Callers must pass teams already sorted best-first; this constructor does not sort.
        /// </summary>
        public TeamRanking(
            IReadOnlyList<TeamStanding> teams,
            IReadOnlyList<PlayerStanding> players,
            int winnerTeam)
        {
            // Missing collections become stable empty ones.
            Teams = teams ?? Array.Empty<TeamStanding>();
            Players = players ?? Array.Empty<PlayerStanding>();
            WinnerTeam = winnerTeam;
        }

        /// <summary>Best team first; team 0 never appears.</summary>
        public IReadOnlyList<TeamStanding> Teams { get; }

        /// <summary>
        /// Teams best-first, then their members best-first; teamless players last.
        /// </summary>
        public IReadOnlyList<PlayerStanding> Players { get; }

        public int WinnerTeam { get; }

        /// <summary>1-based placement of <paramref name="team"/>; 0 when absent.</summary>
        public int TeamPlacementOf(int team)
        {
            if (team == TeamIds.None)
                return 0;

            for (int i = 0; i < Teams.Count; i++)
                if (Teams[i].Team == team)
                    return i + 1;
            return 0;
        }
    }

    /// <summary>Pure team resolution over player standings.</summary>
    public static class TeamWinnerResolver
    {
        /// <summary>
        /// Fold per-player standings into one row per team. Kept separate from
        /// the comparator so anything that wants team totals without ranking
        /// (a scoreboard header) does not have to sort.
        /// </summary>
        public static List<TeamStanding> BuildTeams(IReadOnlyList<PlayerStanding> players)
        {
            var result = new List<TeamStanding>();
            if (players == null)
                return result;

            var indexOfTeam = new Dictionary<int, int>();
            for (int i = 0; i < players.Count; i++)
            {
                PlayerStanding p = players[i];
                if (p.Team == TeamIds.None)
                    continue;

                if (!indexOfTeam.TryGetValue(p.Team, out int index))
                {
                    index = result.Count;
                    indexOfTeam.Add(p.Team, index);
                    result.Add(new TeamStanding
                    {
                        Team = p.Team,
                        LastEliminatedAt = double.NegativeInfinity,
                    });
                }

                // TeamStanding is a struct, so the row is copied, changed and written back at the
                // end.
                TeamStanding row = result[index];
                row.Members++;
                row.Kills += p.Kills;

                if (p.Alive)
                {
                    row.AliveMembers++;
                    row.TotalHealth += p.Health;
                }
                else
                {
                    if (p.EliminatedAt > row.LastEliminatedAt)
                        row.LastEliminatedAt = p.EliminatedAt;
                    if (p.EliminationOrder > row.LastEliminationOrder)
                        row.LastEliminationOrder = p.EliminationOrder;
                }

                result[index] = row;
            }

            for (int i = 0; i < result.Count; i++)
            {
                TeamStanding row = result[i];
                // Any survivor overrides the elimination fields, which would otherwise hold the
                // times of fallen members.
                if (row.AliveMembers > 0)
                {
                    row.LastEliminatedAt = double.PositiveInfinity;
                    row.LastEliminationOrder = 0;
                    result[i] = row;
                }
            }

            // Stable order before ranking.
            result.Sort((a, b) => a.Team.CompareTo(b.Team));
            return result;
        }

        /// <summary>
        /// Best team first. Teams with a survivor beat eliminated ones; survivors
        /// compare by alive members and health, eliminated teams by their last
        /// elimination time and order. Kills, then team number break any remaining
        /// tie, so the order is a total one.
        /// </summary>
        public static int CompareTeams(TeamStanding a, TeamStanding b)
        {
            bool aAlive = a.AliveMembers > 0;
            bool bAlive = b.AliveMembers > 0;
            if (aAlive != bAlive)
                return aAlive ? -1 : 1;

            int c;
            if (aAlive)
            {
                c = b.AliveMembers.CompareTo(a.AliveMembers);
                if (c != 0) return c;
                c = b.TotalHealth.CompareTo(a.TotalHealth);
                if (c != 0) return c;
            }
            else
            {
                // Eliminated teams: the later last elimination ranks higher, since that team
                // outlasted the others.
                c = b.LastEliminatedAt.CompareTo(a.LastEliminatedAt);
                if (c != 0) return c;
                c = b.LastEliminationOrder.CompareTo(a.LastEliminationOrder);
                if (c != 0) return c;
            }

            c = b.Kills.CompareTo(a.Kills);
            if (c != 0) return c;

            // The team number is the final key, so no two distinct teams compare equal and sort
            // order is repeatable.
            return a.Team.CompareTo(b.Team);
        }

        /// <summary>
        /// Full ranking: sorted teams and their members in one <see cref="TeamRanking"/>.
        /// </summary>
        public static TeamRanking Rank(IReadOnlyList<PlayerStanding> players)
        {
            List<TeamStanding> teams = BuildTeams(players);
            teams.Sort(CompareTeams);

            var ordered = new List<PlayerStanding>(players != null ? players.Count : 0);
            var members = new List<PlayerStanding>();
            // The loop runs one extra time, i == teams.Count, for the team 0 pass.
            for (int i = 0; i <= teams.Count; i++)
            {
                // The trailing pass with team 0 collects anyone who somehow
                // carried no team, so nothing is silently dropped.
                int team = i < teams.Count ? teams[i].Team : 0;

                members.Clear();
                for (int p = 0; players != null && p < players.Count; p++)
                    if (players[p].Team == team)
                        members.Add(players[p]);

                // Within a team, members are ordered by the per-player comparator.
                members.Sort(WinnerResolver.Compare);
                ordered.AddRange(members);
            }

            // Winner is the best-ranked team, or 0 when no player had a team.
            return new TeamRanking(teams, ordered, teams.Count > 0 ? teams[0].Team : 0);
        }
    }
}
