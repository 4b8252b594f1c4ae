/*
 * Turns a friends response, a party view and a recent-player list into three row lists, and hands
 * each list to HubRowRenderer.Fill to repaint one list element. Render builds the request rows
 * first, which also drive the incoming badge, then the friend rows, then the recent rows. The
 * static Build methods only read their inputs and share the IsPartyMember, IsFriend and
 * HasOutgoingRequest lookups, so one player gets matching actions across the lists. The
 * constructor wires the add-friend and profile-search inputs, and Dispose detaches those same
 * handlers.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Api;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    // The hub landing panel's social lists: incoming/outgoing friend requests, friends with
    // presence, and recent players. Adding a friend and viewing a profile are forwarded to
    // the owner's callbacks with the trimmed field text.
    //
    // Friend list empty state: "No friends yet. Add one by exact username."
    //
    // INVITE is hidden for a friend already in your party — that row renders
    // VIEW/REMOVE/BLOCK only; no separate badge needed.
    public sealed class HubFriendsPanel
    {
        private const string Owner = "HubFriendsPanel";

        private readonly VisualTreeAsset m_RowTemplate;
        private readonly Action<HubRowModel, HubRowAction> m_OnAction;
        private readonly Action<string> m_OnAddFriend;
        private readonly Action<string> m_OnViewProfile;

        private readonly VisualElement m_RequestsList;
        private readonly VisualElement m_FriendsList;
        private readonly VisualElement m_RecentList;
        private readonly Label m_Badge;
        private readonly Label m_RequestsHeader;
        private readonly Label m_RecentHeader;
        private readonly TextField m_AddField;
        private readonly Button m_AddButton;
        private readonly TextField m_ProfileField;
        private readonly Button m_ProfileButton;

        public HubFriendsPanel(
            VisualElement root,
            VisualTreeAsset rowTemplate,
            Action<HubRowModel, HubRowAction> onAction,
            Action<string> onAddFriend,
            Action<string> onViewProfile)
        {
            m_RowTemplate = rowTemplate;
            m_OnAction = onAction;
            m_OnAddFriend = onAddFriend;
            m_OnViewProfile = onViewProfile;

            // Each lookup result is stored as returned, and the null checks below let the buttons
            // and text fields be absent without throwing.
            m_RequestsList = UiElements.Require<VisualElement>(root, "hub-requests-list", Owner);
            m_FriendsList = UiElements.Require<VisualElement>(root, "hub-friends-list", Owner);
            m_RecentList = UiElements.Require<VisualElement>(root, "hub-recent-list", Owner);
            m_Badge = UiElements.Require<Label>(root, "hub-friends-badge", Owner);
            m_RequestsHeader = UiElements.Require<Label>(root, "hub-requests-header", Owner);
            m_RecentHeader = UiElements.Require<Label>(root, "hub-recent-header", Owner);
            m_AddField = UiElements.Require<TextField>(root, "hub-friend-add-field", Owner);
            m_AddButton = UiElements.Require<Button>(root, "hub-friend-add-button", Owner);
            m_ProfileField = UiElements.Require<TextField>(root, "hub-player-search-field", Owner);
            m_ProfileButton = UiElements.Require<Button>(root, "hub-player-search-button", Owner);

            if (m_AddButton != null)
            {
                m_AddButton.clicked += OnAddClicked;
            }

            // Registered for the trickle-down phase, so this handler sees Enter before the text
            // field itself handles the key.
            m_AddField?.RegisterCallback<KeyDownEvent>(OnAddFieldKeyDown, TrickleDown.TrickleDown);

            if (m_ProfileButton != null)
            {
                m_ProfileButton.clicked += OnProfileClicked;
            }

            m_ProfileField?.RegisterCallback<KeyDownEvent>(OnProfileFieldKeyDown, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Removes exactly the handlers the constructor added. The trickle-down argument must match
        /// the registration, or the key callbacks stay attached.
        /// </summary>
        public void Dispose()
        {
            if (m_AddButton != null)
            {
                m_AddButton.clicked -= OnAddClicked;
            }

            m_AddField?.UnregisterCallback<KeyDownEvent>(OnAddFieldKeyDown, TrickleDown.TrickleDown);

            if (m_ProfileButton != null)
            {
                m_ProfileButton.clicked -= OnProfileClicked;
            }

            m_ProfileField?.UnregisterCallback<KeyDownEvent>(OnProfileFieldKeyDown, TrickleDown.TrickleDown);
        }

        public void ClearAddField()
        {
            // Sets the text without sending a change event, so value-changed listeners do not fire
            // and the add callback is not triggered.
            m_AddField?.SetValueWithoutNotify(string.Empty);
        }

        // Full repaint from the given data: friends (with presence), party (overlay), and
        // recent players. Lists whose signature is unchanged skip the rebuild.
        public void Render(
            FriendsResponse friends,
            PartyView party,
            IReadOnlyList<RecentPlayer> recent,
            Guid localAccountId)
        {
            // Request rows are built before the headers are set, because their count decides
            // whether the request header and list are shown at all.
            var requests = BuildRequestRows(friends);
            // The badge counts every non-null incoming entry, including one whose From is null
            // that BuildRequestRows skips, so the badge number and the visible incoming rows can
            // differ.
            int badge = IncomingBadge(friends);
            UiElements.SetText(m_Badge, badge.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The text is still updated when the count is zero; only visibility hides it.
            UiElements.SetVisible(m_Badge, badge > 0);

            // The request and recent sections disappear when empty, while the friends list stays
            // visible and shows a message instead.
            UiElements.SetVisible(m_RequestsHeader, requests.Count > 0);
            UiElements.SetVisible(m_RequestsList, requests.Count > 0);
            HubRowRenderer.Fill(m_RequestsList, requests, m_RowTemplate, m_OnAction);

            var friendRows = BuildFriendRows(friends, party, localAccountId);
            // emptyText is null whenever rows exist, so the message enters Fill's signature only
            // for an empty list; with no friends, Fill renders that single label.
            HubRowRenderer.Fill(
                m_FriendsList,
                friendRows,
                m_RowTemplate,
                m_OnAction,
                emptyText: friendRows.Count > 0 ? null : "No friends yet. Add one by exact username.");

            // Recent rows need the friends response and the party to choose between ADD FRIEND,
            // INVITE and view-only.
            var recentRows = BuildRecentRows(recent, friends, party, localAccountId);
            UiElements.SetVisible(m_RecentHeader, recentRows.Count > 0);
            UiElements.SetVisible(m_RecentList, recentRows.Count > 0);
            HubRowRenderer.Fill(m_RecentList, recentRows, m_RowTemplate, m_OnAction);
        }

        // Badge count: number of incoming requests. Zero hides the badge.
        public static int IncomingBadge(FriendsResponse friends)
        {
            // A null response or a null incoming list gives 0, which hides the badge.
            if (friends == null || friends.Incoming == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var request in friends.Incoming)
            {
                if (request != null)
                {
                    count++;
                }
            }

            return count;
        }

        // Sorted online first, then case-insensitive name, then ordinal; yourself is left out.
        // A friend already in your party gets view/remove/block with no INVITE.
        public static List<HubRowModel> BuildFriendRows(
            FriendsResponse friends,
            PartyView party,
            Guid localAccountId)
        {
            // An empty list is returned instead of null, so Render can read Count directly.
            var rows = new List<HubRowModel>();
            if (friends == null || friends.Friends == null)
            {
                return rows;
            }

            var source = new List<Friend>();
            foreach (var item in friends.Friends)
            {
                // Null entries and the local account are dropped, so a response that lists
                // yourself still produces no row for you.
                if (item != null && item.AccountId != localAccountId)
                {
                    source.Add(item);
                }
            }

            // With alice online and Bob and bob offline, alice comes first. Bob and bob compare
            // equal ignoring case, so the ordinal step puts "Bob" (B is 66) before "bob" (b is
            // 98).
            source.Sort(CompareFriends);
            foreach (var friend in source)
            {
                bool inParty = IsPartyMember(party, friend.AccountId);

                // The array order is the order in which CreateRow adds the buttons to the row.
                HubRowAction[] actions = inParty
                    ? new[] { HubRowAction.ViewProfile, HubRowAction.Remove, HubRowAction.Block }
                    : new[] { HubRowAction.ViewProfile, HubRowAction.Invite, HubRowAction.Remove, HubRowAction.Block };

                // A party member whose presence is "in_match" reads "In a match · in your party".
                string detail = inParty
                    ? PresenceText(friend.Presence) + " · in your party"
                    : PresenceText(friend.Presence);

                // Friend rows pass the account id for both ids, while request rows pass the
                // request id first. Online comes from presence, so queued and in-match friends
                // count as online.
                rows.Add(new HubRowModel(
                    HubRowKind.Friend,
                    friend.AccountId,
                    friend.AccountId,
                    friend.Username,
                    detail,
                    IsOnline(friend.Presence),
                    actions));
            }

            return rows;
        }

        /// <summary>
        /// Incoming requests come before outgoing ones, and each group is sorted oldest first by
        /// CreatedAt. Entries without a sender or recipient are skipped because the row needs that
        /// player's id and name. A null response gives an empty list.
        /// </summary>
        public static List<HubRowModel> BuildRequestRows(FriendsResponse friends)
        {
            var rows = new List<HubRowModel>();
            if (friends == null)
            {
                return rows;
            }

            if (friends.Incoming != null)
            {
                var incoming = new List<FriendRequestIncoming>();
                foreach (var item in friends.Incoming)
                {
                    if (item != null && item.From != null)
                    {
                        incoming.Add(item);
                    }
                }

                incoming.Sort((a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
                foreach (var request in incoming)
                {
                    // Request rows are always marked offline, since the request carries no
                    // presence.
                    rows.Add(new HubRowModel(
                        HubRowKind.IncomingRequest,
                        request.RequestId,
                        request.From.AccountId,
                        request.From.Username,
                        "Wants to be friends",
                        false,
                        new[]
                        {
                            HubRowAction.ViewProfile,
                            HubRowAction.Accept,
                            HubRowAction.Decline,
                            HubRowAction.Block
                        }));
                }
            }

            if (friends.Outgoing != null)
            {
                var outgoing = new List<FriendRequestOutgoing>();
                foreach (var item in friends.Outgoing)
                {
                    if (item != null && item.To != null)
                    {
                        outgoing.Add(item);
                    }
                }

                outgoing.Sort((a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
                foreach (var request in outgoing)
                {
                    // Your own pending request only offers VIEW and CANCEL.
                    rows.Add(new HubRowModel(
                        HubRowKind.OutgoingRequest,
                        request.RequestId,
                        request.To.AccountId,
                        request.To.Username,
                        "Request sent",
                        false,
                        new[] { HubRowAction.ViewProfile, HubRowAction.Cancel }));
                }
            }

            return rows;
        }

        // Latest encounter per player (newest first), deterministic tie-break. Players already
        // on the friend list drop the Add action; in-flight outgoing requests likewise.
        public static List<HubRowModel> BuildRecentRows(
            IReadOnlyList<RecentPlayer> recent,
            FriendsResponse friends,
            PartyView party,
            Guid localAccountId)
        {
            var rows = new List<HubRowModel>();
            if (recent == null)
            {
                return rows;
            }

            // latest holds one entry per account, and order records each account's first-seen
            // position in the input.
            var latest = new Dictionary<Guid, RecentPlayer>();
            var order = new List<Guid>();
            foreach (var item in recent)
            {
                // Null entries, the empty Guid and the local account never produce a row.
                if (item == null || item.AccountId == Guid.Empty || item.AccountId == localAccountId)
                {
                    continue;
                }

                if (latest.TryGetValue(item.AccountId, out var existing))
                {
                    // The comparison is strictly greater, so with an equal PlayedAt the entry seen
                    // first is kept.
                    if (item.PlayedAt > existing.PlayedAt)
                    {
                        latest[item.AccountId] = item;
                    }
                }
                else
                {
                    latest.Add(item.AccountId, item);
                    order.Add(item.AccountId);
                }
            }

            var unique = new List<RecentPlayer>(order.Count);
            foreach (var accountId in order)
            {
                unique.Add(latest[accountId]);
            }

            // Each entry is paired with its first-seen index because List.Sort is not stable. For
            // input A(t2), B(t3), A(t1), C(t3) with t1<t2<t3, the result is B, then C (tie broken
            // by index 1 before 2), then A.
            var sorted = new List<KeyValuePair<int, RecentPlayer>>(unique.Count);
            for (int i = 0; i < unique.Count; i++)
            {
                sorted.Add(new KeyValuePair<int, RecentPlayer>(i, unique[i]));
            }

            sorted.Sort((a, b) =>
            {
                int byTime = b.Value.PlayedAt.CompareTo(a.Value.PlayedAt);
                return byTime != 0 ? byTime : a.Key.CompareTo(b.Key);
            });

            foreach (var entry in sorted)
            {
                var player = entry.Value;
                // Either the entry's own IsFriend flag or a match in the friends list is enough to
                // treat the player as a friend.
                bool friend = player.IsFriend || IsFriend(friends, player.AccountId);

                HubRowAction[] actions;
                if (friend)
                {
                    // A friend already in your party gets VIEW only; any other friend can be
                    // invited.
                    actions = IsPartyMember(party, player.AccountId)
                        ? new[] { HubRowAction.ViewProfile }
                        : new[] { HubRowAction.ViewProfile, HubRowAction.Invite };
                }
                else
                {
                    // A non-friend you already sent a request to gets VIEW only, so no second
                    // request can be started from this row.
                    actions = HasOutgoingRequest(friends, player.AccountId)
                        ? new[] { HubRowAction.ViewProfile }
                        : new[] { HubRowAction.ViewProfile, HubRowAction.AddFriend };
                }

                // A friend who was a teammate reads "Teammate · friend"; a non-friend opponent
                // reads "Recent match".
                string detail = (player.WasTeammate ? "Teammate" : "Recent match") + (friend ? " · friend" : string.Empty);
                // Recent rows are always marked offline.
                rows.Add(new HubRowModel(
                    HubRowKind.Recent,
                    player.AccountId,
                    player.AccountId,
                    player.Username,
                    detail,
                    false,
                    actions));
            }

            return rows;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so null or any other value, such as "Online" with
        /// a capital, shows as "Offline".
        /// </summary>
        public static string PresenceText(string presence)
        {
            switch (presence)
            {
                case "online":
                    return "Online";
                case "in_queue":
                    return "In queue";
                case "in_match":
                    return "In a match";
                default:
                    return "Offline";
            }
        }

        /// <summary>
        /// Uses the same three strings as PresenceText's non-offline cases, so the text and the
        /// online flag always agree.
        /// </summary>
        public static bool IsOnline(string presence)
        {
            return presence == "online" || presence == "in_queue" || presence == "in_match";
        }

        public static string ActionText(HubRowAction action)
        {
            switch (action)
            {
                case HubRowAction.Accept:
                    return "ACCEPT";
                case HubRowAction.Decline:
                    return "DECLINE";
                case HubRowAction.Invite:
                    return "INVITE";
                case HubRowAction.AddFriend:
                    return "ADD FRIEND";
                case HubRowAction.Remove:
                    return "REMOVE";
                case HubRowAction.Block:
                    return "BLOCK";
                case HubRowAction.ViewProfile:
                    return "VIEW";
                case HubRowAction.Cancel:
                    return "CANCEL";
                default:
                    // Any action without its own label shows its enum name in upper case.
                    return action.ToString().ToUpperInvariant();
            }
        }

        private static int CompareFriends(Friend lhs, Friend rhs)
        {
            bool lhsOnline = IsOnline(lhs.Presence);
            bool rhsOnline = IsOnline(rhs.Presence);
            // An online friend sorts before an offline one, whatever the names.
            if (lhsOnline != rhsOnline)
            {
                return lhsOnline ? -1 : 1;
            }

            // Case-insensitive order decides first; the ordinal comparison breaks ties, so names
            // that differ only in case still get a fixed order.
            int byName = string.Compare(lhs.Username, rhs.Username, StringComparison.OrdinalIgnoreCase);
            return byName != 0 ? byName : string.CompareOrdinal(lhs.Username, rhs.Username);
        }

        private static bool IsPartyMember(PartyView party, Guid accountId)
        {
            // A null party or member list means no one is a party member.
            return party != null
                && party.Members != null
                && party.Members.Exists(m => m != null && m.AccountId == accountId);
        }

        private static bool IsFriend(FriendsResponse friends, Guid accountId)
        {
            return friends != null
                && friends.Friends != null
                && friends.Friends.Exists(f => f != null && f.AccountId == accountId);
        }

        private static bool HasOutgoingRequest(FriendsResponse friends, Guid accountId)
        {
            return friends != null
                && friends.Outgoing != null
                && friends.Outgoing.Exists(r => r != null && r.To != null && r.To.AccountId == accountId);
        }

        private void OnAddClicked()
        {
            // A missing field or null value becomes an empty string. The callback is still
            // invoked, so the owner decides what an empty name means.
            string username = m_AddField != null && m_AddField.value != null
                ? m_AddField.value.Trim()
                : string.Empty;

            if (m_OnAddFriend != null)
            {
                m_OnAddFriend(username);
            }
        }

        private void OnAddFieldKeyDown(KeyDownEvent evt)
        {
            // Both Enter keys submit, matching a click on the add button.
            if (evt.keyCode == UnityEngine.KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
            {
                OnAddClicked();
            }
        }

        private void OnProfileClicked()
        {
            if (m_OnViewProfile != null)
            {
                // Same trimming as the add path, with null-conditionals so a missing field yields
                // an empty string.
                m_OnViewProfile(m_ProfileField?.value?.Trim() ?? string.Empty);
            }
        }

        private void OnProfileFieldKeyDown(KeyDownEvent evt)
        {
            if (evt.keyCode == UnityEngine.KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
            {
                OnProfileClicked();
            }
        }
    }
}
