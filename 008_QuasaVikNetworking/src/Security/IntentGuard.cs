/*
 * Gates and scores client intents on the server. Admit takes one token from a per-client,
 * per-channel bucket and counts drops when the bucket is empty. Report scores a violation at once,
 * while ReportWindow and the lag-prone rate drops gathered by Tick go through the systemic filter
 * first, so a kind seen across many clients together is logged as systemic instead of scored.
 * Record resolves the score entry, throttles info logs per kind, and warns on a flag. On a kick
 * verdict it denies the connection, blocks the token hash for BlockSeconds and raises
 * KickRequested. Tick must be called regularly to aggregate drops and emit summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuasaVik.Core;
using QuasaVik.Core.Security;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Networking.Security
{
    public sealed class IntentGuard
    {
        private const string LogCategory = "AntiCheat";
        private const string UnknownKeyPrefix = "cid:";
        /// <summary>
        /// SafeDetail replaces every occurrence of this text, in any letter case, with "error"
        /// before a detail is logged.
        /// </summary>
        private const string ForbiddenDetailText = "Exception";

        /// <summary>
        /// While this is null, AdmitOrTrue admits everything and the IfActive helpers do nothing.
        /// </summary>
        public static IntentGuard Instance { get; internal set; }

        // A channel byte doubles as a table index.
        private static readonly int ChannelCount = (int)IntentChannel.Count;
        /// <summary>
        /// Built once in the constructor for the given tick rate. Every new ClientGuardState sizes
        /// its buckets from this array.
        /// </summary>
        private readonly IntentChannelSpec[] m_Specs = new IntentChannelSpec[ChannelCount];

        private readonly Func<ulong, PlayerSession> m_SessionByClient;
        private readonly ViolationStore m_Store;
        private readonly ViolationPolicy m_Policy;
        private readonly SystemicFilter m_Systemic;
        private readonly Func<double> m_Clock;
        private Action<ulong, ViolationEntry, ViolationKind> m_KickRequested;
        private Action<PlayerSession, ViolationKind, int, float> m_Recorded;
        /// <summary>
        /// Created lazily by Admit, Report or RecordFiltered and removed only by ForgetClient. The
        /// server id never gets an entry, because those paths return early for it.
        /// </summary>
        private readonly Dictionary<ulong, ClientGuardState> m_Clients = new Dictionary<ulong, ClientGuardState>();
        /// <summary>
        /// Snapshot of the ids that have pending drops. Record and the kick handler it may raise
        /// can then run without enumerating m_Clients, and an id removed in the meantime is
        /// skipped.
        /// </summary>
        private readonly List<ulong> m_Scratch = new List<ulong>();
        /// <summary>
        /// Violations queued by ReportWindow, held until FlushWindow sends them through the
        /// systemic filter.
        /// </summary>
        private readonly List<ValueTuple<ulong, ViolationRecord>> m_Window = new List<ValueTuple<ulong, ViolationRecord>>();
        /// <summary>
        /// The output buffers of the systemic filter are shared by FlushWindow and FlushRateDrops,
        /// and RecordFiltered clears them after each use.
        /// </summary>
        private readonly List<ValueTuple<ulong, ViolationRecord>> m_Survivors = new List<ValueTuple<ulong, ViolationRecord>>();
        private readonly List<ValueTuple<ViolationKind, int>> m_Suppressed = new List<ValueTuple<ViolationKind, int>>();
        /// <summary>
        /// Lifetime drop counts per channel across all clients. Nothing here resets them, and
        /// DroppedTotal reads them.
        /// </summary>
        private readonly long[] m_DroppedTotal = new long[ChannelCount];

        /// <summary>
        /// A NaN or negative value blocks for zero seconds, as Kick clamps it.
        /// </summary>
        public double BlockSeconds { get; set; } = DefaultBlockSeconds;
        public const double DefaultBlockSeconds = 1800d;
        private const double AggregateSeconds = 1d;
        private double m_NextAggregate;
        private const double LogIntervalSeconds = 1d;
        private const string LengthReason = "reason=length";
        private const string DecodeReason = "reason=decode";
        /// <summary>
        /// Log throttle slots. Any other violation uses its kind value as the slot, while Malformed
        /// details ending in the length or decode reason get slots 17 and 18 so each cause is
        /// throttled on its own. A kind value of 19 or more fails the bounds check in Record and is
        /// never info-logged.
        /// </summary>
        private const int MalformedLengthLogSlot = 17;
        private const int MalformedDecodeLogSlot = MalformedLengthLogSlot + 1;
        private const int LogSlotCount = MalformedDecodeLogSlot + 1;
        /// <summary>
        /// Lag-prone rate drops from one aggregation pass, filtered for systemic spikes before they
        /// are recorded.
        /// </summary>
        private readonly List<ValueTuple<ulong, ViolationRecord>> m_RateWindow = new List<ValueTuple<ulong, ViolationRecord>>();
        public const float DefaultSummaryPeriodSeconds = 10f;
        private float m_SummaryPeriod = DefaultSummaryPeriodSeconds;
        private double m_NextSummary;
        private double m_SummaryStart;
        /// <summary>
        /// m_PeriodViolations resets at each summary, while the flagged and kicked totals keep
        /// growing for the guard's whole lifetime.
        /// </summary>
        private int m_PeriodViolations;
        private int m_FlaggedTotal;
        private int m_KickedTotal;

        /// <summary>
        /// The session lookup, store, policy and clock must not be null. A null systemic filter is
        /// replaced with one built from 3 and 0.25f. The clock is read once to schedule the first
        /// aggregation one second out and the first summary one period out.
        /// </summary>
        public IntentGuard(Func<ulong, PlayerSession> sessionByClient, ViolationStore store, ViolationPolicy policy,
            SystemicFilter systemic, Func<double> clock, int tickRate)
        {
            m_SessionByClient = sessionByClient ?? throw new ArgumentNullException("sessionByClient");
            m_Store = store ?? throw new ArgumentNullException("store");
            m_Policy = policy ?? throw new ArgumentNullException("policy");
            m_Systemic = systemic ?? new SystemicFilter(3, 0.25f);
            m_Clock = clock ?? throw new ArgumentNullException("clock");

            // Channel values 0 through Count-1 are cast back to the enum, so a spec's index equals
            // its channel byte.
            for (int channel = 0; channel < ChannelCount; channel++)
                m_Specs[channel] = IntentChannels.Spec((IntentChannel)(byte)channel, tickRate);

            double now = Now();
            m_NextAggregate = now + AggregateSeconds;
            m_SummaryStart = now;
            m_NextSummary = now + m_SummaryPeriod;
        }

        /// <summary>
        /// A NaN or negative period is stored as 0, which turns summaries off in Tick. The next
        /// summary is rescheduled from the current period start: for example, start 100 with a new
        /// period of 5 gives 105, which may already be past and then fires on the next Tick.
        /// </summary>
        public float SummaryPeriodSeconds
        {
            get { return m_SummaryPeriod; }
            set
            {
                m_SummaryPeriod = float.IsNaN(value) || value < 0f ? 0f : value;
                m_NextSummary = m_SummaryStart + m_SummaryPeriod;
            }
        }

        /// <summary>
        /// The server's own id always passes. A channel out of range or a denied client is refused.
        /// Otherwise one token is taken from the client's bucket for that channel, and an empty
        /// bucket bumps the drop counters for the next aggregation and refuses. A channel that
        /// reports unknown senders records UnknownSender for a client with no session but still
        /// admits the message.
        /// </summary>
        public bool Admit(ulong sender, IntentChannel channel)
        {
            if (sender == NetworkManager.ServerClientId)
                return true;

            int c = (int)channel;
            // The unsigned compare rejects negative values and values at or above Count in one
            // test.
            if ((uint)c >= (uint)ChannelCount)
                return false;

            ClientGuardState state = GetOrCreateState(sender);
            if (state.Denied)
                return false;

            double now = Now();
            if (!state.Buckets[c].TryTake(now, 1f))
            {
                state.Dropped[c]++;
                state.HasDrops = true;
                m_DroppedTotal[c]++;
                return false;
            }

            if (m_Specs[c].ReportUnknownSender && m_SessionByClient(sender) == null)
                Record(sender, state, ViolationKind.UnknownSender, 1, s_ChannelDetails[c], float.NaN, lagProne: false, now);
            return true;
        }

        /// <summary>
        /// With no active guard, every intent is admitted.
        /// </summary>
        public static bool AdmitOrTrue(ulong sender, IntentChannel channel)
        {
            IntentGuard g = Instance;
            return g == null || g.Admit(sender, channel);
        }

        /// <summary>
        /// Scores right away and skips the systemic filter. Server-originated reports, the None
        /// kind and counts of zero or less are ignored.
        /// </summary>
        public void Report(ulong sender, ViolationKind kind, int count = 1, string detail = null,
            float weightOverride = float.NaN)
        {
            if (sender == NetworkManager.ServerClientId || kind == ViolationKind.None || count <= 0)
                return;
            Record(sender, GetOrCreateState(sender), kind, count, detail, weightOverride, lagProne: false, Now());
        }

        /// <summary>
        /// Same input filtering as Report, but the violation is only queued, and nothing is scored
        /// until FlushWindow runs.
        /// </summary>
        public void ReportWindow(ulong sender, ViolationKind kind, int count = 1, string detail = null)
        {
            if (sender == NetworkManager.ServerClientId || kind == ViolationKind.None || count <= 0)
                return;

            m_Window.Add(new ValueTuple<ulong, ViolationRecord>(sender,
                new ViolationRecord { Kind = kind, Count = count, Detail = detail }));
        }

        public static void ReportIfActive(ulong sender, ViolationKind kind, int count = 1, string detail = null,
            float weightOverride = float.NaN)
        {
            Instance?.Report(sender, kind, count, detail, weightOverride);
        }

        public static void ReportWindowIfActive(ulong sender, ViolationKind kind, int count = 1, string detail = null)
        {
            Instance?.ReportWindow(sender, kind, count, detail);
        }

        /// <summary>
        /// The connected-client count is handed to the systemic filter with the queued violations.
        /// The queue is cleared before the survivors are recorded, so reports raised while
        /// recording wait for the next flush.
        /// </summary>
        public void FlushWindow(int connectedClients)
        {
            if (m_Window.Count == 0)
                return;

            m_Survivors.Clear();
            m_Suppressed.Clear();
            m_Systemic.Filter(m_Window, connectedClients, m_Survivors, m_Suppressed);
            m_Window.Clear();
            RecordFiltered(Now());
        }

        /// <summary>
        /// A null session counts as not blocked.
        /// </summary>
        public bool IsBlocked(PlayerSession s)
        {
            return s != null && m_Store.IsBlocked(s.TokenHash, Now());
        }

        /// <summary>
        /// Kick invokes this handler inside try/catch, so an exception is logged and does not
        /// escape the scoring path.
        /// </summary>
        public event Action<ulong, ViolationEntry, ViolationKind>
            KickRequested { add { m_KickRequested += value; } remove { m_KickRequested -= value; } }
        public event Action<PlayerSession, ViolationKind, int, float>
            Recorded { add { m_Recorded += value; } remove { m_Recorded -= value; } }
        /// <summary>
        /// Returns false for a client with no state.
        /// </summary>
        internal bool IsDenied(ulong clientId) { return m_Clients.TryGetValue(clientId, out ClientGuardState cs) && cs.Denied; }

        /// <summary>
        /// Discards the buckets, counters and denial for this id without touching the violation
        /// store, so a later message from the same id starts with fresh per-client state.
        /// </summary>
        public void ForgetClient(ulong clientId)
        {
            m_Clients.Remove(clientId);
        }

        /// <summary>
        /// Aggregation and the summary each run at most once per call and reschedule from the
        /// current time, so a late Tick does not fire catch-up runs.
        /// </summary>
        public void Tick()
        {
            double now = Now();

            if (now >= m_NextAggregate)
            {
                m_NextAggregate = now + AggregateSeconds;
                FlushRateDrops(now);
            }

            if (m_SummaryPeriod > 0f && now >= m_NextSummary)
            {
                LogSummary(now);
                m_SummaryStart = now;
                m_NextSummary = now + m_SummaryPeriod;
                m_PeriodViolations = 0;
            }
        }

        public long DroppedTotal(IntentChannel channel)
        {
            int c = (int)channel;
            // Returns 0 for a channel out of range.
            return (uint)c >= (uint)ChannelCount ? 0L : m_DroppedTotal[c];
        }

        /// <summary>
        /// Counts has 17 elements, filled with the entry's count for kind values 0 to 16. A null
        /// session gets only that zeroed array, and a session with no store entry also carries its
        /// LogId but no totals.
        /// </summary>
        public ViolationSummary Summarize(PlayerSession s)
        {
            var summary = new ViolationSummary { Counts = new int[MalformedLengthLogSlot] };
            if (s == null)
                return summary;

            summary.LogId = s.LogId;

            ViolationEntry entry;
            if (!m_Store.TryGet(s.TokenHash, out entry))
                return summary;

            double now = Now();
            summary.Total = entry.Score.TotalAt(now);
            summary.Kickable = entry.Score.KickableAt(now);

            for (int i = 0; i < summary.Counts.Length; i++)
                summary.Counts[i] = entry.Score.CountOf((ViolationKind)(byte)i);

            summary.Kicked = entry.Score.KickIssued;
            return summary;
        }

        /// <summary>
        /// Uses invariant formatting. An empty player or session prints as "-", the score has at
        /// most two decimals, and the detail passes through SafeDetail so the entry stays on one
        /// line.
        /// </summary>
        public static string FormatViolation(ulong clientId, string player, string logId,
            ViolationKind kind, int count, float score, string detail)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Violation client={0} player={1} session={2} kind={3} count={4} score={5} detail={6}",
                clientId, OrDash(player), OrDash(logId), kind, count, FormatScore(score), SafeDetail(detail));
        }

        private double Now() { return m_Clock(); }

        internal static void ResetStatics()
        {
            Instance = null;
        }

        private ClientGuardState GetOrCreateState(ulong clientId)
        {
            if (!m_Clients.TryGetValue(clientId, out ClientGuardState cs))
            {
                cs = new ClientGuardState(clientId, m_Specs);
                m_Clients.Add(clientId, cs);
            }
            return cs;
        }

        /// <summary>
        /// A client with no session scores against a per-client entry keyed "cid:" plus its id,
        /// which is never kickable. A client with a session scores against the entry for its token
        /// hash. The cached entry is reloaded when the session object or its token reference
        /// changes, so a client that gets a new token moves to that token's entry.
        /// </summary>
        private ViolationEntry ResolveEntry(ClientGuardState state, PlayerSession session, double now, out bool kickable)
        {
            if (session == null)
            {
                kickable = false;
                if (state.UnknownEntry == null) state.UnknownEntry = m_Store.GetOrCreate(state.UnknownKey, state.UnknownKey, now);
                return state.UnknownEntry;
            }

            kickable = true;
            if (!ReferenceEquals(state.Session, session) || !ReferenceEquals(state.SessionToken, session.Token) || state.SessionEntry == null)
            {
                state.Session = session;
                state.SessionToken = session.Token;
                state.SessionHash = session.TokenHash;
                state.SessionEntry = m_Store.GetOrCreate(state.SessionHash, session.LogId, now);
            }
            return state.SessionEntry;
        }

        /// <summary>
        /// UnknownSender is limited to once per second per client. Every recorded violation bumps
        /// the period count, and the verdict drives the rest: a throttled info log, a warning the
        /// first time the entry becomes flagged, and then either a suppressed-kick warning or a
        /// kick.
        /// </summary>
        private void Record(ulong clientId, ClientGuardState state, ViolationKind kind, int count,
            string detail, float weightOverride, bool lagProne, double now)
        {
            if (kind == ViolationKind.UnknownSender)
            {
                if (now < state.NextUnknown) return;
                state.NextUnknown = now + LogIntervalSeconds;
            }

            PlayerSession session = m_SessionByClient(clientId);
            // UnknownSender only applies while the client has no session, which is checked again
            // at recording time.
            if (kind == ViolationKind.UnknownSender && session != null) return;
            bool kickable;
            ViolationEntry entry = ResolveEntry(state, session, now, out kickable);
            entry.LastActivity = now;
            // Skipped for a client already denied on this connection.
            if (!state.Denied && entry.RearmIfExpired(now))
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Rearm client={0} session={1} block expired", clientId, OrDash(entry.LogId)));
            if (session != null) entry.LastName = session.Name;

            // Read before recording, so a change to flagged is caught even when the verdict is not
            // Flagged.
            bool wasFlagged = entry.Score.Flagged;
            ViolationVerdict verdict = entry.Score.Record(kind, count, now, weightOverride, lagProne);
            m_PeriodViolations++;
            if (session != null) RaiseRecorded(session, kind, count, weightOverride);
            int logSlot = LogSlot(kind, detail);
            // For example, a Malformed length report at t=10 logs and sets slot 17 to 11, and
            // another at 10.5 is still scored but not logged.
            if ((uint)logSlot < (uint)state.NextLog.Length && now >= state.NextLog[logSlot])
            {
                state.NextLog[logSlot] = now + LogIntervalSeconds;
                GqLog.Info(LogCategory, FormatViolation(clientId, PlayerName(session, entry), entry.LogId,
                    kind, count, entry.Score.TotalAt(now), detail));
            }

            if (verdict == ViolationVerdict.Flagged || (!wasFlagged && entry.Score.Flagged))
            {
                m_FlaggedTotal++;
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Flagged client={0} player={1} session={2} score={3} top={4}",
                    clientId, OrDash(PlayerName(session, entry)), OrDash(entry.LogId),
                    FormatScore(entry.Score.TotalAt(now)), entry.Score.TopKind));
            }

            // A Kick verdict for a client with no session does nothing, because kickable is false
            // there.
            if (verdict == ViolationVerdict.KickSuppressed)
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Kick suppressed client={0} player={1} kickable={2}",
                    clientId, OrDash(PlayerName(session, entry)), FormatScore(entry.Score.KickableAt(now))));
            else if (verdict == ViolationVerdict.Kick && kickable)
                Kick(clientId, state, entry, now, PlayerName(session, entry));
        }

        /// <summary>
        /// A finite override is clamped to 0 or more, and NaN or infinity falls back to the policy
        /// weight. For example, -2 reports 0 and NaN reports WeightOf(kind). An exception from the
        /// listener is logged and does not escape.
        /// </summary>
        private void RaiseRecorded(PlayerSession session, ViolationKind kind, int count, float weightOverride)
        {
            var handler = m_Recorded;
            if (handler == null) return;
            float weight = float.IsNaN(weightOverride) || float.IsInfinity(weightOverride)
                ? m_Policy.WeightOf(kind) : Math.Max(0f, weightOverride);
            // A faulty consumer must not unwind through the violation path.
            try { handler(session, kind, count, weight); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// A Malformed report shares its kind's slot unless its detail ends with the length or
        /// decode reason, as the router's prebuilt details do.
        /// </summary>
        private static int LogSlot(ViolationKind kind, string detail)
        {
            if (kind != ViolationKind.Malformed || detail == null) return (int)kind;
            if (detail.EndsWith(LengthReason, StringComparison.Ordinal)) return MalformedLengthLogSlot;
            if (detail.EndsWith(DecodeReason, StringComparison.Ordinal)) return MalformedDecodeLogSlot;
            return (int)kind;
        }

        /// <summary>
        /// Reached only for clients with a session, so ResolveEntry has already set SessionHash.
        /// The connection is denied before the hash is blocked until now plus BlockSeconds: for
        /// example, now 500 with the default 1800 gives 2300.
        /// </summary>
        private void Kick(ulong clientId, ClientGuardState state, ViolationEntry entry,
            double now, string player)
        {
            state.Denied = true;
            m_KickedTotal++;
            double blockUntil = now + (double.IsNaN(BlockSeconds) || BlockSeconds < 0d ? 0d : BlockSeconds);
            m_Store.Block(state.SessionHash, blockUntil);
            ViolationKind top = entry.Score.TopKind;
            GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Kick client={0} player={1} session={2} kickable={3} top={4}",
                clientId, OrDash(player), OrDash(entry.LogId), FormatScore(entry.Score.KickableAt(now)), top));

            var handler = m_KickRequested;
            if (handler == null) return;
            // A faulty consumer must not leave the raw connection open.
            try { handler(clientId, entry, top); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Each client's drops on a channel become one RateLimited violation with the total in its
        /// detail, such as "channel=X dropped=12". Lag-prone channels are batched across clients
        /// and filtered against the tracked client count, so drops seen widely at once can be
        /// suppressed. Other channels are recorded directly.
        /// </summary>
        private void FlushRateDrops(double now)
        {
            m_Scratch.Clear();
            foreach (KeyValuePair<ulong, ClientGuardState> pair in m_Clients)
            {
                if (pair.Value.HasDrops)
                    m_Scratch.Add(pair.Key);
            }

            for (int i = 0; i < m_Scratch.Count; i++)
            {
                // The state may have been removed by a kick handler called during an earlier
                // Record.
                if (!m_Clients.TryGetValue(m_Scratch[i], out ClientGuardState state))
                    continue;

                state.HasDrops = false;
                for (int c = 0; c < ChannelCount; c++)
                {
                    int total = state.Dropped[c];
                    if (total <= 0)
                        continue;

                    // Counters are zeroed as they are read, so each drop is reported once.
                    state.Dropped[c] = 0;
                    var detail = "channel=" + s_ChannelNames[c] + " dropped=" +
                                 total.ToString(CultureInfo.InvariantCulture);
                    if (m_Specs[c].RateDropsLagProne)
                    {
                        m_RateWindow.Add(new ValueTuple<ulong, ViolationRecord>(m_Scratch[i],
                            new ViolationRecord { Kind = ViolationKind.RateLimited, Count = total,
                                Detail = detail, LagProne = true }));
                    }
                    else
                    {
                        Record(m_Scratch[i], state, ViolationKind.RateLimited, total, detail,
                            float.NaN, lagProne: false, now);
                    }
                }
            }
            m_Scratch.Clear();

            if (m_RateWindow.Count == 0)
                return;

            m_Survivors.Clear();
            m_Suppressed.Clear();
            m_Systemic.Filter(m_RateWindow, m_Clients.Count, m_Survivors, m_Suppressed);
            m_RateWindow.Clear();
            RecordFiltered(now);
        }

        /// <summary>
        /// Logs each suppressed kind with its client count, then records each survivor with its own
        /// lag-prone flag and no weight override. GetOrCreateState restores state for a client
        /// forgotten since it was queued.
        /// </summary>
        private void RecordFiltered(double now)
        {
            for (int i = 0; i < m_Suppressed.Count; i++)
            {
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Systemic kind={0} clients={1} suppressed",
                    m_Suppressed[i].Item1, m_Suppressed[i].Item2));
            }

            for (int i = 0; i < m_Survivors.Count; i++)
            {
                ValueTuple<ulong, ViolationRecord> surv = m_Survivors[i];
                ulong clientId = surv.Item1;
                ViolationRecord record = surv.Item2;
                Record(clientId, GetOrCreateState(clientId), record.Kind, record.Count,
                    record.Detail, float.NaN, record.LagProne, now);
            }

            m_Survivors.Clear();
            m_Suppressed.Clear();
        }

        /// <summary>
        /// Finds the tracked client with the highest decayed score, using its session entry or else
        /// its unknown entry. The name falls back from the live session to the entry's last name,
        /// then to its log id. On a tie the first client found is kept, and with no positive score
        /// the player prints as "-".
        /// </summary>
        private void LogSummary(double now)
        {
            float max = 0f;
            string maxName = null;
            foreach (KeyValuePair<ulong, ClientGuardState> pair in m_Clients)
            {
                ViolationEntry entry = pair.Value.SessionEntry ?? pair.Value.UnknownEntry;
                if (entry == null) continue;
                float decayed = entry.Score.TotalAt(now);
                if (decayed > max)
                {
                    max = decayed;
                    maxName = pair.Value.Session == null ? entry.LastName ?? entry.LogId : pair.Value.Session.Name;
                }
            }

            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Summary period={0}s clients={1} violations={2} flagged={3} kicked={4} maxScore={5} maxPlayer={6}",
                FormatScore((float)(now - m_SummaryStart)), m_Clients.Count, m_PeriodViolations,
                m_FlaggedTotal, m_KickedTotal, FormatScore(max), OrDash(maxName)));
        }

        private static string PlayerName(PlayerSession session, ViolationEntry entry)
        {
            return session == null ? entry.LastName : session.Name;
        }

        private static string FormatScore(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string OrDash(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value;
        }

        /// <summary>
        /// Returns the input unchanged when it has no line break and no forbidden text. Otherwise
        /// CR and LF become spaces and each forbidden match becomes "error", so "IOException\n"
        /// becomes "IOerror ". The loop ends because the replacement does not contain the forbidden
        /// text.
        /// </summary>
        private static string SafeDetail(string detail)
        {
            if (string.IsNullOrEmpty(detail))
                return "-";
            bool clean = detail.IndexOf('\n') < 0 && detail.IndexOf('\r') < 0
                         && detail.IndexOf(ForbiddenDetailText, StringComparison.OrdinalIgnoreCase) < 0;
            if (clean)
                return detail;

            var sb = new StringBuilder(detail.Length);
            foreach (char c in detail)
                sb.Append(c == '\n' || c == '\r' ? ' ' : c);

            string s = sb.ToString();
            int at;
            while ((at = s.IndexOf(ForbiddenDetailText, StringComparison.OrdinalIgnoreCase)) >= 0)
                s = s.Remove(at, ForbiddenDetailText.Length).Insert(at, "error");
            return s;
        }

        private static string[] CreateChannelNames()
        {
            var names = new string[ChannelCount];
            for (int c = 0; c < names.Length; c++)
                names[c] = ((IntentChannel)(byte)c).ToString();
            return names;
        }

        /// <summary>
        /// Prebuilt per-channel details that Admit attaches to UnknownSender reports, so no string
        /// is built per message.
        /// </summary>
        private static string[] CreateChannelDetails()
        {
            var details = new string[ChannelCount];
            for (int c = 0; c < details.Length; c++)
                details[c] = "channel=" + ((IntentChannel)(byte)c).ToString();
            return details;
        }

        /// <summary>
        /// Static initializers run in textual order after ChannelCount, so both arrays have Count
        /// entries.
        /// </summary>
        private static readonly string[] s_ChannelNames = CreateChannelNames();
        private static readonly string[] s_ChannelDetails = CreateChannelDetails();

        private sealed class ClientGuardState
        {
            public readonly TokenBucket[] Buckets = new TokenBucket[ChannelCount];
            public readonly int[] Dropped = new int[ChannelCount];
            /// <summary>
            /// Each NextLog slot and NextUnknown start at negative infinity, so the first event of
            /// each logs right away.
            /// </summary>
            public readonly double[] NextLog = new double[LogSlotCount];
            public readonly string UnknownKey;
            public bool HasDrops;
            public bool Denied;
            public double NextUnknown;
            public PlayerSession Session;
            /// <summary>
            /// The token reference is cached along with the session, so ResolveEntry can spot a new
            /// token on the same session object.
            /// </summary>
            public string SessionToken;
            public string SessionHash;
            public ViolationEntry SessionEntry;
            public ViolationEntry UnknownEntry;

            public ClientGuardState(ulong clientId, IntentChannelSpec[] specs)
            {
                UnknownKey = UnknownKeyPrefix + clientId.ToString(CultureInfo.InvariantCulture);
                for (int c = 0; c < Buckets.Length; c++)
                    Buckets[c] = new TokenBucket(specs[c].Burst, specs[c].PerSecond);
                for (int i = 0; i < NextLog.Length; i++)
                    NextLog[i] = double.NegativeInfinity;
                NextUnknown = double.NegativeInfinity;
            }
        }
    }
}
