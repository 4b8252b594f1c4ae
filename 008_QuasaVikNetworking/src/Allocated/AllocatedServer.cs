using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Join;
using UnityEngine;

namespace QuasaVik.Networking.Allocated
{
    /// <summary>
    /// The running allocated match's facade over the validated manifest, the agent link, the
    /// integrity ledger, and the RTT sampler — the gameplay-side service published for
    /// the lifetime of an allocated process (<c>Current</c>).
    /// <see cref="Pump"/> is the per-frame coroutine's body;
    /// <see cref="HandleKick"/> is the command handler.
    /// </summary>
    public sealed class AllocatedServer
    {
        /// <summary>The cadence of the periodic cumulative signed snapshot.</summary>
        public const double IntegrityIntervalSeconds = 60.0;
        private const string NetCategory = "Net";
        private const int MaxPhaseLength = 32;

        private static AllocatedServer s_Current;

#region Lifecycle
        private readonly GameNetworkBootstrap m_Bootstrap;
        private readonly AgentLink m_Link;
        private readonly Func<DateTime> m_UtcNow;
        private readonly DateTime m_BootUtc;
        private readonly ViolationLedger m_Ledger = new ViolationLedger();
        private readonly RttSampler m_Rtt = new RttSampler();
        private readonly Dictionary<Guid, string> m_Kicked = new Dictionary<Guid, string>();
        private readonly List<ulong> m_Scratch = new List<ulong>();
        private readonly string[] m_StatKeys;
        // The staging barrier's NetworkTime, held as a value.
        private double m_ReadyAtServerTime = double.NaN;
        private DateTime m_ReadyAtUtc;
        private double m_NextIntegrity = double.NaN;
        private bool m_MatchOver;
        private bool m_FinishBegun;
        private Task m_Finish;

        internal AllocatedServer(
            GameNetworkBootstrap bootstrap, AgentLink link, MatchManifest manifest,
            ManifestCheck check, MappedSettings mapped, Func<DateTime> utcNow = null)
        {
            m_Bootstrap = bootstrap;
            m_Link = link ?? throw new ArgumentNullException(nameof(link));
            if (manifest == null) throw new ArgumentNullException(nameof(manifest));
            if (check == null) throw new ArgumentNullException(nameof(check));
            if (mapped == null) throw new ArgumentNullException(nameof(mapped));
            m_UtcNow = utcNow ?? (() => DateTime.UtcNow);
            m_BootUtc = m_UtcNow();
            MatchId = manifest.MatchId;
            AllocationId = manifest.AllocationId;
            ModeId = check.Mode.ModeId;
            VariantId = check.Mode.VariantId;
            Roster = check.Roster;
            Bots = check.Bots;
            Seed = manifest.Seed;
            TeamSize = check.Mode.IsTeamMode ? check.Mode.TeamSize : 1;
            NoShowPolicy = mapped.Core.noShowPolicy;
            JoinDeadlineSeconds = mapped.Core.joinDeadlineSeconds;
            MinPlayers = mapped.MinPlayers;
            MinTeams = mapped.MinTeams;
            m_StatKeys = DeclaredStatKeys(check.Mode.Definition != null ? check.Mode.Definition.statKeys : null,
                manifest.StatKeys);
        }

        /// <summary>The current allocated service, read by the match's seam components; null outside the process.</summary>
        public static AllocatedServer Current => s_Current;

        /// <summary>The per-frame coroutine's body: agent commands, integrity snapshots, RTT sampling.</summary>
        internal void Pump(double realtimeNow)
        {
            while (m_Link.TryDequeueCommand(out var command)) HandleKick(command);
            // Everything below waits for MarkReady; before it only agent commands are drained, so
            // kicks still apply during boot.
            if (!IsReady) return;

            // Once the finish chain has begun, the final snapshot owns integrity reporting and no
            // interim snapshot is sent after it.
            if (!m_FinishBegun)
            {
                // Taking the kick latch clears it, so one local kick yields at most one interim
                // snapshot.
                var kick = m_Ledger.TakeKickInterimDue();
                bool periodic = realtimeNow >= m_NextIntegrity;
                // The next due time is rescheduled whenever the interval elapses, even if nothing
                // changed and no snapshot is sent.
                if (periodic) m_NextIntegrity = realtimeNow + IntegrityIntervalSeconds;
                if (kick || (periodic && m_Ledger.HasChangesSinceSnapshot))
                {
                    var report = m_Ledger.Snapshot(MatchId, AllocationId, false, WindowStart(), m_UtcNow());
                    // Fire-and-forget: the pump never waits on the agent, and a failed submit is
                    // not retried here.
                    _ = m_Link.SubmitIntegrityAsync(report, CancellationToken.None);
                }
            }
            if (m_Rtt.IsSampleDue(realtimeNow)) SampleRtt();
            if (m_Rtt.IsReportDue(realtimeNow))
            {
                var window = m_Rtt.TakeWindow();
                // An empty window is dropped instead of sending an rtt_sample event with no
                // samples.
                if (window.Count > 0) m_Link.Report("rtt_sample", new EventData { Samples = window });
            }
        }
#endregion
#region Event seams

