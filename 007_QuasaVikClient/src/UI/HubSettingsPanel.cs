using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Core;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.UIElements;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The hub account settings overlay, opened from the SETTINGS button. One surface holds
    /// three pages: Controls (presence visibility), Account and Security.
    /// </summary>
    public sealed class HubSettingsPanel : IDisposable
    {
        public const string AccountPageId = "account";
        public const string SecurityPageId = "security";

        public const int DefaultLockSeconds = 60;

        const string LogCategory = "UI";
        const string OpenButtonLine = "Settings overlay open source=button";
        const string OpenNoticeLine = "Settings overlay open source=notice";
        const string ClosedByCloseLine = "Settings overlay closed source=close";
        const string ClosedByEscapeLine = "Settings overlay closed source=escape";
        const string ClosedByHideLine = "Settings overlay closed source=hide";

        readonly VisualElement m_Surface;
        readonly Button m_OpenButton;
        readonly Button m_SaveButton;
        readonly DropdownField m_Presence;
        readonly DropdownField m_ProfileVisibility;
        readonly Toggle m_Dnd;
        readonly Label m_Status;

        readonly SettingsView m_View;
        readonly HubSettingsConfirm m_Confirm;
        readonly HubAccountPage m_Account;
        readonly HubSecurityPage m_Security;
        readonly HubAccountCall m_Call;

        PresenceSettings m_LastPresence;
        OnlineState m_State;
        DateTime m_ServerNow;
        bool m_Open;
        bool m_Pending;

        /// <summary>
        /// Whether the hub has a call of its own in flight; the panel's submits wait for it.
        /// </summary>
        bool m_HubPending;

        bool m_PresenceLoading;
        bool m_Disposed;

        /// <summary>When the local password lock runs out (UTC), or default when none is running.</summary>
        DateTime m_LockedUntil;

        int m_WrongPasswords;
        Guid m_AccountId;

        public HubSettingsPanel(VisualElement root, HubAccountCall call)
        {
            m_Surface = UiElements.Require<VisualElement>(root, "hub-settings", nameof(HubSettingsPanel));
            m_OpenButton = UiElements.Require<Button>(root, "hub-settings-button", nameof(HubSettingsPanel));
            m_SaveButton = UiElements.Require<Button>(root, "hub-settings-save", nameof(HubSettingsPanel));
            m_Presence = UiElements.Require<DropdownField>(root, "hub-settings-presence", nameof(HubSettingsPanel));
            m_ProfileVisibility = UiElements.Require<DropdownField>(root, "hub-settings-profile-visibility", nameof(HubSettingsPanel));
            m_Dnd = UiElements.Require<Toggle>(root, "hub-settings-dnd", nameof(HubSettingsPanel));
            m_Status = UiElements.Require<Label>(root, "hub-settings-status", nameof(HubSettingsPanel));

            var view = UiElements.Require<VisualElement>(root, "hub-settings-view", nameof(HubSettingsPanel));
            var accountPane = UiElements.Require<VisualElement>(root, "hub-settings-account", nameof(HubSettingsPanel));
            var securityPane = UiElements.Require<VisualElement>(root, "hub-settings-security", nameof(HubSettingsPanel));
            m_Call = call;
            m_Confirm = new HubSettingsConfirm(root);
            m_Confirm.Cancelled += OnConfirmCancelled;
            m_Account = new HubAccountPage(root, this);
            m_Security = new HubSecurityPage(root, this);

            if (view is not null)
            {
                m_View = new SettingsView(view, "CLOSE");
                m_View.AddPage(AccountPageId, "ACCOUNT", accountPane);
                m_View.AddPage(SecurityPageId, "SECURITY", securityPane);
                m_View.CloseRequested += OnCloseRequested;
                m_View.PageSelected += OnPageSelected;
            }

            // Rich text is off because the status line can carry server-sent error text.
            if (m_Status is not null) m_Status.enableRichText = false;

            // These labels must match the strings Render writes and Save reads back.
            if (m_Presence is not null) m_Presence.choices = new List<string> { "Friends", "Invisible" };
            if (m_ProfileVisibility is not null) m_ProfileVisibility.choices = new List<string> { "Public", "Friends only" };

            if (m_OpenButton is not null) m_OpenButton.clicked += OpenFromButton;
            if (m_SaveButton is not null) m_SaveButton.clicked += Save;

            RefreshSubmits();
        }

        /// <summary>Whether the overlay is showing. False until the player opens it.</summary>
        public bool IsOpen => m_Open;

        /// <summary>The paged card's state, for the HUD and the play mode tests.</summary>
        public SettingsView View => m_View;

        /// <summary>The Account page's state, for the HUD and the play mode tests.</summary>
        public HubAccountPage Account => m_Account;

        /// <summary>The Security page's state, for the HUD and the play mode tests.</summary>
        public HubSecurityPage Security => m_Security;

        /// <summary>The destructive-action dialog's state, for the HUD and the tests.</summary>
        public HubSettingsConfirm Confirm => m_Confirm;

        /// <summary>
        /// Whether a server call from the panel is awaiting an answer. Read-only; the panel owns the flag.
        /// </summary>
        public bool IsSubmitting => m_Pending;

        /// <summary>Whether the local repeated-password lock is still running.</summary>
        public bool IsPasswordLocked => m_LockedUntil > DateTime.UtcNow;

        /// <summary>The signed-in state the pages shape their forms from.</summary>
        internal OnlineState State => m_State;

        /// <summary>
        /// The server clock (UTC) at the last state refresh, or the local clock before the
        /// first one.
        /// </summary>
        internal DateTime ServerNow => m_State is null ? DateTime.UtcNow : m_ServerNow;

        /// <summary>
        /// Only one request runs at a time, across every page, and none while the hub has
        /// a call of its own in flight.
        /// </summary>
        internal bool CanSubmit => !m_Pending && !m_HubPending && !m_Disposed;

        public void Dispose()
        {
            // Set first so async loads and saves that finish later stop before touching the UI.
            m_Disposed = true;
            if (m_OpenButton is not null) m_OpenButton.clicked -= OpenFromButton;
            if (m_SaveButton is not null) m_SaveButton.clicked -= Save;

            // Secrets are wiped before the pages are disposed, so nothing typed outlives the
            // panel.
            m_Account.WipeSecrets();
            m_Security.WipeSecrets();
            m_Account.Dispose();
            m_Security.Dispose();
            m_Confirm.Cancelled -= OnConfirmCancelled;
            m_Confirm.Dispose();
            if (m_View is not null)
            {
                m_View.CloseRequested -= OnCloseRequested;
                m_View.PageSelected -= OnPageSelected;
                m_View.Dispose();
            }
        }

        /// <summary>
        /// Called from the HUD's Tick. Paints the presence fields and each page's state
        /// only while open.
        /// </summary>
        public void Render(OnlineState state, DateTime serverNow, bool hubPending)
        {
            // Refreshed before the open gate, so the pages see the latest state the
            // moment the overlay opens.
            if (state is not null)
            {
                m_State = state;
                m_ServerNow = serverNow;
                NoteAccount(state.Account);
            }

            UiElements.SetVisible(m_Surface, m_Open);
            if (hubPending != m_HubPending)
            {
                m_HubPending = hubPending;
                RefreshSubmits();
            }
            // Visibility and the hub-pending flag are updated even while closed, so the submits
            // are right the moment the overlay opens.
            if (!m_Open || state is null) return;

            var settings = state.PresenceSettings;
            // Compared by reference, so the dropdowns are rewritten only when the state holds a
            // new settings object, and edits in progress survive steady ticks.
            if (!ReferenceEquals(m_LastPresence, settings) && settings is not null)
            {
                m_LastPresence = settings;
                // Any visibility other than "invisible" shows as Friends, and any profile value
                // other than "friends" shows as Public.
                m_Presence?.SetValueWithoutNotify(settings.Visibility == "invisible" ? "Invisible" : "Friends");
                m_ProfileVisibility?.SetValueWithoutNotify(settings.ProfileVisibility == "friends" ? "Friends only" : "Public");
                m_Dnd?.SetValueWithoutNotify(settings.DoNotDisturb);
                RefreshSubmits();
            }

            m_Account.Render(state, serverNow);
            m_Security.Render(state, serverNow);
        }

        /// <summary>From the HUD's Tick: advances the open view and expires the local
        /// password lock.</summary>
        public void Tick(float now)
        {
            if (m_Open) m_View?.Tick(now);

            // The default value means no lock; the check skips the clock read and refresh on every
            // Tick while none runs.
            if (m_LockedUntil != default && DateTime.UtcNow >= m_LockedUntil)
            {
                // Expiry is found here on Tick, so the submits re-enable without waiting for a
                // state change.
                m_LockedUntil = default;
                RefreshSubmits();
            }
        }

        /// <summary>
        /// Escape closes the overlay, top layer first: the view's own layer, then the
        /// confirmation dialog, then an open form on the selected page; otherwise it closes.
        /// False while the overlay is closed, so Escape keeps its other owners everywhere else.
        /// </summary>
        public bool HandleEscape()
        {
            if (!m_Open) return false;
            // The view's own layer, such as a menu it opened, takes Escape before the dialog or
            // forms.
            if (m_View is not null && m_View.HandleEscape()) return true;
            if (m_Confirm.IsVisible)
            {
                m_Confirm.Cancel();
                return true;
            }
            var page = m_View?.SelectedPage;
            // A page that collapses an open form consumes Escape; the overlay closes only when
            // there is nothing left to collapse.
            if (page == AccountPageId && m_Account.CollapseForm()) return true;
            if (page == SecurityPageId && m_Security.CollapseForm()) return true;
            CloseWith(ClosedByEscapeLine);
            return true;
        }

        public void Open()
        {
            // Only a closed-to-open change resets the count; Open on an already open overlay, as
            // from OpenAt, keeps it.
            if (!m_Open) m_WrongPasswords = 0; // a fresh open smooths over a careless second try
            m_Open = true;
            m_View?.Open(SettingsTab.Controls);
            UiElements.SetVisible(m_Surface, true);
            m_Account.ShowLock();
            m_Security.ShowLock();
            // Fire-and-forget; LoadAsync reports its own failure through the status line and never
            // throws to here.
            _ = LoadAsync();
        }

        /// <summary>
        /// Opens the overlay on a named page with the named field already open and focused.
        /// </summary>
        public void OpenAt(string pageId, HubAccountFocus focus)
        {
            GqLog.Info(LogCategory, OpenNoticeLine);
            Open();
            m_View?.SelectPage(pageId);
            switch (focus)
            {
                case HubAccountFocus.Code: m_Account.OpenCode(); break;
                case HubAccountFocus.Rename: m_Account.FocusRename(); break;
                case HubAccountFocus.Password: m_Security.FocusPassword(); break;
            }
        }

        public void Close()
        {
            CloseWith(ClosedByHideLine);
        }

        void OpenFromButton()
        {
            GqLog.Info(LogCategory, OpenButtonLine);
            Open();
        }

        void OnCloseRequested()
        {
            CloseWith(ClosedByCloseLine);
        }

        void CloseWith(string line)
        {
            if (!m_Open) return;
            GqLog.Info(LogCategory, line);
            m_Open = false;
            // Cancelling the dialog raises Cancelled, which wipes typed secrets before the pages
            // reset.
            m_Confirm.Cancel();
            m_Account.Reset();
            m_Security.Reset();
            // The status line clears so a stale error is not shown on the next open.
            HubSettingsUi.SetStatus(m_Status, string.Empty, StatusTone.Neutral);
            m_View?.Close();
            UiElements.SetVisible(m_Surface, false);
        }

        internal async Task<ApiResult> SubmitAsync(HubAccountRequest request, Button button, string pendingText)
        {
            // Set before the button text changes and the submits refresh, so a second click in the
            // same frame already finds CanSubmit false.
            m_Pending = true;
            var idleText = button?.text;
            if (button is not null && pendingText is not null) button.text = pendingText;
            RefreshSubmits();

            ApiResult result;
            try
            {
                result = await RunAsync(request);
            }
            finally
            {
                // Cleared in finally so a thrown call cannot leave every page's submits disabled
                // for good.
                m_Pending = false;
                // The idle text is restored only if the button still shows the pending text, so a
                // label a page set meanwhile is not overwritten.
                if (button is not null && pendingText is not null && button.text == pendingText) button.text = idleText;
            }

            // Runs after the pending flag clears, so a lock noted here and the refresh below reach
            // the pages in one pass.
            NoteResult(result.Error);
            RefreshSubmits();
            return result;
        }

        internal Task<ApiResult> LoadAsync(HubAccountRequest request)
        {
            return RunAsync(request);
        }

        internal string PasswordErrorText(ApiError error, ErrorContext context)
        {
            var text = ErrorTexts.Describe(error, context, ServerNow);
            // The extra warning appears from the second wrong password on: a count of 0 or 1 gives
            // the plain text, 2 or more appends the sentence.
            if (m_WrongPasswords < 2) return text;
            return text + " Repeated wrong passwords pause signing in for a while.";
        }

        /// <summary>The local lock's message with a fresh seconds count, read at click time.</summary>
        internal string LockedText(ErrorContext context)
        {
            var remaining = m_LockedUntil - DateTime.UtcNow;
            // Rounded up so the message never reads 0 while time remains: 4.2 seconds left reads
            // as 5, and an expired lock reads as 0.
            var seconds = remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
            // Built as a server-shaped 423 "locked" error so the local lock reads the same as one
            // the server sent.
            return ErrorTexts.Describe(new ApiError(423, "locked", seconds, null), context, ServerNow);
        }

        internal void RefreshSubmits()
        {
            var ready = CanSubmit;
            // The lock is reported to the pages separately from readiness, so a form can stay open
            // and show the lock message while its submit is held back.
            var locked = m_LockedUntil != default && m_LockedUntil > DateTime.UtcNow;
            HubSettingsUi.SetEnabled(m_SaveButton, ready && m_State?.PresenceSettings is not null);
            m_Account.RefreshSubmits(ready, locked);
            m_Security.RefreshSubmits(ready, locked);
        }

        void NoteResult(ApiError error)
        {
            if (error is null) return;

            if (error.Code == "locked")
            {
                // A lock with no positive retry hint still pauses for DefaultLockSeconds, so the
                // panel never unlocks at once on a "locked" answer.
                var seconds = error.RetryAfterSeconds > 0 ? error.RetryAfterSeconds : DefaultLockSeconds;
                m_LockedUntil = DateTime.UtcNow.AddSeconds(seconds);
                m_Account.ShowLock();
                m_Security.ShowLock();
                return;
            }

            // Only "invalid_credentials" counts toward the repeated-password hint; other errors
            // leave the count alone, and a lock answer returns before reaching here.
            if (error.Code == "invalid_credentials") m_WrongPasswords++;
        }

        /// <summary>
        /// Clears the local lock when a different account is signed in: the lock belongs to
        /// the signed-in account.
        /// </summary>
        void NoteAccount(MeResponse account)
        {
            // A signed-out state maps to Guid.Empty, so signing out and back in with a different
            // account still counts as a swap.
            var id = account?.Id ?? Guid.Empty;
            if (id == m_AccountId) return;

            // The first account seen after start only records its id; the lock and the
            // wrong-password count are cleared only when one known account is replaced by another.
            var swapped = m_AccountId != Guid.Empty;
            m_AccountId = id;
            // Nothing to clear means no RefreshSubmits call, so a sign-in with no lock running
            // costs nothing on the Tick path.
            if (!swapped || (m_LockedUntil == default && m_WrongPasswords == 0)) return;

            m_LockedUntil = default;
            m_WrongPasswords = 0;
            RefreshSubmits();
        }

        void OnConfirmCancelled()
        {
            m_Account.WipeSecrets();
            m_Security.WipeSecrets();
        }

        /// <summary>
        /// A page switch wipes any typed secret, and opening the Security page loads its sessions.
        /// </summary>
        void OnPageSelected(string pageId)
        {
            m_Account.WipeSecrets();
            m_Security.WipeSecrets();
            if (pageId == SecurityPageId) m_Security.LoadSessionsAsync();
        }

        async Task LoadAsync()
        {
            // The account summary loads first; presence waits for it to finish.
            await m_Account.LoadSummaryAsync();

            // Presence is loaded at most once at a time; the fields take its result
            // through Render.
            if (m_Disposed || m_PresenceLoading) return;
            m_PresenceLoading = true;
            HubSettingsUi.SetStatus(m_Status, "Loading your visibility settings…", StatusTone.Info);

            ApiResult result;
            try
            {
                result = await RunAsync(new HubAccountRequest { Op = HubAccountOp.LoadPresence });
            }
            finally
            {
                m_PresenceLoading = false;
            }
            // Checked again after the await, since the panel may be disposed while the call runs.
            if (m_Disposed) return;

            if (result.Ok)
            {
                HubSettingsUi.SetStatus(m_Status, string.Empty, StatusTone.Neutral);
            }
            else
            {
                HubSettingsUi.SetStatus(m_Status, "Couldn't load your visibility settings. " + ErrorTexts.Describe(result.Error, ErrorContext.General, ServerNow), StatusTone.Error);
            }
            RefreshSubmits();
        }

        void Save()
        {
            if (!CanSubmit) return;
            var settings = new PresenceSettings
            {
                Visibility = m_Presence?.value == "Invisible" ? "invisible" : "friends",
                ProfileVisibility = m_ProfileVisibility?.value == "Friends only" ? "friends" : "public",
                DoNotDisturb = m_Dnd != null && m_Dnd.value,
            };
            _ = SaveAsync(settings);
        }

        async Task SaveAsync(PresenceSettings settings)
        {
            HubSettingsUi.SetStatus(m_Status, string.Empty, StatusTone.Neutral);
            var result = await SubmitAsync(new HubAccountRequest { Op = HubAccountOp.SavePresence, Presence = settings }, m_SaveButton, "SAVING…");
            // A save that finishes after Dispose writes no status.
            if (m_Disposed) return;

            if (result.Ok)
            {
                HubSettingsUi.SetStatus(m_Status, "Visibility saved.", StatusTone.Ok);
            }
            else
            {
                HubSettingsUi.SetStatus(m_Status, ErrorTexts.Describe(result.Error, ErrorContext.General, ServerNow), StatusTone.Error);
            }
        }

        async Task<ApiResult> RunAsync(HubAccountRequest request)
        {
            try
            {
                // A missing delegate or a null task both end in a "client_failure" result; callers
                // always receive an ApiResult and never null.
                var call = m_Call?.Invoke(request);
                var result = call is null ? null : await call;
                // Status 0 with code "client_failure" marks a failure on this side, apart from any
                // status the server returns.
                return result ?? new ApiResult(0, new ApiError(0, "client_failure", 0, null));
            }
            catch (Exception exception)
            {
                GqLog.Warn(LogCategory, "HubSettingsPanel: the account request failed (" + exception.GetType().Name + ").");
                return new ApiResult(0, new ApiError(0, "client_failure", 0, null));
            }
            finally
            {
                // Wipes the request's typed secrets once the call has settled.
                request.Wipe();
            }
        }
    }

    /// <summary>
    /// Shared helpers for the settings pages: status lines, button states and field reads.
    /// </summary>
    internal static class HubSettingsUi
    {
        public const string StatusErrorClass = "gq-status--error";
        public const string StatusInfoClass = "gq-status--info";
        public const string StatusOkClass = "gq-status--ok";

        public static void SetStatus(Label label, string text, StatusTone tone)
        {
            if (label is null) return;
            UiElements.SetText(label, text ?? string.Empty);

            var hasText = !string.IsNullOrEmpty(text);
            // Tone classes apply only with text, so an empty status carries no tone styling.
            label.EnableInClassList(StatusErrorClass, hasText && tone == StatusTone.Error);
            label.EnableInClassList(StatusInfoClass, hasText && tone == StatusTone.Info);
            label.EnableInClassList(StatusOkClass, hasText && tone == StatusTone.Ok);
        }

        /// <summary>Only writes a changed value, so a steady Tick adds no styles churn.</summary>
        public static void SetEnabled(VisualElement element, bool enabled)
        {
            // Writing only on change keeps repeated refreshes each Tick from restyling the
            // element.
            if (element is not null && element.enabledSelf != enabled) element.SetEnabled(enabled);
        }

        public static string Read(TextField field)
        {
            // A null value reads as empty, so callers never receive null.
            if (field is null || field.value is null) return string.Empty;
            return field.value.Trim();
        }

        /// <summary>
        /// A typed SECRET as the player wrote it: no trim, no altered case. A password may open or
        /// close with a space, so normalizing here would send a different secret than the one the
        /// player saw. The trimmed reader stays right for non-secret fields.
        /// </summary>
        public static string ReadSecret(TextField field)
        {
            if (field is null || field.value is null) return string.Empty;
            return field.value;
        }

        /// <summary>Empties a field without raising a change event.</summary>
        public static void Clear(TextField field)
        {
            // An already empty field is left untouched, avoiding a needless write.
            if (field is not null && !string.IsNullOrEmpty(field.value)) field.SetValueWithoutNotify(string.Empty);
        }

        public static bool IsEnter(KeyDownEvent evt)
        {
            return evt.keyCode == KeyCode.Return || (int)evt.keyCode == 271; // Return, KeypadEnter.
        }

        /// <summary>
        /// A label for text the server sent: rich text off, so markup in it shows as typed.
        /// </summary>
        public static Label PlainLabel(string className)
        {
            var result = new Label(string.Empty) { enableRichText = false };
            if (!string.IsNullOrEmpty(className)) result.AddToClassList(className);
            return result;
        }
    }
}
