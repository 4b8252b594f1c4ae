using System;

namespace QuasaVik.Core.Match
{
    /// <summary>The outcome of one staging evaluation.</summary>
    public readonly struct StagingDecision
    {
        public StagingDecision(StagingVerdict verdict, System.Collections.Generic.IReadOnlyList<int> playing,
            System.Collections.Generic.IReadOnlyList<int> dropped, System.Collections.Generic.IReadOnlyList<int> noShow,
            string abortReason, double deadline)
        {
            Verdict = verdict;
            Playing = playing;
            Dropped = dropped;
            NoShow = noShow;
            AbortReason = abortReason;
            Deadline = deadline;
        }

        public StagingVerdict Verdict { get; }
        /// <summary>Roster indices that take part in the match.</summary>
        public System.Collections.Generic.IReadOnlyList<int> Playing { get; }
        /// <summary>Connected roster indices left out of the match.</summary>
        public System.Collections.Generic.IReadOnlyList<int> Dropped { get; }
        /// <summary>Roster indices that never connected.</summary>
        public System.Collections.Generic.IReadOnlyList<int> NoShow { get; }
        public string AbortReason { get; }
        public double Deadline { get; }
    }

    /// <summary>One live roster record as seen by staging evaluation.</summary>
    public readonly struct StagingMember
    {
        /// <summary>Team number; under DROP_INCOMPLETE_TEAMS only complete teams may start.</summary>
        public int Team { get; }
        /// <summary>Joined, resolved, authorized, and not yet disconnected/kicked/timing out.</summary>
        public bool Connected { get; }
        /// <summary>A host-filled BOT SEAT. Bots count toward the quorum and play, but a match
        /// never starts with bots alone. Default false.</summary>
        public bool IsBot { get; }

        public StagingMember(int team, bool connected, bool isBot = false)
        {
            Team = team;
            Connected = connected;
            IsBot = isBot;
        }
    }

    public sealed class StagingInput
    {
        public System.Collections.Generic.IReadOnlyList<StagingMember> Roster;
        public double Now;
        /// <summary>When quorum was reached; the no-show window is measured from here.</summary>
        public double ReadyAt;
        public float JoinDeadlineSeconds;
        public int MinPlayers;
        public int TeamSize;
        /// <summary>Derived host config (<see cref="StagingRules.DeriveMinTeams"/>); ignored under FFA_MINIMUM.</summary>
        public int MinTeams;
        public NoShowPolicy Policy;
    }

    /// <summary>
    /// Roster-grace evaluation: authorized members reserve their identity
    /// for <c>joinDeadlineSeconds</c> after quorum; the play set is decided exactly once
    /// after that window.
    /// </summary>
    public static class StagingRules
    {
        public const string NoQuorum = "no_quorum";

        private static readonly int[] None = Array.Empty<int>();

        public static StagingDecision Evaluate(StagingInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            var roster = input.Roster ?? Array.Empty<StagingMember>();
            // The no-show window runs from quorum, not from now; with ReadyAt 10 and 30 seconds
            // the deadline is 40.
            double deadline = input.ReadyAt + input.JoinDeadlineSeconds;
            int n = roster.Count;

            // Bots count as connected seats, but only non-bot members count toward
            // connectedPlayers.
            int connected = 0;
            int connectedPlayers = 0;
            for (int i = 0; i < n; i++)
            {
                if (!roster[i].Connected) continue;
                connected++;
                if (!roster[i].IsBot) connectedPlayers++;
            }
            // Everyone of the roster is here (bots included) and at least one REAL player is —
            // bots alone never auto-start.
            if (n > 0 && connected == n && connectedPlayers > 0)
                return new StagingDecision(StagingVerdict.AllConnected, None, None, None, null, deadline);

            // Written as a negated >= so that a NaN Now or deadline keeps waiting rather than
            // passing.
            if (!(input.Now >= deadline))
                return new StagingDecision(StagingVerdict.Waiting, None, None, None, null, deadline);

            // MinPlayers of zero or below still needs one connected member.
            int min = Math.Max(1, input.MinPlayers);
            bool teams = input.TeamSize > 1;
            int minTeams = Math.Max(1, input.MinTeams);
            // A team size of one or less is free-for-all, whatever policy the host configured.
            NoShowPolicy policy = teams ? input.Policy : NoShowPolicy.FfaMinimum;
            // Never-connected members are reported as no-shows under every verdict past the
            // deadline, abort included.
            int[] noShows = Collect(roster, MemberState.NeverConnected, input.TeamSize);

            switch (policy)
            {
                case NoShowPolicy.DropIncompleteTeams:
                    // A team is complete when its connected members reach TeamSize; disconnected
                    // members do not count.
                    if (CountTeams(roster, input.TeamSize, completeOnly:true) >= minTeams)
                    {
                        // Connected members of incomplete teams are dropped rather than played.
                        int[] playing = Collect(roster, MemberState.InCompleteTeam, input.TeamSize);
                        // A bot-only keep set is not a match: bots never carry a match alone.
                        if (HasHuman(roster, playing))
                            return new StagingDecision(StagingVerdict.Start, playing,
                                Collect(roster, MemberState.ConnectedInIncompleteTeam, input.TeamSize), noShows, null, deadline);
                    }
                    // Fewer complete teams than minTeams, or only bots left, falls through to
                    // abort.
                    break;

                case NoShowPolicy.PlayShort:
                    // Any team with at least one connected member counts here, so short teams may
                    // play.
                    if (connected >= min && connectedPlayers > 0 && CountTeams(roster, input.TeamSize, completeOnly:false) >= minTeams)
                        return new StagingDecision(StagingVerdict.Start,
                            Collect(roster, MemberState.Connected, input.TeamSize), None, noShows, null, deadline);
                    break;

                default: // FFA_MINIMUM
                    if (connected >= min && connectedPlayers > 0)
                        return new StagingDecision(StagingVerdict.Start,
                            Collect(roster, MemberState.Connected, input.TeamSize), None, noShows, null, deadline);
                    break;
            }

            // Every path that does not start ends here with the no_quorum reason.
            return new StagingDecision(StagingVerdict.Abort, None, None, noShows, NoQuorum, deadline);
        }

