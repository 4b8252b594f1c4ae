using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Rules;
using QuasaVik.Core;
using QuasaVik.Networking.Backend;

namespace QuasaVik.Networking.Allocated
{
    // AgentLink is the whole client the allocated process has for its Agent: the manifest pick-up, readiness, heartbeats,
    // the event stream, the signed reports and the command poll, all on the one loopback channel. The data types come
    // from QuasaVik.Contracts.Fleet.
    //
    // Everything is best-effort and bounded: nothing here throws into, or blocks, gameplay. Failures retry with backoff
    // until a caller-supplied give-up point.
    public sealed partial class AgentLink : IDisposable
    {
        public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(2);

        // HeartbeatMaxAge is how stale the snapshot may be at send time: past it the stall is itself the news and the
        // process sends nothing, so the Agent's silence clock keeps running.
        public static readonly TimeSpan HeartbeatMaxAge = TimeSpan.FromSeconds(5);

        // ReportStepTimeout bounds one step of the reporting chain — the event flush, each report's delivery.
        public static readonly TimeSpan ReportStepTimeout = TimeSpan.FromSeconds(10);

        public const int ManifestWaitSeconds = 10;
        public const int CommandWaitSeconds = 25;
        private const string LogCategory = "Agent";
        private const string JsonMediaType = "application/json";
        private static readonly TimeSpan MinBackoff = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan EventRequestTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ShortRequestTimeout = TimeSpan.FromSeconds(5);

        private readonly object m_Gate = new object();
        private readonly HttpClient m_Http;
        private readonly Guid m_AllocationId;
        private readonly Func<DateTime> m_UtcNow;
        private readonly AgentEventQueue m_Events;
        private readonly CancellationTokenSource m_Life = new CancellationTokenSource();
        private readonly SemaphoreSlim m_SendGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim m_EventSignal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim m_ReportSignal = new SemaphoreSlim(0);
        private readonly ConcurrentQueue<LocalCommand> m_Commands = new ConcurrentQueue<LocalCommand>();
        private readonly Queue<PendingReport> m_Reports = new Queue<PendingReport>();
        private readonly HashSet<string> m_WarnedCommandKinds = new HashSet<string>(StringComparer.Ordinal);
        private ReportSigning m_Signer;
        private LocalHeartbeat m_Snapshot;
        private DateTime m_SnapshotAt;
        private int m_BackgroundStarted;
        private int m_ReportWorkerStarted;
        private bool m_EventsFailing;
        private bool m_HeartbeatsFailing;
        private volatile bool m_Gone;
        private volatile bool m_Disposed;

        // agentUrl is http://127.0.0.1:<port>; allocationId and processToken are sent with every request.
        public AgentLink(Uri agentUrl, Guid allocationId, string processToken, HttpMessageHandler handler = null,
            Func<DateTime> utcNow = null)
        {
            if (agentUrl == null)
            {
                throw new ArgumentNullException(nameof(agentUrl));
            }

            if (string.IsNullOrEmpty(processToken))
            {
                throw new ArgumentException("The process token is required.", nameof(processToken));
            }

            m_AllocationId = allocationId;
            m_UtcNow = utcNow ?? (() => DateTime.UtcNow);
            m_Events = new AgentEventQueue(m_UtcNow, AgentEventQueue.Capacity);
            m_Http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            m_Http.BaseAddress = agentUrl;

            // No client-level timeout: long polls set per-request deadlines, and a client timeout would race them with a
            // less informative error.
            m_Http.Timeout = Timeout.InfiniteTimeSpan;
            m_Http.DefaultRequestHeaders.TryAddWithoutValidation("X-GQ-Allocation",
                allocationId.ToString("D", CultureInfo.InvariantCulture));
            m_Http.DefaultRequestHeaders.TryAddWithoutValidation("X-GQ-Process-Token", processToken);
        }

        public int DroppedEvents { get { return m_Events.Dropped; } }
        public int PendingEvents { get { return m_Events.Count; } }

