using System;
using System.Collections.Generic;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Host-side bookkeeping of the last moment each connection was heard from at application level.
    /// <para>
    /// Read it as "the host has not heard from this connection recently", and never as proof the far end is
    /// gone. Pure bookkeeping — the transport timeout stays the fail-safe backstop underneath.
    /// </para>
    /// </summary>
    public sealed class ConnectionHeartbeats
    {
        /// <summary>
        /// Keyed by client id; ids are reused by the transport, so a stale entry can belong to a
        /// later connection.
        /// </summary>
        private readonly Dictionary<ulong, double> m_LastHeard = new();

        /// <summary>Connections currently tracked (observable for tests and diagnostics).</summary>
        public int Count => m_LastHeard.Count;

        /// <summary>Records that the connection was heard from now.</summary>
        public void Heard(ulong clientId, double now)
        {
            m_LastHeard[clientId] = now;
        }

        /// <summary>Refreshes the timestamp of a connection already being tracked; true when it was.</summary>
        public bool TryRefresh(ulong clientId, double now)
        {
            // Unlike Heard, a refresh never starts tracking, so a late message from a forgotten
            // connection is not recorded again.
            if (!m_LastHeard.ContainsKey(clientId))
            {
                return false;
            }

            m_LastHeard[clientId] = now;
            return true;
        }

        /// <summary>True when a last-heard time is on record for the connection.</summary>
        public bool Contains(ulong clientId)
        {
            return m_LastHeard.ContainsKey(clientId);
        }

        /// <summary>True when the connection is tracked and has been silent for at least <paramref name="seconds"/>.</summary>
        public bool IsSilentFor(ulong clientId, double now, double seconds)
        {
            // An untracked connection is never silent, so staleness checks built on this cannot
            // displace it.
            return m_LastHeard.TryGetValue(clientId, out var last) && now - last >= seconds;
        }

        /// <summary>Drops the connection's timestamp; true when one was on record.</summary>
        public bool Forget(ulong clientId)
        {
            return m_LastHeard.Remove(clientId);
        }

        /// <summary>
        /// Drops the timestamps of approvals that lapsed before completing. A client id that currently has a
        /// connected session is skipped, since ids are reused and that timestamp belongs to the live connection.
        /// Returns how many entries were removed.
        /// </summary>
        public int ForgetExpired(IReadOnlyList<ulong> expiredClients, Func<ulong, bool> hasConnectedSession)
        {
            var removed = 0;
            if (expiredClients == null)
            {
                return removed;
            }

            for (var i = 0; i < expiredClients.Count; i++)
            {
                var clientId = expiredClients[i];
                // A null callback treats no id as connected, so every listed timestamp is dropped.
                if (hasConnectedSession?.Invoke(clientId) == true)
                {
                    continue;
                }

                if (m_LastHeard.Remove(clientId))
                {
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>Drops every recorded timestamp (host shutdown).</summary>
        public void Clear()
        {
            m_LastHeard.Clear();
        }
    }
}
