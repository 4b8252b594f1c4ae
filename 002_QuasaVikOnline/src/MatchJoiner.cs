/*
 * Runs the client's join of one match as a state machine over JoinPhase, and wraps the matchmaking
 * HTTP calls beside it. MatchJoiner keeps one generation counter that every transition increments.
 * Each async step (ticket fetch, same-ticket retry delay, poll loop) captures that counter and
 * drops its own result once it no longer matches, so only the newest flow acts. Control runs from
 * ticket request to validation, then to host Connect, then to the transport callbacks, where
 * Classify sorts the close reason into a recovery path ending in InMatch, in Idle with a waiting
 * hint, or in GiveUp. MatchmakingClient forwards to BackendClient and repeats a latency-stale
 * queue request after the named accounts are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Rules;
using QuasaVik.Contracts.Tickets;
using QuasaVik.Contracts.Wire;
using QuasaVik.Core;
using QuasaVik.Networking;

namespace QuasaVik.Online
{
    /// <summary>
    /// Brings the local client into a match: fetches a join ticket, connects with it through
    /// the host, and recovers when that ticket or connection goes stale.
    ///
    /// A dropped connection does not prove the ticket is dead, and not every ticket refusal
    /// is permanent either. The joiner therefore classifies what actually happened:
    ///
    /// - before the client connects: a used or expired ticket proves THAT ticket is dead -
    ///   fetch a fresh one and try once. A transient refusal retries the SAME live ticket
    ///   and then falls back to one fresh ticket.
    /// - an attempt that ended without any reason: fetch one fresh ticket, because the old
    ///   one may already be dead - then settle when the backend settles: stop once the active
    ///   match disappears or reaches a terminal state.
    /// - every other rejection gives up with its code.
    ///
    /// Ticket refusals that mean "wait" (409 match_not_ready, retryable statuses) return the
    /// flow to Idle with a waiting hint so the next refresh retries.
    ///
    /// Pure logic: services inject a small host (ticket request, connect, host notifications,
    /// polling cadence) the same way MatchmakingClient is injectable.
    /// </summary>
    public sealed class MatchJoiner
    {
        /// <summary>
        /// Delay before reconnecting with the same ticket after a transient refusal.
        /// </summary>
        public const double TransientRetrySeconds = 2.0;
        /// <summary>
        /// Cap on same-ticket reconnects; Begin, a successful connect and the first no-reason
        /// recovery reset the counter.
        /// </summary>
        public const int MaxTransientRetries = 3;
        public const double PollSeconds = 2.0;
        /// <summary>Give up polling this long after polling started.</summary>
        public const double MaxPollSeconds = 600.0;
        /// <summary>
        /// Reason passed to OnReturned when the backend shows the match is no longer live or
        /// polling runs out of time.
        /// </summary>
        public const string ReasonMatchFailed = "match_failed";

        const string LogCategory = "Online";

        /// <summary>
        /// Receives every outward effect: ticket and state requests, connects, delays, the clock
        /// and the joining/waiting/returned notifications.
        /// </summary>
        readonly IMatchJoinHost m_Host;
        JoinPhase m_Phase = JoinPhase.Idle;
        Guid m_MatchId;
        JoinTicketResponse m_Ticket;
        /// <summary>
        /// Incremented on every transition; each pending async step compares its captured copy and
        /// returns silently when they differ.
        /// </summary>
        int m_Generation;
        int m_TransientRetries;
        /// <summary>
        /// Allows one fresh ticket per budget window; Begin, a connect and the first no-reason
        /// recovery clear it.
        /// </summary>
        bool m_FreshTicketUsed;
        /// <summary>
        /// One no-reason refetch per Begin; a second no-reason close goes to polling instead.
        /// </summary>
        bool m_NoReasonRetryUsed;
        /// <summary>
        /// While set, every ticket refusal except 409 match_not_ready goes to polling rather than
        /// waiting or giving up.
        /// </summary>
        bool m_InRecovery;
        /// <summary>
        /// Selects the "Joining" or "Fresh join ticket" log wording.
        /// </summary>
        bool m_JoiningLogged;
        /// <summary>
        /// Matches skipped by the automatic paths; GiveUp and SuppressRejoin add entries and
        /// nothing in this class removes them.
        /// </summary>
        readonly HashSet<Guid> m_Suppressed = new HashSet<Guid>();

        /// <summary>
        /// When false, OnMatchReady and ConsiderActiveMatch do nothing; an explicit Join still
        /// runs.
        /// </summary>
        public bool AutoJoin { get; set; } = true;

        internal MatchJoiner(IMatchJoinHost host)
        {
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Polling and InMatch do not count as joining.
        /// </summary>
        public bool IsJoining => m_Phase == JoinPhase.Fetching
            || m_Phase == JoinPhase.Connecting
            || m_Phase == JoinPhase.WaitingRetry;

        /// <summary>
        /// Non-null in every phase except Idle, including Polling and InMatch.
        /// </summary>
        public Guid? CurrentMatchId => m_Phase == JoinPhase.Idle ? (Guid?)null : m_MatchId;

        internal JoinPhase Phase => m_Phase;

        /// <summary>Raised with the refusal code when a join attempt is given up for good.</summary>
        public event Action<string> GaveUp;

        /// <summary>
        /// Explicit join attempt: ignores suppression, and does nothing for the match already
        /// joining or while connecting, retrying or in a match.
        /// </summary>
        public void Join(Guid matchId)
        {
            if (matchId == Guid.Empty) return;
            // A second request for the match already in flight leaves that flow alone, whatever
            // its phase.
            if (m_Phase != JoinPhase.Idle && m_MatchId == matchId) return;
            // A different match may only replace an Idle, Fetching or Polling flow; Begin bumps
            // the generation, so the older fetch or poll result is discarded.
            if (m_Phase == JoinPhase.InMatch || m_Phase == JoinPhase.Connecting ||
                m_Phase == JoinPhase.WaitingRetry) return;
            Begin(matchId, recovery: false);
        }

        /// <summary>One join ticket request, outside the join flow.</summary>
        public Task<ApiResult<JoinTicketResponse>> FetchTicketAsync(Guid matchId)
        {
            // Bypasses phase and generation; the result never touches joiner state.
            return m_Host.RequestTicketAsync(matchId);
        }

        public bool IsModalSuppressed(Guid matchId) => m_Suppressed.Contains(matchId);

        public void SuppressRejoin(Guid matchId)
        {
            if (matchId != Guid.Empty) m_Suppressed.Add(matchId);
        }

        // ----- Hints and active-state signals -----

        internal void OnMatchReady(Guid matchId)
        {
            if (!AutoJoin || IsModalSuppressed(matchId)) return;
            Join(matchId);
        }

        internal void ConsiderActiveMatch(ActiveMatch active, bool autoRejoin)
        {
            // Only an Idle joiner reacts, and only to a joinable, unsuppressed match; with a
            // deadline and no auto-rejoin nothing happens.
            if (!AutoJoin || active == null || !active.CanJoin || m_Phase != JoinPhase.Idle ||
                IsModalSuppressed(active.MatchId)) return;
            // No rejoin deadline, or auto-rejoin requested: join right away.
            if (!active.RejoinDeadline.HasValue || autoRejoin) Join(active.MatchId);
        }

        // ----- Client transport signals -----

        internal void OnClientConnected()
        {
            // Connect events outside an attempt, such as a late one after Reset, are ignored.
            if (m_Phase != JoinPhase.Connecting) return;
            m_Phase = JoinPhase.InMatch;
            // The ticket is dropped and every budget cleared, so a later loss in the match starts
            // recovery with a full budget.
            m_Ticket = null;
            m_TransientRetries = 0;
            m_FreshTicketUsed = false;
            m_NoReasonRetryUsed = false;
            m_InRecovery = false;
            m_Host.OnConnected(m_MatchId);
        }

        internal void OnClientDisconnected(string reason)
        {
            // Closes while Fetching, WaitingRetry, Polling or Idle are ignored.
            if (m_Phase != JoinPhase.Connecting && m_Phase != JoinPhase.InMatch) return;
            bool wasConnected = m_Phase == JoinPhase.InMatch;
            string code;
            switch (Classify(reason, out code))
            {
                case JoinDisconnectClass.TicketStale:
                    // A stale ticket after being in the match, or on the one fresh ticket, is
                    // final. Example: "ticket_expired" then refetches, and a following
                    // "ticket_used" gives up with "ticket_used".
                    if (wasConnected || m_FreshTicketUsed)
                    {
                        GiveUp(code);
                        return;
                    }
                    m_FreshTicketUsed = true;
                    GqLog.Info(LogCategory, $"Join ticket {code}; fetching a fresh one for match={MatchLogId(m_MatchId)}");
                    Refetch();
                    return;

                case JoinDisconnectClass.Transient:
                {
                    // A same-ticket retry needs the ticket to have more than 3 seconds left, which
                    // covers the 2-second delay before reconnecting.
                    if (!wasConnected && m_TransientRetries < MaxTransientRetries && m_Ticket != null &&
                        (m_Ticket.ExpiresAt - m_Host.UtcNow).TotalSeconds > 3.0)
                    {
                        m_TransientRetries++;
                        m_Generation++;
                        // The generation bump cancels any other pending step before the delayed
                        // retry starts.
                        _ = RetrySameTicketAsync(m_Generation);
                        return;
                    }
                    // Once the same-ticket retries are used up or the ticket is nearly expired,
                    // one fresh ticket is fetched before the joiner gives up.
                    if (!wasConnected && !m_FreshTicketUsed)
                    {
                        m_FreshTicketUsed = true;
                        // Counting this keeps the total bounded: after three same-ticket retries
                        // the counter reaches 4, so a transient refusal on the fresh ticket goes
                        // straight to GiveUp.
                        m_TransientRetries++;
                        Refetch();
                        return;
                    }
                    GiveUp(code);
                    return;
                }

                case JoinDisconnectClass.NoReason:
                    // The first no-reason close resets the fresh-ticket and transient budgets, so
                    // the new ticket gets full ones.
                    if (!m_NoReasonRetryUsed)
                    {
                        m_NoReasonRetryUsed = true;
                        m_InRecovery = true;
                        m_FreshTicketUsed = false;
                        m_TransientRetries = 0;
                        GqLog.Info(LogCategory,
                            $"{(wasConnected ? $"Connection to match={MatchLogId(m_MatchId)} lost; rejoining with a fresh ticket" : $"Could not connect to match={MatchLogId(m_MatchId)}; retrying with a fresh ticket")}");
                        // The host is told joining again only when the drop came from inside the
                        // match; before connecting it is still in the joining state from Begin.
                        if (wasConnected) m_Host.OnJoining(m_MatchId);
                        Refetch();
                        return;
                    }
                    // A second no-reason close stops fetching tickets and waits for the backend's
                    // view of the match.
                    StartPolling();
                    return;

                default:
                    GiveUp(code);
                    return;
            }
        }

        internal void OnMatchFailed(Guid matchId)
        {
            // Failure signals for another match, or while Idle, are ignored.
            if (m_Phase == JoinPhase.Idle || m_MatchId != matchId) return;
            ReturnFailed();
        }

        /// <summary>Back to Idle: the joined match terminated, the player left, or the session reset.</summary>
        internal void Reset()
        {
            // Budgets and suppression are left as they are; the next Begin resets the budgets.
            m_Generation++;
            m_Phase = JoinPhase.Idle;
            m_MatchId = Guid.Empty;
            m_Ticket = null;
            m_InRecovery = false;
        }

        // ----- state -----

        void Begin(Guid matchId, bool recovery)
        {
            m_Generation++;
            m_MatchId = matchId;
            m_Ticket = null;
            m_TransientRetries = 0;
            m_FreshTicketUsed = false;
            m_NoReasonRetryUsed = false;
            m_InRecovery = recovery;
            m_JoiningLogged = false;
            // The host hears of the join before the first ticket request goes out.
            m_Host.OnJoining(matchId);
            Refetch();
        }

        void Refetch()
        {
            m_Generation++;
            _ = FetchAndConnectAsync(m_Generation);
        }

        async Task FetchAndConnectAsync(int generation)
        {
            // Phase and ticket are set before the await, so a close arriving during the request is
            // ignored.
            m_Phase = JoinPhase.Fetching;
            m_Ticket = null;
            // The ticket must name the match that was current when the request began.
            Guid matchId = m_MatchId;
            ApiResult<JoinTicketResponse> result = await m_Host.RequestTicketAsync(matchId);
            // A Reset, another Join or a transition during the request makes this result obsolete.
            if (generation != m_Generation) return;

            if (result == null || !result.Ok)
            {
                // A null result is treated as a refusal with status 0 and code "network_error".
                HandleRefusal(result?.Error ?? new ApiError(0, "network_error", 0, null));
                return;
            }

            JoinTicketResponse ticket = result.Value;
            // A mismatched match, blank address, port outside 1-65535, or empty or oversized
            // ticket gives up with "invalid" and is not retried.
            if (ticket == null || ticket.MatchId != matchId
                || string.IsNullOrWhiteSpace(ticket.Address)
                || ticket.Port < 1 || ticket.Port > 65535
                || string.IsNullOrEmpty(ticket.Ticket) || ticket.Ticket.Length > ConnectionPayload.MaxTicketLength)
            {
                GiveUp("invalid");
                return;
            }

            m_Ticket = ticket;
            GqLog.Info(LogCategory,
                $"{(m_JoiningLogged ? "Fresh join ticket" : "Joining")} match={MatchLogId(matchId)} ticket={TicketLogId(ticket.Ticket)}");
            m_JoiningLogged = true;
            Connect();
        }

        void Connect()
        {
            // Phase is set before the host call, so a connect or close reported from inside
            // Connect is accepted.
            m_Phase = JoinPhase.Connecting;
            // If the host call itself moved the flow on, the generation check below keeps the
            // refusal from being handled twice.
            int generation = m_Generation;
            bool accepted;
            try
            {
                accepted = m_Host.Connect(m_Ticket);
            }
            catch (Exception)
            {
                // A throwing connect is handled like a refused one.
                accepted = false;
            }
            // A refused connect becomes a reasonless close, which takes the no-reason recovery
            // path.
            if (!accepted && generation == m_Generation && m_Phase == JoinPhase.Connecting)
                OnClientDisconnected(null);
        }

        async Task RetrySameTicketAsync(int generation)
        {
            // WaitingRetry blocks Join and makes further close events ignored during the delay.
            m_Phase = JoinPhase.WaitingRetry;
            await m_Host.DelayAsync(TransientRetrySeconds);
            // A transition during the delay, or a cleared ticket, cancels the retry.
            if (generation != m_Generation || m_Ticket == null) return;
            Connect();
        }

        void HandleRefusal(ApiError error)
        {
            string code = error.Code ?? "unknown";
            // Checked before recovery, so match_not_ready always returns to Idle with a waiting
            // hint.
            if (error.Status == 409 && code == "match_not_ready")
            {
                GqLog.Info(LogCategory, $"Match not ready match={MatchLogId(m_MatchId)}; waiting for the next hint");
                Guid matchId = m_MatchId;
                Idle();
                m_Host.OnWaiting(matchId);
                return;
            }

            bool wait = BackendClient.IsRetryableStatus(error.Status);
            // In recovery, any other refusal starts polling, retryable or not.
            if (m_InRecovery)
            {
                StartPolling();
                return;
            }

            if (wait)
            {
                GqLog.Info(LogCategory, $"Join ticket unavailable code={code} match={MatchLogId(m_MatchId)}; waiting for the next hint");
                Guid matchId = m_MatchId;
                Idle();
                m_Host.OnWaiting(matchId);
                return;
            }

            GiveUp(code);
        }

        void StartPolling()
        {
            m_Generation++;
            m_Phase = JoinPhase.Polling;
            m_Ticket = null;
            GqLog.Info(LogCategory, $"Waiting for the backend to settle match={MatchLogId(m_MatchId)}");
            // The start time bounds the poll loop to MaxPollSeconds.
            _ = PollAsync(m_Generation, m_Host.UtcNow);
        }

        async Task PollAsync(int generation, DateTime started)
        {
            Guid matchId = m_MatchId;
            do
            {
                // The delay comes first, so the first state poll happens 2 seconds after polling
                // starts.
                await m_Host.DelayAsync(PollSeconds);
                if (generation != m_Generation) return;
                ApiResult<MeState> state = await m_Host.PollStateAsync();
                if (generation != m_Generation) return;
                // Failed or empty poll results keep polling; only a successful state without a
                // live copy of this match ends it.
                if (state != null && state.Ok && state.Value != null && !IsLive(state.Value.ActiveMatch, matchId))
                {
                    ReturnFailed();
                    return;
                }
            }
            while ((m_Host.UtcNow - started).TotalSeconds < MaxPollSeconds);

            // Reaching the time cap counts as a failed match.
            ReturnFailed();
        }

        static bool IsLive(ActiveMatch active, Guid matchId)
        {
            // A missing active match, a different match id, or state "aborted", "failed" or
            // "completed" all mean not live.
            return active != null
                   && active.MatchId == matchId
                   && active.State != "aborted"
                   && active.State != "failed"
                   && active.State != "completed";
        }

        void ReturnFailed()
        {
            Guid matchId = m_MatchId;
            Idle();
            // Unlike GiveUp, the match is not suppressed and GaveUp is not raised.
            m_Host.OnReturned(matchId, ReasonMatchFailed);
        }

        void GiveUp(string code)
        {
            Guid matchId = m_MatchId;
            GqLog.Info(LogCategory, $"Join ticket refused code={code}");
            // Suppression stops automatic rejoin hints for this match; an explicit Join still
            // works.
            m_Suppressed.Add(matchId);
            Idle();
            // Subscribers hear GaveUp before the host hears OnReturned.
            GaveUp?.Invoke(code);
            m_Host.OnReturned(matchId, code);
        }

        void Idle()
        {
            // m_MatchId is kept; CurrentMatchId hides it while Idle.
            m_Generation++;
            m_Phase = JoinPhase.Idle;
            m_Ticket = null;
            m_InRecovery = false;
        }

        // ----- classification -----

        const string CouldNotStartPrefix = "Could not start the client";

        /// <summary>
        /// Matched exactly, with ordinal comparison, like every literal reason below.
        /// </summary>
        static readonly string[] s_NoReasonSentences =
        {
            "Connection to the server was lost.",
            "Could not connect to the server.",
            "Could not connect to the server (timed out).",
            "Disconnected from the server.",
        };

        internal static JoinDisconnectClass Classify(string reason, out string code)
        {
            if (string.IsNullOrEmpty(reason))
            {
                code = "-";
                return JoinDisconnectClass.NoReason;
            }
            for (int i = 0; i < s_NoReasonSentences.Length; i++)
            {
                if (string.Equals(reason, s_NoReasonSentences[i], StringComparison.Ordinal))
                {
                    code = "-";
                    return JoinDisconnectClass.NoReason;
                }
            }
            // Any reason starting with this prefix counts as no reason.
            if (reason.StartsWith(CouldNotStartPrefix, StringComparison.Ordinal))
            {
                code = "-";
                return JoinDisconnectClass.NoReason;
            }
            if (reason == "ticket_used" ||
                reason == "ticket_expired")
            {
                code = reason;
                return JoinDisconnectClass.TicketStale;
            }
            // The transient reasons below get fixed codes, so GiveUp reports a short code instead
            // of the sentence.
            if (reason == "This player is already connected.")
            {
                code = "already_connected";
                return JoinDisconnectClass.Transient;
            }
            if (reason == "This player is already connecting.")
            {
                code = "already_connecting";
                return JoinDisconnectClass.Transient;
            }
            if (reason == "The match has ended and the server is returning to the lobby. Please try again in a moment.")
            {
                code = "returning_to_lobby";
                return JoinDisconnectClass.Transient;
            }
            if (reason == "This player token is already in use by another client.")
            {
                code = "token_in_use";
                return JoinDisconnectClass.Transient;
            }
            // Final reasons give up immediately through the default branch.
            if (reason == "Removed by the server.")
            {
                code = "removed";
                return JoinDisconnectClass.Final;
            }
            if (reason == "Invalid connection data.")
            {
                code = "invalid";
                return JoinDisconnectClass.Final;
            }
            // Unknown reasons keep their text as the code only when it looks like a wire code.
            // Example: "server_full" is kept, while "Server full." becomes "unknown".
            code = IsWireCode(reason) ? reason : "unknown";
            return JoinDisconnectClass.Final;
        }

        static bool IsWireCode(string reason)
        {
            // Accepts at most 64 characters of lowercase ASCII letters, digits and underscore.
            if (reason.Length > 64) return false;
            for (int i = 0; i < reason.Length; i++)
            {
                char c = reason[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Closes that belong to the match session itself, not to a join attempt.</summary>
        internal static bool IsSessionReason(string reason)
        {
            return reason == "match_over" ||
                   reason == "requeued" ||
                   reason == "banned";
        }

        // Display/log helpers for the host.
        internal static string TicketLogId(string ticket)
        {
            byte[] bytes;
            // Decoding fails, or yields too few bytes, and the log shows "-".
            if (!Base64Codec.TryDecodeUrl(ticket, ConnectionPayload.MaxTicketLength, out bytes)) return "-";
            try
            {
                // Needs 18 bytes because the Guid is read from offset 2; only its first 8 hex
                // digits are logged.
                return bytes.Length >= 18
                    ? GuidCodec.Read(bytes, 2).ToString("N").Substring(0, 8)
                    : "-";
            }
            finally
            {
                // The decoded bytes are zeroed before returning.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        internal static string MatchLogId(Guid matchId) => matchId.ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// Stateless wrapper over BackendClient for party bots, queueing, regions and latency upload;
    /// the delay function is injected.
    /// </summary>
    internal sealed class MatchmakingClient
    {
        public const int LatencyStaleRetries = 3;
        public const double LatencyStaleRetrySeconds = 1.5;
        public const string PartyBotsPath = "/v1/party/bots";
        public const string QueuePath = "/v1/queue";
        public const string RegionsPath = "/v1/regions";
        public const string LatencyPath = "/v1/me/latency";

        readonly BackendClient m_Client;
        readonly Func<double, Task> m_Delay;

        public MatchmakingClient(BackendClient client, Func<double, Task> delay)
        {
            m_Client = client ?? throw new ArgumentNullException(nameof(client));
            m_Delay = delay ?? throw new ArgumentNullException(nameof(delay));
        }

        public Task<ApiResult<PartyBot>> AddPartyBotAsync(string difficulty)
        {
            var request = new PartyBotRequest
            {
                Difficulty = BotDifficulties.IsKnown(difficulty) ? difficulty : "normal"
            };
            return m_Client.PostAsync<PartyBotRequest, PartyBot>(PartyBotsPath, request, null, RetryPolicy.Default);
        }

        public Task<ApiResult> RemovePartyBotAsync(Guid botId)
        {
            return m_Client.DeleteAsync($"{PartyBotsPath}/{botId:D}");
        }

        /// <summary>
        /// POST /queue with the backend's latency-stale repair protocol: repair exactly the
        /// accounts the 409 names, wait 1.5 s, retry the request, up to three times.
        /// Each attempt carries a new Idempotency-Key.
        /// </summary>
        public async Task<ApiResult<QueueTicketCreated>> QueueAsync(
            QueueRequest request,
            Func<IReadOnlyList<Guid>, Task> refreshLatency)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // An empty region is written back into the caller's request as "auto".
            if (string.IsNullOrEmpty(request.Region)) request.Region = "auto";

            int retry = 0;
            while (true)
            {
                // A new Idempotency-Key per attempt makes each retry a distinct request.
                ApiResult<QueueTicketCreated> result = await m_Client.PostAsync<QueueRequest, QueueTicketCreated>(
                    QueuePath,
                    request,
                    BackendClient.NewIdempotencyKey(),
                    RetryPolicy.Default);

                // At most four POSTs in all; after three repairs the last latency-stale result is
                // returned.
                if (!IsLatencyStale(result) || retry >= LatencyStaleRetries)
                    return result;

                // The delay starts before the refresh, so the 1.5 seconds overlap it and the pause
                // lasts the longer of the two.
                Task wait = m_Delay(LatencyStaleRetrySeconds);
                // Without a refresh callback the retry only waits.
                if (refreshLatency != null)
                    await refreshLatency(StaleAccounts(result.Error));
                await wait;
                retry++;
            }
        }

        public Task<ApiResult<QueueStatus>> GetQueueAsync()
        {
            return m_Client.GetAsync<QueueStatus>(QueuePath, RetryPolicy.Default);
        }

        public Task<ApiResult> CancelQueueAsync()
        {
            return m_Client.DeleteAsync(QueuePath);
        }

        public Task<ApiResult<RegionsResponse>> GetRegionsAsync()
        {
            return m_Client.GetAsync<RegionsResponse>(RegionsPath, RetryPolicy.Default);
        }

        public Task<ApiResult> UploadLatencyAsync(LatencyReport report)
        {
            // A null report is uploaded as an empty LatencyReport.
            return m_Client.PutAsync(LatencyPath, report ?? new LatencyReport());
        }

        public static bool IsLatencyStale(ApiResult result)
        {
            return result != null
                   && result.Status == 409
                   && result.Error != null
                   && result.Error.Code == "latency_stale";
        }

        /// <summary>The stale accounts exactly as the backend names them (details.accountIds).</summary>
        public static IReadOnlyList<Guid> StaleAccounts(ApiError error)
        {
            // Missing error, details or account list yields an empty list.
            return error != null && error.Details != null && error.Details.AccountIds != null
                ? (IReadOnlyList<Guid>)error.Details.AccountIds
                : Array.Empty<Guid>();
        }
    }
}
