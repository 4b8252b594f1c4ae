/*
 * PlayerSession holds one player's identity (token, client id, name, account, team, bot data) and
 * whether it is connected. PlayerSessionRegistry is the host's store of sessions, kept in three
 * indexes: a list in registration order, a map by token and a map by Netcode client id. The three
 * registration paths (a verified JoinIdentity, a raw token with a requested name, and bots) all
 * fill every index and raise SessionAdded. MarkDisconnected leaves a session in place so that
 * Rebind can move it to a new client id, and Remove takes it out of each index. A token shown
 * again while its holder is live is given a derived token, and its base stays marked ambiguous
 * until nothing uses it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Security;
using QuasaVik.Contracts.Rules;
using QuasaVik.Networking.Join;
using UnityEngine;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Identity and liveness state kept by the host. The optional token remains the reconnect
    /// identifier.
    /// </summary>
    public sealed class PlayerSession
    {
        /// <summary>
        /// The hash and log id are derived only in the Token setter, so they always match the
        /// current token.
        /// </summary>
        private string m_Token;
        private string m_TokenHash;
        private string m_LogId;

        public PlayerSession(string token, ulong clientId, string name)
        {
            // Assigning through the property runs the setter, so the hash and log id exist from
            // construction.
            Token = token ?? throw new ArgumentNullException(nameof(token));
            ClientId = clientId;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Connected = true;
            // Positive infinity means the session has not disconnected; Rebind restores it.
            DisconnectedAt = double.PositiveInfinity;
            State = SessionState.Lobby;
        }

        public string Token
        {
            get => m_Token;
            // Internal, so only this assembly can swap a session's identity; each assignment
            // recomputes both derived values.
            internal set
            {
                m_Token = value;
                // One-way digest only: no identity leaves the host through logs or control traffic.
                m_TokenHash = SessionKeys.Hash(value);
                m_LogId = SessionKeys.LogId(value);
            }
        }

        // Digest and log id are computed once when the token is set.
        public string LogId => m_LogId;

        public string TokenHash => m_TokenHash;

        /// <summary>
        /// Bots take ids from a reserved range, and Rebind replaces this on reconnect.
        /// </summary>
        public ulong ClientId { get; internal set; }
        public string Name { get; internal set; }
        public bool Connected { get; internal set; }
        public double DisconnectedAt { get; internal set; }
        /// <summary>
        /// New sessions start in Lobby. The registry only reads this value, in CanReconnect and
        /// CollectStaleLobbySessions.
        /// </summary>
        public SessionState State { get; set; }
        public int Kills { get; set; }

        /// <summary>0 means FFA; 1/2 are host-controlled Coop roster assignments.</summary>
        public int Team { get; set; }

        /// <summary>False means FFA or a display-only Coop raw fallback assignment.</summary>
        public bool TeamFromRoster { get; set; }

        /// <summary>Persistent account identity; never comes from a client-supplied name.</summary>
        public Guid AccountId { get; internal set; }

        /// <summary>
        /// Guid.Empty for sessions made by the string Register overload, which sets no party.
        /// </summary>
        public Guid PartyId { get; internal set; }

        /// <summary>Host policy reason after an admission decision has been made.</summary>
        public string KickReason { get; internal set; }

        /// <summary>True for a host-spawned AI player.</summary>
        public bool IsBot { get; internal set; }

        /// <summary>The persisted bot account id. Empty for a bot without a stored account.</summary>
        public Guid BotId { get; internal set; }

        /// <summary>Difficulty id from the BotDifficulties roster (unknown -> normal).</summary>
        public string BotDifficulty { get; internal set; }

        /// <summary>
        /// Teams assigned by the roster survive a reset; only FFA and fallback teams return to 0.
        /// </summary>
        public void ResetTeam()
        {
            if (!TeamFromRoster) Team = 0;
        }

        /// <summary>
        /// Only a disconnected session that was alive in a match can reclaim its slot. Disconnected
        /// at 100 with a 30 s window gives true at 130 (inclusive) and false at 130.1.
        /// </summary>
        public bool CanReconnect(double now, float reconnectWindowSeconds) =>
            !Connected && State == SessionState.InMatchAlive &&
            now - DisconnectedAt <= reconnectWindowSeconds;

        public override string ToString() =>
            $"{Name} ({(IsBot ? "bot" : "client")} {ClientId}, {State}, {(Connected ? "connected" : "disconnected")})";
    }

    /// <summary>
    /// Authoritative session registry. One visible match slot maps to one persistent identity.
    /// </summary>
    public sealed class PlayerSessionRegistry
    {
        private const string LogCategory = "Net";
        private const string BotTokenPrefix = "bot:";
        /// <summary>
        /// Bot client ids are always base + (offset mod range), so they stay inside the reserved
        /// block.
        /// </summary>
        private const ulong BotClientIdBase = BotClientIds.First;
        private const ulong BotClientIdRange = BotClientIds.Count;

        /// <summary>
        /// Registration order; All exposes this list read-only, and every scan here walks it by
        /// index.
        /// </summary>
        private readonly List<PlayerSession> m_Sessions = new List<PlayerSession>();
        /// <summary>
        /// Ordinal, so tokens differing only in letter case are separate identities.
        /// </summary>
        private readonly Dictionary<string, PlayerSession> m_ByToken =
            new Dictionary<string, PlayerSession>(StringComparer.Ordinal);
        private readonly Dictionary<ulong, PlayerSession> m_ByClient =
            new Dictionary<ulong, PlayerSession>();
        /// <summary>
        /// Base tokens that were presented again while their holder was connected.
        /// </summary>
        private readonly HashSet<string> m_AmbiguousTokens = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Raised each time a fallback name is made and reset only by Clear, so fallback numbers
        /// are not reused.
        /// </summary>
        private int m_NextFallbackNumber = 1;
        /// <summary>
        /// Grows on each attempt and wraps through the modulo in NextBotClientId.
        /// </summary>
        private ulong m_NextBotOffset;
        /// <summary>
        /// Passed to BotNames.Pick so that replacement names for successive bots can differ.
        /// </summary>
        private int m_BotsRegistered;

        public static PlayerSessionRegistry Instance { get; internal set; }

        public event Action<PlayerSession> SessionAdded;
        public event Action<PlayerSession> SessionRemoved;
        public event Action<PlayerSession, ulong> SessionReconnected;

        public IReadOnlyList<PlayerSession> All => m_Sessions;
        /// <summary>
        /// Lazy: each enumeration reads the list as it is at that moment.
        /// </summary>
        public IEnumerable<PlayerSession> Connected
        {
            get
            {
                for (int i = 0; i < m_Sessions.Count; i++)
                {
                    if (m_Sessions[i].Connected) yield return m_Sessions[i];
                }
            }
        }
        public int Count => m_Sessions.Count;
        public int ConnectedCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < m_Sessions.Count; i++)
                    if (m_Sessions[i].Connected) count++;
                return count;
            }
        }
        /// <summary>Connected humans only, excluding host-created bot sessions.</summary>
        public int ConnectedHumanCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < m_Sessions.Count; i++)
                    if (m_Sessions[i].Connected && !m_Sessions[i].IsBot) count++;
                return count;
            }
        }

        public bool TryGetByClient(ulong clientId, out PlayerSession session) =>
            m_ByClient.TryGetValue(clientId, out session);

        /// <summary>
        /// Finds the session whose token is the account id in "N" form (32 hex digits, no hyphens)
        /// and whose AccountId matches. Guid.Empty is never found.
        /// </summary>
        public bool TryGetByAccount(System.Guid accountId, out PlayerSession session)
        {
            session = null;
            if (accountId == System.Guid.Empty) return false;
            if (m_ByToken.TryGetValue(accountId.ToString("N"), out PlayerSession candidate) &&
                candidate.AccountId == accountId)
            {
                session = candidate;
                return true;
            }
            return false;
        }

        /// <summary>Register a session whose identity was verified and transactionally reserved.</summary>
        public PlayerSession Register(JoinIdentity identity, ulong clientId)
        {
            // An identity without ExactName goes through the string overload, which sanitises the
            // name and may rename it or derive a token.
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (!identity.ExactName) return Register(identity.Token, clientId, identity.Name);

            // Unlike the string overload, this path never renames or derives: a live client id, a
            // missing token, an invalid name, a live holder of the account, or a taken name all
            // throw before anything is changed.
            if (m_ByClient.TryGetValue(clientId, out PlayerSession sameClient) && sameClient.Connected)
            {
                throw new InvalidOperationException(
                    $"Client {clientId} already has a connected session ({sameClient.Name}).");
            }
            if (string.IsNullOrEmpty(identity.Token) || !PlayerNameRules.IsValid(identity.Name))
            {
                throw new InvalidOperationException(
                    $"Client {clientId} has an incomplete roster identity.");
            }

            // A disconnected holder of the same token is replaced, and it is excluded from the
            // name check so that a player's own old session does not block its name.
            m_ByToken.TryGetValue(identity.Token, out PlayerSession duplicateAccount);
            if (duplicateAccount != null && duplicateAccount.Connected)
            {
                throw new InvalidOperationException(
                    $"Client {clientId}: the account already has a connected session " +
                    $"({duplicateAccount.Name}).");
            }
            // Case-insensitive, and it also counts bots and disconnected sessions.
            if (IsNameTaken(identity.Name, duplicateAccount))
                throw new InvalidOperationException(
                    $"Client {clientId}: roster name '{identity.Name}' is already taken.");

            // Removing the old session raises SessionRemoved before the new session's
            // SessionAdded.
            if (duplicateAccount != null) Remove(duplicateAccount);
            // Drops a client-id entry that points to a disconnected session; that session stays in
            // the list and the token map.
            m_ByClient.Remove(clientId);
            var created = new PlayerSession(identity.Token, clientId, identity.Name)
            {
                AccountId = identity.AccountId,
                PartyId = identity.PartyId,
                Team = identity.Team,
                TeamFromRoster = identity.TeamFromRoster
            };
            m_Sessions.Add(created);
            // The account token is the reconnect identity; the visible name remains display data.
            m_ByToken[identity.Token] = created;
            m_ByClient[clientId] = created;
            Raise(SessionAdded, created);
            return created;
        }

        public bool TryGetByToken(string token, out PlayerSession session)
        {
            session = null;
            return token != null && m_ByToken.TryGetValue(token, out session);
        }

        public bool IsTokenAmbiguous(string token) => token != null && m_AmbiguousTokens.Contains(token);

        public PlayerSession Register(string token, ulong clientId, string requestedName)
        {
            if (m_ByClient.TryGetValue(clientId, out PlayerSession sameClient) && sameClient.Connected)
            {
                throw new InvalidOperationException(
                    $"Client {clientId} already has a connected session ({sameClient.Name}).");
            }
            // An empty token is replaced with a new one, so every session is indexed by a
            // non-empty token.
            if (string.IsNullOrEmpty(token)) token = ConnectionPayload.NewToken();

            // A disconnected holder of the token is removed, which ends its chance to reconnect
            // under that token.
            if (m_ByToken.TryGetValue(token, out PlayerSession oldSession))
            {
                if (oldSession.Connected)
                {
                    // Granting another instance the same identity is never safe while the first is live.
                    m_AmbiguousTokens.Add(token);
                    // For example, if "abc" is live on client 3 and client 7 presents "abc",
                    // client 7 gets "abc#7", or "abc#7-2" if that is already taken.
                    token = MakeUniqueToken(token, clientId);
                }
                else Remove(oldSession);
            }

            m_ByClient.Remove(clientId);
            // CreateDisplayName is called without an exclusion, so the name is unique against
            // every remaining session.
            var created = new PlayerSession(token, clientId, CreateDisplayName(requestedName));
            m_Sessions.Add(created);
            m_ByToken[token] = created;
            m_ByClient[clientId] = created;
            Raise(SessionAdded, created);
            return created;
        }

        /// <summary>Register a host-spawned AI player with a reserved ClientId
        /// range, so bot entities can never collide with a real Netcode ClientId.</summary>
        public PlayerSession RegisterBot(string name, int team, Guid botId, string difficulty,
                                         Guid partyId)
        {
            ulong clientId = NextBotClientId();
            string chosen = name;
            // An invalid or taken name is replaced by BotNames.Pick; the warning is logged only
            // when a name was actually given.
            if (!PlayerNameRules.IsValid(name) || IsNameTaken(name))
            {
                chosen = BotNames.Pick(m_BotsRegistered, TakenNames());
                if (!string.IsNullOrEmpty(name))
                    GqLog.Warn(LogCategory, "Bot name '" + name + "' is taken or invalid; assigned '" + chosen + "'");
            }
            // Unknown difficulty ids become "normal".
            string diff = BotDifficulties.IsKnown(difficulty) ? difficulty : "normal";
            // Tokens look like "bot:" followed by the bot id in "N" form, or the client id when
            // the bot has no stored id.
            string token = BotTokenPrefix + (botId != Guid.Empty
                ? botId.ToString("N")
                : clientId.ToString(CultureInfo.InvariantCulture));
            var created = new PlayerSession(token, clientId, chosen)
            {
                IsBot = true,
                BotId = botId,
                BotDifficulty = diff,
                PartyId = partyId,
                Team = Math.Max(0, team),
                TeamFromRoster = team > 0
            };
            m_BotsRegistered++;
            m_Sessions.Add(created);
            m_ByToken[token] = created;
            m_ByClient[clientId] = created;
            Raise(SessionAdded, created);
            return created;
        }

        /// <summary>
        /// Only flips Connected and records the time; the session keeps its entries in all three
        /// indexes. An unknown or already disconnected id returns false, so a repeated call does
        /// not move the recorded time.
        /// </summary>
        public bool MarkDisconnected(ulong clientId, double now)
        {
            if (!m_ByClient.TryGetValue(clientId, out PlayerSession session) || !session.Connected)
                return false;
            session.Connected = false;
            session.DisconnectedAt = now;
            return true;
        }

        /// <summary>
        /// The session must be the registered holder of its token and disconnected. A connected
        /// session holding the new id blocks the rebind, while a disconnected one there is
        /// overwritten in the client map and left in the list and the token map.
        /// </summary>
        public bool Rebind(PlayerSession session, ulong newClientId)
        {
            if (session == null || !m_ByToken.TryGetValue(session.Token, out PlayerSession registered) ||
                !ReferenceEquals(registered, session) || session.Connected)
            {
                return false;
            }
            if (m_ByClient.TryGetValue(newClientId, out PlayerSession occupied) &&
                !ReferenceEquals(occupied, session) && occupied.Connected)
            {
                return false;
            }

            // The old id entry is removed only if it still points to this session; the old id is
            // then passed to SessionReconnected.
            ulong oldClientId = session.ClientId;
            if (m_ByClient.TryGetValue(oldClientId, out PlayerSession oldOwner) &&
                ReferenceEquals(oldOwner, session))
            {
                m_ByClient.Remove(oldClientId);
            }
            session.ClientId = newClientId;
            session.Connected = true;
            session.DisconnectedAt = double.PositiveInfinity;
            m_ByClient[newClientId] = session;
            Raise(SessionReconnected, session, oldClientId);
            return true;
        }

        public bool Remove(ulong clientId)
        {
            return m_ByClient.TryGetValue(clientId, out PlayerSession session) && Remove(session);
        }

        /// <summary>
        /// The session is taken out of the list first, and each map entry is removed only if it
        /// points to this session, so a token or id now owned by another session is kept.
        /// </summary>
        public bool Remove(PlayerSession session)
        {
            if (session == null || !m_Sessions.Remove(session)) return false;
            if (m_ByToken.TryGetValue(session.Token, out PlayerSession byToken) &&
                ReferenceEquals(byToken, session))
            {
                m_ByToken.Remove(session.Token);
            }
            if (m_ByClient.TryGetValue(session.ClientId, out PlayerSession byClient) &&
                ReferenceEquals(byClient, session))
            {
                m_ByClient.Remove(session.ClientId);
            }
            ForgetAmbiguityIfUnused(session.Token);
            Raise(SessionRemoved, session);
            return true;
        }

        /// <summary>
        /// Resets the counters too, so fallback names and bot ids start over; no SessionRemoved
        /// events are raised.
        /// </summary>
        public void Clear()
        {
            m_Sessions.Clear();
            m_ByToken.Clear();
            m_ByClient.Clear();
            m_AmbiguousTokens.Clear();
            m_NextFallbackNumber = 1;
            m_NextBotOffset = 0;
            m_BotsRegistered = 0;
        }

        /// <summary>Collect human connections that are still in Lobby. A delegate keeps the
        /// registry independent of Netcode.</summary>
        public int CollectStaleLobbySessions(Func<ulong, bool> isStale,
                                             System.Collections.Generic.List<PlayerSession> stale) =>
            CollectStaleLobbySessions(isStale, null, stale, out _);

        /// <summary>
        /// Collect stale Lobby sessions, leaving replacement candidates resident. Token ownership, name
        /// uniqueness and the (still Lobby) session state are untouched for held sessions.
        /// </summary>
        public int CollectStaleLobbySessions(Func<ulong, bool> isStale,
                                             Func<PlayerSession, bool> isBeingReplaced,
                                             System.Collections.Generic.List<PlayerSession> stale,
                                             out int held)
        {
            // Matching sessions are appended to the caller's list without clearing it and are not
            // removed here; the return value counts only those added in this call.
            held = 0;
            // A null predicate or list adds nothing and leaves held at 0.
            if (isStale == null || stale == null) return 0;
            int count = 0;
            for (int i = 0; i < m_Sessions.Count; i++)
            {
                PlayerSession session = m_Sessions[i];
                // Only connected human sessions still in Lobby are checked.
                if (!session.Connected || session.IsBot || session.State != SessionState.Lobby) continue;
                bool missingTransport;
                // A predicate that throws is logged and the session is treated as not stale, so an
                // error never removes a player.
                try { missingTransport = isStale(session.ClientId); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); missingTransport = false; }
                if (!missingTransport) continue;
                // A stale session under replacement is counted in held and not added to the list.
                if (IsBeingReplaced(isBeingReplaced, session))
                {
                    held++;
                    continue;
                }
                stale.Add(session);
                count++;
            }
            return count;
        }

        private static bool IsBeingReplaced(Func<PlayerSession, bool> isBeingReplaced,
                                            PlayerSession session)
        {
            // With no replacement predicate, nothing is held.
            if (isBeingReplaced == null) return false;
            try { return isBeingReplaced(session); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }

        /// <summary>
        /// Case-insensitive and over every session, including bots and disconnected ones, so a
        /// disconnected player's name stays reserved.
        /// </summary>
        public bool IsNameTaken(string name, PlayerSession exclude = null)
        {
            for (int i = 0; i < m_Sessions.Count; i++)
            {
                PlayerSession session = m_Sessions[i];
                if (!ReferenceEquals(session, exclude) &&
                    string.Equals(session.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public string CreateDisplayName(string requestedName, PlayerSession exclude = null)
        {
            // Sanitising drops disallowed characters and caps the length at MaxLength. A result
            // shorter than MinLength becomes a numbered fallback: an empty request gives
            // "Player1", and the next one gives "Player2".
            string sanitized = PlayerNameRules.Sanitize(requestedName);
            if (sanitized.Length < PlayerNameRules.MinLength)
            {
                sanitized = PlayerNameRules.FallbackPrefix + m_NextFallbackNumber
                    .ToString(CultureInfo.InvariantCulture);
                m_NextFallbackNumber++;
            }
            return MakeUniqueName(sanitized, exclude);
        }

        private string MakeUniqueName(string name, PlayerSession exclude)
        {
            // Suffixes start at 2. If they would push the name past MaxLength, the name is cut to
            // fit: a taken 16-character name becomes its first 15 characters plus "2".
            if (!IsNameTaken(name, exclude)) return name;
            int suffix = 2;
            while (true)
            {
                string suffixText = suffix.ToString(CultureInfo.InvariantCulture);
                string prefix = name.Length + suffixText.Length > PlayerNameRules.MaxLength
                    ? name.Substring(0, PlayerNameRules.MaxLength - suffixText.Length)
                    : name;
                string candidate = prefix + suffixText;
                if (!IsNameTaken(candidate, exclude))
                {
                    GqLog.Warn(LogCategory, "Name '" + name + "' is taken; assigned '" + candidate + "'");
                    return candidate;
                }
                suffix++;
            }
        }

        /// <summary>
        /// Checks the removed token and, for a derived "base#..." token, its base. A '#' at index 0
        /// yields no base.
        /// </summary>
        private void ForgetAmbiguityIfUnused(string removedToken)
        {
            // Removal is the only path back to a normal token base. Keeping this scan on removal avoids
            // any per-tick cost while still making same-id recovery possible.
            if (m_AmbiguousTokens.Count == 0 || removedToken == null) return;
            ForgetAmbiguityIfUnusedBase(removedToken);
            int suffixIndex = removedToken.LastIndexOf('#');
            if (suffixIndex > 0) ForgetAmbiguityIfUnusedBase(removedToken.Substring(0, suffixIndex));
        }

        private void ForgetAmbiguityIfUnusedBase(string baseToken)
        {
            // The base stays ambiguous while any session holds the base itself or a "base#"
            // derived token.
            if (!m_AmbiguousTokens.Contains(baseToken)) return;
            string prefix = baseToken + "#";
            for (int i = 0; i < m_Sessions.Count; i++)
            {
                string token = m_Sessions[i].Token;
                if (string.Equals(token, baseToken, StringComparison.Ordinal) ||
                    token.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return;
                }
            }
            m_AmbiguousTokens.Remove(baseToken);
        }

        private ulong NextBotClientId()
        {
            // Ids already in the client map are skipped. After Clear, the first bot gets
            // BotClientIdBase.
            ulong id;
            do
            {
                id = BotClientIdBase + (m_NextBotOffset % BotClientIdRange);
                m_NextBotOffset++;
            } while (m_ByClient.ContainsKey(id));
            return id;
        }

        private HashSet<string> TakenNames()
        {
            // Names are normalised with NameRules.Normalize before they go to BotNames.Pick; every
            // session's name is included.
            var set = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < m_Sessions.Count; i++)
                set.Add(NameRules.Normalize(m_Sessions[i].Name));
            return set;
        }

        private string MakeUniqueToken(string token, ulong clientId)
        {
            // The client id goes first, and a counter starting at 2 is added only on collision, as
            // in "abc#7-2".
            string candidate = token + "#" + clientId.ToString(CultureInfo.InvariantCulture);
            int suffix = 2;
            while (m_ByToken.ContainsKey(candidate))
            {
                candidate = token + "#" + clientId.ToString(CultureInfo.InvariantCulture)
                    + "-" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            return candidate;
        }

        private static void Raise(Action<PlayerSession> handler, PlayerSession session)
        {
            // A throwing subscriber is logged and not rethrown, so the registry change already
            // made stands and the caller continues.
            if (handler == null) return;
            try { handler(session); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void Raise(Action<PlayerSession, ulong> handler, PlayerSession session,
            ulong oldClientId)
        {
            if (handler == null) return;
            try { handler(session, oldClientId); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