        // FetchManifestAsync long-polls for the match manifest until one arrives, an answer refuses this process, or
        // giveUpAfter of process-local time has passed. The manifest is the one thing that cannot be reconstructed, so it
        // is worth waiting for; but a backend that never hands one must not hold a process forever.
        public async Task<ManifestFetch> FetchManifestAsync(TimeSpan giveUpAfter, CancellationToken ct)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string path = "/local/v1/manifest?wait=" + ManifestWaitSeconds.ToString(CultureInfo.InvariantCulture);
            var last = ManifestFetchStatus.Unreachable;
            TimeSpan backoff = MinBackoff;
            while (true)
            {
                TimeSpan remaining = giveUpAfter - watch.Elapsed;
                if (remaining <= TimeSpan.Zero || m_Disposed)
                {
                    return new ManifestFetch(last, null);
                }

                // Each poll's request deadline is the server-side wait plus five seconds of slack,
                // cut to what remains of giveUpAfter, so a held long poll is not cancelled just
                // before its answer.
                TimeSpan wait = Min(remaining, TimeSpan.FromSeconds(ManifestWaitSeconds + 5));
                Reply reply = await SendAsync(HttpMethod.Get, path, null, wait, ct).ConfigureAwait(false);
                switch (reply.Status)
                {
                    case 200 when GqJson.TryDeserialize(reply.Body, out MatchManifest manifest):
                        return new ManifestFetch(ManifestFetchStatus.Ok, manifest);
                    case 200:
                        return new ManifestFetch(ManifestFetchStatus.Invalid, null);
                    case 204:
                        last = ManifestFetchStatus.NoManifestYet;
                        // A 204 is a live answer, so backoff resets and the next long poll starts
                        // after the shortest pause.
                        backoff = MinBackoff;
                        break;
                    case 401:
                    case 403:
                    case 410:
                        return new ManifestFetch(ManifestFetchStatus.Refused, null);
                    default:
                        // Once the Agent has answered 204, a later transport error keeps
                        // NoManifestYet as the reported outcome, so a give-up reads as "no
                        // manifest handed" rather than "unreachable".
                        if (last != ManifestFetchStatus.NoManifestYet)
                        {
                            last = ManifestFetchStatus.Unreachable;
                        }

                        break;
                }

                // The pause is clipped to the remaining budget so the loop re-checks its deadline
                // on time; a negative value makes DelayAsync return at once.
                await DelayAsync(Min(backoff, giveUpAfter - watch.Elapsed), ct).ConfigureAwait(false);
                backoff = Next(backoff);
            }
        }

        // ReadyAsync announces the game port until the Agent takes it, refuses, or giveUpAfter passes.
        public async Task<bool> ReadyAsync(int port, TimeSpan giveUpAfter, CancellationToken ct)
        {
            byte[] body = GqJson.Serialize(new LocalReadyRequest { Port = port });
            return await PostUntilAcceptedAsync("/local/v1/ready", body, giveUpAfter, ct).ConfigureAwait(false);
        }

        // PublishHeartbeat stores the snapshot the background loop will send.
        public void PublishHeartbeat(LocalHeartbeat snapshot, DateTime takenAtUtc)
        {
            lock (m_Gate)
            {
                m_Snapshot = snapshot;
                m_SnapshotAt = takenAtUtc;
            }
        }

        // SendHeartbeatAsync posts the stored snapshot once, without the extended retry the pre-ready loop does: the loop
        // runs on a clock and sends again in two seconds, so one attempt per tick is the right shape. Returns whether the
        // Agent accepted it.
        public async Task<bool> SendHeartbeatAsync(CancellationToken ct)
        {
            LocalHeartbeat snapshot;
            DateTime takenAt;
            lock (m_Gate)
            {
                snapshot = m_Snapshot;
                takenAt = m_SnapshotAt;
            }

            // A snapshot aged HeartbeatMaxAge or more is not sent at all, so the Agent sees
            // silence for a stalled game; m_Gone also stops sends once a 410 has ended the
            // allocation.
            if (snapshot == null || m_Gone || m_UtcNow() - takenAt >= HeartbeatMaxAge)
            {
                return false;
            }

            byte[] body = GqJson.Serialize(snapshot);
            Reply reply = await SendAsync(HttpMethod.Post, "/local/v1/heartbeat", body, ShortRequestTimeout, ct)
                .ConfigureAwait(false);
            bool ok = IsSuccess(reply.Status);
            NoteOutage(ref m_HeartbeatsFailing, ok, "Heartbeat not accepted", reply.Status);
            if (IsFinal(reply.Status))
            {
                // Only 410 marks the allocation gone; 401 and 403 stay final for this answer but
                // leave later heartbeats free to try again.
                m_Gone |= reply.Status == 410;
            }

            return ok;
        }