        /// <summary>The ready → start seam: marks the service ready at the barrier's NetworkTime and emits staging_started.</summary>
        internal void MarkReady(double serverTime, double realtimeNow)
        {
            m_ReadyAtServerTime = serverTime;
            m_ReadyAtUtc = m_UtcNow();
            // The first periodic snapshot falls one interval after readiness, e.g. ready at
            // realtime 12.5 gives the first check at 72.5.
            m_NextIntegrity = realtimeNow + IntegrityIntervalSeconds;
            m_Link.Report("staging_started", null);
        }

        /// <summary>The match-lifecycle event seam: player_connected/disconnected, player_eliminated, match_started/aborted.</summary>
        public void ReportMatchStarted(IReadOnlyList<Guid> connected, IReadOnlyList<Guid> dropped)
            => m_Link.Report("match_started",
                new EventData { Connected = Copy(connected), Dropped = Copy(dropped) });
        public void ReportMatchAborted(string reason, IReadOnlyList<Guid> connected)
            => m_Link.Report("match_aborted",
                new EventData { Reason = reason, Connected = Copy(connected) });
        public void ReportEliminated(Guid accountId, Guid? byAccountId, string cause, int placement)
            => m_Link.Report("player_eliminated",
                new EventData { AccountId = accountId, ByAccountId = byAccountId, Cause = cause, Placement = placement });
        internal void OnClientApproved(PlayerSession session, long currentRttMs)
        {
            // Sessions without an account are never reported to the agent.
            if (session == null || session.AccountId == Guid.Empty) return;
            // The reported RTT is clamped to 0..10000 ms before the int cast, so a negative or
            // huge value cannot overflow the field.
            var rtt = (int)Math.Max(0L, Math.Min(currentRttMs, RttSampler.MaxRttMs));
            m_Link.Report("player_connected",
                new EventData { AccountId = session.AccountId, RttMs = rtt });
        }
        internal void OnClientDisconnected(PlayerSession session, string serverDropReason)
        {
            if (session == null || session.AccountId == Guid.Empty) return;
            m_Link.Report("player_disconnected",
                new EventData { AccountId = session.AccountId, Reason = DisconnectWireReason(serverDropReason) });
        }

        /// <summary>Stamps the violation ledger (only sessions with an account count).</summary>
        internal void OnViolationRecorded(PlayerSession session, ViolationKind kind, int count, float effectiveWeight)
        {
            if (session == null || session.AccountId == Guid.Empty) return;
            m_Ledger.Add(session.AccountId, kind, count, effectiveWeight);
        }

        /// <summary>
        /// A local kick: latches a kick interim snapshot for the pump.
        /// </summary>
        internal void OnLocalKick(PlayerSession session)
        {
            if (session == null || session.AccountId == Guid.Empty) return;
            m_Ledger.MarkKickInterimDue();
        }

