/*
 * Checks a roster, held as a team number per player index, against the team-mode rules, and counts
 * the distinct teams in use. ValidateRoster stops at the first broken rule and returns false with
 * a message. The checks run in this order: a null roster, teamless players in free-for-all, team
 * numbers of at least 1 together with the per-team cap in one pass, completeness, and then the
 * bounds on the number of teams. Messages are formatted with the invariant culture so numbers read
 * the same under any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuasaVik.Core.Teams
{
    /// <summary>
    /// Pure team rules. No UnityEngine dependency, so the same assertions run in
    /// EditMode tests and at server start.
    /// </summary>
    public static class TeamRules
    {
        /// <summary>
        /// With <c>teamSize &lt;= 1</c> (free-for-all) every player must be teamless.
        /// Otherwise every player has a team numbered 1..N, no team has more than
        /// <c>teamSize</c> members (exactly <c>teamSize</c> when
        /// <paramref name="requireComplete"/>), and there are 2..<paramref name="maxTeams"/> teams.
        /// </summary>
        public static bool ValidateRoster(
            IReadOnlyList<int> teamOfPlayer,
            int teamSize,
            int maxTeams,
            bool requireComplete,
            out string error)
        {
            error = null;
            if (teamOfPlayer == null)
            {
                error = "no roster";
                return false;
            }

            // A teamSize of zero or below counts as free-for-all as well. Every entry must be 0,
            // and an empty roster passes.
            if (teamSize <= 1)
            {
                for (int i = 0; i < teamOfPlayer.Count; i++)
                {
                    if (teamOfPlayer[i] != 0)
                    {
                        error = Format("player {0} has team {1} in free-for-all", i, teamOfPlayer[i]);
                        return false;
                    }
                }

                return true;
            }

            // sizeOfTeam counts the members of each team, and teamOrder records teams in order of
            // first appearance. For example, the roster [2,1,2] gives the order [2,1], so
            // completeness errors name the team seen earliest.
            var sizeOfTeam = new Dictionary<int, int>();
            var teamOrder = new List<int>();
            for (int i = 0; i < teamOfPlayer.Count; i++)
            {
                int team = teamOfPlayer[i];
                if (team < 1)
                {
                    error = Format("player {0} has team {1}; team mode needs teams 1..N", i, team);
                    return false;
                }

                sizeOfTeam.TryGetValue(team, out int size);
                // TryGetValue leaves size at 0 for a team not yet seen, which marks the team's
                // first appearance.
                if (size == 0)
                    teamOrder.Add(team);
                sizeOfTeam[team] = ++size;

                // The check fails on the first member over the cap. With teamSize 2, the roster
                // [1,1,1] fails at index 2.
                if (size > teamSize)
                {
                    error = Format("team {0} has more than {1} members", team, teamSize);
                    return false;
                }
            }

            // This runs only after the whole roster has passed the cap check, so an oversized team
            // is reported before an incomplete one.
            if (requireComplete)
            {
                foreach (int team in teamOrder)
                {
                    if (sizeOfTeam[team] != teamSize)
                    {
                        error = Format("team {0} has {1} of {2} members", team, sizeOfTeam[team], teamSize);
                        return false;
                    }
                }
            }

            // An empty roster in team mode ends here with "0 team(s)". If maxTeams is below 2, no
            // roster can pass the two count checks.
            if (teamOrder.Count < 2)
            {
                error = Format("{0} team(s); at least 2 are needed", teamOrder.Count);
                return false;
            }

            if (teamOrder.Count > maxTeams)
            {
                error = Format("{0} teams; at most {1} are allowed", teamOrder.Count, maxTeams);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zero counts as no team and a null list returns 0, so [1,0,2,1] gives 2.
        /// </summary>
        public static int CountDistinct(IReadOnlyList<int> teams)
        {
            if (teams == null)
                return 0;

            var seen = new HashSet<int>();
            for (int i = 0; i < teams.Count; i++)
                if (teams[i] != 0)
                    seen.Add(teams[i]);
            return seen.Count;
        }

        static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
