using System;
using System.Collections.Generic;
using QuasaVik.Core;
using QuasaVik.Core.Teams;

namespace QuasaVik.Gameplay.Lobby
{
    // Pre-match team formation that honours dev parties: parties are kept
    // together, split when larger than a team, and packed with the last team
    // front-filled. Mode-agnostic: no fixed team-size literals.
    public static class LobbyTeamAssignment
    {
        const string LogCategory = "Lobby";

        // Builds the assignment for every joined player. devParties holds
        // 1-based join indices; teamSize is the team size. Returns true and
        // fills teamOfJoined (one 1-based team number per joined index) and
        // teamCount when at least two teams form; otherwise returns false.
        public static bool TryBuildDevTeams(int joinedCount, IReadOnlyList<IReadOnlyList<int>> devParties, int teamSize, out int[] teamOfJoined, out int teamCount)
        {
            if (joinedCount < 0) throw new ArgumentOutOfRangeException(nameof(joinedCount));
            if (teamSize < 2) throw new ArgumentOutOfRangeException(nameof(teamSize), "Dev teams need a team size of at least 2.");

            teamOfJoined = new int[joinedCount];
            teamCount = 0;

            var parties = new List<List<int>>();
            var used = new bool[joinedCount];

            // A null party list or a null party is treated as empty rather than rejected.
            for (int p = 0; devParties != null && p < devParties.Count; p++)
            {
                var src = devParties[p];
                var indices = new List<int>();
                for (int k = 0; src != null && k < src.Count; k++)
                {
                    int joinIdx = src[k];
                    // Indices outside 1..joinedCount are dropped with a warning, so a bad entry
                    // never throws.
                    if (joinIdx < 1 || joinIdx > joinedCount)
                    {
                        GqLog.Warn(LogCategory, $"Dev party {p + 1}: join index {joinIdx} is out of range 1..{joinedCount}; dropped.");
                        continue;
                    }
                    // A player named in two parties stays only in the first; later mentions are
                    // dropped.
                    if (used[joinIdx - 1])
                    {
                        GqLog.Warn(LogCategory, $"Dev party {p + 1}: join index {joinIdx} is already in a party; dropped.");
                        continue;
                    }
                    used[joinIdx - 1] = true;
                    indices.Add(joinIdx - 1);
                }

                // An oversized party is cut into team-sized chunks in listed order, e.g. 5 players
                // with teamSize 2 give chunks of 2, 2 and 1.
                if (indices.Count > teamSize)
                {
                    GqLog.Warn(LogCategory, $"Dev party {p + 1} split (size {indices.Count} > {teamSize})");
                    for (int start = 0; start < indices.Count; start += teamSize)
                    {
                        parties.Add(indices.GetRange(start, Math.Min(teamSize, indices.Count - start)));
                    }
                }
                else if (indices.Count > 0)
                {
                    parties.Add(indices);
                }
            }

            // Each unclassified player becomes its own singleton party.
            for (int i = 0; i < joinedCount; i++)
            {
                if (used[i]) continue;
                List<int> singleton = new List<int>();
                singleton.Add(i);
                parties.Add(singleton);
            }

            // Order parties by their lowest join index.
            parties.Sort((a, b) => LowestIndex(a).CompareTo(LowestIndex(b)));

            int[] sizes = new int[parties.Count];
            for (int i = 0; i < parties.Count; i++) sizes[i] = parties[i].Count;

            // With no players there is nothing to pack; the empty result then yields zero teams
            // and a false return.
            int[] assignment = sizes.Length == 0 ? Array.Empty<int>() : TeamPacker.Build(sizes, teamSize, allowIncompleteTeams: true);

            var distinct = new SortedSet<int>();
            for (int i = 0; i < parties.Count; i++)
            {
                if (assignment[i] < 1)
                {
                    // A party that could not be packed makes the whole
                    // assignment invalid instead of throwing.
                    GqLog.Warn(LogCategory, $"Dev teams: a party of {sizes[i]} could not be placed; teams not assigned.");
                    return false;
                }
                distinct.Add(assignment[i]);
            }

            // Team numbers from the packer may have gaps; this maps them in ascending order to
            // 1..teamCount, e.g. {2,5,7} becomes {1,2,3}.
            var renumbered = new Dictionary<int, int>();
            foreach (int t in distinct)
            {
                renumbered[t] = renumbered.Count + 1;
            }

            teamCount = renumbered.Count;

            // Tally team sizes in this renumbered (1..teamCount) domain.
            int[] counts = new int[teamCount + 1];
            for (int i = 0; i < parties.Count; i++)
            {
                int team = renumbered[assignment[i]];
                counts[team] += parties[i].Count;
                for (int k = 0; k < parties[i].Count; k++)
                {
                    teamOfJoined[parties[i][k]] = team;
                }
            }

            // Incomplete teams are only logged; they do not make the assignment fail.
            for (int t = 1; t <= teamCount; t++)
            {
                if (counts[t] < teamSize)
                {
                    GqLog.Warn(LogCategory, $"Team {t} incomplete ({counts[t]}/{teamSize})");
                }
            }

            // Fewer than two teams fails, but teamOfJoined is already filled and teamCount is set
            // for the caller to inspect.
            if (teamCount < 2)
            {
                GqLog.Warn(LogCategory, $"Dev teams: {joinedCount} player(s) form {teamCount} team(s) of {teamSize}; at least 2 are needed.");
                return false;
            }

            return true;
        }

        static int LowestIndex(List<int> party)
        {
            // A party is never empty here, so int.MaxValue is never returned.
            int lowest = int.MaxValue;
            for (int k = 0; k < party.Count; k++) lowest = Math.Min(lowest, party[k]);
            return lowest;
        }
    }
}
