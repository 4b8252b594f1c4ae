using System;
using System.Collections.Generic;
using QuasaVik.Core.Security;

namespace QuasaVik.Networking.Security
{
    /// <summary>
    /// Tells a server-wide problem from a player's: a kind reported in one window by at least
    /// <c>minClients</c> clients that are also at least <c>minShare</c> of the connected clients is
    /// systemic (a server hitch, a network spike) and is suppressed for everyone.
    /// </summary>
    public sealed class SystemicFilter
    {
        private readonly int m_MinClients;
        private readonly float m_MinShare;
        private readonly Dictionary<ViolationKind, HashSet<ulong>> m_ClientsByKind = new Dictionary<ViolationKind, HashSet<ulong>>();

        public SystemicFilter(int minClients, float minShare)
        {
            m_MinClients = Math.Max(1, minClients);
            m_MinShare = float.IsNaN(minShare) ? 0f : minShare;
        }

        /// <summary>
        /// Splits <paramref name="window"/> into the records that stand (in their order) and the
        /// suppressed kinds with how many clients reported each.
        /// </summary>
        public void Filter(List<ValueTuple<ulong, ViolationRecord>> window, int connectedClients,
            List<ValueTuple<ulong, ViolationRecord>> survivors, List<ValueTuple<ViolationKind, int>> suppressed)
        {
            foreach (HashSet<ulong> set in m_ClientsByKind.Values) set.Clear();
            for (int i = 0; i < window.Count; i++)
            {
                ViolationKind kind = window[i].Item2.Kind;
                if (!m_ClientsByKind.TryGetValue(kind, out HashSet<ulong> clients))
                {
                    clients = new HashSet<ulong>();
                    m_ClientsByKind.Add(kind, clients);
                }
                clients.Add(window[i].Item1);
            }

            foreach (KeyValuePair<ViolationKind, HashSet<ulong>> pair in m_ClientsByKind)
            {
                if (IsSystemic(pair.Value.Count, connectedClients))
                    suppressed.Add(new ValueTuple<ViolationKind, int>(pair.Key, pair.Value.Count));
            }

            for (int i = 0; i < window.Count; i++)
            {
                if (!IsSystemic(m_ClientsByKind[window[i].Item2.Kind].Count, connectedClients))
                    survivors.Add(window[i]);
            }
        }

        private bool IsSystemic(int clients, int connectedClients)
        {
            return clients >= m_MinClients && clients >= m_MinShare * Math.Max(clients, connectedClients);
        }
    }
}
