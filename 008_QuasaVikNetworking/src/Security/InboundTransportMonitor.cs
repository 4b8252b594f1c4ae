/*
 * Charges every transport data event to its connection's budget from inside the transport
 * callback, but leaves disconnecting to Update. The callback only marks a breaching connection, in
 * the cut set and in the breach list, and Update then reports and drops each marked connection.
 * The cut set stops a marked connection from being charged again. A Disconnect event clears both
 * the budget and the mark, so a transport id that is reused starts fresh. Dispose unsubscribes and
 * empties all state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Security;
using Unity.Netcode;

namespace QuasaVik.Networking.Security
{
    /// <summary>
    /// Server-side budget on each remote connection's raw inbound traffic, below the message
    /// layer: every data event the transport delivers is charged to its connection's
    /// <see cref="InboundBudget"/>. A connection that breaches its budget is reported as a
    /// transport flood and disconnected from Update, through Netcode when its client id can be
    /// resolved, else at the transport.
    /// </summary>
    public sealed class InboundTransportMonitor : IDisposable
    {
        private const string LogCategory = "AntiCheat";

        private readonly NetworkManager m_NetworkManager;
        private readonly IntentGuard m_Guard;
        private readonly InboundBudgetSettings m_Settings;
        private readonly Func<double> m_Clock;
        private readonly NetworkTransport m_Transport;
        /// <summary>
        /// Keyed by transport id, not by Netcode client id; a connection gets its budget on its
        /// first data event.
        /// </summary>
        private readonly Dictionary<ulong, InboundBudget> m_Budgets = new Dictionary<ulong, InboundBudget>();
        /// <summary>
        /// Breaching ids waiting for the next Update; the callback adds an id only when it first
        /// enters m_Cut, so each id appears here at most once.
        /// </summary>
        private readonly List<ulong> m_Breached = new List<ulong>();
        private readonly HashSet<ulong> m_Cut = new HashSet<ulong>();

        public InboundTransportMonitor(NetworkManager networkManager, IntentGuard guard, InboundBudgetSettings settings,
            Func<double> clock)
        {
            m_NetworkManager = networkManager;
            m_Guard = guard;
            m_Settings = settings ?? new InboundBudgetSettings();
            m_Clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // With no NetworkManager there is no transport to subscribe to, so the monitor charges
            // nothing.
            m_Transport = networkManager != null ? networkManager.NetworkConfig.NetworkTransport : null;
            if (m_Transport != null)
            {
                m_Transport.OnTransportEvent += OnTransportEvent;
            }
        }

        /// <summary>Connections disconnected for a flood since this monitor started.</summary>
        public int FloodsCut { get; private set; }

        public void Update()
        {
            // Disconnecting here instead of inside the transport callback keeps the transport's
            // event dispatch free of disconnect calls.
            if (m_Breached.Count == 0)
            {
                return;
            }
            for (int i = 0; i < m_Breached.Count; i++)
            {
                Cut(m_Breached[i]);
            }
            m_Breached.Clear();
        }

        public void Dispose()
        {
            if (m_Transport != null)
            {
                m_Transport.OnTransportEvent -= OnTransportEvent;
            }
            m_Budgets.Clear();
            m_Breached.Clear();
            m_Cut.Clear();
        }

        private void OnTransportEvent(NetworkEvent eventType, ulong transportId, ArraySegment<byte> payload, float receiveTime)
        {
            // Forgetting the cut mark on disconnect lets a later connection with the same
            // transport id be charged again.
            if (eventType == NetworkEvent.Disconnect)
            {
                m_Budgets.Remove(transportId);
                m_Cut.Remove(transportId);
                return;
            }
            // Connect and other non-data events cost nothing, and neither does data from a
            // connection already waiting to be cut.
            if (eventType != NetworkEvent.Data || m_Cut.Contains(transportId))
            {
                return;
            }
            if (!m_Budgets.TryGetValue(transportId, out InboundBudget budget))
            {
                // The new budget is stored only after Admit below has charged it.
                budget = new InboundBudget(m_Settings);
            }
            bool admitted = budget.Admit(m_Clock(), payload.Count);
            // The budget is a mutable struct: the charged copy goes back into the table.
            m_Budgets[transportId] = budget;
            if (!admitted)
            {
                m_Cut.Add(transportId);
                m_Breached.Add(transportId);
            }
        }

        private void Cut(ulong transportId)
        {
            // Counts unmapped cuts as well as mapped ones.
            FloodsCut++;
            // A transport id that maps to a connected client is reported to the guard and dropped
            // through Netcode; the server's own client id is reported but never disconnected.
            if (NgoInternals.TryGetClientId(m_NetworkManager, transportId, out ulong clientId, out bool connected) && connected)
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Inbound flood client={0}: over the inbound budget; disconnecting.", clientId));
                m_Guard?.Report(clientId, ViolationKind.TransportFlood, 1, "transport=inbound");
                if (m_NetworkManager.IsServer && clientId != NetworkManager.ServerClientId)
                {
                    m_NetworkManager.DisconnectClient(clientId, ConnectionApprovalHandler.ReasonRemoved);
                }
                return;
            }
            GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Inbound flood transport={0}: over the inbound budget; disconnecting unmapped.", transportId));
            // With no client id to report under, the connection is only dropped at the transport.
            m_Transport?.DisconnectRemoteClient(transportId);
        }
    }
}