        // StartBackground begins the heartbeat, event and command loops. Idempotent.
        public void StartBackground()
        {
            // Exchange makes the start happen once even across threads, and a disposed link never
            // starts its loops.
            if (m_Disposed || Interlocked.Exchange(ref m_BackgroundStarted, 1) != 0)
            {
                return;
            }

            CancellationToken life = m_Life.Token;
            Task.Run(() => HeartbeatLoopAsync(life));
            Task.Run(() => EventLoopAsync(life));
            Task.Run(() => CommandLoopAsync(life));
            EnsureReportWorker();
        }

        // Report queues one event for the Agent, stamping its sequence and time. Best-effort and bounded:
        // at its cap the event queue drops a queued RTT sample, or else the new event.
        public void Report(string kind, EventData data)
        {
            if (m_Disposed)
            {
                return;
            }

            // A null return means the queue dropped the new event, so there is nothing to wake the
            // drain for.
            if (m_Events.Enqueue(kind, data) != null)
            {
                m_EventSignal.Release();
            }
        }

        // FlushEventsAsync delivers queued events in order until the last event queued at the call is accounted for or
        // timeout passes. Used before reports are sent; returns whether the point was reached in time.
        public async Task<bool> FlushEventsAsync(TimeSpan timeout, CancellationToken ct)
        {
            // The target is fixed at the call, so events reported while the flush runs do not
            // extend it; with nothing queued yet LastSeq and Delivered are both 0 and the flush
            // returns true at once.
            long target = m_Events.LastSeq;
            Stopwatch watch = Stopwatch.StartNew();
            TimeSpan backoff = MinBackoff;
            while (m_Events.Delivered < target)
            {
                TimeSpan remaining = timeout - watch.Elapsed;
                if (remaining <= TimeSpan.Zero || m_Disposed)
                {
                    return false;
                }

                SendResult result = await SendOneBatchAsync(Min(remaining, EventRequestTimeout), ct).ConfigureAwait(false);
                // Empty means every event up to the target left the queue, including by a drop or
                // refusal, so the point counts as reached.
                if (result == SendResult.Empty)
                {
                    return true;
                }

                if (result == SendResult.Failed)
                {
                    await DelayAsync(Min(backoff, timeout - watch.Elapsed), ct).ConfigureAwait(false);
                    backoff = Next(backoff);
                    continue;
                }

                backoff = MinBackoff;
            }

            return true;
        }

        public Task<bool> SubmitResultsAsync(MatchResults results, CancellationToken ct)
        {
            // A null payload reaches SubmitAsync as null and resolves false without being queued.
            return SubmitAsync("results", results != null ? GqJson.Serialize(results) : null, false, ct);
        }

        public Task<bool> SubmitIntegrityAsync(IntegrityReport report, CancellationToken ct)
        {
            return SubmitAsync("integrity", report != null ? GqJson.Serialize(report) : null,
                report != null && report.Final, ct);
        }

        // UseReportKey arms report signing from the key provisioned with the manifest; without it reports cannot be signed
        // and are not sent.
        public void UseReportKey(byte[] reportKey, Guid matchId)
        {
            // The new signer is built outside the lock and swapped in under it, so a Sign in
            // SubmitAsync sees either the old or the new signer, never a disposed one.
            var signing = new ReportSigning(reportKey, m_AllocationId, matchId);
            lock (m_Gate)
            {
                m_Signer?.Dispose();
                m_Signer = signing;
            }
        }

