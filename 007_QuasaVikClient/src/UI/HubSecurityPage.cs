/*
 * Runs the account security page: changing the password, listing the signed-in sessions with a
 * sign-out button on each, signing out everywhere, and deleting the account. Each button handler
 * first checks the owner panel's CanSubmit and IsPasswordLocked. It then passes a
 * HubAccountRequest to the owner's SubmitAsync or LoadAsync without awaiting it, and writes the
 * result to one of three status labels. The owner panel pushes state in through Render,
 * RefreshSubmits, ShowLock, CollapseForm, WipeSecrets and Reset. Render refills a pool of reusable
 * Row slots from state.Sessions. RefreshDelete recomputes the delete button from the cached
 * m_CanSubmit and m_Locked flags plus the form inputs, so it is called after any of those changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Online;
using UnityEngine.UIElements;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The Security page: change the account password, review where the account is signed
    /// in, and delete the account. All of it is person-scoped, so it works the moment the
    /// person holds a session.
    ///
    /// A password change signs out the other devices; the status line says so. Deleting the
    /// account asks for the password and an explicit confirmation first.
    /// </summary>
    public sealed class HubSecurityPage : IDisposable
    {
        /// <summary>
        /// Style classes for the session rows that CreateRow builds; RenderRows toggles
        /// RowCurrentClass on the row of the current device.
        /// </summary>
        public const string RowClass = "hub-session-row";
        public const string RowCurrentClass = "hub-session-row--current";
        public const string RowTitleClass = "hub-session-row__title";
        public const string RowDetailClass = "hub-session-row__detail";
        public const string RowBadgeClass = "hub-session-row__badge";
        public const string RowActionClass = "hub-session-row__action";

        /// <summary>
        /// Classes for the row's title and detail wrapper and for the overflow line under the list.
        /// </summary>
        private const string RowTextClass = "hub-session-row__text";
        private const string MoreClass = "hub-session-row__more";

        private readonly HubSettingsPanel m_Owner;
        private readonly TextField m_PasswordCurrent;
        private readonly TextField m_PasswordNew;
        private readonly TextField m_PasswordRepeat;
        private readonly Button m_PasswordSubmit;
        private readonly Label m_PasswordStatus;
        private readonly VisualElement m_Sessions;
        private readonly Label m_SessionsStatus;
        private readonly Button m_SessionsRetry;
        private readonly Button m_LogoutAll;
        private readonly Button m_DeleteStart;
        private readonly VisualElement m_DeleteForm;
        private readonly TextField m_DeletePassword;
        private readonly Toggle m_DeleteConfirm;
        private readonly Button m_DeleteSubmit;
        private readonly Button m_DeleteCancel;
        private readonly Label m_DeleteStatus;
        private readonly Label m_More;
        /// <summary>
        /// Pool of row slots. It only grows, and slots past m_Models.Count are hidden with their Id
        /// reset to Guid.Empty.
        /// </summary>
        private readonly List<Row> m_Rows = new List<Row>();
        /// <summary>
        /// Refilled by SessionRows.Build on each redraw; index i feeds m_Rows[i].
        /// </summary>
        private readonly List<SessionRowModel> m_Models = new List<SessionRowModel>();
        /// <summary>
        /// References to the session objects from the last redraw, which SameSessions compares by
        /// identity.
        /// </summary>
        private readonly List<SessionInfo> m_LastSessions = new List<SessionInfo>();

        /// <summary>
        /// Set while LoadSessionsAsync is pending, so overlapping loads are dropped and Reset
        /// leaves the loading status alone.
        /// </summary>
        private bool m_SessionsLoading;
        private bool m_DeleteOpen;
        /// <summary>
        /// Starts true so rows drawn before the first RefreshSubmits get enabled buttons;
        /// RefreshSubmits overwrites both flags.
        /// </summary>
        private bool m_CanSubmit = true;
        private bool m_Locked;
        // Minute bucket of the redraw below.
        private long m_LastMinute = long.MinValue;

        /// <summary>
        /// Looks up every element by name under root. The null checks that follow let the page keep
        /// working with whatever a lookup does not return.
        /// </summary>
        internal HubSecurityPage(VisualElement root, HubSettingsPanel owner)
        {
            m_Owner = owner;

            m_PasswordCurrent = UiElements.Require<TextField>(root, "hub-security-password-current", "HubSecurityPage");
            m_PasswordNew = UiElements.Require<TextField>(root, "hub-security-password-new", "HubSecurityPage");
            m_PasswordRepeat = UiElements.Require<TextField>(root, "hub-security-password-repeat", "HubSecurityPage");
            m_PasswordSubmit = UiElements.Require<Button>(root, "hub-security-password-submit", "HubSecurityPage");
            m_PasswordStatus = UiElements.Require<Label>(root, "hub-security-password-status", "HubSecurityPage");
            m_Sessions = UiElements.Require<VisualElement>(root, "hub-security-sessions", "HubSecurityPage");
            m_SessionsStatus = UiElements.Require<Label>(root, "hub-security-sessions-status", "HubSecurityPage");
            m_SessionsRetry = UiElements.Require<Button>(root, "hub-security-sessions-retry", "HubSecurityPage");
            m_LogoutAll = UiElements.Require<Button>(root, "hub-security-logout-all", "HubSecurityPage");
            m_DeleteStart = UiElements.Require<Button>(root, "hub-security-delete-start", "HubSecurityPage");
            m_DeleteForm = UiElements.Require<VisualElement>(root, "hub-security-delete-form", "HubSecurityPage");
            m_DeletePassword = UiElements.Require<TextField>(root, "hub-security-delete-password", "HubSecurityPage");
            m_DeleteConfirm = UiElements.Require<Toggle>(root, "hub-security-delete-confirm", "HubSecurityPage");
            m_DeleteSubmit = UiElements.Require<Button>(root, "hub-security-delete-submit", "HubSecurityPage");
            m_DeleteCancel = UiElements.Require<Button>(root, "hub-security-delete-cancel", "HubSecurityPage");
            m_DeleteStatus = UiElements.Require<Label>(root, "hub-security-delete-status", "HubSecurityPage");

            // All four password inputs, including the delete form's, mask what is typed.
            foreach (var field in new[] { m_PasswordCurrent, m_PasswordNew, m_PasswordRepeat, m_DeletePassword })
            {
                if (field != null)
                {
                    field.isPasswordField = true;
                }
            }

            // Rich text is off so error text and device names in statuses are shown literally
            // rather than read as markup.
            foreach (var status in new[] { m_PasswordStatus, m_SessionsStatus, m_DeleteStatus })
            {
                if (status != null)
                {
                    status.enableRichText = false;
                }
            }

            // The overflow label is built in code and lives inside the sessions container with the
            // rows; RenderRows keeps it last.
            m_More = HubSettingsUi.PlainLabel(MoreClass);
            m_Sessions?.Add(m_More);
            UiElements.SetVisible(m_More, false);

            if (m_PasswordSubmit != null) m_PasswordSubmit.clicked += SubmitPasswordChange;
            if (m_SessionsRetry != null) m_SessionsRetry.clicked += RetrySessions;
            if (m_LogoutAll != null) m_LogoutAll.clicked += SignOutEverywhere;
            if (m_DeleteStart != null) m_DeleteStart.clicked += StartDelete;
            if (m_DeleteSubmit != null) m_DeleteSubmit.clicked += SubmitDelete;
            if (m_DeleteCancel != null) m_DeleteCancel.clicked += CancelDelete;
            // Registered in the trickle-down phase so OnPasswordKey sees Enter before the field
            // handles it.
            m_PasswordCurrent?.RegisterCallback<KeyDownEvent>(OnPasswordKey, TrickleDown.TrickleDown);
            m_PasswordNew?.RegisterCallback<KeyDownEvent>(OnPasswordKey, TrickleDown.TrickleDown);
            m_PasswordRepeat?.RegisterCallback<KeyDownEvent>(OnPasswordKey, TrickleDown.TrickleDown);
            // Each edit of the delete password or the confirm toggle re-evaluates whether the
            // delete button is enabled.
            m_DeletePassword?.RegisterValueChangedCallback(OnDeleteInput);
            m_DeleteConfirm?.RegisterValueChangedCallback(OnDeleteToggle);

            // Starts with the delete form closed, which also empties its inputs and sets the
            // button state.
            SetDeleteOpen(false);
        }

        public bool DeleteFormOpen { get { return m_DeleteOpen; } }
        /// <summary>
        /// Number of rows filled by the last RenderRows; FindRow searches only within this count.
        /// </summary>
        public int VisibleRows { get { return m_VisibleRows; } }
        private int m_VisibleRows;

        /// <summary>
        /// Detaches every handler the constructor attached, plus each row's click handler. The row
        /// handler is kept in Row.Handler so the same delegate instance can be removed.
        /// </summary>
        public void Dispose()
        {
            if (m_PasswordSubmit != null) m_PasswordSubmit.clicked -= SubmitPasswordChange;
            if (m_SessionsRetry != null) m_SessionsRetry.clicked -= RetrySessions;
            if (m_LogoutAll != null) m_LogoutAll.clicked -= SignOutEverywhere;
            if (m_DeleteStart != null) m_DeleteStart.clicked -= StartDelete;
            if (m_DeleteSubmit != null) m_DeleteSubmit.clicked -= SubmitDelete;
            if (m_DeleteCancel != null) m_DeleteCancel.clicked -= CancelDelete;
            m_PasswordCurrent?.UnregisterCallback<KeyDownEvent>(OnPasswordKey, TrickleDown.TrickleDown);
            m_PasswordNew?.UnregisterCallback<KeyDownEvent>(OnPasswordKey, TrickleDown.TrickleDown);
            m_PasswordRepeat?.UnregisterCallback<KeyDownEvent>(OnPasswordKey, TrickleDown.TrickleDown);
            m_DeletePassword?.UnregisterValueChangedCallback(OnDeleteInput);
            m_DeleteConfirm?.UnregisterValueChangedCallback(OnDeleteToggle);
            foreach (var slot in m_Rows)
            {
                if (slot.Action != null)
                {
                    slot.Action.clicked -= slot.Handler;
                }
            }
        }

        /// <summary>
        /// Runs from the submit button and from Enter in any password field. While submits are
        /// blocked or the password is locked, the fields are still wiped and the lock text is
        /// shown.
        /// </summary>
        public void SubmitPasswordChange()
        {
            if (!m_Owner.CanSubmit || m_Owner.IsPasswordLocked)
            {
                WipePasswordFields();
                ShowLock();
                return;
            }

            // Read, judge, wipe — the fields are cleared however the submit goes.
            var current = HubSettingsUi.ReadSecret(m_PasswordCurrent);
            var nextPassword = HubSettingsUi.ReadSecret(m_PasswordNew);
            var repeat = HubSettingsUi.ReadSecret(m_PasswordRepeat);
            WipePasswordFields();

            // A null complaint means the three values passed; otherwise focus returns to the
            // now-empty current-password field so the person can start over.
            var complaint = AccountText.CheckPasswordChange(current, nextPassword, repeat);
            if (complaint != null)
            {
                HubSettingsUi.SetStatus(m_PasswordStatus, complaint, StatusTone.Error);
                FocusPassword();
                return;
            }

            // Not awaited: ChangePasswordAsync writes the outcome to the password status line.
            ChangePasswordAsync(new HubAccountRequest
            {
                Op = HubAccountOp.ChangePassword,
                Password = current,
                NewPassword = nextPassword,
            });
        }

        public void FocusPassword()
        {
            m_PasswordCurrent?.Focus();
        }

        /// <summary>
        /// Invoked by a row's button with that row's Id. An id that is no longer among the visible
        /// rows is silently ignored.
        /// </summary>
        public void RevokeSession(Guid sessionId)
        {
            if (!m_Owner.CanSubmit)
            {
                return;
            }

            var row = FindRow(sessionId);
            if (row == null)
            {
                return;
            }

            // Never the current device here: it would strand the game with a dead token.
            if (row.Current)
            {
                // A locally built ApiError with code "current_session" routes this refusal through
                // ErrorTexts.Describe, the same wording path the server errors use.
                HubSettingsUi.SetStatus(
                    m_SessionsStatus,
                    ErrorTexts.Describe(new ApiError(0, "current_session", 0, null), ErrorContext.Sessions, m_Owner.ServerNow),
                    StatusTone.Error);
                return;
            }

            // The row's device name goes into the success message, and its own button is handed to
            // SubmitAsync.
            RevokeAsync(sessionId, row.Device, row.Action);
        }

        /// <summary>
        /// Nothing is sent until the modal is accepted. The `true` argument styles the accept
        /// button as dangerous.
        /// </summary>
        public void SignOutEverywhere()
        {
            if (!m_Owner.CanSubmit)
            {
                return;
            }

            m_Owner.Confirm.Show(
                "Sign out everywhere?",
                "This signs out every device and the website, including this game. You'll need your password to sign in again.",
                "SIGN OUT EVERYWHERE",
                true,
                () => SignOutEverywhereAsync());
        }

        public void RetrySessions()
        {
            // Not awaited; LoadSessionsAsync ignores the call if a load is already running.
            LoadSessionsAsync();
        }

        /// <summary>
        /// Opening clears any old delete status, then shows the lock text at once if the password
        /// is locked.
        /// </summary>
        public void StartDelete()
        {
            SetDeleteOpen(true);
            HubSettingsUi.SetStatus(m_DeleteStatus, string.Empty, StatusTone.Neutral);
            ShowLock();
            m_DeletePassword?.Focus();
        }

        public void CancelDelete()
        {
            SetDeleteOpen(false);
        }

        /// <summary>
        /// Ignored unless the form is open.
        /// </summary>
        public void SubmitDelete()
        {
            if (!m_DeleteOpen)
            {
                return;
            }

            // While locked the open form stays as-is.
            if (!m_Owner.CanSubmit || m_Owner.IsPasswordLocked)
            {
                // Only the password is cleared; the form and its confirm toggle stay as they were.
                HubSettingsUi.Clear(m_DeletePassword);
                RefreshDelete();
                ShowLock();
                return;
            }

            var password = HubSettingsUi.ReadSecret(m_DeletePassword);
            // Repeats the rule that enables the button. When it refuses, nothing is sent and the
            // typed password stays in the field.
            if (!AccountText.CanDelete((m_DeleteConfirm != null) && m_DeleteConfirm.value, password))
            {
                return;
            }

            // The typed password is wiped on every outcome below.
            HubSettingsUi.Clear(m_DeletePassword);
            // Re-evaluates the button now that the password field has been emptied.
            RefreshDelete();
            DeleteAsync(new HubAccountRequest { Op = HubAccountOp.DeleteAccount, Password = password });
        }

        // ---- The panel's seams ----------------------------------------------------------

        // A redraw resets row buttons, so this is a no-op unless the sessions list or the
        // minute bucket moved.
        internal void Render(OnlineState state, DateTime serverNow)
        {
            // Runs on every call, even when the rows are left untouched.
            RefreshDelete();

            var sessions = state.Sessions;
            // Whole minutes since DateTime.MinValue: 12:03:01 and 12:03:59 share a bucket, and
            // 12:04:00 starts a new one. Since m_LastMinute starts at long.MinValue, the first
            // call always redraws.
            var minute = serverNow.Ticks / TimeSpan.TicksPerMinute;
            if (minute == m_LastMinute && SameSessions(sessions))
            {
                return;
            }

            m_LastMinute = minute;
            // The snapshot copies references only, for the identity check in SameSessions.
            m_LastSessions.Clear();
            for (var i = 0; i < sessions.Count; i++)
            {
                m_LastSessions.Add(sessions[i]);
            }

            RenderRows(sessions, serverNow);
        }

        /// <summary>
        /// Caches both flags for RenderRows and RefreshDelete. The row buttons are updated here
        /// too, including those on hidden slots.
        /// </summary>
        internal void RefreshSubmits(bool canSubmit, bool passwordLocked)
        {
            m_CanSubmit = canSubmit;
            m_Locked = passwordLocked;
            HubSettingsUi.SetEnabled(m_PasswordSubmit, canSubmit && !passwordLocked);
            HubSettingsUi.SetEnabled(m_LogoutAll, canSubmit);
            for (var i = 0; i < m_Rows.Count; i++)
            {
                HubSettingsUi.SetEnabled(m_Rows[i].Action, canSubmit);
            }

            RefreshDelete();
        }

        /// <summary>
        /// No-op unless locked. The delete status gets the same text only while its form is open.
        /// </summary>
        internal void ShowLock()
        {
            if (!m_Owner.IsPasswordLocked)
            {
                return;
            }

            var text = m_Owner.LockedText(ErrorContext.Password);
            HubSettingsUi.SetStatus(m_PasswordStatus, text, StatusTone.Error);
            if (m_DeleteOpen)
            {
                HubSettingsUi.SetStatus(m_DeleteStatus, text, StatusTone.Error);
            }
        }

        // Folds the destructive form shut, returning whether it was open.
        internal bool CollapseForm()
        {
            // Closing through SetDeleteOpen also clears the delete password and unticks the
            // confirmation.
            if (!m_DeleteOpen)
            {
                return false;
            }

            SetDeleteOpen(false);
            return true;
        }

        // Wipes what was typed.
        internal void WipeSecrets()
        {
            WipePasswordFields();
            // Also empties the delete password, then re-evaluates the delete button.
            HubSettingsUi.Clear(m_DeletePassword);
            RefreshDelete();
        }

        internal void Reset()
        {
            // Closes the delete form (clearing its inputs) and blanks the password and delete
            // statuses.
            SetDeleteOpen(false);
            WipePasswordFields();
            HubSettingsUi.SetStatus(m_PasswordStatus, string.Empty, StatusTone.Neutral);
            HubSettingsUi.SetStatus(m_DeleteStatus, string.Empty, StatusTone.Neutral);
            // Leave an in-flight load alone; its own status wins when it lands.
            if (!m_SessionsLoading)
            {
                HubSettingsUi.SetStatus(m_SessionsStatus, string.Empty, StatusTone.Neutral);
                UiElements.SetVisible(m_SessionsRetry, false);
            }
        }

        // ---- Server I/O -----------------------------------------------------------------

        internal async Task LoadSessionsAsync()
        {
            // At most one load runs at a time. This method draws no rows itself; the list shown is
            // whatever Render later receives.
            if (m_SessionsLoading)
            {
                return;
            }

            m_SessionsLoading = true;
            UiElements.SetVisible(m_SessionsRetry, false);
            HubSettingsUi.SetStatus(m_SessionsStatus, "Loading your devices…", StatusTone.Info);

            ApiResult result;
            try
            {
                result = await m_Owner.LoadAsync(new HubAccountRequest { Op = HubAccountOp.LoadSessions });
            }
            finally
            {
                // The finally clears the flag even if LoadAsync throws, so Retry still works
                // afterwards; an exception skips the status update below.
                m_SessionsLoading = false;
            }

            if (result.Ok)
            {
                HubSettingsUi.SetStatus(m_SessionsStatus, string.Empty, StatusTone.Neutral);
                return;
            }

            HubSettingsUi.SetStatus(
                m_SessionsStatus,
                "Couldn't load your devices. " + ErrorTexts.Describe(result.Error, ErrorContext.Sessions, m_Owner.ServerNow),
                StatusTone.Error);
            // The retry button appears only after a failed load and is hidden again when the next
            // load starts.
            UiElements.SetVisible(m_SessionsRetry, true);
        }

        private async Task ChangePasswordAsync(HubAccountRequest request)
        {
            // Clears the previous result first; SubmitAsync gets the submit button and the busy
            // label "CHANGING…".
            HubSettingsUi.SetStatus(m_PasswordStatus, string.Empty, StatusTone.Neutral);

            var result = await m_Owner.SubmitAsync(request, m_PasswordSubmit, "CHANGING…");
            if (result.Ok)
            {
                // Every other session was signed out; this game's session survived.
                HubSettingsUi.SetStatus(
                    m_PasswordStatus,
                    "Password changed. Your other devices were signed out.",
                    StatusTone.Ok);
                return;
            }

            HubSettingsUi.SetStatus(
                m_PasswordStatus,
                m_Owner.PasswordErrorText(result.Error, ErrorContext.Password),
                StatusTone.Error);
        }

        /// <summary>
        /// Gets the row's own button, so only that row takes the busy label "SIGNING OUT…".
        /// </summary>
        private async Task RevokeAsync(Guid sessionId, string device, Button button)
        {
            HubSettingsUi.SetStatus(m_SessionsStatus, string.Empty, StatusTone.Neutral);

            var result = await m_Owner.SubmitAsync(
                new HubAccountRequest { Op = HubAccountOp.RevokeSession, SessionId = sessionId },
                button,
                "SIGNING OUT…");
            if (result.Ok)
            {
                HubSettingsUi.SetStatus(m_SessionsStatus, device + " was signed out.", StatusTone.Ok);
                return;
            }

            // `not_found` means it is already gone elsewhere, so it reads as a correction,
            // not an alarm.
            var gone = result.Error.Code == "not_found";
            HubSettingsUi.SetStatus(
                m_SessionsStatus,
                ErrorTexts.Describe(result.Error, ErrorContext.Sessions, m_Owner.ServerNow),
                gone ? StatusTone.Info : StatusTone.Error);
        }

        private async Task SignOutEverywhereAsync()
        {
            // Rechecked because the modal can be accepted after submits have become blocked.
            if (!m_Owner.CanSubmit)
            {
                return;
            }

            HubSettingsUi.SetStatus(m_SessionsStatus, string.Empty, StatusTone.Neutral);

            var result = await m_Owner.SubmitAsync(
                new HubAccountRequest { Op = HubAccountOp.SignOutEverywhere },
                m_LogoutAll,
                "SIGNING OUT…");
            // Success writes nothing here.
            if (!result.Ok)
            {
                HubSettingsUi.SetStatus(
                    m_SessionsStatus,
                    ErrorTexts.Describe(result.Error, ErrorContext.Sessions, m_Owner.ServerNow),
                    StatusTone.Error);
            }
        }

        private async Task DeleteAsync(HubAccountRequest request)
        {
            // On success no status is written here; failures use the owner's password error
            // wording.
            HubSettingsUi.SetStatus(m_DeleteStatus, string.Empty, StatusTone.Neutral);

            var result = await m_Owner.SubmitAsync(request, m_DeleteSubmit, "DELETING…");
            if (!result.Ok)
            {
                HubSettingsUi.SetStatus(
                    m_DeleteStatus,
                    m_Owner.PasswordErrorText(result.Error, ErrorContext.Password),
                    StatusTone.Error);
                // The form may have been closed while the request was pending, and focus goes back
                // only if it is still open.
                if (m_DeleteOpen)
                {
                    m_DeletePassword?.Focus();
                }
            }
        }

        // ---- List -----------------------------------------------------------------------

        private bool SameSessions(IReadOnlyList<SessionInfo> sessions)
        {
            // Compares by reference, element by element. Three sessions with the same three
            // objects in order count as unchanged, while equal data in fresh objects counts as
            // changed.
            if (sessions.Count != m_LastSessions.Count)
            {
                return false;
            }

            for (var i = 0; i < sessions.Count; i++)
            {
                if (!ReferenceEquals(sessions[i], m_LastSessions[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private void RenderRows(IReadOnlyList<SessionInfo> sessions, DateTime serverNow)
        {
            // Build fills m_Models and returns the number of sessions left without a row, which
            // feeds the overflow line.
            var hidden = SessionRows.Build(sessions, serverNow, m_Models);

            // Creates slots only when there are more models than slots; existing slots are reused.
            while (m_Rows.Count < m_Models.Count)
            {
                m_Rows.Add(CreateRow());
            }

            for (var i = 0; i < m_Rows.Count; i++)
            {
                var slot = m_Rows[i];
                // Surplus slots are hidden and given Guid.Empty, so they no longer match any
                // session.
                if (i >= m_Models.Count)
                {
                    UiElements.SetVisible(slot.Root, false);
                    slot.Id = Guid.Empty;
                    continue;
                }

                var model = m_Models[i];
                slot.Id = model.Id;
                slot.Device = model.DeviceName;
                slot.Current = model.Current;
                UiElements.SetText(slot.Title, model.Title);
                UiElements.SetText(slot.Detail, model.Detail);
                slot.Root.EnableInClassList(RowCurrentClass, model.Current);
                // The current device's row shows the badge and hides its sign-out button;
                // RevokeSession refuses that row anyway.
                UiElements.SetVisible(slot.Badge, model.Current);
                UiElements.SetVisible(slot.Action, !model.Current);
                HubSettingsUi.SetEnabled(slot.Action, m_CanSubmit);
                UiElements.SetVisible(slot.Root, true);
            }

            m_VisibleRows = m_Models.Count;
            // With hidden = 2 the label shows SessionRows.MoreText(2) and becomes visible; with 0
            // it is emptied and hidden.
            UiElements.SetText(m_More, hidden > 0 ? SessionRows.MoreText(hidden) : string.Empty);
            UiElements.SetVisible(m_More, hidden > 0);
            // A row added later would paint over the overflow line: move the label to the
            // end instead of recreating it.
            m_More.BringToFront();
        }

        /// <summary>
        /// Each row's tree is the root, then a text wrapper holding title and detail, then the
        /// badge, then the action button.
        /// </summary>
        private Row CreateRow()
        {
            var row = new Row { Root = new VisualElement() };
            row.Root.AddToClassList(RowClass);

            var text = new VisualElement();
            text.AddToClassList(RowTextClass);
            row.Title = HubSettingsUi.PlainLabel(RowTitleClass);
            row.Detail = HubSettingsUi.PlainLabel(RowDetailClass);
            text.Add(row.Title);
            text.Add(row.Detail);
            row.Root.Add(text);

            row.Badge = HubSettingsUi.PlainLabel(RowBadgeClass);
            row.Badge.text = "THIS DEVICE";
            row.Root.Add(row.Badge);

            row.Action = new Button { text = "SIGN OUT" };
            row.Action.AddToClassList("gq-button");
            row.Action.AddToClassList("hub__small-button");
            row.Action.AddToClassList(RowActionClass);
            // The lambda captures the slot and reads row.Id at click time, so a reused slot signs
            // out whichever session it currently shows.
            row.Handler = () => RevokeSession(row.Id);
            row.Action.clicked += row.Handler;
            row.Root.Add(row.Action);

            // New rows are appended after the overflow label until RenderRows moves the label back
            // to the end.
            m_Sessions?.Add(row.Root);
            return row;
        }

        private Row FindRow(Guid sessionId)
        {
            // Checks both bounds, so slots that are hidden but still in the pool are never
            // matched.
            for (var i = 0; i < m_VisibleRows && i < m_Rows.Count; i++)
            {
                if (m_Rows[i].Id == sessionId)
                {
                    return m_Rows[i];
                }
            }

            return null;
        }

        // ---- Delete form ----------------------------------------------------------------

        private void SetDeleteOpen(bool open)
        {
            // Closing empties the password and unticks the toggle without notifying, so
            // OnDeleteToggle does not fire; RefreshDelete below covers it.
            m_DeleteOpen = open;
            if (!open)
            {
                HubSettingsUi.Clear(m_DeletePassword);
                m_DeleteConfirm?.SetValueWithoutNotify(false);
            }

            UiElements.SetVisible(m_DeleteForm, open);
            UiElements.SetVisible(m_DeleteStart, !open);
            RefreshDelete();
        }

        private void RefreshDelete()
        {
            // The button is enabled only when the form is open, submits are allowed, the password
            // is not locked, and AccountText.CanDelete accepts the tick and the password.
            var confirmed = (m_DeleteConfirm != null) && m_DeleteConfirm.value;
            var password = m_DeletePassword != null ? m_DeletePassword.value : null;
            HubSettingsUi.SetEnabled(m_DeleteSubmit, m_DeleteOpen && m_CanSubmit && !m_Locked && AccountText.CanDelete(confirmed, password));
        }

        // The secrets are read (to build a request or show a complaint) and then cleared, on
        // every outcome — so a completed call never leaves a password in the visual tree.
        private void WipePasswordFields()
        {
            HubSettingsUi.Clear(m_PasswordCurrent);
            HubSettingsUi.Clear(m_PasswordNew);
            HubSettingsUi.Clear(m_PasswordRepeat);
        }

        private void OnDeleteInput(ChangeEvent<string> evt)
        {
            RefreshDelete();
        }

        private void OnDeleteToggle(ChangeEvent<bool> evt)
        {
            RefreshDelete();
        }

        /// <summary>
        /// Other keys pass through untouched. Enter is stopped from propagating and submits the
        /// password change.
        /// </summary>
        private void OnPasswordKey(KeyDownEvent evt)
        {
            if (!HubSettingsUi.IsEnter(evt))
            {
                return;
            }

            evt.StopPropagation();
            SubmitPasswordChange();
        }

        /// <summary>
        /// A reusable session row slot. Id is Guid.Empty while unused, and Device and Current are
        /// copied from the model for RevokeSession.
        /// </summary>
        private sealed class Row
        {
            public VisualElement Root;
            public Label Title;
            public Label Detail;
            public Label Badge;
            public Button Action;
            public Action Handler;
            public Guid Id;
            public string Device;
            public bool Current;
        }
    }
}
