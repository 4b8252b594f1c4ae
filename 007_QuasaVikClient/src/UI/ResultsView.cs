using System;
using System.Globalization;
using QuasaVik.Client.Audio;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Match;
using QuasaVik.Networking;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The results screen for MatchStage.Ended: a winner card and a placement / kills / survived /
    /// damage table of every player. Results come from the ResultsReceived event, or are pulled off
    /// the spawned match controller when the event was missed. In an online match the card offers
    /// Back to Hub and, when the session allows it, Play again; both leave by shutting the network down.
    /// </summary>
    public sealed class ResultsView : UiDocumentView
    {
        // Table row and cell classes.
        private const string RowClass = "results-row";
        private const string HeaderClass = "results-header";
        private const string CellClass = "results-cell";
        private const string RankCellClass = "results-cell--rank";
        private const string NameCellClass = "results-cell--name";
        private const string NumberCellClass = "results-cell--number";
        private const string WinnerRowClass = "results-row--winner";
        private const string LocalRowClass = "results-row--local";
        // Alternate rows (zebra striping).
        private const string AltRowClass = "results-row--alt";
        // The team grouping header (team modes only, from MatchResults.teamSize > 1).
        private const string TeamHeaderClass = "results-team-header";
        private const string TeamHeaderWinnerClass = "results-team-header--winner";
        private const string TeamHeaderLocalClass = "results-team-header--local";
        private const string TeamHeaderLabelClass = "results-team-header__label";
        private const string LogCategory = "UI";

        // Enter animation classes and timing: card, winner line, then staggered rows.
        private const string CardEnterClass = "results__card--enter";
        private const string WinnerEnterClass = "results__winner--enter";
        private const string RowEnterClass = "results-row--enter";
        private const long EnterDelayMs = 30;
        private const long RowStaggerMs = 30;
        private const int MaxStaggeredRows = 12;

        private VisualElement m_ResultsRoot;
        private VisualElement m_Card;
        private Label m_Heading;
        private Label m_WinnerLabel;
        private Label m_ReasonLabel;
        private VisualElement m_Table;
        private Label m_ReturnLabel;
        private Button m_BackToHubButton;
        private Button m_PlayAgainButton;
        private bool m_LeaveRequested;

        // Subscribed for the whole enabled lifetime (not just while bound): the event arrives once, at match end.
        private bool m_Subscribed;
        private bool m_HasResults;
        private bool m_LocalWon;
        private MatchResults m_Results;
        private bool m_Rendered;
        private MatchControllerBase m_ResultsMatch;

        /// <summary>True while the results card is actually up (results held and the view bound).</summary>
        public bool IsShowing => m_HasResults && IsBound;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_Subscribed)
            {
                m_Subscribed = true;
                GameplayEvents.ResultsReceived += OnResultsReceived;
            }
        }

        protected override void OnDisable()
        {
            if (m_Subscribed)
            {
                m_Subscribed = false;
                GameplayEvents.ResultsReceived -= OnResultsReceived;
            }
            base.OnDisable();
        }

        protected override void OnBind(VisualElement root)
        {
            m_ResultsRoot = UiElements.Require<VisualElement>(root, "results-root", nameof(ResultsView));
            m_Card = UiElements.Require<VisualElement>(root, "results-card", nameof(ResultsView));
            m_Heading = UiElements.Require<Label>(root, "results-heading", nameof(ResultsView));
            m_WinnerLabel = UiElements.Require<Label>(root, "winner-label", nameof(ResultsView));
            m_ReasonLabel = UiElements.Require<Label>(root, "reason-label", nameof(ResultsView));
            // The reason line is shown as plain text, never parsed as rich-text markup.
            if (m_ReasonLabel != null) { m_ReasonLabel.enableRichText = false; }
            m_Table = UiElements.Require<VisualElement>(root, "results-table", nameof(ResultsView));
            m_ReturnLabel = UiElements.Require<Label>(root, "return-label", nameof(ResultsView));

            m_BackToHubButton = UiElements.Require<Button>(root, "results-back-to-hub-button", nameof(ResultsView));
            if (m_BackToHubButton != null) { m_BackToHubButton.clicked += OnBackToHubClicked; }
            m_PlayAgainButton = UiElements.Require<Button>(root, "results-play-again-button", nameof(ResultsView));
            if (m_PlayAgainButton != null) { m_PlayAgainButton.clicked += OnPlayAgainClicked; }
            // Back to Hub exists only online; Play again starts hidden until Refresh decides.
            UiElements.SetVisible(m_BackToHubButton, IsOnline);
            UiElements.SetVisible(m_PlayAgainButton, false);

            // Binding resets the rendered flag and the shown countdown value, so a rebind rebuilds
            // the table and rewrites the return label.
            m_Rendered = false;
            m_LastReturnSeconds = int.MinValue;
            // The root ignores picking so the hidden or transparent overlay never swallows clicks
            // meant for views beneath it.
            root.pickingMode = PickingMode.Ignore;
            // The root is shown only while results are held, so a view bound before the match ends
            // stays hidden until Show runs.
            UiElements.SetVisible(m_ResultsRoot ?? root, m_HasResults);
        }

        protected override void OnUnbind()
        {
            m_ResultsRoot = null;
            m_Card = null;
            m_Heading = null;
            m_WinnerLabel = null;
            m_ReasonLabel = null;
            m_Table = null;
            m_ReturnLabel = null;
            if (m_BackToHubButton != null) { m_BackToHubButton.clicked -= OnBackToHubClicked; }
            m_BackToHubButton = null;
            if (m_PlayAgainButton != null) { m_PlayAgainButton.clicked -= OnPlayAgainClicked; }
            m_PlayAgainButton = null;
            m_Rendered = false;
        }

        protected override void Refresh()
        {
            // A dedicated server shows no results UI.
            if (ClientContext.IsServerOnly) { UiElements.SetVisible(Root, false); return; }

            // Results are checked against this controller each refresh; a controller that isn't
            // spawned counts as none.
            var match = MatchControllerBase.Active;
            // A not-yet-spawned controller isn't the current round's yet; don't read its results.
            if (match != null && !match.IsSpawned) { match = null; }
            // Pull results that the event didn't deliver (e.g. a client that connects mid-Results).
            if (!m_HasResults && match != null && match.LatestResults.HasValue)
            {
                // Only pulls when nothing is held, so a later refresh can't overwrite results that
                // came through the event.
                Show(match.LatestResults.Value, match);
            }

            // Results belong to the match that produced them; once another (or no) controller is
            // active, drop them.
            if (m_HasResults && m_ResultsMatch != null && match != m_ResultsMatch)
            {
                Hide();
            }

            UiElements.SetVisible(Root, true);
            UiElements.SetVisible(m_ResultsRoot ?? Root, m_HasResults);

            if (!m_HasResults) { return; }
            if (!m_Rendered) { Render(); }

            // Keep the leave buttons in sync with the current online state.
            bool online = IsOnline;
            UiElements.SetVisible(m_BackToHubButton, online);
            // CanPlayAgain is read only when online, since OnlineSession.Instance may be null
            // offline.
            UiElements.SetVisible(m_PlayAgainButton, ShowsPlayAgain(online, online && OnlineSession.Instance.CanPlayAgain, m_LeaveRequested));

            // Runs every refresh, but the label text changes only when the whole-second value
            // changes.
            UpdateReturnCountdown();
        }

        // Play again is offered only online, when the session allows it, and until a leave was requested.
        public static bool ShowsPlayAgain(bool online, bool canPlayAgain, bool leaveRequested) =>
            online && canPlayAgain && !leaveRequested;

        private static bool IsOnline =>
            OnlineSession.Instance != null && OnlineSession.Instance.IsActive;

        private static bool IsUnrecordedMatch()
        {
            if (!IsOnline) { return false; }
            var state = OnlineSession.Instance.State;
            return TrainingPicker.IsUnrecorded(state.Catalog, state.LastMatchQueueId);
        }

        private void OnBackToHubClicked()
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            // The m_LeaveRequested guard makes repeat clicks a no-op, so Shutdown is called at
            // most once per results screen.
            if (m_LeaveRequested || bootstrap == null || !IsOnline) { return; }
            m_LeaveRequested = true;
            m_BackToHubButton?.SetEnabled(false);
            // Both leave buttons lock once a leave is requested.
            m_PlayAgainButton?.SetEnabled(false);
            GqLog.Info(LogCategory, "Back to Hub requested from the results screen.");
            // Shutting the network down leaves the match.
            bootstrap.Shutdown();
        }

        private void OnPlayAgainClicked()
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            if (m_LeaveRequested || bootstrap == null || !IsOnline) { return; }
            var online = OnlineSession.Instance;
            // If the session refuses the request, nothing is locked and the player can still pick
            // Back to Hub.
            if (online == null || !online.RequestPlayAgain())
            {
                GqLog.Info(LogCategory, "Play again unavailable from the results screen.");
                return;
            }

            // The flag is set only after RequestPlayAgain succeeds, so a refused attempt leaves
            // both buttons usable.
            m_LeaveRequested = true;
            m_BackToHubButton?.SetEnabled(false);
            m_PlayAgainButton?.SetEnabled(false);
            GqLog.Info(LogCategory, "Play again requested from the results screen.");
            // Same exit as Back to Hub, after the session has registered the request.
            bootstrap.Shutdown();
        }

        // Results arrive once at match end; they are tied to the spawned controller (if any) so
        // Refresh can drop them when that match goes away.
        private void OnResultsReceived(MatchResults results)
        {
            var match = MatchControllerBase.Active;
            // An unspawned controller is stored as null, which keeps the results from being
            // dropped by Refresh's match check.
            Show(results, match != null && match.IsSpawned ? match : null);
        }

        private void Show(MatchResults results, MatchControllerBase match)
        {
            m_Results = results;
            m_HasResults = true;
            m_ResultsMatch = match;
            // Rendering is deferred to Refresh because the view may be unbound when the event
            // fires.
            m_Rendered = false;            // re-render the table + heading + reason in the next Refresh
            m_LastReturnSeconds = int.MinValue;
            // A new result set clears the leave lock and re-enables both buttons.
            m_LeaveRequested = false;
            m_BackToHubButton?.SetEnabled(true);
            m_PlayAgainButton?.SetEnabled(true);

            // Fallback return time: the results-screen duration from now, when the settings and the
            // server clock are known.
            MatchSettings settings = GameNetworkBootstrap.Instance != null
                ? GameNetworkBootstrap.Instance.MatchSettings
                : null;
            // NaN means no fallback; with a server time of 0 the clock is treated as unknown.
            // Example: server time 120.0 and resultsScreenSeconds 8 give a return at 128.0.
            m_ReturnAt = settings != null && ClientContext.ServerTime > 0d
                ? ClientContext.ServerTime + settings.resultsScreenSeconds
                : double.NaN;

            ulong localId = ClientContext.LocalClientId;
            // Team mode: the local player's team must be the winning team; otherwise the local player must be the winner.
            bool wonRanked = results.teamSize > 1
                ? results.winnerTeam > 0 && LocalTeamOf(results.rows ?? Array.Empty<MatchResultRow>(), localId) == results.winnerTeam
                : results.hasWinner && results.winnerClientId == localId;
            m_LocalWon = wonRanked;
            GameAudio.Play(wonRanked ? GameSound.Victory : GameSound.Defeat, 0.92f);
        }

        private void Hide()
        {
            m_HasResults = false;
            m_ResultsMatch = null;
            m_Rendered = false;
            m_Table?.Clear();
        }

        private void Render()
        {
            // Set first, so an early return when the table is missing still counts as rendered and
            // isn't retried every refresh.
            m_Rendered = true;

            bool team = m_Results.teamSize > 1;
            UiElements.SetText(m_Heading, HeadingText(m_LocalWon));
            UiElements.SetText(m_WinnerLabel, WinnerText(in m_Results));

            // Card and winner enter animations.
            PlayEnter(m_Card, CardEnterClass, EnterDelayMs);
            // The winner line enters at three times the card delay (90 ms against 30 ms), after
            // the card.
            PlayEnter(m_WinnerLabel, WinnerEnterClass, EnterDelayMs * 3);

            UiElements.SetText(m_ReasonLabel,
                TrainingPicker.ReasonLine(m_Results.reason, m_Results.matchSeconds, IsUnrecordedMatch()));

            if (m_Table == null) { return; }

            m_Table.Clear();
            m_Table.Add(CreateRow(
                header: true,
                rank: "#",
                name: "Player",
                kills: "Kills",
                survived: "Survived",
                damage: "Damage"));

            // The rows are sorted on a copy so m_Results.rows keeps its received order.
            MatchResultRow[] rows = m_Results.rows != null
                ? (MatchResultRow[])m_Results.rows.Clone()
                : Array.Empty<MatchResultRow>();
            if (team)
            {
                Array.Sort(rows, (a, b) =>
                {
                    // Team order comes first, then the team id, so each team's rows are contiguous
                    // and one header per team is emitted.
                    if (a.teamPlacement != b.teamPlacement) { return a.teamPlacement.CompareTo(b.teamPlacement); }
                    if (a.team != b.team) { return a.team.CompareTo(b.team); }  // deterministic grouping
                    return ComparePlacement(a, b);
                });
            }
            else
            {
                Array.Sort(rows, ComparePlacement);
            }

            ulong localId = ClientContext.LocalClientId;
            int localTeam = team ? LocalTeamOf(rows, localId) : 0;
            // int.MinValue can't match a real team id, so the first row always opens a header.
            int currentTeam = int.MinValue;   // no header yet
            for (int i = 0; i < rows.Length; i++)
            {
                MatchResultRow row = rows[i];
                if (team && row.team != currentTeam)
                {
                    currentTeam = row.team;
                    VisualElement header = CreateTeamHeader(
                        row.teamPlacement,
                        row.team,
                        m_Results.winnerTeam > 0 && row.team == m_Results.winnerTeam,
                        row.team == localTeam);
                    m_Table.Add(header);
                    // The delay is capped at row 12: for example row 3 waits 110 + 3*30 = 200 ms,
                    // and every row from 12 on waits 470 ms.
                    PlayEnter(header, RowEnterClass, 110 + Mathf.Min(i, MaxStaggeredRows) * RowStaggerMs);
                }

                VisualElement element = CreateRow(
                    header: false,
                    rank: row.placement.ToString(CultureInfo.InvariantCulture),
                    name: DisplayName(row.name.ToString(), row.isBot),
                    kills: row.kills.ToString(CultureInfo.InvariantCulture),
                    survived: TimeFormat.MinutesSeconds(row.survivalSeconds),
                    damage: Mathf.RoundToInt(Mathf.Max(0f, row.damageDealt)).ToString(CultureInfo.InvariantCulture));
                element.EnableInClassList(WinnerRowClass,
                    team ? m_Results.winnerTeam > 0 && row.team == m_Results.winnerTeam : m_Results.hasWinner && row.placement == 1);
                element.EnableInClassList(LocalRowClass, row.clientId == localId);
                // The alternation counts data rows by index and ignores team headers, so stripes
                // can run on across a header.
                element.EnableInClassList(AltRowClass, i % 2 == 1);   // zebra striping
                m_Table.Add(element);
                PlayEnter(element, RowEnterClass, 110 + Mathf.Min(i, MaxStaggeredRows) * RowStaggerMs);
            }
        }

        // When the results screen ends: the spawned match's Results-phase end when known, else the
        // fallback stamp. NaN = unknown.
        private double ReturnTime()
        {
            var match = m_ResultsMatch != null ? m_ResultsMatch : MatchControllerBase.Active;
            // The live phase end is used only during MatchStage.Ended and only when it is
            // finite; otherwise the fallback stamp from Show is used.
            if (match != null && match.IsSpawned && match.Stage.Value == MatchStage.Ended)
            {
                double end = match.PhaseEndTime.Value;
                if (!double.IsNaN(end) && !double.IsInfinity(end)) { return end; }
            }
            return m_ReturnAt;
        }

        private void UpdateReturnCountdown()
        {
            double deadline = ReturnTime();
            // A deadline of NaN gives -1, which shows the text without a number; 0 or less also
            // shows "Returning to ...".
            int secondsLeft = double.IsNaN(deadline)
                ? -1
                : TimeFormat.CeilSeconds(deadline - ClientContext.ServerTime);
            // Comparing with the last value avoids rewriting the label every frame; int.MinValue
            // forces the first write.
            if (secondsLeft == m_LastReturnSeconds) { return; }

            m_LastReturnSeconds = secondsLeft;
            string destination = IsOnline ? "the Hub" : "lobby";
            UiElements.SetText(m_ReturnLabel, secondsLeft > 0
                ? "Returning to " + destination + " in " + secondsLeft.ToString(CultureInfo.InvariantCulture)
                : "Returning to " + destination + "...");
        }

        public static string HeadingText(bool localWon)
        {
            return localWon ? "VICTORY" : "MATCH OVER";
        }

        // Adds the enter class now and removes it after the delay, so the stylesheet transition plays.
        private static void PlayEnter(VisualElement element, string enterClass, long delayMs)
        {
            if (element == null) { return; }
            element.AddToClassList(enterClass);
            // Removing the class after the delay lets the USS transition run from the enter state
            // to the resting state.
            element.schedule.Execute(() => element.RemoveFromClassList(enterClass)).StartingIn(delayMs);
        }

        // The winner line: the winning team in team modes, else the winner's name.
        public static string WinnerText(in MatchResults results)
        {
            if (results.teamSize > 1)
            {
                return results.winnerTeam > 0
                    ? "Team " + results.winnerTeam.ToString(CultureInfo.InvariantCulture)
                    : "No winner";
            }

            if (!results.hasWinner) { return "No winner"; }

            // Find the winner's row so a bot winner gets the bot prefix.
            bool winnerIsBot = false;
            if (results.rows != null)
            {
                for (int i = 0; i < results.rows.Length; i++)
                {
                    // The first row with the winner's id decides the bot prefix; with no match the
                    // name has no prefix.
                    if (results.rows[i].clientId == results.winnerClientId)
                    {
                        winnerIsBot = results.rows[i].isBot;
                        break;
                    }
                }
            }

            string winnerName = results.winnerName.ToString();
            return DisplayName(winnerName, winnerIsBot);
        }

        /// <summary>A bot's display name is prefixed "BOT · ".</summary>
        public static string DisplayName(string name, bool isBot)
        {
            return isBot ? "BOT · " + name : name;
        }

        /// <summary>"Team 3", or "1st · Team 3" when the team has a placement.</summary>
        public static string TeamHeaderText(int teamPlacement, int team)
        {
            var summary = "Team " + team.ToString(CultureInfo.InvariantCulture);
            return teamPlacement > 0 ? Ordinal(teamPlacement) + " · " + summary : summary;
        }

        /// <summary>"1st"-style ordinal for a 1-based placement (the # column stays numeric).</summary>
        public static string Ordinal(int n)
        {
            var digits = n.ToString(CultureInfo.InvariantCulture);
            // Abs keeps negative input on the same suffix rules: -11 gives "-11th" and -2 gives
            // "-2nd".
            int lastTwoDigits = Math.Abs(n) % 100;
            // 11 to 13 take "th" even though they end in 1 to 3, for example 112 gives "112th".
            if (lastTwoDigits >= 11 && lastTwoDigits <= 13) { return digits + "th"; }
            switch (Math.Abs(n) % 10)
            {
                case 1: return digits + "st";
                case 2: return digits + "nd";
                case 3: return digits + "rd";
                default: return digits + "th";
            }
        }

        // Placement first, then name as a deterministic tie-break within a tie.
        private static int ComparePlacement(MatchResultRow a, MatchResultRow b)
        {
            return a.placement == b.placement
                ? string.CompareOrdinal(a.name.ToString(), b.name.ToString())
                : a.placement.CompareTo(b.placement);
        }

        /// <summary>The local player's team from the results rows; int.MinValue when the local
        /// player has no row.</summary>
        private static int LocalTeamOf(MatchResultRow[] rows, ulong localId)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i].clientId == localId) { return rows[i].team; }
            }
            return int.MinValue;
        }

        // A team grouping header row with a single label.
        private static VisualElement CreateTeamHeader(int teamPlacement, int team, bool winner, bool local)
        {
            var row = new VisualElement();
            row.AddToClassList(TeamHeaderClass);
            row.EnableInClassList(TeamHeaderWinnerClass, winner);
            row.EnableInClassList(TeamHeaderLocalClass, local);
            var label = new Label(TeamHeaderText(teamPlacement, team));
            label.AddToClassList(TeamHeaderLabelClass);
            row.Add(label);
            return row;
        }

        // One table row of five label cells.
        private static VisualElement CreateRow(bool header, string rank, string name, string kills, string survived, string damage)
        {
            var row = new VisualElement();
            row.AddToClassList(RowClass);
            if (header) { row.AddToClassList(HeaderClass); }
            row.Add(CreateCell(rank, RankCellClass));
            row.Add(CreateCell(name, NameCellClass));
            row.Add(CreateCell(kills, NumberCellClass));
            row.Add(CreateCell(survived, NumberCellClass));
            row.Add(CreateCell(damage, NumberCellClass));
            return row;
        }

        // A label cell with the shared cell class and its column class.
        private static Label CreateCell(string text, string modifierClass)
        {
            var label = new Label(text);
            label.AddToClassList(CellClass);
            label.AddToClassList(modifierClass);
            return label;
        }

        // "Last player standing after m:ss" / "Time limit reached after m:ss" etc.
        public static string DescribeReason(MatchEndReason reason, float matchSeconds)
        {
            // A zero or negative duration leaves out the " after m:ss" part.
            string duration = matchSeconds > 0f ? " after " + TimeFormat.MinutesSeconds(matchSeconds) : string.Empty;
            switch (reason)
            {
                case MatchEndReason.LastPlayerStanding: return "Last player standing" + duration;
                case MatchEndReason.LastTeamStanding: return "Last team standing" + duration;
                case MatchEndReason.TimeLimit: return "Time limit reached" + duration;
                case MatchEndReason.NoPlayersLeft: return "No survivors" + duration;
                case MatchEndReason.NoHumansLeft: return "Training over" + duration;
                default: return "Match over";
            }
        }

        // The fallback return time and the last countdown value shown — see ReturnTime.
        private double m_ReturnAt = double.NaN;
        private int m_LastReturnSeconds = int.MinValue;
    }
}
