/*
 * Measures UDP round-trip times to every listed region's advertised QoS endpoints and turns them
 * into one latency sample per region. Probe gathers the unique region ids and builds one target
 * per endpoint, resolved to IPv4, then opens a single injected socket. RunRound sends the numbered
 * requests to all targets in timed slots and reads replies between slots and after the last send.
 * Round matches each reply to its target by nonce, region hash and sequence. BuildReport then
 * groups the passes by region, Summarize keeps each region's best endpoint, and Best picks the
 * lowest measured RTT; without a socket or any resolved endpoint, empty passes stand in so every
 * listed region still appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Qos;
using QuasaVik.Contracts.Rules;

namespace QuasaVik.Online
{
    /// <summary>One endpoint's probe pass: its region, the requests sent and the round trips of the replies in milliseconds.</summary>
    public readonly struct QosEndpointResult
    {
        /// <summary>
        /// A null RTT list becomes an empty array, so Received is 0 rather than throwing; Probe's
        /// empty passes rely on this.
        /// </summary>
        public QosEndpointResult(string regionId, int sent, IReadOnlyList<double> rttsMs)
        {
            RegionId = regionId;
            Sent = sent;
            RttsMs = rttsMs ?? Array.Empty<double>();
        }

        public string RegionId { get; }
        public int Sent { get; }
        public IReadOnlyList<double> RttsMs { get; }
        /// <summary>
        /// Round records at most one RTT per sequence number, so this count never exceeds the Sent
        /// that Round reports.
        /// </summary>
        public int Received => RttsMs.Count;
    }

    /// <summary>One UDP probe pass per region endpoint: numbered requests out, the matching replies back. Reachability is
    /// "≥ 3 replies and ≤ 20 % loss of the pass".
    ///
    /// Clock, nonce source, resolver and socket are injected, so the round can be driven off-Unity.</summary>
    public sealed class QosProber
    {
        public const int UnreachableRttMs = Limits.UnreachableRttMs;
        public const int MinReplies = 3;
        public const double MaxLossFraction = 0.2;
        public const int DefaultCount = 10;
        public const int DefaultIntervalMs = 40;
        public const int DefaultTimeoutMs = 1000;
        /// <summary>
        /// These caps are applied by Sanitize: an oversized server value is clamped to them, not
        /// rejected.
        /// </summary>
        const int MaxCount = 30;
        const int MaxIntervalMs = 1000;
        const int MinTimeoutMs = 100;
        const int MaxTimeoutMs = 5000;
        const int ReceiveBufferBytes = 2048;

        readonly Func<IQosSocket> m_SocketFactory;
        readonly Func<string, IPAddress> m_Resolve;
        readonly Func<double> m_ClockMs;
        readonly Func<ulong> m_Nonce;

        /// <summary>
        /// The default wiring uses a real UDP socket, a DNS lookup that keeps only IPv4, Stopwatch
        /// milliseconds and cryptographic random nonces.
        /// </summary>
        public QosProber() : this(() => new UdpQosSocket(), ResolveIPv4, StopwatchMs, RandomNonce)
        {
        }

        internal QosProber(
            Func<IQosSocket> socketFactory, Func<string, IPAddress> resolve, Func<double> clockMs, Func<ulong> nonce)
        {
            m_SocketFactory = socketFactory ?? throw new ArgumentNullException(nameof(socketFactory));
            m_Resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
            m_ClockMs = clockMs ?? throw new ArgumentNullException(nameof(clockMs));
            m_Nonce = nonce ?? throw new ArgumentNullException(nameof(nonce));
        }

        /// <summary>Probe every region the response lists that advertises an endpoint, on the thread pool — concurrent on one socket, so a round settles
        /// in one window regardless of region count. Cancel at the caller's level timeout.</summary>
        public Task<LatencyReport> ProbeAsync(RegionsResponse regions, CancellationToken cancellationToken)
        {
            return Task.Run(() => Probe(regions, cancellationToken), cancellationToken);
        }

        internal LatencyReport Probe(RegionsResponse regions, CancellationToken cancellationToken)
        {
            // A null response or a null Probe pack yields the defaults throughout.
            ProbeSettings settings = Sanitize(regions?.Probe);
            List<string> regionIds = RegionIds(regions);
            var targets = new List<QosTarget>();
            if (regions?.Regions != null)
            {
                foreach (RegionInfo region in regions.Regions)
                {
                    // An id that already produced targets is skipped, so a repeated region entry
                    // adds no second set of endpoints.
                    if (region == null || string.IsNullOrEmpty(region.Id) || region.Qos == null
                        || !regionIds.Contains(region.Id)
                        || targets.Exists(t => t.RegionId == region.Id))
                    {
                        continue;
                    }
                    foreach (QosEndpoint endpoint in region.Qos)
                    {
                        if (endpoint != null)
                        {
                            // A target whose host fails to resolve is kept with a null endpoint:
                            // Send skips it, but its region still gets a pass with no replies.
                            targets.Add(new QosTarget(region.Id, Resolve(endpoint)));
                        }
                    }
                }
            }

            QosEndpointResult[] results = null;
            // When nothing resolved, or no socket could be opened, every target still reports an empty pass, so each
            // listed region ranks as unmeasured rather than missing.
            if (targets.Exists(t => t.EndPoint != null))
            {
                IQosSocket socket = null;
                try
                {
                    // Only SocketException is absorbed here; any other failure from the factory
                    // propagates out of Probe.
                    socket = m_SocketFactory();
                }
                catch (SocketException)
                {
                    // No socket: the empty passes below stand in.
                }
                if (socket != null)
                {
                    // The socket is disposed once the round ends, including when cancellation
                    // throws out of RunRound.
                    using (socket)
                    {
                        results = RunRound(targets, settings, socket, m_ClockMs, m_Nonce, cancellationToken);
                    }
                }
            }
            if (results == null)
            {
                results = new QosEndpointResult[targets.Count];
                for (int i = 0; i < targets.Count; i++)
                {
                    // Sent is the sanitized count and there are no RTTs, so each such pass has 100
                    // % loss and fails IsReachable.
                    results[i] = new QosEndpointResult(targets[i].RegionId, settings.Count, null);
                }
            }
            return BuildReport(regionIds, results);
        }

        /// <summary>Clamp a server knob pack into the ranges the probe needs — a malformed pack must not zero the count or
        /// spin the interval.</summary>
        public static ProbeSettings Sanitize(ProbeSettings settings)
        {
            // Example: Count 0 becomes 10 and Count 50 becomes 30; IntervalMs -1 becomes 40;
            // TimeoutMs 50 is raised to 100 and 9000 cut to 5000.
            int count = settings != null && settings.Count > 0 ? Math.Min(settings.Count, MaxCount) : DefaultCount;
            int interval = settings != null && settings.IntervalMs > 0
                ? Math.Min(settings.IntervalMs, MaxIntervalMs)
                : DefaultIntervalMs;
            int timeout = settings != null && settings.TimeoutMs > 0
                ? Math.Max(MinTimeoutMs, Math.Min(settings.TimeoutMs, MaxTimeoutMs))
                : DefaultTimeoutMs;
            // PacketBytes is always reported as 64.
            return new ProbeSettings { Count = count, IntervalMs = interval, TimeoutMs = timeout, PacketBytes = QosPacket.RequestSize };
        }

        /// <summary>Middle value of the sorted RTTs, the mean of the two middles for an even count.</summary>
        public static double Median(IReadOnlyList<double> values)
        {
            // An empty list gives 0.0; Summarize only takes a median of a reachable pass (at least
            // three replies), and IsBetter only when both sides have replies.
            if (values == null || values.Count == 0)
            {
                return 0.0;
            }
            var sorted = new List<double>(values);
            sorted.Sort();
            int mid = sorted.Count / 2;
            // Example: {30, 10, 20} sorts to 10, 20, 30 and mid 1 gives 20; {10, 20, 30, 40} gives
            // (20 + 30) / 2 = 25.
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }

        /// <summary>Fraction of the pass that went unanswered; a pass with nothing sent counts as fully lost.</summary>
        public static double LossFraction(QosEndpointResult endpoint)
        {
            // Example: Sent 10 and Received 8 gives 0.2; the Max keeps the fraction from going
            // negative.
            return endpoint.Sent > 0 ? Math.Max(0.0, endpoint.Sent - endpoint.Received) / (double)endpoint.Sent : 1.0;
        }

        /// <summary>At least <see cref="MinReplies"/> replies and no more than <see cref="MaxLossFraction"/> lost.</summary>
        public static bool IsReachable(QosEndpointResult endpoint)
        {
            // Example: 10 sent with 8 replies passes (loss 0.2); 10 sent with 7 fails (loss 0.3);
            // 2 sent with 2 replies fails on the reply floor.
            return endpoint.Received >= MinReplies
                && LossFraction(endpoint) <= MaxLossFraction;
        }

        /// <summary>Aggregate one region's endpoints into a single sample from its best endpoint. "Routes and can reply"
        /// outranks measured speed.</summary>
        public static LatencySample Summarize(string regionId, IReadOnlyList<QosEndpointResult> endpoints)
        {
            // The found flag makes the first candidate win outright, since the default struct
            // would otherwise be compared against.
            bool found = false;
            QosEndpointResult best = default;
            if (endpoints != null)
            {
                foreach (QosEndpointResult candidate in endpoints)
                {
                    if (!found || IsBetter(candidate, best))
                    {
                        best = candidate;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                // A region without endpoints reports the unreachable value, so it ranks last rather than first.
                return new LatencySample { RegionId = regionId, RttMs = UnreachableRttMs, LossPct = 100, Samples = 0 };
            }
            // Loss is reported as whole percent: 30 sent and 29 received gives 3.33, which rounds
            // to 3.
            int loss = (int)Math.Round(LossFraction(best) * 100, MidpointRounding.AwayFromZero);
            // An unreachable best endpoint keeps its real loss but reports the unreachable RTT, so
            // Best skips it.
            int rtt = IsReachable(best) ? ClampRtt(Median(best.RttsMs)) : UnreachableRttMs;
            return new LatencySample { RegionId = regionId, RttMs = rtt, LossPct = loss, Samples = best.Received };
        }

        /// <summary>One sample per listed region, measured or not — an unmeasured one ranks last.</summary>
        public static LatencyReport BuildReport(IReadOnlyList<string> regionIds, IReadOnlyList<QosEndpointResult> results)
        {
            var report = new LatencyReport();
            // Without ids the report has no samples at all.
            if (regionIds == null)
            {
                return report;
            }
            foreach (string regionId in regionIds)
            {
                var forRegion = new List<QosEndpointResult>();
                if (results != null)
                {
                    foreach (QosEndpointResult result in results)
                    {
                        // Results for a region not in the id list are ignored; ids are compared
                        // exactly.
                        if (result.RegionId == regionId)
                        {
                            forRegion.Add(result);
                        }
                    }
                }
                report.Samples.Add(Summarize(regionId, forRegion));
            }
            return report;
        }

        /// <summary>The fastest measured sample, or null when nothing was measurable.</summary>
        public static LatencySample Best(LatencyReport report)
        {
            // Strict less-than keeps the earliest sample on an RTT tie; unreachable and null
            // samples never qualify.
            LatencySample best = null;
            if (report?.Samples != null)
            {
                foreach (LatencySample sample in report.Samples)
                {
                    if (sample == null || sample.RttMs >= UnreachableRttMs)
                    {
                        continue;
                    }
                    if (best == null || sample.RttMs < best.RttMs)
                    {
                        best = sample;
                    }
                }
            }
            return best;
        }

        /// <summary>The pass itself, over a caller-supplied socket and clock.</summary>
        internal static QosEndpointResult[] RunRound(
            IReadOnlyList<QosTarget> targets, ProbeSettings settings, IQosSocket socket,
            Func<double> clockMs, Func<ulong> nonceSource, CancellationToken cancellationToken)
        {
            // Example with count 10 and interval 40: sends go out at about 0, 40, …, 360 ms after
            // start, each after reading replies up to its slot.
            int count = settings.Count;
            var session = new Round(targets, count, settings.TimeoutMs, nonceSource);
            byte[] buffer = new byte[ReceiveBufferBytes];

            double start = clockMs();
            for (int seq = 0; seq < count; seq++)
            {
                double slot = start + seq * (double)settings.IntervalMs;
                // For seq 0 the slot is the start time itself, so this Drain returns at once and
                // the first sends go out immediately.
                session.Drain(socket, buffer, clockMs, slot, stopWhenAnswered: false, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                for (int target = 0; target < targets.Count; target++)
                {
                    session.Send(socket, target, seq, clockMs());
                }
            }
            // If nothing was sent, LastSentAt is NaN, the deadline is NaN and Drain returns
            // without reading; otherwise it stops at the timeout after the last send or once every
            // request is answered.
            session.Drain(
                socket, buffer, clockMs, session.LastSentAt + settings.TimeoutMs,
                stopWhenAnswered: true, cancellationToken);
            return session.Results();
        }

        static bool IsBetter(QosEndpointResult candidate, QosEndpointResult best)
        {
            // "Routes and can reply" outranks measured: an endpoint that fails the reachability gate must never outrank
            // one that passes it, no matter how good its RTT looks.
            bool candidateReachable = IsReachable(candidate);
            bool bestReachable = IsReachable(best);
            if (candidateReachable != bestReachable)
            {
                // Reachability decides first, then the lower median RTT, and finally the reply
                // count; e.g. two reachable endpoints with medians 20 and 25 pick the 20.
                return candidateReachable;
            }
            if (candidate.Received > 0 && best.Received > 0)
            {
                double candidateMedian = Median(candidate.RttsMs);
                double bestMedian = Median(best.RttsMs);
                if (candidateMedian != bestMedian)
                {
                    return candidateMedian < bestMedian;
                }
            }
            // Also settles ties of equal medians, or the case where either side has no replies.
            return candidate.Received > best.Received;
        }

        static int ClampRtt(double rttMs)
        {
            // NaN or anything at the unreachable value maps to it; other RTTs round to whole ms
            // and are raised to Limits.MinRttMs.
            if (double.IsNaN(rttMs) || rttMs >= UnreachableRttMs)
            {
                return UnreachableRttMs;
            }
            return Math.Max(Limits.MinRttMs, (int)Math.Round(rttMs, MidpointRounding.AwayFromZero));
        }

        static List<string> RegionIds(RegionsResponse regions)
        {
            var ids = new List<string>();
            if (regions?.Regions != null)
            {
                foreach (RegionInfo region in regions.Regions)
                {
                    // Order of first appearance is kept and repeats are dropped, which fixes the
                    // order of the report's samples.
                    if (region != null && !string.IsNullOrEmpty(region.Id) && !ids.Contains(region.Id))
                    {
                        ids.Add(region.Id);
                    }
                }
            }
            return ids;
        }

        /// <summary>The endpoint's destination — it must be IPv4 (the socket's family); a port outside 1..65535 falls back to the
        /// default; null drops the target.</summary>
        IPEndPoint Resolve(QosEndpoint endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint.Host))
            {
                return null;
            }

            IPAddress address;
            try
            {
                // Resolver exceptions, such as a failed DNS lookup, are treated as no address.
                address = m_Resolve(endpoint.Host.Trim());
            }
            catch (Exception)
            {
                address = null;
            }
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }
            // Example: port 0 or 70000 falls back to QosPacket.DefaultPort.
            int port = endpoint.Port > 0 && endpoint.Port <= 65535 ? endpoint.Port : QosPacket.DefaultPort;
            return new IPEndPoint(address, port);
        }

        static IPAddress ResolveIPv4(string host)
        {
            IPAddress literal;
            // A literal address is returned whatever its family; Resolve then discards a non-IPv4
            // one.
            if (IPAddress.TryParse(host, out literal))
            {
                return literal;
            }
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address;
                }
            }
            return null;
        }

        static double StopwatchMs()
        {
            // Converts Stopwatch ticks to milliseconds using the timer's frequency.
            return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        }

        static ulong RandomNonce()
        {
            var buffer = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            // Eight random bytes read as one unsigned 64-bit value.
            return BitConverter.ToUInt64(buffer, 0);
        }

        /// <summary>
        /// Per-target state for one pass: a nonce per target, a send time per sequence number and
        /// the RTTs of accepted replies.
        /// </summary>
        sealed class Round
        {
            readonly IReadOnlyList<QosTarget> m_Targets;
            readonly int m_Count;
            readonly double m_TimeoutMs;
            readonly ulong[] m_Nonces;
            /// <summary>
            /// A NaN send time means the request was never sent or has already been answered;
            /// Accept relies on that to drop unsent and duplicate replies.
            /// </summary>
            readonly double[][] m_SentAt;
            readonly List<double>[] m_Rtts;
            /// <summary>
            /// Decremented only by an accepted reply, so a late or lost reply keeps the final Drain
            /// waiting until its deadline.
            /// </summary>
            int m_Awaited; // Sent requests without a reply yet.
            readonly Dictionary<ulong, int> m_ByNonce = new Dictionary<ulong, int>();

            public double LastSentAt { get; private set; } = double.NaN;

            public Round(IReadOnlyList<QosTarget> targets, int count, double timeoutMs, Func<ulong> nonceSource)
            {
                m_Targets = targets;
                m_Count = count;
                m_TimeoutMs = timeoutMs;
                m_Nonces = new ulong[targets.Count];
                m_SentAt = new double[targets.Count][];
                m_Rtts = new List<double>[targets.Count];
                for (int t = 0; t < targets.Count; t++)
                {
                    ulong nonce = nonceSource();
                    // Replies are mapped back to targets by nonce, so every target's nonce must be
                    // distinct; a colliding draw is redrawn and mixed with the target index.
                    while (m_ByNonce.ContainsKey(nonce))
                    {
                        nonce = nonceSource() ^ (ulong)(t + 1);
                    }
                    m_Nonces[t] = nonce;
                    m_ByNonce.Add(nonce, t);
                    var sent = new double[count];
                    for (int seq = 0; seq < count; seq++)
                    {
                        sent[seq] = double.NaN;
                    }
                    m_SentAt[t] = sent;
                    m_Rtts[t] = new List<double>(count);
                }
            }

            public void Send(IQosSocket socket, int target, int seq, double nowMs)
            {
                IPEndPoint endpoint = m_Targets[target].EndPoint;
                if (endpoint == null)
                {
                    return;
                }
                // The send time goes out in 100 ns ticks, milliseconds times 10000.
                byte[] datagram = QosPacket.WriteRequest(new QosRequest
                {
                    Seq = (ushort)seq,
                    ClientNonce = m_Nonces[target],
                    ClientSendTicks = (long)(nowMs * 10000.0),
                });
                // Only a send the socket reports as done marks its slot and raises the awaited
                // count; a failed send simply counts as lost.
                if (socket.Send(datagram, endpoint))
                {
                    m_SentAt[target][seq] = nowMs;
                    m_Awaited++;
                    LastSentAt = nowMs;
                }
            }

            /// <summary>Read until <paramref name="untilMs"/>, stopping early once every sent request is answered when asked.</summary>
            public void Drain(
                IQosSocket socket, byte[] buffer, Func<double> clockMs, double untilMs,
                bool stopWhenAnswered, CancellationToken cancellationToken)
            {
                if (double.IsNaN(untilMs)) // nothing sent yet: no deadline to read
                {
                    return;
                }

                // With stopWhenAnswered false the loop reads until the deadline even when nothing
                // is outstanding, which keeps sends on their slots.
                while (!stopWhenAnswered || m_Awaited != 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Ceiling keeps a fractional wait alive: 0.3 ms left becomes 1 ms instead of a
                    // 0 that would end the read early.
                    int remaining = (int)Math.Ceiling(untilMs - clockMs());
                    if (remaining <= 0)
                    {
                        return;
                    }
                    // The remaining milliseconds bound the wait; a result of zero or less is
                    // treated as nothing received and the deadline is checked again.
                    int bytes = socket.Receive(buffer, remaining);
                    if (bytes > 0)
                    {
                        Accept(buffer, bytes, clockMs());
                    }
                }
            }

            public QosEndpointResult[] Results()
            {
                var results = new QosEndpointResult[m_Targets.Count];
                for (int i = 0; i < m_Targets.Count; i++)
                {
                    // Sent is the full count for every target, including an unresolved one or one
                    // whose sends failed, so those count toward loss.
                    results[i] = new QosEndpointResult(m_Targets[i].RegionId, m_Count, m_Rtts[i]);
                }
                return results;
            }

            void Accept(byte[] datagram, int length, double nowMs)
            {
                if (!QosPacket.TryReadResponse(datagram, length, out QosResponse response))
                {
                    return;
                }
                // A reply is rejected if its nonce is unknown, its region hash does not match that
                // target's region, or its sequence is beyond the pass.
                if (!m_ByNonce.TryGetValue(response.ClientNonce, out int target)
                    || response.RegionHash != m_Targets[target].RegionHash
                    || response.Seq >= m_Count)
                {
                    return;
                }
                // Only the first reply to a sent request counts; a duplicate finds the slot cleared.
                double sentAt = m_SentAt[target][response.Seq];
                if (double.IsNaN(sentAt))
                {
                    return;
                }
                double rtt = nowMs - sentAt;
                // A reply older than the timeout, or timed before its send, is ignored and its
                // slot stays open.
                if (rtt < 0 || rtt > m_TimeoutMs)
                {
                    return;
                }
                m_SentAt[target][response.Seq] = double.NaN;
                m_Awaited--;
                m_Rtts[target].Add(rtt);
            }
        }
    }

    internal sealed class QosTarget
    {
        public QosTarget(string regionId, IPEndPoint endPoint)
        {
            RegionId = regionId ?? throw new ArgumentNullException(nameof(regionId));
            // The hash is computed once per target here and compared with each reply's region hash
            // in Accept.
            RegionHash = QosPacket.RegionHash(regionId);
            EndPoint = endPoint;
        }

        public string RegionId { get; }
        public uint RegionHash { get; }
        public IPEndPoint EndPoint { get; }
    }
}
