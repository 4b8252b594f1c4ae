/*
 * Drives the lobby screen from the spawned LobbyManager's replicated values on every Refresh.
 * Refresh attaches to the current lobby, subscribing to roster changes that only mark the rows
 * dirty. It then either shows a disconnected placeholder, or rebuilds rows and updates the header,
 * mode, countdown, deadline and ready toggle, using staging or regular wording depending on
 * lobby.Staging. Most updates compare against cached last values and skip text writes when nothing
 * changed; ResetCaches forces the next pass to rewrite them. Ready changes are optimistic with a
 * timeout, and Leave shuts networking down with a timed fallback that loads the Bootstrap scene.
 */
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Lobby: the replicated roster (one row per player), Ready toggle and the match
    /// countdown. The UI only requests readiness via
    /// <see cref="LobbyManager.RequestReady(bool)"/> and never moves anyone — when the
    /// countdown reaches zero the server loads <c>ArenaEntry</c> for everyone.
    /// </summary>
    public sealed class LobbyView : UiDocumentView
    {
        const string LogCategory = "UI";

        const string RowLocalClass = "lobby-row--local";
        const string RowReadyClass = "lobby-row--ready";
        const string ReadyPillClass = "lobby-row__ready--ready";
        const string RowDisconnectedClass = "lobby-row--disconnected";

        // Staging reserves the countdown callout for the end-of-stage deadline, so it is
        // dimmed and used to explain the join wait instead.
        const int StagingHintKey = -2;
        public const string StagingHintText = "The match starts when everyone has joined";

        // Motion: one-shot enter classes play a fade/rise, and the
        // countdown callout pulses on each new second. Callouts dim without the class.
        const string CardEnterClass = "lobby__card--enter";
        const string RowEnterClass = "lobby-row--enter";
        const string CountdownActiveClass = "lobby__countdown-panel--active";
        const string CountdownTickClass = "lobby__countdown--tick";
        const long EnterDelayMs = 30;
        const long TickMs = 90;

        /// <summary>
        /// Time to wait after asking the bootstrap to shut down before UpdateLeaveFallback may load
        /// Bootstrap itself.
        /// </summary>
        const float LeaveFallbackSeconds = 1.5f;
        /// <summary>
        /// How long the toggle keeps the requested value before it falls back to the replicated
        /// entry's value.
        /// </summary>
        const float ReadyRequestTimeoutSeconds = 3f;

        [SerializeField, Tooltip("Row template (UI/Uxml/LobbyPlayerRow.uxml). Rows are built in code when unassigned.")]
        VisualTreeAsset rowTemplate;

        ScrollView m_PlayerList;
        Label m_PlayerCount;
        Toggle m_ReadyToggle;
        Label m_CountdownLabel;
        Button m_LeaveButton;
        Label m_MinPlayersLabel;
        Label m_ModeLabel;
        Label m_DeadlineLabel;
        VisualElement m_CountdownPanel;

        LobbyManager m_Lobby;
        readonly List<LobbyRow> m_Rows = new List<LobbyRow>();
        /// <summary>
        /// Starts true so the first attached lobby builds its rows.
        /// </summary>
        bool m_RowsDirty = true;

        // Optimistic-ready state: hold the toggle at the requested value until the entry
        // reflects it (or the request times out), so a dropped request self-corrects.
        bool m_HasPendingReady;
        bool m_PendingReadyValue;
        float m_PendingReadyDeadline;
        /// <summary>
        /// Set when Leave is pressed. It keeps the toggle disabled, blocks repeat clicks and
        /// switches the placeholder text to "Leaving...".
        /// </summary>
        bool m_LeaveRequested;
        float m_LeaveFallbackAt;

        // Last applied header values, to skip redundant text writes.
        int m_LastCountdownKey = int.MinValue;
        int m_LastPlayers = -1;
        int m_LastMax = -1;
        int m_LastMin = -1;
        int m_LastReady = -1;
        bool m_ModeValid;
        int m_LastTeamSize = -1;
        FixedString32Bytes m_LastVariant;
        int m_LastDeadlineSeconds = int.MinValue;
        /// <summary>
        /// Staging flag the rows were last bound with; a change forces a rebind because the row
        /// pills switch between readiness and connection.
        /// </summary>
        bool m_RowsStaging;

        protected override void OnDisable()
        {
            // Detaching removes the roster subscription so a disabled view no longer receives list
            // events.
            AttachLobby(null);
            base.OnDisable();
        }

        protected override void OnBind(VisualElement root)
        {
            m_PlayerList = root.Require<ScrollView>("player-list", nameof(LobbyView));
            m_PlayerCount = root.Require<Label>("player-count", nameof(LobbyView));
            m_ReadyToggle = root.Require<Toggle>("ready-toggle", nameof(LobbyView));
            m_CountdownLabel = root.Require<Label>("countdown-label", nameof(LobbyView));
            m_LeaveButton = root.Require<Button>("leave-button", nameof(LobbyView));
            m_MinPlayersLabel = root.Require<Label>("min-players-label", nameof(LobbyView));
            m_ModeLabel = root.Require<Label>("mode-label", nameof(LobbyView));
            m_DeadlineLabel = root.Require<Label>("staging-deadline-label", nameof(LobbyView));
            m_CountdownPanel = root.Require<VisualElement>("countdown-panel", nameof(LobbyView));
            PlayEnter(root.Require<VisualElement>("lobby-card", nameof(LobbyView)), CardEnterClass);

            m_ReadyToggle?.RegisterValueChangedCallback(OnReadyToggled);
            if (m_LeaveButton != null)
            {
                m_LeaveButton.clicked += OnLeaveClicked;
            }

            // Discard any rows from an earlier binding; the next Refresh rebuilds them into the
            // new list.
            m_PlayerList?.Clear();
            m_Rows.Clear();
            m_RowsDirty = true;
            ResetCaches();
        }

        protected override void OnUnbind()
        {
            m_ReadyToggle?.UnregisterValueChangedCallback(OnReadyToggled);
            if (m_LeaveButton != null)
            {
                m_LeaveButton.clicked -= OnLeaveClicked;
            }

            m_Rows.Clear();
            m_PlayerList = null;
            m_PlayerCount = null;
            m_ReadyToggle = null;
            m_CountdownLabel = null;
            m_LeaveButton = null;
            m_MinPlayersLabel = null;
            m_ModeLabel = null;
            m_DeadlineLabel = null;
            m_CountdownPanel = null;
        }

        protected override void Refresh()
        {
            // A server without a local client has no player to show a lobby to.
            if (ClientContext.IsServerOnly)
            {
                Root.SetVisible(false);
                return;
            }

            Root.SetVisible(true);
            UpdateLeaveFallback();

            var lobby = LobbyManager.Instance;
            // A lobby object that has not spawned is treated as absent, so the view shows the
            // joining state until it spawns.
            if (lobby != null && !lobby.IsSpawned)
            {
                lobby = null;
            }

            AttachLobby(lobby);
            var connected = ClientContext.IsClientConnected;
            if (lobby == null || !connected)
            {
                ShowDisconnectedState(connected);
                return;
            }

            // The room header is overwritten when StageController.Announce re-uses the
            // "countdown-label"/"min-players-label"/"mode-label" elements during staging, so
            // bindings are tied to the current mode, not cached while in the other one.
            bool staging = lobby.Staging.Value;
            // Rows are rebuilt when the roster changed or staging flipped, since row text depends
            // on both.
            if (m_RowsDirty || staging != m_RowsStaging)
            {
                m_RowsDirty = false;
                m_RowsStaging = staging;
                RebuildRows(lobby, staging);
            }

            if (staging)
            {
                UpdateStagingHeader(lobby);
            }
            else
            {
                UpdateHeader(lobby);
            }

            UpdateMode(lobby);
            UpdateCountdown(lobby, staging);
            UpdateDeadline(lobby, staging);
            UpdateReadyToggle(lobby, staging);
        }

        void AttachLobby(LobbyManager lobby)
        {
            // Re-attaching the same lobby is a no-op, which keeps exactly one OnListChanged
            // subscription per lobby.
            if (lobby == m_Lobby)
            {
                return;
            }

            if (m_Lobby != null && m_Lobby.Players != null)
            {
                m_Lobby.Players.OnListChanged -= OnPlayersChanged;
            }

            m_Lobby = lobby;
            // A different lobby invalidates rows, any pending ready request and all cached header
            // values.
            m_RowsDirty = true;
            m_HasPendingReady = false;
            ResetCaches();

            if (lobby != null && lobby.Players != null)
            {
                lobby.Players.OnListChanged += OnPlayersChanged;
            }
        }

        void OnPlayersChanged(NetworkListEvent<LobbyPlayerEntry> change)
        {
            // This only marks the rows dirty; the rebuild happens on the next Refresh, so several
            // list changes in one frame cost one rebuild.
            m_RowsDirty = true;
        }

        void RebuildRows(LobbyManager lobby, bool staging)
        {
            if (m_PlayerList == null)
            {
                return;
            }

            var players = lobby.Players;
            int count = players.Count;

            // Rows are reused by index: the list is grown or trimmed to match, then every row is
            // rebound, so a row may show a different player after entries shift.
            while (m_Rows.Count < count)
            {
                var row = CreateRow();
                m_Rows.Add(row);
                m_PlayerList.Add(row.Root);
                PlayEnter(row.Root, RowEnterClass);
            }

            while (m_Rows.Count > count)
            {
                int last = m_Rows.Count - 1;
                m_Rows[last].Root.RemoveFromHierarchy();
                m_Rows.RemoveAt(last);
            }

            ulong local = ClientContext.LocalClientId;
            for (int i = 0; i < count; i++)
            {
                var entry = players[i];
                // A row counts as the local player's only when its entry is connected and its
                // client id matches.
                m_Rows[i].Bind(entry, entry.connected && entry.clientId == local, staging);
            }
        }

        LobbyRow CreateRow()
        {
            VisualElement rowRoot = null;
            if (rowTemplate != null)
            {
                var instance = rowTemplate.Instantiate();
                // Use the template's inner "lobby-row" element if present, otherwise the
                // template's root.
                rowRoot = instance.Q<VisualElement>("lobby-row") ?? instance;
            }

            if (rowRoot == null)
            {
                // Code-built row using the same names and classes that the template would provide,
                // so queries and styles still match.
                rowRoot = new VisualElement { name = "lobby-row" };
                rowRoot.AddToClassList("lobby-row");
                rowRoot.Add(new Label("Player") { name = "row-name" });
                rowRoot.Add(new Label("Not ready") { name = "row-ready" });
                rowRoot.Q<Label>("row-name").AddToClassList("lobby-row__name");
                rowRoot.Q<Label>("row-ready").AddToClassList("lobby-row__ready");
            }

            return new LobbyRow(rowRoot, rowRoot.Q<Label>("row-name"), rowRoot.Q<Label>("row-ready"));
        }

        void UpdateHeader(LobbyManager lobby)
        {
            int players = lobby.Players.Count;
            int max = lobby.MaxPlayers.Value;
            int min = lobby.MinPlayers.Value;
            int ready = lobby.ReadyCount;

            if (players != m_LastPlayers || max != m_LastMax)
            {
                m_LastPlayers = players;
                m_LastMax = max;
                m_PlayerCount.SetText(players.ToString(CultureInfo.InvariantCulture)
                                     + " / " + max.ToString(CultureInfo.InvariantCulture));
            }

            if (min != m_LastMin || ready != m_LastReady)
            {
                m_LastMin = min;
                m_LastReady = ready;
                // For example, with min 2 and ready 1 this reads "2 ready players needed to start
                // (1 ready)".
                string text = ready >= min
                    ? $"{ready} ready (minimum {min} reached)"
                    : $"{min} ready players needed to start ({ready} ready)";
                m_MinPlayersLabel.SetText(text);
            }
        }

        void UpdateStagingHeader(LobbyManager lobby)
        {
            int connected = ConnectedCount(lobby.Players);
            int roster = RosterOf(lobby);

            if (connected != m_LastPlayers || roster != m_LastMax)
            {
                m_LastPlayers = connected;
                m_LastMax = roster;
                m_PlayerCount.SetText(connected.ToString(CultureInfo.InvariantCulture)
                                     + " / " + roster.ToString(CultureInfo.InvariantCulture));
            }

            // The hint is written once per stay in staging. Clearing m_LastReady makes the regular
            // header rewrite its text after staging ends.
            if (m_LastMin != StagingHintKey)
            {
                m_LastMin = StagingHintKey;
                m_LastReady = -1;
                m_MinPlayersLabel.SetText(StagingHintText);
            }
        }

        /// <summary>The dimmed countdown-callout text during staging: who has joined so far.</summary>
        public static string StagingWaitingText(int connected, int rosterSize)
        {
            // Negative inputs are shown as 0.
            return "Waiting for players " + Mathf.Max(0, connected).ToString(CultureInfo.InvariantCulture)
                                           + "/" + Mathf.Max(0, rosterSize).ToString(CultureInfo.InvariantCulture);
        }

        public static string StagingDeadlineText(int seconds)
        {
            return "Join deadline " + ReconnectModal.MinutesSeconds(seconds);
        }

        static int ConnectedCount(NetworkList<LobbyPlayerEntry> players)
        {
            int count = 0;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].connected)
                {
                    count++;
                }
            }

            return count;
        }

        static int RosterOf(LobbyManager lobby)
        {
            int roster = lobby.RosterSize.Value;
            // A non-positive RosterSize means no fixed roster, so the current entry count stands
            // in.
            return roster > 0 ? roster : lobby.Players.Count;
        }

        void UpdateMode(LobbyManager lobby)
        {
            var variant = lobby.Variant.Value;
            int teamSize = lobby.TeamSize.Value;
            // After ResetCaches, m_ModeValid is false, so the first call always writes the label.
            if (m_ModeValid && variant.Equals(m_LastVariant) && teamSize == m_LastTeamSize)
            {
                return;
            }

            m_ModeValid = true;
            m_LastVariant = variant;
            m_LastTeamSize = teamSize;
            string text = DescribeMode(variant.ToString(), teamSize);
            m_ModeLabel.SetVisible(text != null);
            if (text != null)
            {
                m_ModeLabel.SetText(text);
            }
        }

        /// <summary>Lobby banner text for the room's mode; null when there is no mode to show.</summary>
        public static string DescribeMode(string variant, int teamSize)
        {
            if (string.IsNullOrEmpty(variant))
            {
                return null;
            }

            // Only the first letter is upper-cased. For example, "duel" with team size 2 gives
            // "Duel · teams of 2 · teams are assigned at start".
            string name = char.ToUpperInvariant(variant[0]) + variant.Substring(1);
            return teamSize > 1
                ? name + " · teams of " + teamSize.ToString(CultureInfo.InvariantCulture)
                       + " · teams are assigned at start"
                : name;
        }

        void UpdateCountdown(LobbyManager lobby, bool staging)
        {
            bool active = lobby.CountdownActive.Value;
            m_CountdownPanel?.EnableInClassList(CountdownActiveClass, active);

            int key;
            string text;
            if (active)
            {
                // Seconds left until the replicated end time, measured on the server clock.
                int seconds = TimeFormat.CeilSeconds(lobby.CountdownEndTime.Value - ClientContext.ServerTime);
                key = seconds;
                if (key == m_LastCountdownKey)
                {
                    return;
                }

                // At zero or below, the countdown has ended and the server is loading the arena.
                text = seconds > 0 ? "Match starts in " + seconds.ToString(CultureInfo.InvariantCulture)
                                   : "Loading arena...";
            }
            else if (staging)
            {
                int connected = ConnectedCount(lobby.Players);
                int roster = RosterOf(lobby);
                // Packs both counts into one key. For example, 3 connected of 4 gives -100000 -
                // 3076 = -103076, which stays distinct per pair while the roster is under 1024.
                key = -100000 - (connected * 1024 + roster);
                if (key == m_LastCountdownKey)
                {
                    return;
                }

                text = StagingWaitingText(connected, roster);
            }
            else
            {
                int needed = Mathf.Max(0, lobby.MinPlayers.Value - lobby.ReadyCount);
                // For example, needing 2 more gives key -12.
                key = -10 - needed;
                if (key == m_LastCountdownKey)
                {
                    return;
                }

                text = needed > 0
                    ? $"Waiting for {needed} more ready player{(needed == 1 ? string.Empty : "s")}"
                    : "Waiting for players";
            }

            m_LastCountdownKey = key;
            m_CountdownLabel.SetText(text);
            // The tick pulse plays only on a new positive second, not on "Loading arena...".
            if (active && key > 0)
            {
                Pulse(m_CountdownLabel, CountdownTickClass);
            }
        }

        /// <summary>
        /// Drop the enter class once the element has played its transition, so the first
        /// computed values land after the start values and the motion runs.
        /// </summary>
        static void PlayEnter(VisualElement element, string enterClass)
        {
            if (element == null)
            {
                return;
            }

            element.AddToClassList(enterClass);
            // Removing the class after a short delay lets the start values from the enter class be
            // applied first, so the transition to the normal style actually runs.
            element.schedule.Execute(() => element.RemoveFromClassList(enterClass)).StartingIn(EnterDelayMs);
        }

        static void Pulse(VisualElement element, string tickClass)
        {
            if (element == null)
            {
                return;
            }

            element.AddToClassList(tickClass);
            element.schedule.Execute(() => element.RemoveFromClassList(tickClass)).StartingIn(TickMs);
        }

        void UpdateDeadline(LobbyManager lobby, bool staging)
        {
            var deadline = lobby.StagingDeadline.Value;
            // The deadline shows only during staging, with no countdown running and a deadline
            // set. The hidden state caches -1, so hiding is also written only once.
            bool show = staging && !lobby.CountdownActive.Value && deadline > 0;
            int seconds = show ? TimeFormat.CeilSeconds(deadline - ClientContext.ServerTime) : -1;
            if (seconds == m_LastDeadlineSeconds)
            {
                return;
            }

            m_LastDeadlineSeconds = seconds;
            m_DeadlineLabel.SetVisible(show);
            if (show)
            {
                m_DeadlineLabel.SetText(StagingDeadlineText(seconds));
            }
        }

        void UpdateReadyToggle(LobbyManager lobby, bool staging)
        {
            if (m_ReadyToggle == null)
            {
                return;
            }

            // Staging has no readiness: the whole roster is in, and the
            // match starts when everyone is staged or the deadline expires.
            m_ReadyToggle.SetVisible(!staging);
            if (staging)
            {
                m_HasPendingReady = false;
                return;
            }

            bool haveEntry = lobby.TryGetEntry(ClientContext.LocalClientId, out var local);
            // Locked in means the countdown has reached its end, so readiness can no longer
            // change.
            bool lockedIn = lobby.CountdownActive.Value
                            && lobby.CountdownEndTime.Value - ClientContext.ServerTime <= 0d;
            bool enabled = haveEntry && !lockedIn && !m_LeaveRequested;
            if (m_ReadyToggle.enabledSelf != enabled)
            {
                m_ReadyToggle.SetEnabled(enabled);
            }

            if (!haveEntry)
            {
                return;
            }

            // A pending request ends when the replicated entry matches it or the timeout passes.
            if (m_HasPendingReady)
            {
                bool confirmed = local.ready == m_PendingReadyValue;
                bool timedOut = Time.unscaledTime >= m_PendingReadyDeadline;
                if (confirmed || timedOut)
                {
                    m_HasPendingReady = false;
                }
            }

            // When nothing is pending, the server's value wins; writing it without notify keeps
            // OnReadyToggled from sending another request.
            if (!m_HasPendingReady && m_ReadyToggle.value != local.ready)
            {
                m_ReadyToggle.SetValueWithoutNotify(local.ready);
            }
        }

        void ShowDisconnectedState(bool connected)
        {
            m_ReadyToggle?.SetEnabled(false);
            if (m_Rows.Count > 0)
            {
                m_PlayerList?.Clear();
                m_Rows.Clear();
            }

            m_RowsDirty = true;
            ResetCaches();
            m_ModeLabel?.SetVisible(false);
            m_DeadlineLabel?.SetVisible(false);
            m_CountdownPanel?.RemoveFromClassList(CountdownActiveClass);
            m_CountdownLabel?.SetText(m_LeaveRequested
                ? "Leaving..." : connected ? "Joining the lobby..." : "Not connected");
            // ResetCaches leaves m_LastMax untouched, so this shows the last known capacity;
            // before any is known, -1 is clamped to 0.
            m_PlayerCount?.SetText("0 / " + Mathf.Max(0, m_LastMax).ToString(CultureInfo.InvariantCulture));
        }

        void OnReadyToggled(ChangeEvent<bool> evt)
        {
            var lobby = m_Lobby;
            if (lobby == null || !lobby.IsSpawned || !ClientContext.IsClientConnected)
            {
                // Without a usable lobby, the click is undone instead of being left unconfirmed.
                m_ReadyToggle?.SetValueWithoutNotify(evt.previousValue);
                return;
            }

            m_HasPendingReady = true;
            m_PendingReadyValue = evt.newValue;
            m_PendingReadyDeadline = Time.unscaledTime + ReadyRequestTimeoutSeconds;
            lobby.RequestReady(evt.newValue);
        }

        void OnLeaveClicked()
        {
            if (m_LeaveRequested)
            {
                return;
            }

            m_LeaveRequested = true;
            m_LeaveButton?.SetEnabled(false);
            m_ReadyToggle?.SetEnabled(false);
            GqLog.Info(LogCategory, "Leaving the lobby.");

            var bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap != null)
            {
                // The autoconfirm path then loads Bootstrap and NetworkLobby asks for the
                // "Match Cancelled" reason; keep a fallback in case that callback is lost.
                bootstrap.Shutdown();
                // The bootstrap path gets a grace period before the fallback may act.
                m_LeaveFallbackAt = Time.unscaledTime + LeaveFallbackSeconds;
                return;
            }

            var manager = ClientContext.Network;
            if (manager != null && manager.IsListening)
            {
                // Without a bootstrap, the manager is shut down directly and the fallback may act
                // on the next Refresh.
                manager.Shutdown(discardMessageQueue: false);
            }

            m_LeaveFallbackAt = Time.unscaledTime;
        }

        void UpdateLeaveFallback()
        {
            if (!m_LeaveRequested || Time.unscaledTime < m_LeaveFallbackAt)
            {
                return;
            }

            var manager = ClientContext.Network;
            // Wait while networking is still running or shutting down.
            if (manager != null && (manager.IsListening || manager.ShutdownInProgress))
            {
                return;
            }

            if (SceneManager.GetActiveScene().name != "Bootstrap")
            {
                // Infinity stops UpdateLeaveFallback from loading the scene again on later frames.
                m_LeaveFallbackAt = float.PositiveInfinity;
                SceneManager.LoadScene("Bootstrap");
            }
        }

        void ResetCaches()
        {
            // m_LastMax, m_LastVariant and m_LastTeamSize are kept; clearing m_ModeValid is enough
            // to force the mode label to be rewritten.
            m_LastCountdownKey = int.MinValue;
            m_LastPlayers = -1;
            m_LastMin = -1;
            m_LastReady = -1;
            m_ModeValid = false;
            m_LastDeadlineSeconds = int.MinValue;
        }

        /// <summary>One roster row. Pure init-only structure: never reads NetworkManager.</summary>
        sealed class LobbyRow
        {
            readonly Label m_Name;
            readonly Label m_Ready;
            LobbyPlayerEntry m_Entry;
            bool m_IsLocal;
            bool m_Staging;
            bool m_HasValue;

            public LobbyRow(VisualElement root, Label name, Label ready)
            {
                Root = root;
                m_Name = name;
                m_Ready = ready;
            }

            public VisualElement Root { get; }

            public void Bind(LobbyPlayerEntry entry, bool isLocal, bool staging)
            {
                // Skip all writes when the entry, locality and staging are unchanged since the
                // last bind.
                if (m_HasValue && entry.Equals(m_Entry) && isLocal == m_IsLocal && staging == m_Staging)
                {
                    return;
                }

                m_HasValue = true;
                m_Entry = entry;
                m_IsLocal = isLocal;
                m_Staging = staging;

                string baseName = entry.isBot ? "BOT · " + entry.name : entry.name.ToString();
                m_Name.SetText(isLocal ? baseName + " (you)" : baseName);

                // In staging the pill marks connection; otherwise it marks readiness.
                bool pill = staging ? entry.connected : entry.ready;
                // Bots always show "BOT", whatever their ready or connected state.
                string pillText = entry.isBot ? "BOT"
                    : staging ? (entry.connected ? "Connected" : "Not connected")
                    : (entry.ready ? "Ready" : "Not ready");
                m_Ready.SetText(pillText);
                Root.EnableInClassList(RowLocalClass, isLocal);
                Root.EnableInClassList(RowReadyClass, pill);
                Root.EnableInClassList(RowDisconnectedClass, staging && !entry.connected);
                m_Ready?.EnableInClassList(ReadyPillClass, pill);
            }
        }
    }
}
