/*
 * Keeps cumulative violation counts per account and per wire kind name, and turns them into
 * integrity reports. Add raises counts and sets a change flag that only Snapshot clears. Snapshot
 * does not reset the counts, so every report carries totals since the ledger was created. A
 * separate kick-interim flag is raised by MarkKickInterimDue and read and cleared in one step by
 * TakeKickInterimDue.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core.Security;

namespace QuasaVik.Networking.Allocated
{
    public sealed class ViolationLedger
    {
        private readonly System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, int>> m_Counts = new System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, int>>();
        private bool m_Changed;
        private bool m_KickInterimDue;

        public bool HasChangesSinceSnapshot => m_Changed;
        public bool IsKickInterimDue => m_KickInterimDue;
        public int AccountCount => m_Counts.Count;

        public void Add(Guid accountId, ViolationKind kind, int count, float effectiveWeight)
        {
            string key = ViolationKindInfo.ToWire(kind);
            // Input is ignored for an empty account, a kind with no wire name, a count of zero or
            // less, or a weight not above zero. The negated comparison also rejects NaN. The
            // weight only gates the input and is never applied to the count.
            if (accountId == Guid.Empty || key == null || count <= 0 || !(effectiveWeight > 0f))
                return;
            if (!m_Counts.TryGetValue(accountId, out System.Collections.Generic.Dictionary<string, int> perKind))
            {
                perKind = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                m_Counts.Add(accountId, perKind);
            }
            perKind.TryGetValue(key, out int current);
            // Counts saturate instead of overflowing: with a current count of int.MaxValue - 2,
            // adding 5 stores int.MaxValue.
            perKind[key] = count > int.MaxValue - current ? int.MaxValue : current + count;
            m_Changed = true;
        }

        public int CountOf(Guid accountId, string wireKind)
        {
            // An unknown account, an unknown kind and a null kind all read as 0.
            return wireKind != null && m_Counts.TryGetValue(accountId, out System.Collections.Generic.Dictionary<string, int> perKind)
                && perKind.TryGetValue(wireKind, out int count) ? count : 0;
        }

        public void MarkKickInterimDue() => m_KickInterimDue = true;

        public bool TakeKickInterimDue()
        {
            bool due = m_KickInterimDue;
            m_KickInterimDue = false;
            return due;
        }

        public IntegrityReport Snapshot(Guid matchId, Guid allocationId, bool final, DateTime from, DateTime to)
        {
            // Accounts are taken in Guid order and kinds in ordinal name order, so the same counts
            // give the same report. Each per-kind map is copied, so the report does not share the
            // ledger's live dictionaries.
            var accounts = new System.Collections.Generic.List<Guid>(m_Counts.Keys);
            accounts.Sort();
            var players = new System.Collections.Generic.List<PlayerViolations>(accounts.Count);
            var kinds = new System.Collections.Generic.List<string>();
            foreach (Guid accountId in accounts)
            {
                System.Collections.Generic.Dictionary<string, int> source = m_Counts[accountId];
                kinds.Clear(); kinds.AddRange(source.Keys); kinds.Sort(StringComparer.Ordinal);
                var sorted = new System.Collections.Generic.Dictionary<string, int>(kinds.Count, StringComparer.Ordinal);
                foreach (string kind in kinds) sorted.Add(kind, source[kind]);
                players.Add(new PlayerViolations { AccountId = accountId, Violations = sorted });
            }
            m_Changed = false;
            return new IntegrityReport
            {
                MatchId = matchId,
                AllocationId = allocationId,
                Final = final,
                Window = new IntegrityWindow { From = from, To = to },
                Players = players
            };
        }
    }
}
