using System;
using System.Collections.Generic;

namespace QuasaVik.Core.Teams
{
    /// <summary>
    /// Packs parties into teams, greedy and deterministic, never splitting a party.
    /// </summary>
    public static class TeamPacker
    {
        /// <summary>
        /// Returns a team number per party, 1-based; 0 marks a party left unassigned when
        /// incomplete teams are not allowed.
        /// </summary>
        public static int[] Build(IReadOnlyList<int> partySizes, int teamSize, bool allowIncompleteTeams)
        {
            if (partySizes == null) throw new ArgumentNullException(nameof(partySizes));
            if (teamSize < 1)
                throw new ArgumentOutOfRangeException(nameof(teamSize), teamSize,
                    "Team size must be at least 1.");

            // A party larger than a team could never be placed without splitting it, so it is
            // refused up front.
            for (int i = 0; i < partySizes.Count; i++)
                if (partySizes[i] < 1 || partySizes[i] > teamSize)
                    throw new ArgumentException(
                        $"Party {i} has size {partySizes[i]}; sizes must be 1..{teamSize}.", nameof(partySizes));

            var teamOf = new int[partySizes.Count];
            int team = 1;
            var group = new List<int>(teamSize);

            // Pass 1: parties in input order anchor a team; pull in another
            // whole party whenever it fits exactly, otherwise the largest one
            // that still fits (never split a party to top a team up).
            for (int anchor = 0; anchor < teamOf.Length; anchor++)
            {
                if (teamOf[anchor] != TeamIds.None)
                    continue;

                // The shared group list is reused across calls to avoid a fresh list per anchor.
                int remaining = FillGroup(partySizes, teamOf, anchor, teamSize, group);
                // Only exactly full groups are committed in pass 1; a partial group is discarded
                // and its parties stay 0.
                if (remaining == 0)
                    Assign(teamOf, group, team++);
                // else: leftovers that did not fit this team go to pass 2.
            }

            if (!allowIncompleteTeams)
                return teamOf;

            // Pass 2: mop up the leftovers, largest first so the teams left at
            // the end are the smallest ones.
            while (true)
            {
                int anchor = -1;
                for (int i = 0; i < teamOf.Length; i++)
                    if (teamOf[i] == TeamIds.None && (anchor < 0 || partySizes[i] > partySizes[anchor]))
                        anchor = i;

                if (anchor < 0)
                    break;

                // The fill result is ignored here: in pass 2 a partially filled team is accepted
                // as it is.
                FillGroup(partySizes, teamOf, anchor, teamSize, group);
                Assign(teamOf, group, team++);
            }

            return teamOf;
        }

        /// <summary>
        /// Adds whole parties to <paramref name="group"/> until it is full or
        /// nothing unassigned fits. Returns the slots still free.
        /// </summary>
        static int FillGroup(IReadOnlyList<int> partySizes, int[] teamOf, int anchor, int teamSize, List<int> group)
        {
            group.Clear();
            group.Add(anchor);
            int remaining = teamSize - partySizes[anchor];

            while (remaining > 0)
            {
                int exact = -1;
                int filler = -1;
                // The scan stops at the first exact fit; otherwise the largest smaller party wins,
                // earliest index on ties. Example: remaining 3, sizes 2,1,3 picks the 3.
                for (int i = 0; i < teamOf.Length && exact < 0; i++)
                {
                    if (teamOf[i] != TeamIds.None || group.Contains(i))
                        continue;

                    int size = partySizes[i];
                    if (size == remaining)
                        exact = i;
                    else if (size < remaining && (filler < 0 || size > partySizes[filler]))
                        filler = i;
                }

                int pick = exact >= 0 ? exact : filler;
                if (pick < 0)
                    break;
                group.Add(pick);
                remaining -= partySizes[pick];
            }

            return remaining;
        }

        static void Assign(int[] teamOf, List<int> group, int team)
        {
            for (int i = 0; i < group.Count; i++)
                teamOf[group[i]] = team;
        }
    }
}