        public bool TryDequeueCommand(out LocalCommand command)
        {
            return m_Commands.TryDequeue(out command);
        }

        // PollCommandsAsync is one bounded long poll for Agent commands. It returns the number of recognized commands
        // received, -1 when the answer ends the link, or -2 on any other failure.
        public async Task<int> PollCommandsAsync(int waitSeconds, CancellationToken ct)
        {
            string path = "/local/v1/commands?wait=" +
                          Math.Max(0, waitSeconds).ToString(CultureInfo.InvariantCulture);
            // The request deadline is the wait plus ManifestWaitSeconds of slack; with waitSeconds
            // 25 the client waits up to 35 seconds for the held answer.
            Reply reply = await SendAsync(HttpMethod.Get, path, null,
                TimeSpan.FromSeconds(Math.Max(0, waitSeconds) + ManifestWaitSeconds), ct).ConfigureAwait(false);
            if (reply.Status == 204)
            {
                return 0;
            }

            // Final statuses are checked before the 200 test so 401, 403 and 410 end the command
            // loop rather than retrying.
            if (IsFinal(reply.Status))
            {
                return -1;
            }

            if (reply.Status != 200)
            {
                return -2;
            }

            if (!GqJson.TryDeserialize(reply.Body, out LocalCommandList list) || list.Commands == null)
            {
                return -2;
            }

            int recognized = 0;
            foreach (LocalCommand c in list.Commands)
            {
                if (c == null)
                {
                    continue;
                }

                if (string.Equals(c.Kind, "kick", StringComparison.Ordinal))
                {
                    m_Commands.Enqueue(c);
                    ++recognized;
                    continue;
                }

                // Unknown kinds are neither queued nor counted, so a list of only unknown kinds
                // returns 0 and keeps the loop polling normally.
                WarnUnknownCommand(c.Kind);
            }

            return recognized;
        }

        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }

            // The flag is set before cancelling so any code woken by the cancellation already sees
            // the link as disposed.
            m_Disposed = true;
            m_Life.Cancel();
            lock (m_Gate)
            {
                m_Signer?.Dispose();
                // Reports still queued are resolved false under the gate so no caller of
                // SubmitAsync waits forever after disposal.
                while (m_Reports.Count > 0)
                {
                    m_Reports.Dequeue().Done.TrySetResult(false);
                }
            }

            m_Http.Dispose();
        }

        // SubmitAsync signs a payload and queues it for the report worker, returning once that worker has delivered it and
        // had its POST answered. Reports deliver one at a time, in the order the process produced them: a signed body
        // carries no sequence, so two in flight could land out of order.
        private Task<bool> SubmitAsync(string kind, byte[] payload, bool final, CancellationToken ct)
        {
            SignedReport signed = null;
            lock (m_Gate)
            {
                // Signing happens under m_Gate because Dispose and UseReportKey dispose the signer
                // under the same lock.
                if (!m_Disposed && payload != null && m_Signer != null)
                {
                    signed = m_Signer.Sign(kind, payload);
                }
            }

            if (signed == null)
            {
                LogReportOutcome(kind, final, false);
                return Task.FromResult(false);
            }

            var pending = new PendingReport(kind, final, GqJson.Serialize(signed), ct);
            lock (m_Gate)
            {
                // Disposal is checked again while enqueueing: Dispose drains m_Reports under this
                // lock, so a report added after that drain would never be resolved.
                if (m_Disposed)
                {
                    LogReportOutcome(kind, final, false);
                    return Task.FromResult(false);
                }

                m_Reports.Enqueue(pending);
            }

            // One Release per queued report keeps the semaphore count equal to the queue length,
            // so the worker wakes once per report.
            m_ReportSignal.Release();
            EnsureReportWorker();
            return pending.Done.Task;
        }

        private void EnsureReportWorker()
        {
            if (Interlocked.Exchange(ref m_ReportWorkerStarted, 1) == 0)
            {
                CancellationToken life = m_Life.Token;
                Task.Run(() => ReportLoopAsync(life));
            }
        }

        private async Task ReportLoopAsync(CancellationToken life)
        {
            while (!life.IsCancellationRequested)
            {
                try
                {
                    await m_ReportSignal.WaitAsync(life).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                PendingReport pending;
                lock (m_Gate)
                {
                    if (m_Reports.Count == 0)
                    {
                        // An empty queue here means Dispose already drained it; continue returns
                        // to the loop head, which sees the cancellation.
                        continue;
                    }

                    pending = m_Reports.Dequeue();
                }

                bool acknowledged = false;
                try
                {
                    if (!pending.Cancel.IsCancellationRequested)
                    {
                        // Events are flushed before the report so the Agent holds every event up
                        // to this point when the report lands; the flush result is not checked,
                        // and the report is posted even if the flush timed out.
                        await FlushEventsAsync(ReportStepTimeout, pending.Cancel).ConfigureAwait(false);
                        acknowledged = await PostUntilAcceptedAsync("/local/v1/reports", pending.Body,
                            ReportStepTimeout, pending.Cancel, 200).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    acknowledged = false;
                }

                LogReportOutcome(pending.Kind, pending.Final, acknowledged);
                pending.Done.TrySetResult(acknowledged);
            }
        }

        // LogReportOutcome records whether the Agent acknowledged a report and, for integrity, whether it was the final
        // summary or a progress report.
        private static void LogReportOutcome(string kind, bool final, bool acknowledged)
        {
            string finalText = final ? "true" : "false";
            if (string.Equals(kind, "results", StringComparison.Ordinal))
            {
                if (acknowledged)
                {
                    GqLog.Info(LogCategory, "Results acknowledged");
                }
                else
                {
                    GqLog.Warn(LogCategory, "Results not acknowledged");
                }
            }
            else if (acknowledged)
            {
                GqLog.Info(LogCategory, "Integrity report acknowledged final=" + finalText);
            }
            else
            {
                GqLog.Warn(LogCategory, "Integrity report not acknowledged final=" + finalText);
            }
        }

        // SendOneBatchAsync peeks one window and posts it. The Agent accounts for a batch as a whole (any invalid event
        // invalidates the batch), so one malformed event would stall its whole window forever: a refusal or a malformed
        // request is therefore acknowledged and counted, never retried.
        private async Task<SendResult> SendOneBatchAsync(TimeSpan requestTimeout, CancellationToken ct)
        {
            // m_SendGate keeps the background drain and a report flush from posting the same
            // window twice.
            await m_SendGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // At most 100 events go in one request; the window is only peeked, and leaves the
                // queue when acknowledged.
                var batch = new List<LocalEvent>(Limits.MaxEventsPerCall);
                int n = m_Events.PeekBatch(batch, Limits.MaxEventsPerCall);
                if (n == 0)
                {
                    return SendResult.Empty;
                }

                // Acknowledging by the last sequence of the window removes exactly the posted
                // events, even if newer ones were queued meanwhile.
                long lastSeq = batch[n - 1].Seq;
                if (m_Gone)
                {
                    // Nowhere to send: the Agent accepts nothing more from this allocation.
                    m_Events.Acknowledge(lastSeq);
                    return SendResult.Sent;
                }

                byte[] body = GqJson.Serialize(new LocalEventBatch { Events = batch });
                Reply reply = await SendAsync(HttpMethod.Post, "/local/v1/events", body, requestTimeout, ct)
                    .ConfigureAwait(false);
                if (IsSuccess(reply.Status))
                {
                    m_Events.Acknowledge(lastSeq);
                    NoteOutage(ref m_EventsFailing, true, null, reply.Status);
                    return SendResult.Sent;
                }

                // A 400 is acknowledged like a refusal so one bad event cannot block every later
                // window; only 410 stops further sends.
                if (reply.Status == 400 || IsFinal(reply.Status))
                {
                    GqLog.Warn(LogCategory,
                        string.Format(CultureInfo.InvariantCulture,
                            "Agent refused {0} events (status={1}); dropped", n, reply.Status));
                    m_Gone |= reply.Status == 410;
                    m_Events.Acknowledge(lastSeq);
                    return SendResult.Sent;
                }

                NoteOutage(ref m_EventsFailing, false, "Events not accepted", reply.Status);
                return SendResult.Failed;
            }
            finally
            {
                m_SendGate.Release();
            }
        }

        // EventLoopAsync is the background drain. Signalled on enqueue; the one-second wait is the safety net for a signal
        // raced away and for the post-refusal resume, never the normal path.
        private async Task EventLoopAsync(CancellationToken life)
        {
            TimeSpan backoff = MinBackoff;
            while (!life.IsCancellationRequested)
            {
                try
                {
                    // The loop drains until empty on any wake, so several signals for one drain
                    // just cause extra empty checks.
                    await m_EventSignal.WaitAsync(TimeSpan.FromSeconds(1), life).ConfigureAwait(false);
                    while (m_Events.Count > 0 && !life.IsCancellationRequested)
                    {
                        SendResult result = await SendOneBatchAsync(EventRequestTimeout, life).ConfigureAwait(false);
                        if (result == SendResult.Failed)
                        {
                            await DelayAsync(backoff, life).ConfigureAwait(false);
                            backoff = Next(backoff);
                            continue;
                        }

                        backoff = MinBackoff;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // An unexpected exception waits out the current backoff without growing it,
                    // then the loop resumes.
                    await DelayAsync(backoff, life).ConfigureAwait(false);
                }
            }
        }

        private async Task HeartbeatLoopAsync(CancellationToken life)
        {
            // The loop ends once a 410 marks the allocation gone, since no heartbeat can be
            // accepted after that.
            while (!life.IsCancellationRequested && !m_Gone)
            {
                try
                {
                    await SendHeartbeatAsync(life).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Failures are logged inside SendHeartbeatAsync; the loop itself never dies.
                }

                await DelayAsync(HeartbeatInterval, life).ConfigureAwait(false);
            }
        }

        // CommandLoopAsync long-polls for commands. An unknown kind is ignored (additive evolution); a final status ends
        // the loop, since nothing further can be delivered to this allocation.
        private async Task CommandLoopAsync(CancellationToken life)
        {
            TimeSpan backoff = MinBackoff;
            while (!life.IsCancellationRequested)
            {
                int result;
                try
                {
                    result = await PollCommandsAsync(CommandWaitSeconds, life).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    result = -2;
                }

                // -1 ends the loop for good; the link must be recreated to poll again.
                if (result == -1)
                {
                    return;
                }

                if (result == -2)
                {
                    await DelayAsync(backoff, life).ConfigureAwait(false);
                    backoff = Next(backoff);
                    continue;
                }

                backoff = MinBackoff;
            }
        }

        // The kind is bounded and restricted before it reaches the log: it is peer-supplied, and each kind is warned
        // about only once.
        private void WarnUnknownCommand(string kind)
        {
            // Any kind that is not 1 to 32 characters of a-z or underscore is logged and
            // remembered as "?", so hostile kinds add at most one entry and one warning.
            string shown = IsCommandName(kind) ? kind : "?";
            lock (m_Gate)
            {
                if (!m_WarnedCommandKinds.Add(shown))
                {
                    return;
                }
            }

            GqLog.Warn(LogCategory, "Ignoring agent command of unknown kind " + shown);
        }

        private static bool IsCommandName(string kind)
        {
            if (string.IsNullOrEmpty(kind) || kind.Length > 32)
            {
                return false;
            }

            foreach (char c in kind)
            {
                if (c < 'a' || c > 'z')
                {
                    if (c != '_')
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        // successStatus 0 accepts any 2xx answer.
        private async Task<bool> PostUntilAcceptedAsync(string path, byte[] body, TimeSpan giveUpAfter,
            CancellationToken ct, int successStatus = 0)
        {
            Stopwatch watch = Stopwatch.StartNew();
            TimeSpan backoff = MinBackoff;
            while (true)
            {
                TimeSpan remaining = giveUpAfter - watch.Elapsed;
                if (remaining <= TimeSpan.Zero || m_Disposed)
                {
                    return false;
                }

                Reply reply = await SendAsync(HttpMethod.Post, path, body, Min(remaining, ShortRequestTimeout), ct)
                    .ConfigureAwait(false);
                // With successStatus 200, a 202 or 204 is neither success nor final and is retried
                // until the budget runs out.
                if (successStatus != 0 ? reply.Status == successStatus : IsSuccess(reply.Status))
                {
                    return true;
                }

                // 400 and final statuses stop retrying, since resending the same body cannot
                // change the answer.
                if (reply.Status == 400 || IsFinal(reply.Status))
                {
                    m_Gone |= reply.Status == 410;
                    return false;
                }

                await DelayAsync(Min(backoff, giveUpAfter - watch.Elapsed), ct).ConfigureAwait(false);
                backoff = Next(backoff);
            }
        }

        // SendAsync performs one JSON request and returns its status and body. All transport failures look like a
        // temporary error to callers that retry; the explicit catch here exists to keep exceptions out of gameplay.
        private async Task<Reply> SendAsync(HttpMethod method, string path, byte[] body, TimeSpan timeout,
            CancellationToken ct)
        {
            // A caller cancellation throws here, while the link's own disposal returns status 0
            // like a transport failure.
            ct.ThrowIfCancellationRequested();
            if (m_Disposed)
            {
                return new Reply(0, null);
            }

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, m_Life.Token))
            using (var request = new HttpRequestMessage(method, new Uri(path, UriKind.Relative)))
            {
                // A zero or negative timeout becomes 1 ms, because CancelAfter with zero would
                // cancel before the send even starts.
                cts.CancelAfter(timeout > TimeSpan.Zero ? timeout : TimeSpan.FromMilliseconds(1));
                if (body != null)
                {
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonMediaType);
                }

                try
                {
                    using (HttpResponseMessage response =
                           await m_Http.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        int status = (int)response.StatusCode;
                        // Only a 200 body is read; every other status carries a null body.
                        byte[] content = status == 200 && response.Content != null
                            ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                            : null;
                        return new Reply(status, content);
                    }
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    return new Reply(0, null);
                }
            }
        }

        // NoteOutage logs the first failure of a streak: the operator learns a process lost its link without one line
        // per retry.
        private void NoteOutage(ref bool failing, bool ok, string what, int status)
        {
            if (ok)
            {
                failing = false;
                return;
            }

            // Failures after disposal are not logged, so shutdown does not produce a spurious
            // outage warning.
            if (!failing && !m_Disposed)
            {
                failing = true;
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "{0} (status={1}); retrying", what, status));
            }
        }

        private static bool IsSuccess(int status) { return status >= 200 && status < 300; }

        private static bool IsFinal(int status)
        {
            return status == 401 || status == 403 || status == 410;
        }

        private static TimeSpan Min(TimeSpan a, TimeSpan b) { return a <= b ? a : b; }

        private static async Task DelayAsync(TimeSpan delay, CancellationToken ct)
        {
            // Skipping an already-cancelled delay avoids throwing and catching an exception just
            // to return.
            if (delay <= TimeSpan.Zero || ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The loop re-checks cancellation at its head.
            }
        }

        private readonly struct Reply
        {
            public Reply(int status, byte[] body)
            {
                Status = status;
                Body = body;
            }

            public int Status { get; }
            public byte[] Body { get; }
        }

        // PendingReport is one signed report awaiting delivery. The completion source resolves when the report worker has
        // handled it (its events flushed, the body posted and the Agent's answer seen).
        private sealed class PendingReport
        {
            public PendingReport(string kind, bool final, byte[] body, CancellationToken cancel)
            {
                Kind = kind;
                Final = final;
                Body = body;
                Cancel = cancel;
            }

            public string Kind { get; }
            public bool Final { get; }
            public byte[] Body { get; }
            public CancellationToken Cancel { get; }

            public TaskCompletionSource<bool> Done { get; } =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private enum SendResult : byte
        {
            Empty = 0,
            Sent = 1,
            Failed = 2,
        }
    }
}
