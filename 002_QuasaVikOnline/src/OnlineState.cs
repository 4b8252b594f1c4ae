/*
 * Keeps the client's copy of the server's state for one online session: account, party and
 * invites, friends, queue and match status, penalty, sessions, notices, profile data, catalog and
 * latency. Snapshot calls such as ApplyMeState and ApplyHubSummary replace whole sections and also
 * set the server clock offset. ApplyHint applies pushed events that it can handle locally and
 * returns StateRefresh flags that tell the caller what to refetch. Notices come from three sources
 * (server snapshots, short-lived pushed notices and client-local notices) and are merged into one
 * Notices list, and NoticesVersion increases on each merge. Most mutators raise Changed after a
 * change, and Reset clears the session data.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;

namespace QuasaVik.Online
{
    /// <summary>
    /// Cache of the server's state (account / party / friends / penalty / active match).
    /// Single main-thread consumer: no locking.
    /// </summary>
    public sealed class OnlineState
    {
        /// Bounds the server notice snapshot.
        public const int MaxServerNotices = 8;
        /// Server timestamps are accepted only within about a day of the local clock; anything
        /// farther out is treated as a bogus timestamp.
        private static readonly TimeSpan MaxClockOffset = TimeSpan.FromDays(1d);
        /// <summary>
        /// The first penalty refresh waits until half a second after the penalty's Until time,
        /// measured in server time, so the server has had time to lift the penalty.
        /// </summary>
        private static readonly TimeSpan PenaltyRefreshDelay = TimeSpan.FromSeconds(0.5d);
        /// <summary>
        /// If the first refresh still shows the same penalty, one more refresh is allowed five
        /// seconds later, measured on the local clock.
        /// </summary>
        private static readonly TimeSpan PenaltyRetryDelay = TimeSpan.FromSeconds(5d);
        /// <summary>
        /// At most three pushed notices are kept; when a fourth arrives, the oldest one is dropped.
        /// </summary>
        public const int MaxPushedNotices = 3;
        /// <summary>
        /// Caps only the ordinary local notices; the fixed update-required notice does not count
        /// toward this limit.
        /// </summary>
        public const int MaxLocalNotices = 5;
        /// <summary>
        /// A pushed notice stays visible until a server snapshot lists its id, or until 30 seconds
        /// after it was received. Both checks run only when a snapshot is applied.
        /// </summary>
        public const double PushGraceSeconds = 30d;
        /// <summary>
        /// The id of the singleton update-required notice. Because it starts with
        /// LocalNoticePrefix, it has the same form as the counter-made local ids but cannot collide
        /// with their numeric suffixes.
        /// </summary>
        public const string ClientUpdateRequiredNoticeId = "local-client_update_required";
        public const string LocalNoticePrefix = "local-";
        private const string ClientUpdateRequiredText = "A game update is required.";

        /// <summary>
        /// Pairs a pushed notice with its local receipt time, which the PushGraceSeconds expiry is
        /// measured from.
        /// </summary>
        private readonly struct PushedNotice
        {
            public PushedNotice(Notice notice, DateTime receivedAt)
            {
                Notice = notice;
                ReceivedAt = receivedAt;
            }

            public Notice Notice { get; }
            public DateTime ReceivedAt { get; }
        }

        /// Server-assigned time of the last authoritative notice collection. An older snapshot
        /// is ignored.
        private DateTime m_NoticesServerTime;
        /// <summary>
        /// Counter for generated local notice ids. It only ever increases; eviction does not lower
        /// it and Reset does not clear it.
        /// </summary>
        private int m_LocalNoticeCount;
        /// <summary>
        /// Together with m_PenaltyTrackedUntil, this records which penalty end time the refresh
        /// stages belong to. A penalty with a different Until starts again at stage 0.
        /// </summary>
        private bool m_PenaltyTracked;
        private DateTime m_PenaltyTrackedUntil;
        /// <summary>
        /// 0 = waiting for the penalty to expire, 1 = waiting for the retry time, 2 or more = no
        /// further refreshes for this penalty.
        /// </summary>
        private byte m_PenaltyRefreshStage;
        /// <summary>
        /// A local-clock deadline, set when stage 0 fires.
        /// </summary>
        private DateTime m_PenaltyRetryAt;
        /// <summary>
        /// Ordered oldest first, so index 0 is the one evicted when the cap is exceeded.
        /// </summary>
        private readonly List<PushedNotice> m_PushedNotices = new List<PushedNotice>();
        private readonly List<Notice> m_LocalNotices = new List<Notice>();
        private readonly List<PartyInviteIncoming> m_Invites = new List<PartyInviteIncoming>();
        /// <summary>
        /// The merged list exposed through Notices. It is cleared and refilled in place rather than
        /// replaced, so a held reference sees updates.
        /// </summary>
        private readonly List<Notice> m_Notices = new List<Notice>();
        /// <summary>
        /// The last accepted server snapshot: at most MaxServerNotices entries, with no null
        /// entries, no duplicate non-null ids and no empty cleaned text.
        /// </summary>
        private readonly List<Notice> m_ServerNotices = new List<Notice>();
        private readonly List<Notice> m_SnapshotScratch = new List<Notice>();
        private readonly List<SessionInfo> m_Sessions = new List<SessionInfo>();
        /// <summary>
        /// Unlike the readonly lists, this list is replaced with a new instance on each ApplyRecent
        /// and on Reset.
        /// </summary>
        private List<RecentPlayer> m_Recent = new List<RecentPlayer>();
        private List<GameModeInfo> m_Catalog = new List<GameModeInfo>();

        /// <summary>Raised whenever the cached state changes.</summary>
        public event Action Changed;

        internal OnlineState() { }

        /// <summary>
        /// A me_state without an account keeps the previously cached one; see ApplyMeState.
        /// </summary>
        public MeResponse Account { get; private set; }
        public PartyView Party { get; private set; }
        public IReadOnlyList<PartyInviteIncoming> PartyInvitesIncoming => m_Invites;
        public FriendsResponse Friends { get; private set; }
        /// <summary>Who this account last played with; tracked currently or not.</summary>
        public IReadOnlyList<RecentPlayer> Recent => m_Recent;
        public ActiveMatch ActiveMatch { get; private set; }
        /// <summary>
        /// Stored as "mode/variant". It is set only when both parts are non-empty and is left in
        /// place after the match clears, so it outlives ActiveMatch.
        /// </summary>
        public string LastMatchQueueId { get; private set; }
        public QueueStatus Queue { get; private set; }
        /// <summary>
        /// Set by queue_cancelled and cleared whenever a non-null queue status arrives.
        /// </summary>
        public string QueueCancellationReason { get; private set; }
        public MatchFoundEvent MatchFound { get; private set; }
        public PenaltyInfo Penalty { get; private set; }
        public IReadOnlyList<Notice> Notices => m_Notices;
        /// <summary>
        /// Increments each time the merged notice list is rebuilt, and on Reset if notices existed,
        /// so consumers can spot changes without comparing lists.
        /// </summary>
        public int NoticesVersion { get; private set; }
        /// <summary>This account's active sessions, for the Account screen.</summary>
        public IReadOnlyList<SessionInfo> Sessions => m_Sessions;

        /// <summary>Apparent server-minus-client time, or zero until a server timestamp has
        /// been mapped.</summary>
        public TimeSpan ServerClockOffset { get; private set; }

        /// <summary>
        /// The new address is server-owned until the confirmation link is consumed. This value
        /// survives notifications and patches, but disappears with the online session.
        /// </summary>
        public string PendingEmailChange { get; private set; }

        /// <summary>Server-authored mode catalog.</summary>
        public IReadOnlyList<GameModeInfo> Catalog => m_Catalog;

        /// <summary>The front door reported a newer supported client build.</summary>
        public bool UpdateAvailable { get; private set; }

        /// <summary>The top-level menu's public snapshot (server news and notices).</summary>
        public HubSummary HubSummary { get; private set; }

        /// <summary>One freshly fetched news article (opened from the hub summary); replaced on
        /// each article open/refresh.</summary>
        public NewsArticle NewsArticle { get; private set; }

        /// <summary>The last shared stats response.</summary>
        public StatsResponse OwnStats { get; private set; }

        /// <summary>The last shared match-history list.</summary>
        public MatchHistoryResponse OwnMatchHistory { get; private set; }

        /// <summary>Account-profile projections keep the query that produced `OwnMatchHistory`.</summary>
        public string OwnMatchHistoryMode { get; private set; }

        /// <summary>
        /// Set only together with OwnMatchHistory; an empty variant is stored as null.
        /// </summary>
        public string OwnMatchHistoryVariant { get; private set; }

        /// <summary>A player's profile as last fetched (searched-player screen only).</summary>
        public PlayerProfile PlayerProfile { get; private set; }

        /// <summary>The shared match id of the searched profile when reached from a match-history
        /// entry; null otherwise.</summary>
        public Guid? PlayerProfileSharedMatchId { get; private set; }

        /// <summary>The fetched privacy toggles (account screen only).</summary>
        public PresenceSettings PresenceSettings { get; private set; }

        /// <summary>The front door's latency region catalog.</summary>
        public RegionsResponse Regions { get; private set; }

        /// <summary>
        /// The last reported latency; null after Reset.
        /// </summary>
        public LatencyReport Latency { get; private set; }

        /// <summary>
        /// Set through SetConnectionState; Reset returns it to Disconnected.
        /// </summary>
        public OnlineConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Converts a local UTC time to estimated server time. With an offset of +2 s, a local
        /// 10:00:00 maps to 10:00:02; with no mapped timestamp the offset is zero and the time is
        /// unchanged.
        /// </summary>
        public DateTime ServerNow(DateTime localUtc)
            => localUtc + ServerClockOffset;

        // ---- application (main thread) -------------------------------------

        internal void ApplyMeState(MeState state)
            => ApplyMeState(state, DateTime.UtcNow);

        /// <summary>
        /// Applies the authoritative account snapshot. The clock offset is set first, so later
        /// ServerNow calls (for example from PenaltyRefreshDue) use this snapshot's timestamp.
        /// Changed is raised once at the end, whether or not any section actually changed.
        /// </summary>
        internal void ApplyMeState(MeState state, DateTime localUtc)
        {
            if (state == null)
                return;
            ApplyClockOffset(state.ServerTime, localUtc);
            // A missing account keeps the cached one, while ActiveMatch, Queue and Penalty below
            // are overwritten even with null.
            Account = state.Account ?? Account;
            // A stale party version is ignored here; its result is unused because Changed is
            // raised unconditionally below.
            ApplyPartyCore(state.Party);
            // Invites are replaced wholesale, with null entries dropped.
            m_Invites.Clear();
            if (state.InvitesIncoming != null)
            {
                foreach (var invite in state.InvitesIncoming)
                {
                    if (invite != null)
                        m_Invites.Add(invite);
                }
            }
            ActiveMatch = state.ActiveMatch;
            // Null mode or variant leaves LastMatchQueueId unchanged, so the last queue survives
            // when no match is active.
            RememberMatchQueue(ActiveMatch?.Mode, ActiveMatch?.Variant);
            Queue = state.Queue;
            if (Queue != null)
                QueueCancellationReason = null;
            // `me_state` is authoritative: a pending ready-check of a match the server no longer
            // lists must not linger. The "allocating" exception shields the post-acceptance
            // refetch race; the event is then cleared by `match_ready` / `match_failed` instead.
            if (ActiveMatch != null
                && MatchFound != null
                && ActiveMatch.MatchId == MatchFound.MatchId
                && ActiveMatch.State != "allocating")
                MatchFound = null;
            // A penalty with a new Until makes PenaltyRefreshDue restart its stages.
            Penalty = state.Penalty;
            // Uses the same server timestamp for the notice ordering check. The return value is
            // ignored because Changed is raised anyway.
            ApplyServerNoticesCore(state.Notices, state.ServerTime, localUtc);
            // Clears the pending address once the account's email already equals it.
            ClearPendingEmailChangeIfConfirmed();
            RaiseChanged();
        }

        /// <summary>
        /// Replaces the account wholesale and ignores null. The confirmation check runs against the
        /// new email.
        /// </summary>
        internal void ApplyAccount(MeResponse me)
        {
            if (me == null)
                return;
            Account = me;
            ClearPendingEmailChangeIfConfirmed();
            RaiseChanged();
        }

        /// <summary>
        /// Ignored when no account is cached. The cached account is not mutated; a new MeResponse
        /// copies the listed fields and takes the new username and next-change time from the
        /// response. Members not set in the initializer get their default values.
        /// </summary>
        internal void ApplyRename(ChangeUsernameResponse response)
        {
            if (response == null || Account == null)
                return;
            var a = Account;
            Account = new MeResponse
            {
                Id = a.Id,
                Username = response.Username,
                Email = a.Email,
                EmailVerified = a.EmailVerified,
                Status = a.Status,
                CreatedAt = a.CreatedAt,
                UsernameChangeAvailableAt = response.NextChangeAt,
            };
            RaiseChanged();
        }

        /// <summary>
        /// A null list is ignored, but a list whose Sessions is null clears the cache. Null entries
        /// are skipped.
        /// </summary>
        internal void ApplySessions(SessionList list)
        {
            if (list == null)
                return;
            m_Sessions.Clear();
            if (list.Sessions != null)
            {
                foreach (var s in list.Sessions)
                {
                    if (s != null)
                        m_Sessions.Add(s);
                }
            }
            RaiseChanged();
        }

        /// <summary>
        /// An empty string is treated as null. Changed is raised only when the stored value
        /// actually changes.
        /// </summary>
        internal void SetPendingEmailChange(string email)
        {
            var normalized = string.IsNullOrEmpty(email) ? null : email;
            if (PendingEmailChange == normalized)
                return;
            PendingEmailChange = normalized;
            RaiseChanged();
        }

        internal void ClearPendingEmailChange()
        {
            if (PendingEmailChange == null)
                return;
            PendingEmailChange = null;
            RaiseChanged();
        }

        /// <summary>
        /// Compares ignoring case. It does not raise Changed itself; both callers raise it
        /// afterwards.
        /// </summary>
        private void ClearPendingEmailChangeIfConfirmed()
        {
            if (PendingEmailChange != null
                && Account != null
                && Account.Email != null
                && string.Equals(
                    Account.Email,
                    PendingEmailChange,
                    StringComparison.OrdinalIgnoreCase))
                PendingEmailChange = null;
        }

        /// <summary>
        /// Raises Changed only when the merged notice list was rebuilt.
        /// </summary>
        internal void ApplyServerNotices(List<Notice> list, DateTime serverTime, DateTime localUtc)
        {
            if (ApplyServerNoticesCore(list, serverTime, localUtc))
                RaiseChanged();
        }

        /// <summary>
        /// Polled by the caller with the local time. It returns true at most twice per penalty end
        /// time. Example with a zero offset and Until 10:00:00: polls before 10:00:00.5 return
        /// false; the first poll at or after that returns true and sets the retry to local time + 5
        /// s; the next true comes once that retry time passes; after that it returns false until
        /// Until changes.
        /// </summary>
        internal bool PenaltyRefreshDue(DateTime localUtc)
        {
            var penalty = Penalty;
            if (penalty == null)
                return false;
            // A first or changed penalty restarts the stages. Clearing the penalty to null does
            // not reset tracking, so the same Until seen again is not refreshed twice.
            if (!m_PenaltyTracked || penalty.Until != m_PenaltyTrackedUntil)
            {
                m_PenaltyTracked = true;
                m_PenaltyTrackedUntil = penalty.Until;
                m_PenaltyRefreshStage = 0;
            }
            switch (m_PenaltyRefreshStage)
            {
                case 0:
                    // Compared in server time, because Until is a server timestamp.
                    if (ServerNow(localUtc) < penalty.Until + PenaltyRefreshDelay)
                        return false;
                    m_PenaltyRefreshStage = 1;
                    m_PenaltyRetryAt = localUtc + PenaltyRetryDelay;
                    return true;
                case 1:
                    if (localUtc < m_PenaltyRetryAt)
                        return false;
                    m_PenaltyRefreshStage = 2;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// default means the response carried no timestamp, so the offset is left unchanged.
        /// Example: server 10:00:05 with local 10:00:00 gives +5 s. An offset larger than one day
        /// in either direction is rejected, and the previous offset stays.
        /// </summary>
        private void ApplyClockOffset(DateTime serverTime, DateTime localUtc)
        {
            if (serverTime == default)
                return;
            var offset = serverTime - localUtc;
            if (offset.Duration() <= MaxClockOffset)
                ServerClockOffset = offset;
        }

        /// <summary>
        /// Returns true when the merged list was rebuilt. A plausible timestamp (within a day of
        /// local time) older than the last accepted one discards the whole snapshot, including the
        /// push expiry pass. Snapshots with no timestamp or an implausible one skip the ordering
        /// check and are applied.
        /// </summary>
        private bool ApplyServerNoticesCore(List<Notice> list, DateTime serverTime, DateTime localUtc)
        {
            if (serverTime != default && (serverTime - localUtc).Duration() <= MaxClockOffset)
            {
                if (m_NoticesServerTime != default && serverTime < m_NoticesServerTime)
                    return false;
                m_NoticesServerTime = serverTime;
            }

            m_SnapshotScratch.Clear(); // scratch only — never handed out, so no copy needed
            if (list != null)
            {
                // Takes the first eight acceptable entries in server order. Entries with null ids
                // are never treated as duplicates.
                for (var i = 0; i < list.Count && m_SnapshotScratch.Count < MaxServerNotices; i++)
                {
                    var n = list[i];
                    if (n == null || n.Id != null && IndexOfId(m_SnapshotScratch, n.Id) >= 0)
                        continue;
                    var text = NoticeText.Clean(n.Text);
                    // An entry whose cleaned text is empty is dropped rather than shown blank.
                    if (text.Length == 0)
                        continue;
                    // Normalize only malformed text, preserving server identity/expiry when valid.
                    m_SnapshotScratch.Add(ReferenceEquals(text, n.Text) ? n : WithText(n, text));
                }
            }
            // An order-sensitive, element-wise comparison, so a reordered snapshot counts as a
            // change.
            var changed = !SameNotices(m_ServerNotices, m_SnapshotScratch);
            if (changed)
            {
                m_ServerNotices.Clear();
                m_ServerNotices.AddRange(m_SnapshotScratch);
            }
            // Cleared again so the scratch list holds no notice references between calls.
            m_SnapshotScratch.Clear();
            // Walks backwards so that removing an item leaves the indexes still to be visited
            // unchanged. Example: a push received at 10:00:00 is dropped by any snapshot applied
            // at or after 10:00:30, or earlier if the snapshot contains its id.
            for (var i = m_PushedNotices.Count - 1; i >= 0; i--)
            {
                var pushed = m_PushedNotices[i];
                if (IndexOfId(m_ServerNotices, pushed.Notice.Id) >= 0
                    || (localUtc - pushed.ReceivedAt).TotalSeconds >= PushGraceSeconds)
                {
                    m_PushedNotices.RemoveAt(i);
                    changed = true;
                }
            }
            if (changed)
                RebuildNotices();
            return changed;
        }

        /// <summary>
        /// A push without an id becomes a local notice, deduplicated by kind and text. A push whose
        /// id is already in the server snapshot is ignored. A repeat of a pending id restarts its
        /// grace period, and the list is rebuilt and Changed raised only if its content differs.
        /// </summary>
        private void AddPushedNotice(ServerNoticeEvent notice, DateTime localUtc)
        {
            var text = NoticeText.Clean(notice.Text);
            if (text.Length == 0)
                return;
            if (string.IsNullOrEmpty(notice.Id))
            {
                AddLocalNotice("server_notice", text, null);
                return;
            }
            if (IndexOfId(m_ServerNotices, notice.Id) >= 0)
                return;
            var item = new Notice
            {
                Id = notice.Id,
                Kind = "server_notice",
                Text = text,
                ExpiresAt = notice.ExpiresAt,
            };
            for (var i = 0; i < m_PushedNotices.Count; i++)
            {
                if (m_PushedNotices[i].Notice.Id != notice.Id)
                    continue;
                var same = SameNotice(m_PushedNotices[i].Notice, item);
                // Always stores the new receipt time; keeps the old notice instance when its
                // content is unchanged.
                m_PushedNotices[i] = new PushedNotice(same ? m_PushedNotices[i].Notice : item, localUtc);
                if (!same)
                {
                    RebuildNotices();
                    RaiseChanged();
                }
                return;
            }
            m_PushedNotices.Add(new PushedNotice(item, localUtc));
            // Evicts index 0, the oldest push.
            if (m_PushedNotices.Count > MaxPushedNotices)
                m_PushedNotices.RemoveAt(0);
            RebuildNotices();
            RaiseChanged();
        }

        /// Adds a presentation-only client notice. A known identifier is a singleton; other
        /// notices may accumulate, evicting the oldest only beyond a cap. Never persisted.
        private void AddLocalNotice(string kind, string text, string fixedId)
        {
            // While scanning for duplicates (the fixed id is matched by id, others by kind and
            // text), counts the non-fixed notices for the cap check.
            var localCount = 0;
            for (var i = 0; i < m_LocalNotices.Count; i++)
            {
                var existing = m_LocalNotices[i];
                if (fixedId != null
                    ? existing.Id == fixedId
                    : existing.Kind == kind && existing.Text == text)
                    return;
                if (!IsFixedLocalNotice(existing))
                    localCount++;
            }
            // A fixed id is used as given; other ids come from the counter, giving "local-1",
            // "local-2" and so on.
            var id = fixedId ?? LocalNoticePrefix
                + (++m_LocalNoticeCount).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
            m_LocalNotices.Add(new Notice { Id = id, Kind = kind, Text = text });
            // If adding this notice takes the count of non-fixed notices above five, the first
            // non-fixed one is removed. Since notices are appended, that is the oldest, never the
            // one just added.
            if (fixedId == null && localCount + 1 > MaxLocalNotices)
            {
                for (var i = 0; i < m_LocalNotices.Count; i++)
                    if (!IsFixedLocalNotice(m_LocalNotices[i]))
                    {
                        m_LocalNotices.RemoveAt(i);
                        break;
                    }
            }
            RebuildNotices();
            RaiseChanged();
        }

        /// <summary>
        /// The merge order is: server snapshot, then pushed notices whose id is not in the
        /// snapshot, then local notices. The version increments on every rebuild, even if the
        /// result is identical.
        /// </summary>
        private void RebuildNotices()
        {
            m_Notices.Clear();
            m_Notices.AddRange(m_ServerNotices);
            for (var i = 0; i < m_PushedNotices.Count; i++)
            {
                var notice = m_PushedNotices[i].Notice;
                if (IndexOfId(m_ServerNotices, notice.Id) < 0)
                    m_Notices.Add(notice);
            }
            m_Notices.AddRange(m_LocalNotices);
            NoticesVersion++;
        }

        /// <summary>
        /// Only the update-required notice is fixed; it is exempt from the local cap and from
        /// eviction.
        /// </summary>
        private static bool IsFixedLocalNotice(Notice notice)
            => notice.Id == ClientUpdateRequiredNoticeId;

        /// <summary>
        /// A null id never matches, so id-less notices are never found as duplicates.
        /// </summary>
        private static int IndexOfId(List<Notice> notices, string id)
        {
            if (id == null)
                return -1;
            for (var i = 0; i < notices.Count; i++)
                if (notices[i].Id == id)
                    return i;
            return -1;
        }

        private static bool SameNotices(List<Notice> a, List<Notice> b)
        {
            if (a.Count != b.Count)
                return false;
            for (var i = 0; i < a.Count; i++)
                if (!SameNotice(a[i], b[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Two notices are equal only if both have no expiry, or both have the same expiry value.
        /// </summary>
        private static bool SameNotice(Notice a, Notice b)
            => a.Id == b.Id
            && a.Kind == b.Kind
            && a.Text == b.Text
            && a.ExpiresAt.HasValue == b.ExpiresAt.HasValue
            && (!a.ExpiresAt.HasValue
                || a.ExpiresAt.GetValueOrDefault() == b.ExpiresAt.GetValueOrDefault());

        /// <summary>
        /// Copies a notice, keeping its id, kind and expiry, but with cleaned text.
        /// </summary>
        private static Notice WithText(Notice notice, string text) => new Notice
        {
            Id = notice.Id,
            Kind = notice.Kind,
            Text = text,
            ExpiresAt = notice.ExpiresAt,
        };

        /// <summary>
        /// Raises Changed only when the party was accepted (not null and not stale).
        /// </summary>
        internal void ApplyParty(PartyView party)
        {
            if (ApplyPartyCore(party))
                RaiseChanged();
        }

        internal void ApplyFriends(FriendsResponse friends)
        {
            if (friends == null)
                return;
            Friends = friends;
            RaiseChanged();
        }

        /// <summary>
        /// Copies the players into a new list, so the response object is not held. A null Players
        /// gives an empty list; a null response is ignored.
        /// </summary>
        internal void ApplyRecent(RecentPlayersResponse recent)
        {
            if (recent == null)
                return;
            m_Recent = recent.Players != null ? new List<RecentPlayer>(recent.Players) : new List<RecentPlayer>();
            RaiseChanged();
        }

        /// <summary>
        /// UpdateAvailable defaults to false, so a call without the flag clears a previously
        /// reported update.
        /// </summary>
        internal void ApplyCatalog(ClientConfig config, bool updateAvailable = false)
        {
            if (config == null)
                return;
            m_Catalog = config.Modes != null ? new List<GameModeInfo>(config.Modes) : new List<GameModeInfo>();
            UpdateAvailable = updateAvailable;
            RaiseChanged();
        }

        internal void ApplyHubSummary(HubSummary summary)
            => ApplyHubSummary(summary, DateTime.UtcNow);

        /// <summary>
        /// Like ApplyMeState, this maps the clock offset and applies the notice snapshot. The
        /// summary is replaced and Changed is raised even if the notices were stale.
        /// </summary>
        internal void ApplyHubSummary(HubSummary summary, DateTime localUtc)
        {
            if (summary == null)
                return;
            ApplyClockOffset(summary.ServerTime, localUtc);
            HubSummary = summary;
            ApplyServerNoticesCore(summary.Notices, summary.ServerTime, localUtc);
            RaiseChanged();
        }

        /// <summary>
        /// Null is accepted and clears the article.
        /// </summary>
        internal void SetNewsArticle(NewsArticle article)
        {
            NewsArticle = article;
            RaiseChanged();
        }

        /// <summary>
        /// Either part may be null and is then left unchanged. Mode and variant change only
        /// together with the history, so they always describe the history that is cached; empty
        /// values are stored as null.
        /// </summary>
        internal void ApplyOwnProfile(StatsResponse stats, MatchHistoryResponse history,
            string mode, string variant)
        {
            if (stats != null)
                OwnStats = stats;
            if (history != null)
            {
                OwnMatchHistory = history;
                OwnMatchHistoryMode = string.IsNullOrEmpty(mode) ? null : mode;
                OwnMatchHistoryVariant = string.IsNullOrEmpty(variant) ? null : variant;
            }
            if (stats != null || history != null)
                RaiseChanged();
        }

        /// <summary>
        /// The shared match id is dropped whenever the profile is cleared.
        /// </summary>
        internal void SetPlayerProfile(PlayerProfile profile, Guid? sharedMatchId = null)
        {
            PlayerProfile = profile;
            PlayerProfileSharedMatchId = profile != null ? sharedMatchId : null;
            RaiseChanged();
        }

        internal void ApplyPresenceSettings(PresenceSettings settings)
        {
            if (settings == null)
                return;
            PresenceSettings = settings;
            RaiseChanged();
        }

        internal void ApplyRegions(RegionsResponse regions)
        {
            if (regions == null)
                return;
            Regions = regions;
            RaiseChanged();
        }

        internal void ApplyLatency(LatencyReport latency)
        {
            if (latency == null)
                return;
            Latency = latency;
            RaiseChanged();
        }

        /// <summary>
        /// A null status clears the queue but keeps any cancellation reason; a non-null status
        /// clears the reason.
        /// </summary>
        internal void ApplyQueue(QueueStatus queue)
        {
            Queue = queue;
            if (queue != null)
                QueueCancellationReason = null;
            RaiseChanged();
        }

        /// <summary>
        /// Changed is raised only on an actual transition.
        /// </summary>
        internal void SetConnectionState(OnlineConnectionState state)
        {
            if (ConnectionState == state)
                return;
            ConnectionState = state;
            RaiseChanged();
        }

        internal void RemoveInvite(Guid inviteId)
        {
            if (m_Invites.RemoveAll(i => i.InviteId == inviteId) > 0)
                RaiseChanged();
        }

        /// <summary>
        /// Clears the active match and the pending ready check that carry this id; an event is
        /// raised only if something was cleared.
        /// </summary>
        internal void ClearActiveMatch(Guid matchId)
        {
            var changed = false;
            if (ActiveMatch != null && ActiveMatch.MatchId == matchId)
            {
                ActiveMatch = null;
                changed = true;
            }
            if (MatchFound != null && MatchFound.MatchId == matchId)
            {
                MatchFound = null;
                changed = true;
            }
            if (changed)
                RaiseChanged();
        }

        private void RememberMatchQueue(string mode, string variant)
        {
            if (!string.IsNullOrEmpty(mode) && !string.IsNullOrEmpty(variant))
                LastMatchQueueId = mode + "/" + variant;
        }

        /// <summary>
        /// Ends the session cache. Catalog, UpdateAvailable, Regions and the local id counter are
        /// not cleared here. NoticesVersion moves only if the merged list had entries, and penalty
        /// tracking starts again.
        /// </summary>
        internal void Reset()
        {
            Account = null;
            Party = null;
            Friends = null;
            ActiveMatch = null;
            LastMatchQueueId = null;
            Queue = null;
            QueueCancellationReason = null;
            MatchFound = null;
            Penalty = null;
            m_Invites.Clear();
            var hadNotices = m_Notices.Count > 0;
            m_Notices.Clear();
            m_ServerNotices.Clear();
            m_PushedNotices.Clear();
            m_LocalNotices.Clear();
            m_NoticesServerTime = default;
            if (hadNotices)
                NoticesVersion++;
            m_PenaltyTracked = false;
            m_PenaltyRefreshStage = 0;
            m_Sessions.Clear();
            ServerClockOffset = TimeSpan.Zero;
            PendingEmailChange = null;
            m_Recent = new List<RecentPlayer>();
            HubSummary = null;
            NewsArticle = null;
            OwnStats = null;
            OwnMatchHistory = null;
            OwnMatchHistoryMode = null;
            OwnMatchHistoryVariant = null;
            PlayerProfile = null;
            PlayerProfileSharedMatchId = null;
            PresenceSettings = null;
            Latency = null;
            ConnectionState = OnlineConnectionState.Disconnected;
            RaiseChanged();
        }

        /// <summary>
        /// Applies an unsolicited server event locally, returning what the caller must refetch.
        /// Pure of transport concerns.
        /// </summary>
        internal StateRefresh ApplyHint(string type, object data)
            => ApplyHint(type, data, DateTime.UtcNow);

        internal StateRefresh ApplyHint(string type, object data, DateTime localUtc)
        {
            // Unknown event types fall through to a State refetch.
            switch (type)
            {
                case "hello":
                    // A fresh connection (first or after reconnect) carries no payload: refresh the
                    // authenticated snapshot.
                    return StateRefresh.State | StateRefresh.Friends | StateRefresh.Hub
                        | StateRefresh.Profile;

                case "party_updated":
                    // Drops an update whose version is not newer than the cached party with the
                    // same id. Equal versions count as duplicates here, unlike in ApplyPartyCore.
                    if (data is PartyUpdatedEvent updated && Party != null
                        && Party.PartyId == updated.PartyId && updated.Version <= Party.Version)
                        return StateRefresh.None; // stale or duplicate echo of a newer snapshot
                    return StateRefresh.Party;
                case "party_invite":
                    // An invite without a usable id cannot be merged, so the whole state is
                    // refetched instead.
                    if (data is PartyInviteIncoming incoming && incoming.InviteId != Guid.Empty)
                    {
                        // Removing first replaces a repeated invite instead of duplicating it.
                        m_Invites.RemoveAll(i => i.InviteId == incoming.InviteId);
                        m_Invites.Add(incoming);
                        RaiseChanged();
                        return StateRefresh.None;
                    }
                    return StateRefresh.State;
                case "party_invite_closed":
                    if (data is PartyInviteClosedEvent closed)
                    {
                        m_Invites.RemoveAll(i => i.InviteId == closed.InviteId);
                        RaiseChanged();
                        // If the closed invite also appears among the cached party's invites, the
                        // party view is refetched too.
                        return Party != null && Party.Invites != null
                            && Party.Invites.Exists(i => i.InviteId == closed.InviteId)
                            ? StateRefresh.Party : StateRefresh.None;
                    }
                    return StateRefresh.State;

                case "friend_added":
                case "friend_request":
                case "friend_removed":
                case "friend_request_cancelled":
                    return StateRefresh.Friends;
                case "presence":
                    return ApplyPresence(data as PresenceEvent);

                case "match_found":
                {
                    // A match found while queued ends the queue locally, with no refetch.
                    var found = data as MatchFoundEvent;
                    if (found != null)
                    {
                        MatchFound = found;
                        RememberMatchQueue(found.Mode, found.Variant);
                        Queue = null;
                        QueueCancellationReason = null;
                        RaiseChanged();
                    }
                    return StateRefresh.None; // the client answers the ready check on its own
                }
                case "match_ready":
                    // Cleared unconditionally, whatever match the event names.
                    MatchFound = null;
                    RaiseChanged();
                    return StateRefresh.State;
                case "match_failed":
                    if (data is MatchFailedEvent failed)
                        ClearActiveMatch(failed.MatchId);
                    return StateRefresh.State;
                case "match_completed":
                    return StateRefresh.State | StateRefresh.Profile; // penalty may have changed

                case "catalog_changed":
                    return StateRefresh.Catalog | StateRefresh.Hub | StateRefresh.Profile;
                case "server_notice":
                    // Pushes are handled locally and only affect presentation.
                    var notice = data as ServerNoticeEvent;
                    if (notice != null)
                        AddPushedNotice(notice, localUtc);
                    return StateRefresh.None; // presentation-only push
                case "client_update_required":
                    // Using a fixed id keeps repeated events down to one notice.
                    AddLocalNotice("client_update_required", ClientUpdateRequiredText,
                        ClientUpdateRequiredNoticeId);
                    return StateRefresh.None;
                case "notices_changed":
                    return StateRefresh.State;

                case "session_revoked":
                case "banned":
                    // The server is about to close the stream; a refetch would only fail.
                    return StateRefresh.None;

                case "queue_status":
                {
                    var queue = data as QueueStatus;
                    if (queue != null)
                    {
                        Queue = queue;
                        QueueCancellationReason = null;
                        RaiseChanged();
                    }
                    return StateRefresh.None;
                }
                case "queue_cancelled":
                {
                    var cancelled = data as QueueCancelledEvent;
                    // Applies only with no cached queue or a matching ticket, so a late cancel for
                    // an older ticket cannot clear a newer queue.
                    if (cancelled != null && (Queue == null || Queue.TicketId == cancelled.TicketId))
                    {
                        Queue = null;
                        QueueCancellationReason = cancelled.Reason;
                        RaiseChanged();
                    }
                    return StateRefresh.None;
                }
                case "latency_requested":
                    return StateRefresh.None; // caller measures and reports

                case "news_published":
                    return StateRefresh.Hub;

                default:
                    return StateRefresh.State;
            }
        }

        /// <summary>
        /// Updates the matching friend and party member objects in place. If no cached contact
        /// matches, the caller is asked to refetch friends instead.
        /// </summary>
        private StateRefresh ApplyPresence(PresenceEvent presence)
        {
            if (presence == null)
                return StateRefresh.None;
            var changed = false;
            if (Friends != null && Friends.Friends != null)
            {
                foreach (var friend in Friends.Friends)
                {
                    if (friend != null && friend.AccountId == presence.AccountId)
                    {
                        friend.Presence = presence.Presence;
                        changed = true;
                    }
                }
            }
            if (Party != null && Party.Members != null)
            {
                foreach (var member in Party.Members)
                {
                    if (member != null && member.AccountId == presence.AccountId)
                    {
                        member.Presence = presence.Presence;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                RaiseChanged();
                return StateRefresh.None;
            }
            return StateRefresh.Friends; // unknown contact: refetch the network view
        }

        /// <summary>
        /// Ignores null, and ignores an update with a lower version for the same non-null party id.
        /// An equal version is accepted; a different or null id always replaces the cached party.
        /// </summary>
        private bool ApplyPartyCore(PartyView party)
        {
            if (party == null)
                return false;
            if (Party != null && party.PartyId == Party.PartyId && party.PartyId.HasValue
                && party.Version < Party.Version)
                return false; // stale event-vs-refetch race
            Party = party;
            return true;
        }

        /// <summary>
        /// Invokes subscribers synchronously on the calling thread; having no subscribers is fine.
        /// </summary>
        private void RaiseChanged() => Changed?.Invoke();
    }
}