        /// <summary>Applies an agent kick command: records the verdict, kicks the account, and on the first kick reports it and fires AccountKicked.</summary>
        internal void HandleKick(LocalCommand command)
        {
            if (command == null || command.AccountId == Guid.Empty) return;
            var accountId = command.AccountId;
            // Any reason other than exactly "banned" is narrowed to "integrity", keeping the
            // agent's reason vocabulary to two values.
            var reason = string.Equals(command.Reason, "banned", StringComparison.Ordinal)
                ? "banned" : "integrity";

            // The verdict is overwritten on every command, so a later "banned" replaces an earlier
            // "integrity" reason.
            bool first = !m_Kicked.ContainsKey(accountId);
            m_Kicked[accountId] = reason;
            // The kick is re-applied on repeats so a reconnected client is dropped again; only the
            // report and the event are once per account.
            m_Bootstrap?.KickAccount(accountId, reason);
            if (!first) return;

            m_Link.Report("player_kicked",
                new EventData { AccountId = accountId, Reason = reason });
            var handler = AccountKicked;
            if (handler != null)
            {
                // A throwing subscriber is logged and cannot stop the rest of the command drain in
                // Pump.
                try { handler(accountId, reason); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Exits the allocated process with the given code through the bootstrap.</summary>
        public void ExitProcess(int code) => m_Bootstrap?.ExitAllocated(code);

        /// <summary>The match-end signals: results, final integrity, match_ended and a bounded event flush; failures are swallowed.</summary>
        private static async Task FinishAsync(AgentLink link, MatchResults results, IntegrityReport final, CancellationTokenSource timeout)
        {
            try
            {
                var ct = timeout.Token;
                // Results are submitted first; a null result only logs, and the chain still sends
                // the final integrity snapshot.
                if (results != null) await link.SubmitResultsAsync(results, ct).ConfigureAwait(false);
                else GqLog.Warn("Agent", "Results not acknowledged");
                await link.SubmitIntegrityAsync(final, ct).ConfigureAwait(false);
                link.Report("match_ended", null);
                // The flush runs last so match_ended is among the events it delivers.
                await link.FlushEventsAsync(FinalFlushTimeout, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally { timeout.Dispose(); }
        }
#endregion
#region Accessors & helpers

        /// <summary>Whether an account is covered by an integrity/ban kick.</summary>
        public bool IsKicked(Guid accountId, out string reason) => m_Kicked.TryGetValue(accountId, out reason);

        /// <summary>The supervision fields (MatchId..Bots of the contract).</summary>
        public Guid MatchId { get; }
        public Guid AllocationId { get; }
        public string ModeId { get; }
        public string VariantId { get; }
        public AllocatedRoster Roster { get; }
        public AllocatedBotRoster Bots { get; }
        public int Seed { get; }
        public NoShowPolicy NoShowPolicy { get; }
        public float JoinDeadlineSeconds { get; }
        public int MinPlayers { get; }
        public int MinTeams { get; }
        public int TeamSize { get; }
        public double ReadyAtServerTime => m_ReadyAtServerTime;
        public bool IsReady => !double.IsNaN(m_ReadyAtServerTime);
        public IReadOnlyList<string> StatKeys => m_StatKeys;
        public Func<string> PhaseProvider { get; set; }
        public ViolationLedger Ledger => m_Ledger;
        public bool IsMatchOver => m_MatchOver;
        public void MarkMatchOver() => m_MatchOver = true;

        /// <summary>Idempotent match-finish entry: the one pending signal chain (results, final integrity, completed; flush last).</summary>
        public void BeginFinish(MatchResults results)
        {
            // Only the first call builds the chain; later calls, even with other results, are
            // ignored.
            if (m_FinishBegun) return;
            m_FinishBegun = true;
            if (results != null)
            {
                // Missing ids are filled from the manifest, so the caller may leave them empty.
                if (results.MatchId == Guid.Empty) results.MatchId = MatchId;
                if (results.AllocationId == Guid.Empty) results.AllocationId = AllocationId;
            }
            // The final snapshot is taken on the calling thread before Task.Run, so it reflects
            // the ledger at this moment and not later additions.
            var final = m_Ledger.Snapshot(MatchId, AllocationId, true, WindowStart(), m_UtcNow());
            // FinishTimeout bounds the whole chain; FinishAsync disposes this source when it ends.
            var timeout = new CancellationTokenSource(FinishTimeout);
            var link = m_Link;
            m_Finish = Task.Run(() => FinishAsync(link, results, final, timeout));
        }
        /// <summary>
        /// Whether the match-finish chain was begun and has completed.
        /// </summary>
        public bool IsFinishDone => m_Finish != null && m_Finish.IsCompleted;

        /// <summary>Whether the agent link has no pending events left.</summary>
        public bool EventsDelivered => m_Link.PendingEvents == 0;

        /// <summary>Bootstrap helpers; all no-ops with no bootstrap.</summary>
        public void Disconnect(ulong clientId, string reason) => m_Bootstrap?.QueueAllocatedDrop(clientId, reason);
        public void DisconnectAll(string reason)
        {
            if (m_Bootstrap == null) return;
            // The scratch list is reused to avoid a per-call allocation and is cleared on both
            // sides so no stale client ids survive.
            m_Scratch.Clear();
            m_Bootstrap.CollectRemoteClients(m_Scratch);
            for (int i = 0; i < m_Scratch.Count; i++) m_Bootstrap.QueueAllocatedDrop(m_Scratch[i], reason);
            m_Scratch.Clear();
        }
        // The rtt_sample signal: registry-sourced, server-initiated.
        private void SampleRtt()
        {
            if (m_Bootstrap == null) return;
            var sessions = m_Bootstrap.Sessions;
            if (sessions == null) return;
            foreach (var session in sessions.Connected)
                if (session.AccountId != Guid.Empty && m_Bootstrap.TryGetCurrentRtt(session.ClientId, out var ms))
                    m_Rtt.Add(session.AccountId, ms);
        }

        public int AverageRttMs(Guid accountId) => m_Rtt.AverageRttMs(accountId);


        /// <summary>The periodic heartbeat publish.</summary>
        internal void PublishHeartbeat(int players, double tickMsP95, int memMb, bool exiting)
        {
            m_Link.PublishHeartbeat(new LocalHeartbeat
            {
                Phase = CurrentPhase(exiting),
                Players = players,
                TickMsP95 = Math.Round(tickMsP95, 2),
                MemMb = memMb,
            }, m_UtcNow());
        }

        /// <summary>The reported phase: "Exiting", else the provider's (truncated), else "Ended"/"Staging"/"Booting".</summary>
        private string CurrentPhase(bool exiting)
        {
            if (exiting) return "Exiting";
            string provided = null;
            var provider = PhaseProvider;
            if (provider != null)
            {
                // A throwing provider is logged once and then removed, so the fallback phases take
                // over for the rest of the process.
                try { provided = provider(); }
                catch (Exception e) { Debug.LogException(e); PhaseProvider = null; }  // the safe default for the rest
            }
            if (!string.IsNullOrEmpty(provided))
                return provided.Length <= MaxPhaseLength ? provided : provided.Substring(0, MaxPhaseLength);
            if (m_MatchOver) return "Ended";
            return IsReady ? "Staging" : "Booting";
        }

        /// <summary>The ledger window start: the readiness time once ready, else the boot time.</summary>
        private DateTime WindowStart() => IsReady ? m_ReadyAtUtc : m_BootUtc;

#endregion
#region Static state & helpers

        /// <summary>The agent's stable vocabulary for client disconnect causes.</summary>
        public static string DisconnectWireReason(string serverDropReason)
        {
            // Agent-known reasons pass through unchanged; the server's generic removal text maps
            // to "removed", and anything else, null included, becomes "connection_lost".
            switch (serverDropReason)
            {
                case "requeued":
                case "banned":
                case "integrity":
                case "match_over":
                    return serverDropReason;
                case "Removed by the server.":
                    return "removed";
                default:
                    return "connection_lost";
            }
        }

        /// <summary>An account's log id — the first 8 hex digits of the account id.</summary>
        public static string AccountLogId(Guid accountId) => accountId.ToString("N").Substring(0, 8);
        internal static void SetCurrent(AllocatedServer server) => s_Current = server;

        /// <summary>Declared mode stats keys filtered to the server-reported subset — a mismatched game plugin contributes nothing to results.</summary>
        private static string[] DeclaredStatKeys(string[] moduleKeys, List<string> manifestKeys)
        {
            var declared = new List<string>();
            // Only keys declared by the mode and also listed by the manifest survive, in the
            // mode's order with duplicates and empty keys dropped; a null list on either side
            // gives no keys.
            for (int i = 0; moduleKeys != null && i < moduleKeys.Length; i++)
            {
                string key = moduleKeys[i];
                if (string.IsNullOrEmpty(key) || manifestKeys == null || !manifestKeys.Contains(key)) continue;
                if (!declared.Contains(key)) declared.Add(key);
            }
            return declared.ToArray();
        }
        private static List<Guid> Copy(IReadOnlyList<Guid> ids)
        {
            // A null list becomes an empty list, and the copy keeps later changes by the caller
            // out of the queued event.
            var result = new List<Guid>(ids?.Count ?? 0);
            for (int i = 0; ids != null && i < ids.Count; i++) result.Add(ids[i]);
            return result;
        }

        /// <summary>
        /// Clears the static before scene load so a domain reload off does not keep the previous
        /// play session's service.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => s_Current = null;
#endregion

        public static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(35);
        private static readonly TimeSpan FinalFlushTimeout = TimeSpan.FromSeconds(10);

        /// <summary>A local per-account kick executed by the seam.</summary>
        public event Action<Guid, string> AccountKicked;
    }
}
