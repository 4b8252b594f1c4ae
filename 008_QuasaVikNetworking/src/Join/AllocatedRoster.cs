/*
 * Checks a manager-sent roster once and keeps only a fully valid result: TryCreate walks the
 * entries in order, stops at the first bad one with a message naming its position, and otherwise
 * builds an entry-ordered member list plus an account-to-position dictionary. TryGet answers
 * account lookups through that dictionary. The dropped set is the only state that changes after
 * construction, and it can hold only accounts the roster contains.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Rules;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// The validated form of the roster the manager sent, indexed two ways: by account for the
    /// ticket identity check, and by entry order. Inputs that make the decision meaningless are
    /// rejected at construction, so nobody branches for them in the hot path. Names are
    /// validated with QuasaVik.Contracts' own rules.
    /// </summary>
    public sealed class AllocatedRoster
    {
        private readonly List<RosterMember> m_Members;
        /// <summary>
        /// Maps each account to its position in m_Members. Members are appended in the same loop
        /// step that adds the key, so m_Members[index] is always the member with that account.
        /// </summary>
        private readonly Dictionary<Guid, int> m_IndexByAccount;
        /// <summary>
        /// Filled only through MarkDropped, and nothing in this class removes an entry.
        /// </summary>
        private readonly HashSet<Guid> m_Dropped = new HashSet<Guid>();

        private AllocatedRoster(List<RosterMember> members, Dictionary<Guid, int> indexByAccount)
        {
            m_Members = members;
            m_IndexByAccount = indexByAccount;
        }

        /// <summary>
        /// Returns false with roster null and the first failing check's message. Example: accounts
        /// A, B, A gives "member 2 repeats the account of member 0", and nothing after that entry
        /// is examined.
        /// </summary>
        public static bool TryCreate(IReadOnlyList<RosterEntry> entries, int teamSize, int maxTeams, out AllocatedRoster roster, out string error)
        {
            roster = null;
            error = null;
            if (entries == null || entries.Count == 0)
            {
                error = "empty roster";
                return false;
            }
            if (entries.Count > Limits.MaxRoster)
            {
                error = Format("{0} members; at most {1} are allowed", entries.Count, Limits.MaxRoster);
                return false;
            }
            // Team mode is any team size above one; free-for-all members carry team 0.
            bool teamMode = teamSize > 1;
            // maxTeams is clamped to Limits.MaxTeam. A maxTeams below 1 in team mode is rejected
            // here, before any member is read, because no team number could ever pass the range
            // check below.
            int maxTeamsByte = Math.Min(maxTeams, Limits.MaxTeam);
            if (teamMode && maxTeamsByte < 1)
            {
                error = Format("team mode with maxTeams {0}", maxTeams);
                return false;
            }
            var members = new List<RosterMember>(entries.Count);
            var indexByAccount = new Dictionary<Guid, int>(entries.Count);
            // Duplicates are judged on the normalized form with ordinal comparison, so two names
            // that NameRules.Normalize maps to the same string collide even if their raw spellings
            // differ.
            var nameSeen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < entries.Count; i++)
            {
                RosterEntry source = entries[i];
                if (source == null)
                {
                    error = Format("member {0} is null", i);
                    return false;
                }
                if (source.AccountId == Guid.Empty)
                {
                    error = Format("member {0} has no account id", i);
                    return false;
                }
                if (indexByAccount.ContainsKey(source.AccountId))
                {
                    error = Format("member {0} repeats the account of member {1}", i, indexByAccount[source.AccountId]);
                    return false;
                }
                // Validity is checked first, so Normalize only ever sees names that already passed
                // NameRules.IsValid.
                if (!NameRules.IsValid(source.Name))
                {
                    error = Format("member {0} has an invalid name", i);
                    return false;
                }
                if (!nameSeen.Add(NameRules.Normalize(source.Name)))
                {
                    error = Format("member {0} repeats a name", i);
                    return false;
                }
                // Example: with teamSize 3 and maxTeams 2, teams 0 and 3 are rejected and only 1
                // or 2 pass. With teamSize 1, any team other than 0 is rejected.
                if (teamMode ? (source.Team < 1 || source.Team > maxTeamsByte) : source.Team != 0)
                {
                    error = teamMode
                        ? Format("member {0} has team {1}; team mode needs 1..{2}", i, source.Team, maxTeamsByte)
                        : Format("member {0} has team {1} in free-for-all", i, source.Team);
                    return false;
                }
                indexByAccount.Add(source.AccountId, i);
                // A missing party id is stored as Guid.Empty, and Index records the entry position
                // i.
                members.Add(new RosterMember(source.AccountId, source.Name, source.Team, source.PartyId ?? Guid.Empty, i));
            }
            roster = new AllocatedRoster(members, indexByAccount);
            return true;
        }

        public int Count { get { return m_Members.Count; } }

        /// <summary>
        /// Entry-ordered: Members[i].Index is i.
        /// </summary>
        public IReadOnlyList<RosterMember> Members { get { return m_Members; } }

        /// <summary>
        /// Does not consult the dropped set; callers that must exclude dropped accounts check
        /// IsDropped separately, as the ticket validator does.
        /// </summary>
        public bool TryGet(Guid accountId, out RosterMember member)
        {
            int index;
            if (m_IndexByAccount.TryGetValue(accountId, out index))
            {
                member = m_Members[index];
                return true;
            }
            member = default(RosterMember);
            return false;
        }

        public bool IsDropped(Guid accountId)
        {
            return m_Dropped.Contains(accountId);
        }

        /// <summary>
        /// Unknown accounts are ignored, so the dropped set stays a subset of the roster; marking
        /// the same account twice has no further effect.
        /// </summary>
        public void MarkDropped(Guid accountId)
        {
            if (m_IndexByAccount.ContainsKey(accountId))
            {
                m_Dropped.Add(accountId);
            }
        }

        private static string Format(string format, params object[] args)
        {
            // Uses the invariant culture so that error text does not change with the machine's
            // locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }
    }
}
