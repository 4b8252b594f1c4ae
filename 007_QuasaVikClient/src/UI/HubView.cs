/*
 * Runs the hub main menu: it looks up named elements and builds the hub's sub-panels in OnBind,
 * and disposes them in OnUnbind. Refresh shows the hub when the session status wants it and no
 * match client is connected outside the Bootstrap scene, then re-renders the panels when m_Dirty
 * is set or a one-second fallback elapses. Clicks go through Act and ActAsync, which run one
 * session call at a time under m_ActionPending and write a receipt to the action label. News and
 * player-profile loads carry version counters so that late results are dropped. Email-verification
 * feedback lives in static fields, so it survives rebuilds of the view, and each send is tagged
 * with the account that s_Dismissals is bound to.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Presentation;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Core;
using QuasaVik.Networking;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Client.UI
{
    /// <summary>UI/Uxml/Hub.uxml: the main menu.</summary>
    public sealed class HubView : UiDocumentView
    {
        /// <summary>Out-of-queue hint.</summary>
        public const string PlayHintText = "Choose a variant and region";

        /// <summary>
        /// Category tag passed to every GqLog call in this view.
        /// </summary>
        private const string LogCategory = "UI";
        /// <summary>
        /// SetActionText turns on at most one of these two classes, and turns off both when the
        /// text is empty.
        /// </summary>
        private const string ActionErrorClass = "gq-status--error";
        private const string ActionInfoClass = "gq-status--info";

        /// <summary>Fallback re-render period while the hub is shown.</summary>
        private const float PeriodicRenderSeconds = 1f;

        /// <summary>
        /// Local resend cooldown applied after a successful code send; VerifySendState adds it to
        /// the server time.
        /// </summary>
        private const int VerifyCodeCooldownSeconds = 60;

        /// <summary>
        /// Set by event handlers, click handlers and load completions; Refresh clears it when it
        /// renders. It starts true so the first visible Refresh draws everything.
        /// </summary>
        private bool m_Dirty = true;
        /// <summary>
        /// Asks Refresh to start a recent-players load the next time the status is Hub. It is set
        /// on entering Hub and on ReturnedToHub, and cleared when the load starts.
        /// </summary>
        private bool m_RecentDue = true;

        [SerializeField]
        [Tooltip("Party slot template (UI/Uxml/HubPartySlot.uxml). Slots are built in code when unassigned.")]
        private VisualTreeAsset partySlotTemplate;

        /// <summary>
        /// One row template is handed to both the party strip and the friends panel.
        /// </summary>
        [SerializeField]
        [Tooltip("List row template (UI/Uxml/HubFriendRow.uxml). Rows are built in code when unassigned.")]
        private VisualTreeAsset friendRowTemplate;

        /// <summary>
        /// These element references are looked up in OnBind and set to null in OnUnbind.
        /// </summary>
        private Label m_AccountLabel;
        private Button m_LogoutButton;
        private Button m_QuitButton;

        private Label m_ModeHintLabel;
        private Label m_StatusLabel;
        private Label m_ActionLabel;
        /// <summary>
        /// Panels are created in OnBind and disposed in OnUnbind; Render null-checks each one
        /// because it can run before or after that window.
        /// </summary>
        private HubPartyStrip m_PartyStrip;
        private HubFriendsPanel m_FriendsPanel;
        private HubMatchmakingPanel m_MatchmakingPanel;
        private HubNewsPanel m_NewsPanel;
        private HubProfilePanel m_ProfilePanel;
        private HubPlayerProfilePanel m_PlayerProfilePanel;
        private HubSettingsPanel m_SettingsPanel;
        private HubNoticesPanel m_NoticesPanel;

        /// <summary>Notice dismissals outlive panels, the view, and sign-outs (own account only).</summary>
        private static NoticeDismissals s_Dismissals;

        /// <summary>
        /// The account id that s_Dismissals was last bound to. Render rebinds when the signed-in
        /// account differs. Verify sends also capture it as a tag, so a sign-out during a send can
        /// be detected.
        /// </summary>
        private static Guid s_DismissalsAccount;

        // Static (not per-instance) so the band's verification state survives the view's OnUnbind / OnBind
        // rebuild on every return to the Hub. Only the state lives here; the wiring to the band instance
        // re-binds in OnBind.
        private static HubView s_BoundView;
        /// <summary>
        /// True while SendVerifyCodeAsync runs; OnNoticeSendCode refuses a second send while it is
        /// set.
        /// </summary>
        private static bool s_VerifySending;
        /// <summary>
        /// Feedback text and its error flag, copied back from the notices panel on unbind and
        /// pushed into it on bind.
        /// </summary>
        private static string s_VerifyFeedback;
        private static bool s_VerifyFeedbackError;

        /// <summary>
        /// Instant until which the send button stays blocked, or null for no block.
        /// SendVerifyCodeAsync sets it to DateTime.MaxValue while a send is in flight.
        /// </summary>
        private static DateTime? s_VerifyBlockedUntil;

        /// <summary>Persisted training difficulty (shared across restarts); null until first bind.</summary>
        private static TrainingChoices s_TrainingChoices;

        /// <summary>
        /// The session whose events this view is hooked to; only Subscribe changes it, so handlers
        /// are attached to exactly one session.
        /// </summary>
        private OnlineSession m_Session;
        /// <summary>
        /// The visibility last applied by SetHidden, which skips calls that would not change it.
        /// </summary>
        private bool m_Hidden;
        /// <summary>
        /// True while an Act call or a sign-out is running. It blocks further Acts and logouts and
        /// is passed to the panels as their busy flag.
        /// </summary>
        private bool m_ActionPending;
        /// <summary>
        /// Cached copy of session.IsPlayAgainPending, so Refresh marks the view dirty only when the
        /// flag flips.
        /// </summary>
        private bool m_PlayAgainPending;
        /// <summary>
        /// Blocks OnProfileFilterChanged while a match-history load is running.
        /// </summary>
        private bool m_ProfileLoading;
        private bool m_PlayerProfileLoading;
        /// <summary>
        /// Incremented for each new open, on close and on unbind; a completion whose captured
        /// version no longer matches is ignored.
        /// </summary>
        private int m_PlayerProfileRequestVersion;

        /// <summary>
        /// Slug of the article being loaded. While it is non-empty, other opens are refused and the
        /// news panel can show progress for it.
        /// </summary>
        private string m_NewsLoadingSlug;
        /// <summary>
        /// Same versioning scheme as m_PlayerProfileRequestVersion, applied to news article loads.
        /// </summary>
        private int m_NewsRequestVersion;
        /// <summary>
        /// Unscaled time after which Refresh renders even when nothing marked the view dirty.
        /// </summary>
        private float m_NextPeriodicRender;
        /// <summary>
        /// Status seen by the previous Refresh, used to detect the step into Hub.
        /// </summary>
        private OnlineSessionState m_LastStatus;

        /// <summary>Resets this file's private statics on subsystem restart, so a re-initialization does
        /// not leak one session's dismissal/verification state into the next.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // SubsystemRegistration runs before the first scene loads, so these statics are
            // cleared even when the editor keeps the script domain between play sessions.
            s_Dismissals = null;
            s_DismissalsAccount = Guid.Empty;
            s_BoundView = null;
            s_VerifySending = false;
            s_VerifyFeedback = null;
            s_VerifyFeedbackError = false;
            s_VerifyBlockedUntil = null;
            s_TrainingChoices = null;
        }

        protected override void OnDisable()
        {
            // Detaches from the session's events before the base class disables the view, so
            // events raised while disabled do not reach this instance.
            Subscribe(null);
            base.OnDisable();
        }

        protected override void OnBind(VisualElement root)
        {
            // Each element is found by its name in the Hub document; the click handlers below are
            // attached only when the lookup produced a button.
            m_AccountLabel = UiElements.Require<Label>(root, "hub-account-label", nameof(HubView));
            m_LogoutButton = UiElements.Require<Button>(root, "hub-logout-button", nameof(HubView));
            m_QuitButton = UiElements.Require<Button>(root, "hub-quit-button", nameof(HubView));
            m_ModeHintLabel = UiElements.Require<Label>(root, "hub-mode-hint-label", nameof(HubView));
            m_StatusLabel = UiElements.Require<Label>(root, "hub-status-label", nameof(HubView));
            m_ActionLabel = UiElements.Require<Label>(root, "hub-action-label", nameof(HubView));

            if (m_LogoutButton != null)
            {
                m_LogoutButton.clicked += OnLogoutClicked;
            }

            if (m_QuitButton != null)
            {
                m_QuitButton.clicked += OnQuitClicked;
            }

            // The strip reports slot clicks to OnSlotAction, invite-row clicks to OnRowAction, and
            // the leave button to OnLeaveClicked.
            m_PartyStrip = new HubPartyStrip(
                root,
                partySlotTemplate,
                friendRowTemplate,
                OnSlotAction,
                OnRowAction,
                OnLeaveClicked);
            m_FriendsPanel = new HubFriendsPanel(
                root,
                friendRowTemplate,
                OnRowAction,
                OnAddFriend,
                OnProfileSearch);
            // Launch arguments choose the mode, variant and region the matchmaking panel starts
            // with.
            var launch = LaunchArguments.Current;
            // Created once and reused on every rebind, so the difficulty choice stays the same
            // across returns to the hub.
            if (s_TrainingChoices == null)
            {
                s_TrainingChoices = TrainingChoices.ForPlayerPrefs();
            }

            m_MatchmakingPanel = new HubMatchmakingPanel(
                root,
                launch.HubMode,
                launch.HubVariant,
                launch.HubRegion,
                OnPlay,
                OnCancelQueue,
                s_TrainingChoices);
            m_NewsPanel = new HubNewsPanel(root, OnNewsOpen, OnNewsClose);
            m_ProfilePanel = new HubProfilePanel(root, OnProfileFilterChanged);
            m_PlayerProfilePanel = new HubPlayerProfilePanel(root, OnPlayerProfileClose, OnPlayerReport);
            m_SettingsPanel = new HubSettingsPanel(root, RunAccountAsync);
            // Created once, like the training choices; Render binds it to the signed-in account.
            if (s_Dismissals == null)
            {
                s_Dismissals = NoticeDismissals.ForPlayerPrefs();
            }

            // The band's send and enter-code buttons call back into this view, which owns the
            // account calls.
            m_NoticesPanel = new HubNoticesPanel(root, s_Dismissals, OnNoticeSendCode, OnNoticeEnterCode);

            // Restore live verify state across the view rebuild, then push it into the rebuilt band.
            m_NoticesPanel.SetVerifyFeedback(s_VerifyFeedback, s_VerifyFeedbackError);
            m_NoticesPanel.SetVerifySendBlocked(s_VerifyBlockedUntil);
            // Lets the static SetVerifyState reach the notices panel of the instance that is
            // currently bound.
            s_BoundView = this;

            UiElements.SetText(m_ModeHintLabel, PlayHintText);
            // Starts with an empty action line, which also removes both status classes.
            SetActionText(string.Empty, false);

            // The view is marked dirty so the first visible Refresh renders it. m_Hidden is forced
            // to false so that SetHidden(true) is not skipped and really hides the root.
            m_Dirty = true;
            m_Hidden = false;

            // Enters hidden: Refresh reveals the hub once the session wants it shown.
            SetHidden(true);
        }

        protected override void OnUnbind()
        {
            // Invalidate in-flight news and player profile requests so their results are ignored.
            m_NewsRequestVersion++;
            // The loading slug is cleared together with the version bump, so the next bind does
            // not start with a news open blocked.
            m_PlayerProfileRequestVersion++;
            m_NewsLoadingSlug = null;
            // Asks the session to close any open article and player profile, so the rebuilt panels
            // do not start with them open.
            OnlineSession.Instance?.CloseNewsArticle();
            OnlineSession.Instance?.ClosePlayerProfile();

            if (m_LogoutButton != null)
            {
                m_LogoutButton.clicked -= OnLogoutClicked;
            }

            if (m_QuitButton != null)
            {
                m_QuitButton.clicked -= OnQuitClicked;
            }

            // Each panel releases its own element hooks; the null checks cover an unbind that
            // happens without a completed bind.
            m_PartyStrip?.Dispose();
            m_FriendsPanel?.Dispose();
            m_MatchmakingPanel?.Dispose();
            m_NewsPanel?.Dispose();
            m_ProfilePanel?.Dispose();
            m_PlayerProfilePanel?.Dispose();
            m_SettingsPanel?.Dispose();
            // The band's live verify state is copied into the statics before disposal, and OnBind
            // restores it into the next band.
            if (m_NoticesPanel != null)
            {
                s_VerifyFeedback = m_NoticesPanel.VerifyFeedback;
                s_VerifyFeedbackError = m_NoticesPanel.VerifyFeedbackIsError;
                s_VerifyBlockedUntil = m_NoticesPanel.VerifySendBlockedUntil;
                m_NoticesPanel.Dispose();
            }

            // The static is cleared only if it still points here, so a newer bound instance keeps
            // its link.
            if (s_BoundView == this)
            {
                s_BoundView = null;
            }

            // Dropping the references makes Render and the callbacks no-ops until the next OnBind.
            m_PartyStrip = null;
            m_FriendsPanel = null;
            m_MatchmakingPanel = null;
            m_NewsPanel = null;
            m_ProfilePanel = null;
            m_PlayerProfilePanel = null;
            m_SettingsPanel = null;
            m_NoticesPanel = null;
            m_AccountLabel = null;
            m_LogoutButton = null;
            m_QuitButton = null;
            m_ModeHintLabel = null;
            m_StatusLabel = null;
            m_ActionLabel = null;
        }

        protected override void Refresh()
        {
            // Switches event hooks when OnlineSession.Instance has become a different object; it
            // returns at once when the instance is the same.
            OnlineSession session = OnlineSession.Instance;
            Subscribe(session);

            // A missing or inactive session counts as SignedOut, which hides the hub.
            OnlineSessionState status = session != null && session.IsActive
                ? session.Status
                : OnlineSessionState.SignedOut;
            // InMatch and Joining count as wanting the hub. The clientConnected check below is
            // what hides it while the match scene actually runs.
            bool sessionWantsHub = status == OnlineSessionState.Hub
                || status == OnlineSessionState.Joining
                || status == OnlineSessionState.InMatch;

            // Hide the menu whenever this process is connected as a match client outside the Bootstrap scene.
            bool clientConnected = ClientContext.IsClientConnected
                && SceneManager.GetActiveScene().name != "Bootstrap";
            // Example: with status InMatch and a connected client in a match scene, show is false;
            // with InMatch while the active scene is Bootstrap, show is true.
            bool show = sessionWantsHub && !clientConnected;

            // This fires only on the frame the status changes to Hub, not on every Hub frame, so
            // recent players load once per entry.
            if (status == OnlineSessionState.Hub && m_LastStatus != OnlineSessionState.Hub)
            {
                // Entering this state by any route: recent players are refreshed then.
                m_RecentDue = true;
                m_Dirty = true;
            }

            // Recorded before the hide check, so a status change that happens while hidden is
            // still seen only once.
            m_LastStatus = status;

            // While hidden, only the settings panel is closed: no render, recent load, status text
            // or notice tick happens.
            SetHidden(!show);
            if (!show)
            {
                m_SettingsPanel?.Close();
                return;
            }

            // Settings ticks and Escape handling run only while the hub is visible.
            m_SettingsPanel?.Tick(Time.unscaledTime);
            if (CameraInput.EscapePressed())
            {
                m_SettingsPanel?.HandleEscape();
            }

            // session is non-null here, because show requires one of the statuses that only an
            // active session reports.
            OnlineState state = session.State;

            // The status check keeps a ReturnedToHub event that arrives while the status is
            // InMatch from loading early; the load waits for Hub.
            if (m_RecentDue && status == OnlineSessionState.Hub)
            {
                m_RecentDue = false;
                // Not awaited; LoadRecentAsync catches and logs its own failures.
                LoadRecentAsync(session);
            }

            // Re-render only when the PLAY AGAIN pending flag actually changes.
            bool playAgainPending = session.IsPlayAgainPending;
            if (playAgainPending != m_PlayAgainPending)
            {
                m_PlayAgainPending = playAgainPending;
                m_Dirty = true;
            }

            // Example: with no events the panels re-render once per second of unscaled time; any
            // change marking the view dirty renders on the next visible Refresh.
            if (m_Dirty || Time.unscaledTime >= m_NextPeriodicRender)
            {
                m_Dirty = false;
                // The fallback timer restarts after every render, including one caused by the
                // dirty flag.
                m_NextPeriodicRender = Time.unscaledTime + PeriodicRenderSeconds;
                Render(state);
            }

            // Notices are ticked with server time on every visible Refresh, not only when
            // rendering.
            m_NoticesPanel?.Tick(state.ServerNow(DateTime.UtcNow));

            // The status line is rewritten on every visible Refresh. No notice text is passed, so
            // the line is empty when no other reason applies.
            UiElements.SetText(
                m_StatusLabel,
                StatusText(
                    status,
                    state.MatchFound != null,
                    session.LastReturnReason,
                    null,
                    state.QueueCancellationReason));
        }

        private void Render(OnlineState state)
        {
            MeResponse account = state.Account;
            // Guid.Empty stands for no account, both for the panels and for the dismissal binding
            // below.
            Guid ownAccountId = account != null ? account.Id : Guid.Empty;
            UiElements.SetText(
                m_AccountLabel,
                account != null && !string.IsNullOrEmpty(account.Username) ? account.Username : "Signed in");

            // Example: on the first render after sign-in the tracked id is Guid.Empty, so
            // dismissals are bound to the new account and any verify feedback left from before is
            // cleared.
            if (s_Dismissals != null && ownAccountId != s_DismissalsAccount)
            {
                s_DismissalsAccount = ownAccountId;
                s_Dismissals.Bind(ownAccountId);

                // Panel state (status line, resend clock, focus intent) is per-account; the static feedback
                // would show account A's sent receipt / outcome on account B's band.
                SetVerifyState(null, false, null);
            }

            // One server-time reading is shared by the notices and settings panels for this
            // render.
            DateTime serverNow = state.ServerNow(DateTime.UtcNow);
            m_NoticesPanel?.Render(state, serverNow);
            // The final argument is true while an action or a PLAY AGAIN is pending.
            m_MatchmakingPanel?.Render(state, ownAccountId, 6, m_ActionPending || m_PlayAgainPending);
            // The party strip receives local UTC time, unlike the notices and settings panels,
            // which receive server time.
            m_PartyStrip?.Render(state.Party, state.PartyInvitesIncoming, ownAccountId, DateTime.UtcNow);
            m_FriendsPanel?.Render(state.Friends, state.Party, state.Recent, ownAccountId);
            m_NewsPanel?.Render(state.HubSummary, state.NewsArticle, m_NewsLoadingSlug);
            m_ProfilePanel?.Render(state, m_ProfileLoading);
            m_PlayerProfilePanel?.Render(
                state.PlayerProfile,
                state.PlayerProfileSharedMatchId,
                m_PlayerProfileLoading,
                m_ActionPending);
            m_SettingsPanel?.Render(state, serverNow, m_ActionPending);
        }

        /// <summary>The center status line by precedence: in-match state, then the found match,
        /// then a queue cancellation reason, then a return reason, then the notice text.</summary>
        public static string StatusText(OnlineSessionState status, bool matchFound, string lastReturnReason,
            string noticeText, string queueCancellationReason = null)
        {
            // Checks run in precedence order. Example: status Hub, no match found, cancellation
            // "party_changed" and return reason "left" gives the party-change line, because
            // cancellation text is checked before the return reason.
            if (status == OnlineSessionState.Joining)
            {
                return "Joining the match...";
            }

            if (status == OnlineSessionState.InMatch)
            {
                return "In a match";
            }

            if (matchFound)
            {
                return "Preparing server…";
            }

            // Any non-empty cancellation code produces text, so a cancellation reason hides every
            // return reason and notice.
            string queueCancellationText = QueueCancellationText(queueCancellationReason);
            if (!string.IsNullOrEmpty(queueCancellationText))
            {
                return queueCancellationText;
            }

            string reasonText = ReturnReasonText(lastReturnReason);
            // A null notice becomes an empty string, so the method does not return null.
            return !string.IsNullOrEmpty(reasonText) ? reasonText : noticeText ?? string.Empty;
        }

        /// <summary>Why a queue stopped, when the server said why. Null and empty stay empty.</summary>
        public static string QueueCancellationText(string reason)
        {
            // An unknown non-empty code falls back to the same generic line as "member_cancelled".
            switch (reason)
            {
                case null:
                case "":
                    return string.Empty;
                case "member_cancelled":
                    return "Queue cancelled.";
                case "party_changed":
                    return "Queue cancelled because the party changed.";
                case "member_disconnected":
                    return "Queue cancelled because a party member disconnected.";
                case "member_banned":
                    return "Queue cancelled because a party member was banned.";
                case "member_restricted":
                    return "Queue cancelled because a party member cannot queue.";
                case "leader_left":
                    return "Queue cancelled because the party leader left.";
                case "queue_disabled":
                    return "That queue was disabled by an operator.";
                default:
                    return "Queue cancelled.";
            }
        }

        /// <summary>Return reason to player-facing line (OnlineSession.LastReturnReason values;
        /// unknown values get a generic line).</summary>
        public static string ReturnReasonText(string reason)
        {
            // Unknown non-empty codes get the generic join failure line; "already_connected" and
            // "already_connecting" share one line.
            switch (reason)
            {
                case null:
                case "":
                    return string.Empty;
                case "match_over":
                    return "Match over. Welcome back!";
                case "eliminated":
                    return "You were eliminated from that match.";
                case "requeued":
                    return "Returning to queue";
                case "match_failed":
                    return "The match server stopped. The match was cancelled.";
                case "left":
                    return "You left the match.";
                case "not_rejoinable":
                    return "That match can no longer be rejoined.";
                case "integrity":
                    return "You were removed from the match by the integrity check.";
                case "removed":
                    return "You were removed from the match by the server.";
                case "not_in_roster":
                    return "You are not part of that match.";
                case "already_connected":
                case "already_connecting":
                    return "This account is already connected to that match.";
                case "banned":
                    return "This account has been banned.";
                default:
                    return "Could not join the match.";
            }
        }

        private void OnSlotAction(PartySlotModel slot, bool kick)
        {
            // Values are copied out of the slot model before the asynchronous lambdas capture
            // them.
            Guid occupant = slot.AccountId;
            string name = slot.Name;
            // An empty slot adds a bot at normal difficulty, whatever the kick flag says.
            if (slot.Kind == PartySlotKind.Empty)
            {
                // Add a bot at normal difficulty.
                Act(session => session.AddPartyBotAsync("normal"), "A bot joined the party.");
                return;
            }

            if (slot.Kind == PartySlotKind.Bot && kick)
            {
                Act(session => session.RemovePartyBotAsync(occupant), name + " was removed from the party.");
                return;
            }

            // A pending invitee can only be withdrawn; promote-to-leader does not apply.
            if (slot.Kind == PartySlotKind.Invited && kick)
            {
                // The cancel call is keyed by the invite id, while the receipt text is checked
                // against the invitee's account id.
                Guid inviteId = slot.InviteId;
                // The first text assumes no party and so reads as cancelled. After success the
                // check is repeated against the current party, and it switches to "already joined"
                // if the invitee is now a member.
                Act(
                    session => session.CancelPartyInviteAsync(inviteId),
                    InviteCancelledText(null, occupant, name),
                    () => SetActionText(InviteCancelledText(CurrentState()?.Party, occupant, name), false));
                return;
            }

            if (kick)
            {
                Act(session => session.KickFromPartyAsync(occupant), name + " was removed from the party.");
            }
            else
            {
                Act(session => session.PromotePartyLeaderAsync(occupant), name + " now leads the party.");
            }
        }

        private void OnRowAction(HubRowModel row, HubRowAction action)
        {
            // Invite and request calls use the row's Id, account calls use AccountId, and adding a
            // friend goes by name.
            Guid id = row.Id;
            Guid accountId = row.AccountId;
            string name = row.Name;
            switch (action)
            {
                case HubRowAction.Accept:
                    if (row.Kind == HubRowKind.PartyInvite)
                    {
                        // Party-invite rows accept the invite; every other row kind accepts a
                        // friend request.
                        Act(session => session.AcceptPartyInviteAsync(id), "You joined " + name + "'s party.");
                    }
                    else
                    {
                        Act(session => session.AcceptFriendRequestAsync(id), name + " is now your friend.");
                    }

                    break;
                case HubRowAction.Decline:
                    if (row.Kind == HubRowKind.PartyInvite)
                    {
                        Act(session => session.DeclinePartyInviteAsync(id), "Invite declined.");
                    }
                    else
                    {
                        Act(session => session.DeclineFriendRequestAsync(id), "Request declined.");
                    }

                    break;
                case HubRowAction.Invite:
                    Act(session => session.InviteToPartyAsync(accountId), "Invite sent to " + name + ".");
                    break;
                case HubRowAction.AddFriend:
                    Act(session => session.AddFriendAsync(name), "Friend request sent to " + name + ".");
                    break;
                case HubRowAction.Remove:
                    Act(session => session.RemoveFriendAsync(accountId), name + " was removed from your friends.");
                    break;
                case HubRowAction.Block:
                    Act(session => session.BlockAsync(accountId), name + " is blocked.");
                    break;
                case HubRowAction.ViewProfile:
                    // Profile views go through OpenPlayerProfile, so they are not blocked by a
                    // pending Act.
                    OpenPlayerProfile(session => session.OpenPlayerProfileAsync(accountId));
                    break;
                case HubRowAction.Cancel:
                    // Cancel acts only on outgoing friend requests; other row kinds ignore it.
                    if (row.Kind == HubRowKind.OutgoingRequest)
                    {
                        // Same pattern as invite cancellation: the receipt is recomputed against
                        // the friends list after success, so a request that was already accepted
                        // is reported as accepted.
                        Act(
                            session => session.CancelFriendRequestAsync(id),
                            RequestCancelledText(null, accountId, name),
                            () => SetActionText(RequestCancelledText(CurrentState()?.Friends, accountId, name), false));
                    }

                    break;
            }
        }

        /// <summary>The page's own state; null while there is no session.</summary>
        private static OnlineState CurrentState()
        {
            // Reads OnlineSession.Instance directly rather than m_Session, so the recheck uses
            // whatever session exists when the call completes.
            OnlineSession session = OnlineSession.Instance;
            return session != null ? session.State : null;
        }

        /// <summary>Click feedback for canceling a party invite: confirms the cancellation unless
        /// the invitee already joined (the screen then shows them as a member, and claiming the
        /// cancellation would be false).</summary>
        public static string InviteCancelledText(PartyView party, Guid accountId, string name)
        {
            // Needs a non-empty account id and a member with that id. Example: invitee id X with X
            // among party.Members gives "already joined"; a null party gives "cancelled".
            bool alreadyJoined = accountId != Guid.Empty
                && party != null
                && party.Members != null
                && party.Members.Exists(m => m != null && m.AccountId == accountId);
            return alreadyJoined
                ? name + " already joined the party."
                : "Invite to " + name + " cancelled.";
        }

        /// <summary>Same honesty rule for canceling an outgoing request.</summary>
        public static string RequestCancelledText(FriendsResponse friends, Guid accountId, string name)
        {
            // Mirrors InviteCancelledText, but looks the id up in the friends list.
            bool accepted = accountId != Guid.Empty
                && friends != null
                && friends.Friends != null
                && friends.Friends.Exists(f => f != null && f.AccountId == accountId);
            return accepted
                ? name + " already accepted your request."
                : "Request to " + name + " cancelled.";
        }

        private void OnAddFriend(string username)
        {
            // An empty field gives an error line and does not call the server.
            if (string.IsNullOrEmpty(username))
            {
                SetActionText("Enter the exact username of the player.", true);
                return;
            }

            // The input field is cleared only after success, so a refused request leaves the typed
            // name in place.
            Act(session => session.AddFriendAsync(username), "Friend request sent to " + username + ".",
                () => m_FriendsPanel?.ClearAddField());
        }

        private void OnProfileSearch(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                SetActionText("Enter the exact username of the player.", true);
                return;
            }

            // Looks the player up by name; the same loading guard and versioning apply as for
            // opens from a row.
            OpenPlayerProfile(session => session.OpenPlayerProfileByNameAsync(username));
        }

        private void OnPlayerProfileClose()
        {
            // Bumping the version discards any load in flight, and clearing the flag lets the next
            // open start at once.
            m_PlayerProfileRequestVersion++;
            m_PlayerProfileLoading = false;
            m_Session?.ClosePlayerProfile();
            m_Dirty = true;
        }

        private void OnPlayerReport(Guid accountId, Guid? matchId, string reason, string details)
        {
            // The report panel is told about success only when the call succeeds; failures show
            // the error line instead.
            Act(
                session => session.ReportPlayerAsync(accountId, matchId, reason, details),
                "Report submitted for review.",
                () => m_PlayerProfilePanel?.ReportSucceeded());
        }

        private void OpenPlayerProfile(Func<OnlineSession, Task<ApiResult>> load)
        {
            OnlineSession session = m_Session;
            // One profile load at a time; further clicks are ignored until it finishes or the
            // panel is closed.
            if (session == null || m_PlayerProfileLoading)
            {
                return;
            }

            // The previous profile is closed first, so the panel does not show the old player
            // while the new one loads.
            session.ClosePlayerProfile();
            // This version is handed to the load; OpenPlayerProfileAsync applies the result only
            // if the counter still holds it.
            int version = ++m_PlayerProfileRequestVersion;
            m_PlayerProfileLoading = true;
            m_Dirty = true;
            OpenPlayerProfileAsync(session, load, version);
        }

        private void OnLeaveClicked()
        {
            Act(session => session.LeavePartyAsync(), "You left the party.");
        }

        private void OnPlay(QueuePick pick)
        {
            // While PLAY AGAIN is pending, a second queue request is not sent.
            OnlineSession current = m_Session;
            // Checked here as well as through the flag passed to the matchmaking panel, so a click
            // cannot queue twice while a PLAY AGAIN is pending.
            if (current != null && current.IsPlayAgainPending)
            {
                return;
            }

            // A bot count marks a training pick, which selects the training receipt. queueRefusal
            // routes failures through QueueRefusal.
            Act(
                session => session.QueueAsync(
                    pick.Mode,
                    pick.Variant,
                    pick.Region,
                    pick.BotCount,
                    pick.BotDifficulty),
                QueuedText(pick.BotCount.HasValue),
                queueRefusal: true);
        }

        /// <summary>The center confirmation when a queue opens: trainings never look for a
        /// match.</summary>
        public static string QueuedText(bool training)
        {
            // Example: true gives TrainingQueuedText and false gives SearchingText.
            return training ? TrainingQueuedText : SearchingText;
        }

        /// <summary>The action-line receipt for a completed PLAY AGAIN request, or null when
        /// there is no result. An expired PLAY AGAIN gets its own line; other refusals use
        /// the given refusal text.</summary>
        public static string PlayAgainText(ApiResult result, bool training, string refusalText, out bool isError)
        {
            // Example: an Ok result gives the queued text with no error. An error coded
            // "play_again_expired" gives PlayAgainExpiredText. Any other failure returns
            // refusalText flagged as an error.
            isError = false;
            if (result == null)
            {
                return null;
            }

            if (result.Ok)
            {
                return QueuedText(training);
            }

            isError = true;
            return result.Error != null && result.Error.Code == "play_again_expired"
                ? PlayAgainExpiredText
                : refusalText;
        }

        private void OnCancelQueue()
        {
            // Uses Act, so cancelling waits for any other pending action to finish.
            Act(session => session.CancelQueueAsync(), "Queue cancelled.");
        }

        private void OnNewsOpen(string slug)
        {
            OnlineSession session = m_Session;
            // Only one article loads at a time; opens are ignored while a slug is loading.
            if (session == null || !string.IsNullOrEmpty(m_NewsLoadingSlug))
            {
                return;
            }

            m_NewsLoadingSlug = slug;
            int version = ++m_NewsRequestVersion;
            m_Dirty = true;
            OpenNewsAsync(session, slug, version);
        }

        private void OnNewsClose()
        {
            // The version bump makes a late result from the load in flight leave the loading state
            // alone.
            m_NewsRequestVersion++;
            m_NewsLoadingSlug = null;
            m_Session?.CloseNewsArticle();
            m_Dirty = true;
        }

        private void OnProfileFilterChanged(string mode, string variant)
        {
            OnlineSession session = m_Session;
            // Changes to the filter while a load is running are dropped, not queued.
            if (session == null || m_ProfileLoading)
            {
                return;
            }

            LoadOwnProfileAsync(session, mode, variant);
        }

        private void OnNoticeSendCode()
        {
            OnlineSession session = m_Session;
            // Refuses while a send is in flight or while the settings panel is submitting, so the
            // band and the panel do not run overlapping account calls.
            if (session == null || !session.IsActive || s_VerifySending || (m_SettingsPanel != null && m_SettingsPanel.IsSubmitting))
            {
                return;
            }

            SendVerifyCodeAsync(session);
        }

        private void OnNoticeEnterCode()
        {
            // Open the account settings with the code field focused.
            m_SettingsPanel?.OpenAt("account", HubAccountFocus.Code);
        }

        /// <summary>Receipt for a verification code send. Ok: "Code sent" feedback and a local
        /// resend cooldown. A failure with RetryAfterSeconds > 0: error feedback and a block
        /// until then. Anything else returns false and leaves the feedback as is.</summary>
        public static bool VerifySendState(
            ApiResult result,
            string email,
            DateTime serverNow,
            out string feedback,
            out bool isError,
            out DateTime? blockedUntil)
        {
            // Example: an Ok result at server time T gives the sent text, no error, a block until
            // T plus 60 seconds, and true. A failure with RetryAfterSeconds 30 gives an error
            // line, a block until T plus 30 seconds, and true.
            if (result != null && result.Ok)
            {
                feedback = AccountText.VerifyCodeSentText(email);
                isError = false;
                blockedUntil = serverNow.AddSeconds(VerifyCodeCooldownSeconds);
                return true;
            }

            // A null result or one without an error counts as wait 0, so such cases return false
            // with null outputs and the caller leaves the feedback alone.
            int wait = result?.Error != null ? result.Error.RetryAfterSeconds : 0;
            feedback = wait > 0 ? ErrorTexts.Describe(result.Error, ErrorContext.CodeSend, serverNow) : null;
            isError = wait > 0;
            blockedUntil = wait > 0 ? serverNow.AddSeconds(wait) : (DateTime?)null;
            return wait > 0;
        }

        private async Task SendVerifyCodeAsync(OnlineSession session)
        {
            // Set before the first await, so OnNoticeSendCode rejects a repeated click at once.
            s_VerifySending = true;

            // Tag by account: a sign-out while the send is in flight must not stamp the prior account's
            // throttle / error onto the next account's band.
            Guid account = s_DismissalsAccount;
            // The DateTime.MaxValue block keeps the send button blocked until the outcome replaces
            // it.
            SetVerifyState("Sending…", false, DateTime.MaxValue);
            var request = new HubAccountRequest { Op = HubAccountOp.SendVerifyCode };
            ApiResult result;
            try
            {
                // RunAccountAsync applies the success and throttled receipts itself; this method
                // handles only the failures it leaves alone.
                result = await RunAccountAsync(request);
            }
            finally
            {
                // The request is wiped and the sending flag cleared even if the call throws.
                request.Wipe();
                s_VerifySending = false;
            }

            // If the account changed during the send, the outcome is discarded so it does not
            // appear on the next account's band.
            if (account != s_DismissalsAccount)
            {
                return;
            }

            // Plain failures replace "Sending…" with the error text and lift the block, since
            // there is no retry delay to honour.
            if (!result.Ok
                && (result.Error == null || result.Error.RetryAfterSeconds <= 0))
            {
                OnlineState state = session.State;
                // Falls back to local UTC time when the session has no state.
                DateTime failedAt = state != null ? state.ServerNow(DateTime.UtcNow) : DateTime.UtcNow;
                SetVerifyState(ErrorTexts.Describe(result.Error, ErrorContext.CodeSend, failedAt), true, null);
            }
        }

        private static void SetVerifyState(string feedback, bool isError, DateTime? blockedUntil)
        {
            // Empty text is stored as null, and the error flag stays set only when there is text
            // to show.
            s_VerifyFeedback = string.IsNullOrEmpty(feedback) ? null : feedback;
            s_VerifyFeedbackError = s_VerifyFeedback != null && isError;
            s_VerifyBlockedUntil = blockedUntil;
            // With no bound view the state is only stored, and the next OnBind pushes it into the
            // new band.
            HubNoticesPanel banner = s_BoundView != null ? s_BoundView.m_NoticesPanel : null;
            banner?.SetVerifyFeedback(s_VerifyFeedback, s_VerifyFeedbackError);
            banner?.SetVerifySendBlocked(s_VerifyBlockedUntil);
        }

        /// <summary>One shared-panel account call, with the verify-send receipt for that op.</summary>
        private async Task<ApiResult> RunAccountAsync(HubAccountRequest r)
        {
            // Operations other than a code send pass straight through without touching the verify
            // state.
            if (r.Op != HubAccountOp.SendVerifyCode)
            {
                return await RunAccountCoreAsync(r);
            }

            OnlineSession session = m_Session;
            // The account tag is captured before the await, so a sign-out during the call skips
            // the receipt below.
            Guid account = s_DismissalsAccount;
            ApiResult result = await RunAccountCoreAsync(r);
            OnlineState state = session != null ? session.State : null;
            // The completion time is measured in server time when available; VerifySendState uses
            // it as the base of the block.
            DateTime finished = state != null ? state.ServerNow(DateTime.UtcNow) : DateTime.UtcNow;
            if (account == s_DismissalsAccount && VerifySendState(
                result,
                state?.Account?.Email,
                finished,
                out string feedback,
                out bool error,
                out DateTime? blockedUntil))
            {
                SetVerifyState(feedback, error, blockedUntil);
            }

            return result;
        }

        private async Task<ApiResult> RunAccountCoreAsync(HubAccountRequest r)
        {
            OnlineSession session = m_Session;
            // A missing or inactive session yields an "online_inactive" error result without
            // calling the server.
            if (session == null || !session.IsActive)
            {
                return new ApiResult(0, new ApiError(0, "online_inactive", 0, null));
            }

            try
            {
                // Each operation maps to one session call; the request fields used depend on the
                // operation.
                switch (r.Op)
                {
                    case HubAccountOp.LoadAccount:
                        return await session.LoadAccountAsync();
                    case HubAccountOp.LoadPresence:
                        return await session.LoadPresenceSettingsAsync();
                    case HubAccountOp.SavePresence:
                        return await session.UpdatePresenceSettingsAsync(r.Presence);
                    case HubAccountOp.LoadSessions:
                        return await session.LoadSessionsAsync();
                    case HubAccountOp.Rename:
                        return await session.RenameAsync(r.Value);
                    case HubAccountOp.SendVerifyCode:
                        return await session.SendVerifyCodeAsync();
                    case HubAccountOp.ConfirmCode:
                        return await session.VerifyEmailAsync(r.Value);
                    case HubAccountOp.ChangeEmail:
                        return await session.ChangeEmailAsync(r.Value, r.Password);
                    case HubAccountOp.ChangePassword:
                        return await session.ChangePasswordAsync(r.Password, r.NewPassword);
                    case HubAccountOp.RevokeSession:
                        return await session.RevokeSessionAsync(r.SessionId);
                    case HubAccountOp.SignOutEverywhere:
                        return await session.SignOutEverywhereAsync();
                    case HubAccountOp.DeleteAccount:
                        return await session.DeleteAccountAsync(r.Password);
                    default:
                        // An operation not listed above yields a "client_failure" result.
                        return new ApiResult(0, new ApiError(0, "client_failure", 0, null));
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a "client_failure" result, so callers get a result and not an
                // exception; only the exception type name is logged.
                GqLog.Warn(LogCategory, "Account action failed: " + ex.GetType().Name);
                return new ApiResult(0, new ApiError(0, "client_failure", 0, null));
            }
        }

        private void OnLogoutClicked()
        {
            OnlineSession session = OnlineSession.Instance;
            // A sign-out is refused while another action is pending.
            if (session == null || m_ActionPending)
            {
                return;
            }

            GqLog.Info(LogCategory, "Sign out requested from the Hub.");
            // Not awaited; LogoutAsync handles its own failures and the pending flag.
            LogoutAsync(session);
        }

        private void OnQuitClicked()
        {
            GqLog.Info(LogCategory, "Quit requested from the Hub.");
            // Application.Quit has no effect in the editor.
            Application.Quit();
        }

        private void Act(Func<OnlineSession, Task<ApiResult>> call, string successText, System.Action onSuccess = null,
            bool queueRefusal = false)
        {
            OnlineSession session = OnlineSession.Instance;
            // A click is dropped without feedback when there is no active session or another
            // action is pending.
            if (session == null || !session.IsActive || m_ActionPending)
            {
                return;
            }

            // Started without awaiting; ActAsync reports its own outcome on the action label.
            ActAsync(session, call, successText, onSuccess, queueRefusal);
        }

        private async Task ActAsync(
            OnlineSession session,
            Func<OnlineSession, Task<ApiResult>> call,
            string successText,
            System.Action onSuccess,
            bool queueRefusal)
        {
            // The flag is set synchronously, before the first await, so a second click in the same
            // frame is already refused by Act.
            m_ActionPending = true;
            m_Dirty = true;
            SetActionText("Working...", false);

            ApiResult result;
            try
            {
                // The call receives the session captured when the click happened, not a later
                // instance.
                result = await call(session);
            }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory, "HubView: the action failed (" + ex.GetType().Name + ").");
                result = null;
            }
            finally
            {
                // Runs on success, failure and exception alike, so an action never leaves the hub
                // permanently busy.
                m_ActionPending = false;
                m_Dirty = true;
            }

            // Unity's overloaded equality reports a destroyed component as null, so nothing is
            // written to released elements.
            if (this == null)
            {
                return; // Scene change destroyed the view mid-request.
            }

            m_Dirty = true;

            if (result == null)
            {
                SetActionText("Something went wrong. Please try again.", true);
                return;
            }

            // Queue presses use the party-aware refusal text; all other actions use the general
            // error description.
            if (!result.Ok)
            {
                // Queue requests get the queue-specific refusal line.
                SetActionText(
                    queueRefusal
                        ? QueueRefusal(session, result.Error)
                        : ErrorTexts.Describe(result.Error, ErrorContext.General, DateTime.UtcNow),
                    true);
                return;
            }

            // The success text is written first, so onSuccess may overwrite it, as the two cancel
            // receipts do.
            SetActionText(successText, false);
            onSuccess?.Invoke();
        }

        /// <summary>The line for a refused press of the queue button (PLAY or PLAY AGAIN),
        /// taking the own party into account when the state is known.</summary>
        private static string QueueRefusal(OnlineSession session, ApiError error)
        {
            // Without state there is no party to consider, so the general description is used.
            OnlineState state = session.State;
            if (state == null)
            {
                return ErrorTexts.Describe(error, ErrorContext.General, DateTime.UtcNow);
            }

            Guid ownAccountId = state.Account != null ? state.Account.Id : Guid.Empty;
            // The refusal text takes the party and the signed-in account into account, at server
            // time.
            return HubNotices.QueueRefusalText(error, state.Party, ownAccountId, state.ServerNow(DateTime.UtcNow));
        }

        private async Task LogoutAsync(OnlineSession session)
        {
            // The pending flag blocks Act and further sign-outs until the call completes; it
            // writes no receipt.
            m_ActionPending = true;
            try
            {
                await session.LogoutAsync();
            }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory, "HubView: sign out failed (" + ex.GetType().Name + ").");
            }
            finally
            {
                m_ActionPending = false;
            }
        }

        private async Task LoadRecentAsync(OnlineSession session)
        {
            // Failures are only logged; the recent list stays as it was.
            try
            {
                await session.LoadRecentPlayersAsync();
            }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory, "HubView: loading recent players failed (" + ex.GetType().Name + ").");
            }
        }

        private async Task OpenNewsAsync(OnlineSession session, string slug, int version)
        {
            ApiResult result;
            try
            {
                result = await session.OpenNewsArticleAsync(slug);
            }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory, "HubView: loading news failed (" + ex.GetType().Name + ").");
                result = null;
            }

            // Unity's null check for a destroyed view, as in ActAsync.
            if (this == null)
            {
                return;
            }

            if (version != m_NewsRequestVersion)
            {
                // A stale result must not clear the spinner that a newer request now owns.
                return;
            }

            // Only the request matching the current version clears the loading slug.
            m_NewsLoadingSlug = null;
            m_Dirty = true;
            if (result == null)
            {
                SetActionText("Could not load that news article.", true);
            }
            else if (!result.Ok)
            {
                // Refusals are described by error code through LoginView's table.
                SetActionText(LoginView.ErrorText(result.Error.Code), true);
            }
        }

        private async Task LoadOwnProfileAsync(OnlineSession session, string mode, string variant)
        {
            // No version counter here: the loading flag refuses filter changes until this load
            // ends.
            m_ProfileLoading = true;
            m_Dirty = true;
            ApiResult result;
            try
            {
                result = await session.LoadOwnProfileAsync(mode, variant);
            }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory, "HubView: loading profile failed (" + ex.GetType().Name + ").");
                result = null;
            }
            finally
            {
                m_ProfileLoading = false;
                m_Dirty = true;
            }

            // The flag is reset even if the view was destroyed; the failure line appears only
            // while the view exists.
            if (this != null && (result == null || !result.Ok))
            {
                SetActionText("Could not load your match history.", true);
            }
        }

        private async Task OpenPlayerProfileAsync(
            OnlineSession session,
            Func<OnlineSession, Task<ApiResult>> load,
            int version)
        {
            ApiResult result;
            try
            {
                result = await load(session);
            }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory, "HubView: loading player profile failed (" + ex.GetType().Name + ").");
                result = null;
            }

            // A destroyed view or a superseded request leaves the loading flag to the newer
            // request.
            if (this == null || version != m_PlayerProfileRequestVersion)
            {
                return;
            }

            m_PlayerProfileLoading = false;
            m_Dirty = true;
            if (result == null)
            {
                SetActionText("Could not load that player profile.", true);
            }
            else if (!result.Ok)
            {
                SetActionText(LoginView.ErrorText(result.Error.Code), true);
            }
        }

        private void Subscribe(OnlineSession session)
        {
            // Returns when the session is unchanged, so calling this on every Refresh does no
            // repeated hooking.
            if (session == m_Session)
            {
                return;
            }

            if (m_Session != null)
            {
                // State is null-checked on both sides, so a session without state still gets its
                // other events hooked.
                if (m_Session.State != null)
                {
                    m_Session.State.Changed -= OnStateChanged;
                }

                m_Session.ReturnedToHub -= OnReturnedToHub;
                m_Session.PlayAgainFinished -= OnPlayAgainFinished;
            }

            m_Session = session;
            // A session switch marks the view dirty so it renders from the new session's state.
            m_Dirty = true;

            if (session != null)
            {
                if (session.State != null)
                {
                    session.State.Changed += OnStateChanged;
                }

                session.ReturnedToHub += OnReturnedToHub;
                session.PlayAgainFinished += OnPlayAgainFinished;
            }
        }

        /// <summary>PLAY AGAIN's own receipt: training or search confirmation, the expired
        /// line, or the queue refusal line.</summary>
        private void OnPlayAgainFinished(ApiResult result)
        {
            OnlineSession session = m_Session;
            // Nothing is shown without a session or a result, or after the view was destroyed.
            if (this == null || session == null || result == null)
            {
                return;
            }

            OnlineState state = session.State;
            // The training flag comes from the current queue id, or from the last match's queue id
            // when no queue is open.
            bool training = state != null && IsTrainingQueue(
                state.Catalog,
                state.Queue != null && !string.IsNullOrEmpty(state.Queue.QueueId)
                    ? state.Queue.QueueId
                    : state.LastMatchQueueId);
            // Refusal text is built only for real refusals other than an expiry; PlayAgainText
            // chooses the expired line itself.
            string refusal = result.Ok || result.Error == null
                    || result.Error.Code == "play_again_expired"
                ? null
                : QueueRefusal(session, result.Error);
            string text = PlayAgainText(result, training, refusal, out bool isError);
            m_Dirty = true;
            // A null text clears the action line.
            SetActionText(text ?? string.Empty, isError);
        }

        public const string UpdateAvailableText = "A new version of QuasaVik is available. Restart the game to update.";

        /// <summary>
        /// The searching and training texts are the two receipts QueuedText chooses between.
        /// </summary>
        public const string SearchingText = "Searching for a match.";

        public const string TrainingQueuedText = "Starting your training match.";

        public const string PlayAgainExpiredText = "Could not queue again. Press PLAY.";

        /// <summary>True when the catalog's variant with this queue id is a training.</summary>
        public static bool IsTrainingQueue(IReadOnlyList<GameModeInfo> catalog, string queueId)
        {
            // A missing catalog or an empty queue id means no training.
            if (catalog == null || string.IsNullOrEmpty(queueId))
            {
                return false;
            }

            foreach (GameModeInfo mode in catalog)
            {
                if (mode == null || mode.Variants == null)
                {
                    continue;
                }

                foreach (VariantInfo variant in mode.Variants)
                {
                    // The first variant with a matching queue id decides, even if later modes list
                    // the same id.
                    if (variant != null && variant.QueueId == queueId)
                    {
                        return TrainingPicker.IsTraining(variant);
                    }
                }
            }

            // An id that is not in the catalog counts as not training.
            return false;
        }

        private void OnStateChanged()
        {
            // State changes only mark the view dirty; Refresh does the rendering.
            m_Dirty = true;
        }

        private void OnReturnedToHub(string reason)
        {
            // Schedules a recent-players reload for the next Refresh with status Hub, and clears
            // the previous receipt.
            m_RecentDue = true;

            m_Dirty = true;
            SetActionText(string.Empty, false);
        }

        private void SetActionText(string text, bool isError)
        {
            // Before OnBind or after OnUnbind there is no label, so the call does nothing.
            if (m_ActionLabel == null)
            {
                return;
            }

            UiElements.SetText(m_ActionLabel, text ?? string.Empty);

            // Example: "Working..." with isError false turns on the info class only, while an
            // empty text turns off both classes.
            bool show = !string.IsNullOrEmpty(text);
            m_ActionLabel.EnableInClassList(ActionErrorClass, show && isError);
            m_ActionLabel.EnableInClassList(ActionInfoClass, show && !isError);
        }

        private void SetHidden(bool hidden)
        {
            // Skipping equal values avoids clearing the action text on every Refresh while hidden.
            if (hidden == m_Hidden)
            {
                return;
            }

            m_Hidden = hidden;
            UiElements.SetVisible(Root, !hidden);

            // Hiding clears the receipt, so an old line does not reappear when the hub is shown
            // again. Showing marks the view dirty, so it renders at once.
            if (hidden)
            {
                SetActionText(string.Empty, false);
            }
            else
            {
                m_Dirty = true;
            }
        }
    }
}
