/*
 * Holds the local client's team roster and per-member status in static lists and answers teammate
 * queries against that roster. A roster must arrive first: ApplyRoster fixes the team id, and
 * ApplyStatus drops status that comes before it or names another team. Every accepted roster or
 * status update, and any Clear that removes something, notifies Changed subscribers. Each
 * subscriber runs in isolation from exceptions thrown by the others. All state and subscribers are
 * reset when Unity registers subsystems at startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuasaVik.Core;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Match
{
    public static class LocalTeam
    {
        private const string LogCategory = "Match";

        private static readonly List<TeamMember> s_Members = new(8);
        private static readonly List<TeamMemberStatus> s_Status = new(8);

        /// <summary>
        /// Zero means no team; ApplyRoster only accepts ids of 1 or more, and HasTeam tests for a
        /// positive value.
        /// </summary>
        private static int s_Team;

        public static bool HasTeam => s_Team > 0;
        public static int Team => s_Team;
        public static IReadOnlyList<TeamMember> Members => s_Members;
        public static IReadOnlyList<TeamMemberStatus> Status => s_Status;

        public static event Action Changed;

        public static bool IsTeammate(ulong avatarNetworkObjectId)
        {
            if (!HasTeam || avatarNetworkObjectId == 0UL) return false;
            // With no running client, no member is excluded as the local one, so even our own
            // avatar would count as a teammate.
            bool hasLocal = TryGetLocalClientId(out ulong local);
            var members = s_Members;
            for (int i = 0; i < members.Count; i++)
            {
                TeamMember member = members[i];
                // An id of 0 is turned away above, so members with avatarObjectId 0 never match.
                if (member.avatarObjectId != avatarNetworkObjectId) continue;
                // Our own avatar is not a teammate.
                if (hasLocal && member.clientId == local) continue;
                return true;
            }
            return false;
        }

        // The local client is never its own teammate.
        public static bool IsTeammateClient(ulong clientId)
        {
            if (!HasTeam
                || (TryGetLocalClientId(out ulong local) && clientId == local))
            {
                return false;
            }
            var members = s_Members;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i].clientId == clientId) return true;
            }
            return false;
        }

        internal static void ApplyRoster(in TeamRoster roster)
        {
            TeamMember[] source = roster.members;
            int count = source != null ? source.Length : 0;
            // Invariant culture keeps the id digits identical in logs on every locale.
            string teamId = roster.team.ToString(CultureInfo.InvariantCulture);
            GqLog.Info(LogCategory, $"Team roster received team={teamId} members={JoinNames(source)}");

            if (roster.team < 1)
            {
                GqLog.Warn(LogCategory, $"Team roster rejected: team {teamId} is not a team id");
                return;
            }
            if (count > 8)
            {
                GqLog.Warn(LogCategory,
                    $"Team roster rejected: {count} members (max {8})");
                return;
            }
            // A roster for a different team is rejected while on a team, so switching teams needs
            // Clear first; the same team simply replaces its members.
            if (HasTeam && roster.team != s_Team)
            {
                GqLog.Warn(LogCategory,
                    $"Team roster rejected: team {teamId} while on team {s_Team.ToString(CultureInfo.InvariantCulture)}");
                return;
            }

            s_Team = roster.team;
            // Members are replaced wholesale, not merged, and the status list is left as it was.
            s_Members.Clear();
            for (int i = 0; i < count; i++) s_Members.Add(source[i]);
            RaiseChanged();
        }

        internal static void ApplyStatus(in TeamStatus status)
        {
            // No roster for this team means nobody to show status for. Ignored silently.
            if (!HasTeam || status.team != s_Team) return;

            TeamMemberStatus[] source = status.members;
            // Unlike rosters, an oversized status list is cut to its first 8 entries rather than
            // rejected.
            int count = source != null ? Math.Min(source.Length, 8) : 0;
            s_Status.Clear();
            for (int i = 0; i < count; i++)
            {
                TeamMemberStatus member = source[i];
                // Only the upper bound is clamped: for example 130 is stored as 100.
                if (member.healthPercent > 100) member.healthPercent = 100;
                s_Status.Add(member);
            }
            RaiseChanged();
        }

        public static void Clear()
        {
            // Clearing an already empty state raises no event.
            bool wasAnything = s_Team != 0 || s_Members.Count > 0 || s_Status.Count > 0;
            s_Team = 0;
            s_Members.Clear();
            s_Status.Clear();
            if (wasAnything) RaiseChanged();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Subscribers are dropped before Clear runs, so the reset notifies no stale handler.
            Changed = null;
            Clear();
        }

        private static bool TryGetLocalClientId(out ulong clientId)
        {
            var manager = NetworkManager.Singleton;
            if (manager != null && manager.IsClient)
            {
                clientId = manager.LocalClientId;
                return true;
            }
            clientId = 0UL;
            return false;
        }

        private static string JoinNames(TeamMember[] members)
        {
            // A null or empty array logs as "members=" with nothing after it.
            if (members == null || members.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < members.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(members[i].name.ToString());
            }
            return sb.ToString();
        }

        private static void RaiseChanged()
        {
            // Copying to a local gives a fixed set of handlers even if subscriptions change while
            // the loop runs.
            Action handlers = Changed;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); } // one bad subscriber can't starve the others
            }
        }
    }
}