        /// <summary>
        /// With teams enabled the floor is taken in WHOLE TEAMS —
        /// ceil(minPlayers / teamSize), at least 1.
        /// </summary>
        public static int DeriveMinTeams(int minPlayers, int teamSize)
        {
            if (teamSize <= 1) return 0; // FFA — unused
            // Ceiling division, for example 5 players with size 2 gives 2 + 1 = 3 teams.
            int teams = minPlayers / teamSize + (minPlayers % teamSize > 0 ? 1 : 0);
            // Zero or negative minPlayers still asks for one team.
            return Math.Max(1, teams);
        }

        private enum MemberState : byte
        {
            Connected,
            NeverConnected,
            InCompleteTeam,      // connected member of a team whose CONNECTED strength reached size
            ConnectedInIncompleteTeam,
        }

        private static bool HasHuman(System.Collections.Generic.IReadOnlyList<StagingMember> roster, int[] indices)
        {
            for (int k = 0; k < indices.Length; k++)
                if (!roster[indices[k]].IsBot) return true;
            return false;
        }

        private static int[] Collect(System.Collections.Generic.IReadOnlyList<StagingMember> roster,
            MemberState state, int teamSize)
        {
            // The first pass only counts, so the array is sized exactly and an empty result shares
            // the static empty array.
            int count = 0;
            for (int i = 0; i < roster.Count; i++)
                if (Is(roster, i, state, teamSize)) count++;
            if (count == 0) return None;
            var result = new int[count];
            int k = 0;
            for (int i = 0; i < roster.Count; i++)
                if (Is(roster, i, state, teamSize)) result[k++] = i;
            return result;
        }

        private static bool Is(System.Collections.Generic.IReadOnlyList<StagingMember> roster,
            int index, MemberState state, int teamSize)
        {
            var m = roster[index];
            switch (state)
            {
                case MemberState.Connected:
                    return m.Connected;
                case MemberState.NeverConnected:
                    return !m.Connected;
                case MemberState.InCompleteTeam:
                    return m.Connected && IsComplete(roster, m.Team, teamSize);
                default:
                    return m.Connected && !IsComplete(roster, m.Team, teamSize);
            }
        }

        private static int CountTeams(System.Collections.Generic.IReadOnlyList<StagingMember> roster,
            int teamSize, bool completeOnly)
        {
            int count = 0;
            for (int i = 0; i < roster.Count; i++)
            {
                int team = roster[i].Team;
                // Each team is counted once, at its first roster index; this costs quadratic time
                // in roster size.
                if (!IsFirstOfTeam(roster, i)) continue;
                if (completeOnly ? IsComplete(roster, team, teamSize) : ConnectedIn(roster, team) > 0) count++;
            }
            return count;
        }

        private static bool IsComplete(System.Collections.Generic.IReadOnlyList<StagingMember> roster, int team, int teamSize)
            => ConnectedIn(roster, team) >= teamSize;

        private static int ConnectedIn(System.Collections.Generic.IReadOnlyList<StagingMember> roster, int team)
        {
            int n = 0;
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].Team == team && roster[i].Connected) n++;
            return n;
        }

        private static bool IsFirstOfTeam(System.Collections.Generic.IReadOnlyList<StagingMember> roster, int index)
        {
            int team = roster[index].Team;
            for (int i = 0; i < index; i++)
                if (roster[i].Team == team) return false;
            return true;
        }
    }
}
