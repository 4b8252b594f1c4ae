using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Join;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Host-side admission for every joining client: checks the in-band join <see cref="ConnectionPayload"/>,
    /// authenticates the join through the active <see cref="IJoinAuthenticator"/> (dev-token vs ticket),
    /// classifies the connection as a first join, a reconnection or a takeover, and — on approval — reserves the
    /// slot until the client finishes connecting. All decisions flow through the pure <see cref="Evaluate"/>, so
    /// admission policy is unit-testable without a Netcode session.
    /// </summary>
    public sealed class ConnectionApprovalHandler
    {
        public const string ReasonInvalidPayload = "Invalid connection data.";
        public const string ReasonInvalidName = "Invalid player name.";
        public const string ReasonInvalidToken = "Invalid player token.";
        public const string ReasonVersionMismatchFormat = "Version mismatch: server v{0}, client v{1}. Please update the game.";
        /// <summary>Argument: maxPlayers (the cap that was hit).</summary>
        public const string ReasonServerFullFormat = "Server is full ({0}/{0}).";
        public const string ReasonMatchInProgress = "A match is in progress. Please try again after it ends.";
        /// <summary>The joiner's token already belongs to a connected player during a match.</summary>
        public const string ReasonAlreadyConnected = "This player is already connected.";
        /// <summary>The joiner's token is already held by a different client that is still connecting.</summary>
        public const string ReasonAlreadyConnecting = "This player is already connecting.";
        public const string ReasonReturningToLobby = "The match has ended and the server is returning to the lobby. Please try again in a moment.";
        /// <summary>The joiner's token is already in use by another client outside a match.</summary>
        public const string ReasonTokenInUse = "This player token is already in use by another client.";
        public const string ReasonSyncTimeout = "Connection timed out while synchronizing with the server.";
        /// <summary>Sent to a joiner whose token is blocked.</summary>
        public const string ReasonRemoved = "Removed by the server.";

        private const string LogCategory = "Net";
        private const string TicketKind = "ticket";

        private readonly PlayerSessionRegistry m_Registry;
        private readonly Dictionary<ulong, PendingConnection> m_Pending = new();
        private readonly List<ulong> m_Scratch = new();
        private IJoinAuthenticator m_Authenticator = new DevTokenAuthenticator();

        public ConnectionApprovalHandler(PlayerSessionRegistry registry, int protocolVersion, float reconnectWindowSeconds)
        {
            m_Registry = registry ?? throw new ArgumentNullException(nameof(registry));
            ProtocolVersion = protocolVersion;
            ReconnectWindowSeconds = reconnectWindowSeconds;
        }

        public int ProtocolVersion { get; }

        public float ReconnectWindowSeconds { get; set; }

        /// <summary>
        /// Whether an incumbent connection is *stale* — the host is no longer hearing from it (see
        /// <see cref="ConnectionHeartbeats"/>). When unset, no connection counts as stale and only the
        /// transport's own disconnect detection applies. Staleness is what lets a returning player take over a
        /// connection the host has not yet noticed is dead.
        /// </summary>
        public Func<ulong, bool> IsConnectionStale { get; set; }

        /// <summary>
        /// Consulted with the hash of a joiner's token on every authenticated join; true while that token is
        /// blocked.
        /// </summary>
        public Func<string, bool> IsTokenBlocked { get; set; }

        /// <summary>The seam that turns a <see cref="ConnectionPayload"/> into a verdict. The host installs the ticket authenticator; tests and the dev host keep the dev-token one.</summary>
        public IJoinAuthenticator Authenticator
        {
            get => m_Authenticator;
            set => m_Authenticator = value ?? new DevTokenAuthenticator();
        }

        /// <summary>
        /// Whether the match this host seats has already ended. Consulted when the authenticator uses wire
        /// reasons; a joiner arriving then is refused with the "match_over" reason.
        /// </summary>
        public Func<bool> IsMatchOver { get; set; }

        /// <summary>
        /// Whether the host is stepping back to the lobby after the current match. Consulted for a join refused
        /// mid-match when the authenticator does not use wire reasons.
        /// </summary>
        public Func<bool> IsReturningToLobby { get; set; }

        /// <summary>Connections approved (or reconnected to) but not yet finished connecting; they hold their slot.</summary>
        public int PendingCount => m_Pending.Count;

        /// <summary>Pending <em>new-player</em> approvals, which count against <c>maxPlayers</c>.</summary>
        public int PendingNewPlayerCount
        {
            get
            {
                var count = 0;
                foreach (var pending in m_Pending.Values)
                {
                    var decision = pending.Decision;
                    if (decision.Outcome != ApprovalOutcome.NewPlayer)
                    {
                        continue;
                    }

                    // A takeover's target is already counted by its registered session.
                    if (decision.ReplacesConnection && IsRegistered(decision.ReconnectSession))
                    {
                        continue;
                    }

                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Whether a pending connection is waiting to take over <paramref name="session"/>.
        /// </summary>
        public bool HasPendingTakeoverOf(PlayerSession session)
        {
            if (session == null)
            {
                return false;
            }

            foreach (var pending in m_Pending.Values)
            {
                var decision = pending.Decision;
                if (decision.ReplacesConnection && ReferenceEquals(decision.ReconnectSession, session))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the connection pending for <paramref name="clientId"/> replaces someone else's connection,
        /// and if so how that should be resolved at completion. <paramref name="pending"/> is out-valued so a
        /// caller can inspect the pending decision without re-walking the pending table.
        /// </summary>
        public TakeoverCheck CheckTakeover(ulong clientId, out ApprovalDecision pending)
        {
            if (!TryGetPending(clientId, out pending) || !pending.ReplacesConnection)
            {
                return TakeoverCheck.None;
            }

            var target = pending.ReconnectSession;
            // The incumbent already let go (or was reset out of the registry): an ordinary first join.
            if (!target.Connected || !m_Registry.TryGetByClient(target.ClientId, out var held) || !ReferenceEquals(held, target))
            {
                return TakeoverCheck.None;
            }

            // Only a connection the host has stopped hearing from may be replaced.
            if (!IsStale(target.ClientId))
            {
                return TakeoverCheck.RefuseActive;
            }

            // A new-player takeover is only valid while its target is still in the lobby.
            if (pending.Outcome == ApprovalOutcome.NewPlayer && target.State != SessionState.Lobby)
            {
                return TakeoverCheck.RefuseInMatch;
            }

            return TakeoverCheck.Replace;
        }

        /// <summary>
        /// Admission policy. Pure: it consults only registry state and the supplied match phase, and never
        /// mutates the registry. First-join approvals are *not* reserved here — call <see cref="Reserve"/> when
        /// the host actually approves the request.
        /// </summary>
        public ApprovalDecision Evaluate(byte[] payloadBytes, ulong clientId, int connectedCount, int maxPlayers,
            bool isMatchInProgress, double now)
        {
            if (!ConnectionPayload.TryFromBytes(payloadBytes, out var payload))
            {
                return ApprovalDecision.Reject(clientId, ReasonInvalidPayload);
            }

            return EvaluatePayload(payload, clientId, connectedCount, maxPlayers, isMatchInProgress, now);
        }

        /// <summary>
        /// <see cref="Evaluate(byte[],ulong,int,int,bool,double)"/>, but over an already-decoded payload.
        /// </summary>
        public ApprovalDecision EvaluatePayload(ConnectionPayload payload, ulong clientId, int connectedCount,
            int maxPlayers, bool isMatchInProgress, double now)
        {
            if (payload == null)
            {
                return ApprovalDecision.Reject(clientId, ReasonInvalidPayload);
            }

            if (payload.protocolVersion != ProtocolVersion)
            {
                var vReason = string.Format(CultureInfo.InvariantCulture, ReasonVersionMismatchFormat,
                    ProtocolVersion, payload.protocolVersion);
                return ApprovalDecision.Reject(clientId, vReason, payload);
            }

            // ---- authentication: turns the joiner's wire payload into who they are -----

            var authentication = Authenticator.Authenticate(payload);
            // An Ok verdict without an identity is treated as a malformed payload, since nothing
            // can be seated without a token.
            if (!authentication.Ok || authentication.Identity == null)
            {
                return ApprovalDecision.Reject(clientId, authentication.Ok ? ReasonInvalidPayload : authentication.Reason,
                    payload, null, authentication.TicketLogId);
            }

            var identity = authentication.Identity;
            var token = identity.Token;
            var ticketAuth = Authenticator.UsesWireReasons;

            // Blocked check early, so a blocked player with a held disconnected session never reconnects.
            if (IsBlocked(token))
            {
                return Reject(clientId, ReasonRemoved, payload, identity);
            }

            if (ticketAuth && IsOver())
            {
                return Reject(clientId, "match_over", payload, identity);
            }

            // Must precede the registry checks: a concurrent join with the same token has no
            // registered session yet, so it would otherwise pass as a first join and both would
            // register.
            if (TryGetPendingOutcome(token, clientId, out var pendingOutcome))
            {
                // The token is already held by a different client that is still connecting.
                var reason = pendingOutcome == ApprovalOutcome.NewPlayer && !isMatchInProgress
                    ? ReasonTokenInUse
                    : ReasonAlreadyConnecting;
                return Reject(clientId, reason, payload, identity);
            }

            // Ambiguous token: more than one session already uses this token. Refuse rather than guessing which
            // player is actually present.
            if (m_Registry.IsTokenAmbiguous(token))
            {
                return Reject(clientId, isMatchInProgress ? ReasonAlreadyConnected : ReasonTokenInUse, payload, identity);
            }

            if (m_Registry.TryGetByToken(token, out var existing))
            {
                // A held, disconnected session within the window is resumed before any phase or
                // capacity check, so a reconnecting player is never refused as full or mid-match.
                if (existing.CanReconnect(now, ReconnectWindowSeconds))
                {
                    return new ApprovalDecision(ApprovalOutcome.Reconnection, clientId, string.Empty, payload, existing, false, identity);
                }

                if (ticketAuth && isMatchInProgress)
                {
                    if (existing.State == SessionState.Eliminated || existing.State == SessionState.Spectating)
                    {
                        return Reject(clientId, "eliminated", payload, identity);
                    }
                }

                if (existing.Connected)
                {
                    // The seat's connection has gone quiet: the returning player takes it over — as a
                    // reconnection while alive in a match, as a new player in the lobby.
                    if (isMatchInProgress && existing.State == SessionState.InMatchAlive && IsStale(existing.ClientId))
                    {
                        return new ApprovalDecision(ApprovalOutcome.Reconnection, clientId, string.Empty, payload, existing, true, identity);
                    }

                    // Bots are excluded because their seats have no peer that heard-from tracking
                    // could clear.
                    if (!isMatchInProgress
                        && existing.State == SessionState.Lobby
                        && !existing.IsBot
                        && IsStale(existing.ClientId))
                    {
                        return new ApprovalDecision(ApprovalOutcome.NewPlayer, clientId, string.Empty, payload, existing, true, identity);
                    }

                    return Reject(clientId, isMatchInProgress ? ReasonAlreadyConnected : ReasonTokenInUse, payload, identity);
                }
            }

            // Reached by a fresh token, or by a known token whose session is neither connected nor
            // reconnectable.
            if (isMatchInProgress)
            {
                return Reject(clientId, !ticketAuth && IsReturning() ? ReasonReturningToLobby : ReasonMatchInProgress, payload, identity);
            }

            // First join.
            if (connectedCount >= maxPlayers)
            {
                // maxPlayers fills both placeholders: 8 gives "Server is full (8/8).".
                var fullReason = string.Format(CultureInfo.InvariantCulture, ReasonServerFullFormat, maxPlayers);
                return Reject(clientId, fullReason, payload, identity);
            }

            return new ApprovalDecision(ApprovalOutcome.NewPlayer, clientId, string.Empty, payload, null, false, identity);
        }

        /// <summary>
        /// Thin adapter from Netcode's callback shape to <see cref="Evaluate"/>: fills in <c>response</c> and
        /// reserves slots. The host's own connection is admitted with a fallback identity if its payload is
        /// rejected, unless the authenticator uses wire reasons.
        /// </summary>
        public ApprovalDecision Process(NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response, int maxPlayers, bool isMatchInProgress, double now)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            var clientId = request.ClientNetworkId;
            // Pending first joins hold their slot before registering, so they are added to the
            // registered count.
            var connectedCount = m_Registry.Count + PendingNewPlayerCount;
            var decision = Evaluate(request.Payload, clientId, connectedCount, maxPlayers, isMatchInProgress, now);

            // Fallback: the host's own connection is admitted even if its payload were somehow invalid. Hosts
            // whose authenticator uses wire reasons are exempt: they are admitted like any other client.
            if (!decision.Approved && clientId == NetworkManager.ServerClientId && !m_Authenticator.UsesWireReasons)
            {
                GqLog.Warn(LogCategory, $"Host payload rejected ({decision.Reason}); admitting the host with a fallback identity.");
                // A fresh token is minted, so the fallback host can never collide with an existing
                // session.
                var hostPayload = new ConnectionPayload(ProtocolVersion, decision.Payload?.playerName ?? "Host",
                    ConnectionPayload.NewToken());
                decision = new ApprovalDecision(ApprovalOutcome.NewPlayer, clientId, string.Empty, hostPayload, null,
                    false, JoinIdentity.Dev(hostPayload.playerToken, hostPayload.playerName));
            }

            if (decision.Approved)
            {
                Reserve(decision, now);
                m_Authenticator.OnApproved(decision.Identity);
            }
            else if (string.Equals(m_Authenticator.Kind, TicketKind, StringComparison.Ordinal))
            {
                GqLog.Info(LogCategory, $"Client {clientId} rejected: {decision.Reason} ticket={decision.TicketLogId}");
            }
            else
            {
                GqLog.Info(LogCategory, $"Client {clientId} rejected: {decision.Reason}");
            }

            response.Approved = decision.Approved;
            // The game spawns its own objects; Netcode is told to create no player object and to
            // finish approval synchronously.
            response.CreatePlayerObject = false;
            response.PlayerPrefabHash = null;
            response.Position = null;
            response.Rotation = null;
            response.Reason = decision.Approved ? string.Empty : decision.Reason;
            response.Pending = false;
            return decision;
        }

        /// <summary>
        /// Records an approved connection against its admitted <c>clientId</c>, marking it as having claimed its
        /// capacity slot until <see cref="TryCompleteConnection"/> or <see cref="CancelPending"/> resolves it.
        /// </summary>
        public void Reserve(ApprovalDecision decision, double now)
        {
            if (!decision.Approved)
            {
                throw new ArgumentException("Only approved decisions can be reserved.", nameof(decision));
            }

            // Keyed by client id: a second approval for a reused id overwrites the earlier
            // reservation.
            m_Pending[decision.ClientId] = new PendingConnection(decision, now);
        }

        /// <summary>
        /// Converts a pending reservation into either a rebound <see cref="PlayerSession"/> or a newly
        /// <see cref="PlayerSessionRegistry.Register">registered</see> one.
        /// Returns false when no reservation exists for <paramref name="clientId"/> (it was cancelled or already completed).
        /// </summary>
        public bool TryCompleteConnection(ulong clientId, out PlayerSession session, out bool reconnected,
            out ulong previousClientId)
        {
            session = null;
            reconnected = false;
            previousClientId = clientId;

            if (!m_Pending.TryGetValue(clientId, out var pending))
            {
                return false;
            }

            // Removed before any registry change, so a failed rebind falls through to registration
            // and never leaves the reservation behind.
            m_Pending.Remove(clientId);

            var decision = pending.Decision;

            if (decision.Outcome == ApprovalOutcome.Reconnection && decision.ReconnectSession != null)
            {
                // A takeover first lets go of the stale incumbent connection.
                if (decision.ReplacesConnection && decision.ReconnectSession.Connected)
                {
                    // Disconnect time is the approval time, the last moment the incumbent was seen
                    // as live by this flow.
                    m_Registry.MarkDisconnected(decision.ReconnectSession.ClientId, pending.ApprovedAt);
                }

                // Captured before Rebind, which moves the session onto the new client id.
                var fromClientId = decision.ReconnectSession.ClientId;
                if (m_Registry.Rebind(decision.ReconnectSession, clientId))
                {
                    session = decision.ReconnectSession;
                    reconnected = true;
                    previousClientId = fromClientId;
                    return true;
                }
            }

            // Also reached by a reconnection whose Rebind failed; that case simply registers a new
            // session below.
            if (decision.Outcome == ApprovalOutcome.NewPlayer && decision.ReplacesConnection)
            {
                // A lobby takeover drops the stale session so the newcomer registers in its place.
                var target = decision.ReconnectSession;
                // Removed only if the registry still maps the token to this exact session and it
                // is still in the lobby, mirroring CheckTakeover.
                if (m_Registry.TryGetByToken(target.Token, out var registered)
                    && ReferenceEquals(registered, target)
                    && target.State == SessionState.Lobby)
                {
                    m_Registry.Remove(target);
                }
            }

            // Falls back to a dev identity built from the payload for decisions made without one.
            var identity = decision.Identity ?? JoinIdentity.Dev(decision.Payload?.playerToken, decision.Payload?.playerName);
            session = m_Registry.Register(identity, clientId);
            return true;
        }

        /// <summary>
        /// Abandons a pending connection (for example when the remote client disconnects mid-handshake) and
        /// releases the capacity slot it was holding. Returns false when the client id is not pending.
        /// </summary>
        public bool CancelPending(ulong clientId)
        {
            return m_Pending.Remove(clientId);
        }

        /// <summary>Cancels every pending reservation owned by <paramref name="accountId"/> and returns how many there were.</summary>
        public int CancelPendingForAccount(Guid accountId, List<ulong> cancelledClientIds)
        {
            // Guid.Empty would match every identity without an account, so it cancels nothing.
            if (accountId == Guid.Empty)
            {
                return 0;
            }

            // Keys are gathered first because a Dictionary cannot be modified while it is
            // enumerated.
            m_Scratch.Clear();
            foreach (var item in m_Pending)
            {
                var identity = item.Value.Decision.Identity;
                if (identity != null && identity.AccountId == accountId)
                {
                    m_Scratch.Add(item.Key);
                }
            }

            for (var i = 0; i < m_Scratch.Count; i++)
            {
                m_Pending.Remove(m_Scratch[i]);
                cancelledClientIds?.Add(m_Scratch[i]);
            }

            return m_Scratch.Count;
        }

        /// <summary>True and the recorded decision when <paramref name="clientId"/> still holds a capacity reservation.</summary>
        public bool TryGetPending(ulong clientId, out ApprovalDecision decision)
        {
            if (m_Pending.TryGetValue(clientId, out var pending))
            {
                decision = pending.Decision;
                return true;
            }

            decision = default;
            return false;
        }

        /// <summary>
        /// Removes reservations that can no longer be trusted to complete. A still-connecting client gets the
        /// longer of the two timeouts and is then reported as stalled; otherwise the reservation is abandoned
        /// after the connect timeout. The optional lists receive stalled and expired client ids.
        /// </summary>
        public int ExpirePending(double now, double connectTimeoutSeconds, double syncTimeoutSeconds,
            Func<ulong, bool> isStillConnecting, List<ulong> stalledClients = null, List<ulong> expiredClients = null)
        {
            // The sync timeout only extends the deadline when it exceeds the connect timeout; with
            // sync 10 and connect 15 both paths expire at 15 s.
            var deadline = Math.Max(connectTimeoutSeconds, syncTimeoutSeconds);
            m_Scratch.Clear();

            foreach (var pair in m_Pending)
            {
                var elapsed = now - pair.Value.ApprovedAt;
                // Everything within the connect timeout is kept regardless of connection state.
                if (elapsed <= connectTimeoutSeconds)
                {
                    continue;
                }

                // A null callback counts as not connecting, so every reservation then expires at
                // the connect timeout.
                if (isStillConnecting?.Invoke(pair.Key) != true)
                {
                    m_Scratch.Add(pair.Key);
                    GqLog.Warn(LogCategory, $"Client {pair.Key} approval expired before it finished connecting.");
                    continue;
                }

                // Between the two timeouts a still-connecting client is kept; it is dropped and
                // reported as stalled only past the larger one.
                if (elapsed > deadline)
                {
                    m_Scratch.Add(pair.Key);
                    stalledClients?.Add(pair.Key);
                    GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Client {0} was approved {1:0} s ago but never finished synchronizing; dropping its reservation.",
                        pair.Key, elapsed));
                }
            }

            for (var i = 0; i < m_Scratch.Count; i++)
            {
                m_Pending.Remove(m_Scratch[i]);
                // Both expired and stalled ids go to expiredClients; stalled ones appear in both
                // lists.
                expiredClients?.Add(m_Scratch[i]);
            }

            return m_Scratch.Count;
        }

        public void ClearPending()
        {
            m_Pending.Clear();
        }

        /// <summary>
        /// Non-blank, printable-ASCII-only token at most 64 chars.
        /// </summary>
        public static bool IsValidToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token) || token.Length > ConnectionPayload.MaxTokenLength)
            {
                return false;
            }

            for (var i = 0; i < token.Length; i++)
            {
                var c = token[i];
                // Rejects space, control characters and everything above '~', which includes all
                // non-ASCII text.
                if (c <= ' ' || c > '~')
                {
                    return false;
                }
            }

            return true;
        }

        private bool TryGetPendingOutcome(string token, ulong clientId, out ApprovalOutcome outcome)
        {
            foreach (var pair in m_Pending)
            {
                // The joiner's own earlier reservation (a reused id) is not counted as a competing
                // holder.
                if (pair.Key == clientId)
                {
                    continue;
                }

                var decision = pair.Value.Decision;
                // Falls back to the payload token for decisions stored without an identity.
                var pendingToken = decision.Identity != null ? decision.Identity.Token : decision.Payload?.playerToken;
                if (pendingToken != null && string.Equals(pendingToken, token, StringComparison.Ordinal))
                {
                    outcome = decision.Outcome;
                    return true;
                }
            }

            outcome = ApprovalOutcome.Rejected;
            return false;
        }

        /// <summary>Reject helper that carries the identity's ticket log id into the refusal log line.</summary>
        private static ApprovalDecision Reject(ulong clientId, string reason, ConnectionPayload payload, JoinIdentity identity)
        {
            // Only called after authentication succeeded, so identity is non-null here.
            return ApprovalDecision.Reject(clientId, reason, payload, identity, identity.TicketLogId);
        }

        private bool IsOver()
        {
            // Read once into a local so the null check and the call see the same delegate.
            var f = IsMatchOver;
            if (f == null)
            {
                return false;
            }

            try
            {
                // A throwing callback is logged and read as "not over", so admission continues
                // rather than failing the approval callback.
                return f();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        private bool IsReturning()
        {
            var f = IsReturningToLobby;
            if (f == null)
            {
                return false;
            }

            try
            {
                return f();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        private bool IsBlocked(string token)
        {
            var f = IsTokenBlocked;
            if (f == null)
            {
                return false;
            }

            try
            {
                // The callback receives the token's hash, never the raw token.
                return f(SessionKeys.Hash(token));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Whether a connection the host has stopped hearing from may be handed off. Fail-safe: absent the
        /// staleness signal, or if it throws, the connection is <i>not</i> stale.
        /// </summary>
        private bool IsStale(ulong clientId)
        {
            var f = IsConnectionStale;
            if (f == null)
            {
                return false;
            }

            try
            {
                // Any failure denies takeover; a live player is never displaced because the signal
                // broke.
                return f(clientId);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        private bool IsRegistered(PlayerSession session)
        {
            // Registered means the registry still maps the session's client id to this very
            // object.
            return session != null && m_Registry.TryGetByClient(session.ClientId, out var current)
                && ReferenceEquals(current, session);
        }

        private readonly struct PendingConnection
        {
            public PendingConnection(ApprovalDecision decision, double approvedAt)
            {
                Decision = decision;
                ApprovedAt = approvedAt;
            }

            public ApprovalDecision Decision { get; }

            public double ApprovedAt { get; }
        }
    }
}
