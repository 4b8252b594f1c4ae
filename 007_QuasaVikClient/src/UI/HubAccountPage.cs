using System;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Online;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Everything an account control on the online page asks of the page's
    /// owner: which operation to run and with what. <see cref="Wipe"/> drops the
    /// values the request carries once it has been used.
    /// </summary>
    public sealed class HubAccountRequest
    {
        /// <summary>Which operation runs.</summary>
        public HubAccountOp Op;

        /// <summary>
        /// The operation's value: a chosen name, an e-mail address or a code.
        /// It is wiped along with the two below once the request has been used.
        /// </summary>
        public string Value;

        /// <summary>The CURRENT password, for an operation that asks for it.</summary>
        public string Password;

        /// <summary>The NEW password, for an operation that sets one.</summary>
        public string NewPassword;

        /// <summary>The session an operation is about, where it names one.</summary>
        public Guid SessionId;

        /// <summary>The push toggles an operation carries with it.</summary>
        public PresenceSettings Presence;

        /// <summary>Drops the value and both passwords the request carries.</summary>
        public void Wipe()
        {
            Value = null;
            Password = null;
            NewPassword = null;
        }
    }

    /// <summary>
    /// The online page's account section: the username and the e-mail as far as
    /// the server knows them, and a form for changing either.
    /// </summary>
    /// <remarks>
    /// The e-mail address is masked until the player asks to see it, because
    /// whoever walks past may see the screen too. A rename is confirmed in a
    /// dialog first; an e-mail change asks for the password and is finished with
    /// a code sent to the new address.
    ///
    /// The only thing the page holds about the account is the copy the owning
    /// panel loaded from the server.
    /// </remarks>
    public sealed class HubAccountPage : IDisposable
    {
        private const string VerifiedClass = "gq-status--ok";
        private const string UnverifiedClass = "gq-status--error";
        private const string ReplacesCodeHint = "This replaces the verification code we sent earlier.";
        private const string NewCodeNeedsPasswordText = "To get a new code, enter your password again.";
        private readonly HubSettingsPanel m_Owner;
        private readonly Label m_Username;
        private readonly Label m_Email;
        private readonly Label m_Badge;
        private readonly Label m_Created;
        private readonly Label m_SummaryStatus;
        private readonly Label m_RenameHint;
        private readonly Label m_RenameStatus;
        private readonly Label m_CodeText;
        private readonly Label m_EmailStatus;
        private readonly Label m_ReplacesHint;
        private readonly Button m_Reveal;
        private readonly Button m_Retry;
        private readonly Button m_RenameButton;
        private readonly Button m_EmailChange;
        private readonly Button m_VerifySend;
        private readonly Button m_CodeOpen;
        private readonly Button m_EmailSubmit;
        private readonly Button m_EmailCancel;
        private readonly Button m_CodeSubmit;
        private readonly Button m_CodeResend;
        private readonly Button m_CodeCancel;
        private readonly TextField m_RenameField;
        private readonly TextField m_EmailNew;
        private readonly TextField m_EmailPassword;
        private readonly TextField m_CodeField;
        private readonly VisualElement m_EmailForm;
        private readonly VisualElement m_CodeBox;
        private EmailSectionState m_EmailState = EmailSectionState.Summary;
        private EmailCodePurpose m_CodePurpose = EmailCodePurpose.Restart;
        private string m_CodeAddress;
        private bool m_Revealed;
        private bool m_SummaryLoading;

        // Values RenderSummary last wrote, so a tick that repeats the owner's
        // render does not rewrite the summary rows when nothing shown changed.
        private MeResponse m_LastAccount;
        private string m_LastPending;
        private DateTime m_LastDay;
        private bool m_LastRevealed;
        private bool m_Rendered;

        /// <summary>Which piece of the section is showing.</summary>
        public EmailSectionState EmailState { get { return m_EmailState; } }

        /// <summary>What the section is currently serving a code for.</summary>
        public EmailCodePurpose CodePurpose { get { return m_CodePurpose; } }

        /// <summary>
        /// Whether the account's e-mail address is revealed. False by default,
        /// and reset with the page, because the address may be on the screen of
        /// whoever happens to walk past.
        /// </summary>
        public bool EmailRevealed { get { return m_Revealed; } }

        /// <summary>The last request to focus a widget, by name; for tests.</summary>
        public string LastFocusRequest { get; private set; }

        internal HubAccountPage(VisualElement root, HubSettingsPanel owner)
        {
            m_Owner = owner;
            const string context = "HubAccountPage";
            m_Username = UiElements.Require<Label>(root, "hub-account-username", context);
            m_Email = UiElements.Require<Label>(root, "hub-account-email", context);
            m_Badge = UiElements.Require<Label>(root, "hub-account-email-badge", context);
            m_Created = UiElements.Require<Label>(root, "hub-account-created", context);
            m_SummaryStatus = UiElements.Require<Label>(root, "hub-account-summary-status", context);
            m_RenameHint = UiElements.Require<Label>(root, "hub-account-rename-hint", context);
            m_RenameStatus = UiElements.Require<Label>(root, "hub-account-rename-status", context);
            m_CodeText = UiElements.Require<Label>(root, "hub-account-code-text", context);
            m_EmailStatus = UiElements.Require<Label>(root, "hub-account-email-status", context);
            m_Reveal = UiElements.Require<Button>(root, "hub-account-email-reveal", context);
            m_Retry = UiElements.Require<Button>(root, "hub-account-retry", context);
            m_RenameButton = UiElements.Require<Button>(root, "hub-account-rename-button", context);
            m_EmailChange = UiElements.Require<Button>(root, "hub-account-email-change", context);
            m_VerifySend = UiElements.Require<Button>(root, "hub-account-verify-send", context);
            m_CodeOpen = UiElements.Require<Button>(root, "hub-account-code-open", context);
            m_EmailSubmit = UiElements.Require<Button>(root, "hub-account-email-submit", context);
            m_EmailCancel = UiElements.Require<Button>(root, "hub-account-email-cancel", context);
            m_CodeSubmit = UiElements.Require<Button>(root, "hub-account-code-submit", context);
            m_CodeResend = UiElements.Require<Button>(root, "hub-account-code-resend", context);
            m_CodeCancel = UiElements.Require<Button>(root, "hub-account-code-cancel", context);
            m_RenameField = UiElements.Require<TextField>(root, "hub-account-rename-field", context);
            m_EmailNew = UiElements.Require<TextField>(root, "hub-account-email-new", context);
            m_EmailPassword = UiElements.Require<TextField>(root, "hub-account-email-password", context);
            m_CodeField = UiElements.Require<TextField>(root, "hub-account-code-field", context);
            m_EmailForm = UiElements.Require<VisualElement>(root, "hub-account-email-form", context);
            m_CodeBox = UiElements.Require<VisualElement>(root, "hub-account-code-box", context);

            // Account data is plain text end to end; nothing here may be parsed
            // as markup.
            foreach (Label label in new[]
            {
                m_Username, m_Email, m_Badge, m_Created, m_SummaryStatus, m_RenameHint, m_RenameStatus, m_CodeText,
                m_EmailStatus
            })
            {
                if (label != null) label.enableRichText = false;
            }
            if (m_EmailPassword != null) m_EmailPassword.isPasswordField = true;

            // The 'this replaces your code' note, built in code and placed near
            // the top of the change form; it shows only while that form does.
            m_ReplacesHint = HubSettingsUi.PlainLabel("hub-account__hint");
            m_ReplacesHint.text = ReplacesCodeHint;
            // Index 1 puts the note just after the form's first child, and Math.Min keeps the
            // index valid when the form has no children yet, since Insert refuses an index past
            // childCount.
            if (m_EmailForm != null) m_EmailForm.Insert(Math.Min(1, m_EmailForm.childCount), m_ReplacesHint);
            UiElements.SetVisible(m_ReplacesHint, false);

            if (m_Reveal != null) m_Reveal.clicked += ToggleEmailReveal;
            if (m_Retry != null) m_Retry.clicked += RetryLoad;
            if (m_RenameButton != null) m_RenameButton.clicked += SubmitRename;
            if (m_EmailChange != null) m_EmailChange.clicked += StartEmailChange;
            if (m_VerifySend != null) m_VerifySend.clicked += SendVerifyCode;
            if (m_CodeOpen != null) m_CodeOpen.clicked += OpenCode;
            if (m_EmailSubmit != null) m_EmailSubmit.clicked += SubmitEmailChange;
            if (m_EmailCancel != null) m_EmailCancel.clicked += CancelEmailChange;
            if (m_CodeSubmit != null) m_CodeSubmit.clicked += SubmitCode;
            if (m_CodeResend != null) m_CodeResend.clicked += ResendCode;
            if (m_CodeCancel != null) m_CodeCancel.clicked += CancelCode;
            // The key handlers are registered in the trickle-down phase, so Enter reaches the page
            // before the field handles it. StopPropagation then keeps the key from going further.
            m_RenameField?.RegisterCallback<KeyDownEvent>(OnRenameKey, TrickleDown.TrickleDown);
            m_EmailNew?.RegisterCallback<KeyDownEvent>(OnEmailKey, TrickleDown.TrickleDown);
            m_EmailPassword?.RegisterCallback<KeyDownEvent>(OnEmailKey, TrickleDown.TrickleDown);
            m_CodeField?.RegisterCallback<KeyDownEvent>(OnCodeKey, TrickleDown.TrickleDown);

            SetEmailState(EmailSectionState.Summary);
        }

        /// <summary>Drops the page's subscriptions. Called from the owner's Dispose.</summary>
        public void Dispose()
        {
            if (m_Reveal != null) m_Reveal.clicked -= ToggleEmailReveal;
            if (m_Retry != null) m_Retry.clicked -= RetryLoad;
            if (m_RenameButton != null) m_RenameButton.clicked -= SubmitRename;
            if (m_EmailChange != null) m_EmailChange.clicked -= StartEmailChange;
            if (m_VerifySend != null) m_VerifySend.clicked -= SendVerifyCode;
            if (m_CodeOpen != null) m_CodeOpen.clicked -= OpenCode;
            if (m_EmailSubmit != null) m_EmailSubmit.clicked -= SubmitEmailChange;
            if (m_EmailCancel != null) m_EmailCancel.clicked -= CancelEmailChange;
            if (m_CodeSubmit != null) m_CodeSubmit.clicked -= SubmitCode;
            if (m_CodeResend != null) m_CodeResend.clicked -= ResendCode;
            if (m_CodeCancel != null) m_CodeCancel.clicked -= CancelCode;
            m_RenameField?.UnregisterCallback<KeyDownEvent>(OnRenameKey, TrickleDown.TrickleDown);
            m_EmailNew?.UnregisterCallback<KeyDownEvent>(OnEmailKey, TrickleDown.TrickleDown);
            m_EmailPassword?.UnregisterCallback<KeyDownEvent>(OnEmailKey, TrickleDown.TrickleDown);
            m_CodeField?.UnregisterCallback<KeyDownEvent>(OnCodeKey, TrickleDown.TrickleDown);
        }

        /// <summary>Shows or hides the account's e-mail address.</summary>
        public void ToggleEmailReveal()
        {
            // A reveal re-renders at once instead of waiting for the next Render, which would
            // catch the change anyway through m_LastRevealed.
            m_Revealed = !m_Revealed;
            RenderSummary(m_Owner.State, m_Owner.ServerNow);
        }

        /// <summary>Loads the summary again after a failed load.</summary>
        public void RetryLoad()
        {
            LoadSummaryAsync();
        }

        /// <summary>
        /// Submits a new username, but only once nothing in the request would
        /// certainly be refused and only after the player has confirmed: it is
        /// the name everyone knows them by.
        /// </summary>
        public void SubmitRename()
        {
            if (!m_Owner.CanSubmit) return;
            string name = HubSettingsUi.Read(m_RenameField);
            MeResponse account = m_Owner.State?.Account;
            string error = AccountText.CheckRename(name, account?.Username);
            if (error != null)
            {
                HubSettingsUi.SetStatus(m_RenameStatus, error, StatusTone.Error);
                return;
            }
            HubSettingsUi.SetStatus(m_RenameStatus, string.Empty, StatusTone.Neutral);
            // Computed after validation, so the dialog text can tell the player the rename changes
            // only letter case.
            bool caseOnly = AccountText.IsCaseOnlyRename(account?.Username, name);
            m_Owner.Confirm.Show(
                AccountText.RenameConfirmTitle(name),
                AccountText.RenameConfirmText(caseOnly),
                "CHANGE NAME",
                false,
                () => RenameAsync(name));
        }

        /// <summary>Asks for keyboard focus on the rename field; for tests.</summary>
        public void FocusRename()
        {
            Focus(m_RenameField);
        }

        /// <summary>Opens the change form, with nothing filled in.</summary>
        public void StartEmailChange()
        {
            SetEmailState(EmailSectionState.Editing);
            HubSettingsUi.SetStatus(m_EmailStatus, string.Empty, StatusTone.Neutral);
            ShowLock();
            Focus(m_EmailNew);
        }

        /// <summary>Closes the change form. Nothing is sent, and its fields are wiped.</summary>
        public void CancelEmailChange()
        {
            SetEmailState(EmailSectionState.Summary);
        }

        /// <summary>
        /// Submits a new e-mail address. The request asks for a code at that
        /// address; nothing here moves the address itself — that is the
        /// confirming step's job, once the code has arrived and is entered —
        /// and the address already on the account stays there until then.
        /// </summary>
        public void SubmitEmailChange()
        {
            // A refused submit still empties the password field, so the password never stays typed
            // in after a submit attempt. The lock message shows only when the lock is the reason
            // for the refusal.
            if (!m_Owner.CanSubmit || m_Owner.IsPasswordLocked)
            {
                HubSettingsUi.Clear(m_EmailPassword);
                if (m_Owner.IsPasswordLocked)
                    HubSettingsUi.SetStatus(m_EmailStatus, m_Owner.LockedText(ErrorContext.Email), StatusTone.Error);
                return;
            }
            string address = HubSettingsUi.Read(m_EmailNew);
            string password = HubSettingsUi.ReadSecret(m_EmailPassword);
            // The password field is cleared before validation, so even a rejected address means
            // typing the password again.
            HubSettingsUi.Clear(m_EmailPassword);
            string error = AccountText.CheckEmail(address, m_Owner.State?.Account?.Email);
            // The address is checked first, so the password error appears only once the address
            // passes.
            if (error == null && password.Length == 0) error = "Enter your password.";
            if (error != null)
            {
                HubSettingsUi.SetStatus(m_EmailStatus, error, StatusTone.Error);
                // Focus goes to the password only when the address is filled and the password is
                // empty. Any other error sends focus back to the address.
                Focus(password.Length == 0 && address.Length > 0 ? m_EmailPassword : m_EmailNew);
                return;
            }

            // The new address is about to travel in the request and does not
            // need to stay in the field after this submit.
            HubSettingsUi.Clear(m_EmailNew);
            ChangeEmailAsync(address, password);
        }

        /// <summary>
        /// Sends a verification code at the account's CURRENT address. Also the
        /// thing the box's 'send new one' does.
        /// </summary>
        public void SendVerifyCode()
        {
            if (!m_Owner.CanSubmit) return;
            // The clicked button is passed on so that SubmitAsync marks the one the player pressed
            // as busy: resend inside the code box, send on the summary.
            SendVerifyCodeAsync(m_EmailState == EmailSectionState.Code ? m_CodeResend : m_VerifySend);
        }

        /// <summary>Opens the code box; what it asks the code for follows the account state.</summary>
        public void OpenCode()
        {
            MeResponse account = m_Owner.State?.Account;
            string pending = m_Owner.State?.PendingEmailChange;
            if (!string.IsNullOrEmpty(pending))
            {
                m_CodePurpose = EmailCodePurpose.Change;
                m_CodeAddress = pending;
            }
            else if (account != null && !account.EmailVerified)
            {
                m_CodePurpose = EmailCodePurpose.Verify;
                m_CodeAddress = account.Email;
            }
            else
            {
                m_CodePurpose = EmailCodePurpose.Restart;
                m_CodeAddress = null;
            }
            SetEmailState(EmailSectionState.Code);
            HubSettingsUi.SetStatus(m_EmailStatus, string.Empty, StatusTone.Neutral);
            Focus(m_CodeField);
        }

        /// <summary>Submits the code as typed.</summary>
        public void SubmitCode()
        {
            if (!m_Owner.CanSubmit)
            {
                HubSettingsUi.Clear(m_CodeField);
                return;
            }
            string code = HubSettingsUi.Read(m_CodeField);
            // The code is cleared whether or not it is well formed, so a wrong entry is always
            // typed again from scratch.
            HubSettingsUi.Clear(m_CodeField);
            if (!AccountText.IsCode(code))
            {
                HubSettingsUi.SetStatus(m_EmailStatus, "Enter the 6-digit code from the e-mail.", StatusTone.Error);
                Focus(m_CodeField);
                return;
            }
            ConfirmCodeAsync(code);
        }

        /// <summary>
        /// Asks for another code for the purpose the box serves. A restart
        /// purpose on an unverified account with no change waiting means exactly
        /// what the verify button means, and is asked as that; otherwise a new
        /// code for a change needs the current password again.
        /// </summary>
        public void ResendCode()
        {
            MeResponse account = m_Owner.State?.Account;
            // A restart purpose means the box was opened with no change pending and the account
            // already verified. If the account has since turned out to be unverified with nothing
            // pending, a resend is the same as the verify button.
            bool restartingVerify = m_CodePurpose == EmailCodePurpose.Restart
                && account != null
                && !account.EmailVerified
                && string.IsNullOrEmpty(m_Owner.State?.PendingEmailChange);
            if (m_CodePurpose == EmailCodePurpose.Verify || restartingVerify)
            {
                SendVerifyCode();
                return;
            }

            // The pending change reported by the owner is the fallback when the box has no address
            // of its own. With neither, the form opens empty and the focus goes to the address
            // field instead of the password field.
            string address = m_CodeAddress ?? m_Owner.State?.PendingEmailChange;
            SetEmailState(EmailSectionState.Editing);
            // SetEmailState has just emptied this field, and the address is written back without
            // notifying, so no change callbacks fire.
            m_EmailNew?.SetValueWithoutNotify(address ?? string.Empty);
            HubSettingsUi.SetStatus(m_EmailStatus, NewCodeNeedsPasswordText, StatusTone.Info);
            ShowLock();
            Focus(string.IsNullOrEmpty(address) ? m_EmailNew : m_EmailPassword);
        }

        /// <summary>Closes the code box.</summary>
        public void CancelCode()
        {
            SetEmailState(EmailSectionState.Summary);
        }

        /// <summary>
        /// Shows what the server keeps about the account, skipping the work when
        /// nothing shown has changed since the last render.
        /// </summary>
        internal void Render(OnlineState state, DateTime serverNow)
        {
            MeResponse account = state.Account;
            string pending = state.PendingEmailChange;
            DateTime day = serverNow.Date;
            // The account is compared by reference. A reload that replaces the object re-renders
            // even when the values are equal, and an object that was changed in place without
            // being replaced does not. Only the date part of the server time counts, so a render
            // can change at most once a day from time alone.
            if (m_Rendered
                && ReferenceEquals(account, m_LastAccount)
                && string.Equals(pending, m_LastPending)
                && day == m_LastDay
                && m_Revealed == m_LastRevealed)
            {
                return;
            }
            RenderSummary(state, serverNow);
        }

        /// <summary>Enables the account's sendables as the owner allows.</summary>
        internal void RefreshSubmits(bool canSubmit, bool passwordLocked)
        {
            HubSettingsUi.SetEnabled(m_RenameButton, canSubmit);
            HubSettingsUi.SetEnabled(m_VerifySend, canSubmit);
            HubSettingsUi.SetEnabled(m_EmailSubmit, canSubmit && !passwordLocked);
            HubSettingsUi.SetEnabled(m_CodeSubmit, canSubmit);
            HubSettingsUi.SetEnabled(m_CodeResend, canSubmit);
        }

        /// <summary>
        /// Says the password lock is on while this form is open, instead of
        /// letting the next submit be the first thing to say so.
        /// </summary>
        internal void ShowLock()
        {
            if (m_EmailState == EmailSectionState.Editing && m_Owner.IsPasswordLocked)
                HubSettingsUi.SetStatus(m_EmailStatus, m_Owner.LockedText(ErrorContext.Email), StatusTone.Error);
        }

        /// <summary>
        /// Collapses an open change form or code box, so a panel that closes
        /// with it does not reopen at the same place. Its fields are wiped.
        /// </summary>
        /// <returns>Whether a form was open.</returns>
        internal bool CollapseForm()
        {
            // When nothing is open, the method returns false and wipes no fields.
            if (m_EmailState == EmailSectionState.Summary) return false;
            SetEmailState(EmailSectionState.Summary);
            return true;
        }

        /// <summary>Clears what the account section has taken in; called when the session ends.</summary>
        internal void WipeSecrets()
        {
            HubSettingsUi.Clear(m_EmailPassword);
            HubSettingsUi.Clear(m_CodeField);
            HubSettingsUi.Clear(m_EmailNew);
        }

        /// <summary>Puts the page back where the panel found it before the next sign-in.</summary>
        internal void Reset()
        {
            SetEmailState(EmailSectionState.Summary);
            HubSettingsUi.Clear(m_RenameField);
            HubSettingsUi.SetStatus(m_RenameStatus, string.Empty, StatusTone.Neutral);
            HubSettingsUi.SetStatus(m_EmailStatus, string.Empty, StatusTone.Neutral);
            // While a load is running, its 'Loading' status and the hidden retry button are left
            // as they are. The load itself settles them when it finishes.
            if (!m_SummaryLoading)
            {
                HubSettingsUi.SetStatus(m_SummaryStatus, string.Empty, StatusTone.Neutral);
                UiElements.SetVisible(m_Retry, false);
            }
            // The reveal is turned off before RenderSummary, so the next player sees the address
            // masked.
            m_Revealed = false;
            LastFocusRequest = null;
            RenderSummary(m_Owner.State, m_Owner.ServerNow);
        }

        /// <summary>Loads the parts of the account the server does not send at sign-in.</summary>
        internal async Task LoadSummaryAsync()
        {
            // A second call made while a load is running returns at once and does nothing, so
            // retry clicks cannot stack requests.
            if (m_SummaryLoading) return;
            m_SummaryLoading = true;
            UiElements.SetVisible(m_Retry, false);
            HubSettingsUi.SetStatus(m_SummaryStatus, "Loading your account…", StatusTone.Info);
            ApiResult result;
            try
            {
                result = await m_Owner.LoadAsync(new HubAccountRequest { Op = HubAccountOp.LoadAccount });
            }
            finally
            {
                // The flag is cleared in finally so that a load that throws still permits a later
                // retry. The exception itself still propagates.
                m_SummaryLoading = false;
            }
            if (result.Ok)
            {
                HubSettingsUi.SetStatus(m_SummaryStatus, string.Empty, StatusTone.Neutral);
                return;
            }
            HubSettingsUi.SetStatus(
                m_SummaryStatus,
                "Couldn't load your account. " + ErrorTexts.Describe(result.Error, ErrorContext.General, m_Owner.ServerNow),
                StatusTone.Error);
            UiElements.SetVisible(m_Retry, true);
        }

        private async Task RenameAsync(string name)
        {
            // Checked again after the dialog, because whether submitting is allowed may have
            // changed while the confirmation was open.
            if (!m_Owner.CanSubmit) return;
            ApiResult result = await m_Owner.SubmitAsync(
                new HubAccountRequest { Op = HubAccountOp.Rename, Value = name }, m_RenameButton, "CHANGING…");
            if (result.Ok)
            {
                HubSettingsUi.Clear(m_RenameField);
                MeResponse account = m_Owner.State?.Account;
                HubSettingsUi.SetStatus(
                    m_RenameStatus,
                    AccountText.RenameDoneText(name, account?.UsernameChangeAvailableAt, m_Owner.ServerNow),
                    StatusTone.Ok);
                return;
            }
            HubSettingsUi.SetStatus(m_RenameStatus, ErrorTexts.Describe(result.Error, ErrorContext.Rename, m_Owner.ServerNow), StatusTone.Error);
            // Only errors about the name itself put the focus back on the field. Other failures
            // leave it where it is.
            if (result.Error.Code == "invalid_username" || result.Error.Code == "username_taken")
                Focus(m_RenameField);
        }

        private async Task ChangeEmailAsync(string address, string password)
        {
            HubSettingsUi.SetStatus(m_EmailStatus, string.Empty, StatusTone.Neutral);
            var request = new HubAccountRequest { Op = HubAccountOp.ChangeEmail, Value = address, Password = password };
            // Drops the method's own copy of the password as soon as the request holds it. The
            // request itself is what SubmitAsync receives.
            password = null;
            ApiResult result = await m_Owner.SubmitAsync(request, m_EmailSubmit, "SENDING…");
            if (result.Ok)
            {
                m_CodePurpose = EmailCodePurpose.Change;
                m_CodeAddress = address;
                // The code box opens only while the owner's panel is open. If it has closed in the
                // meantime, only the status is set.
                if (m_Owner.IsOpen)
                {
                    SetEmailState(EmailSectionState.Code);
                    Focus(m_CodeField);
                }
                HubSettingsUi.SetStatus(m_EmailStatus, "If that address can receive mail, a code is on its way to it.", StatusTone.Ok);
                return;
            }
            HubSettingsUi.SetStatus(m_EmailStatus, m_Owner.PasswordErrorText(result.Error, ErrorContext.Email), StatusTone.Error);
            string code = result.Error.Code;
            // Only password-related failures move the focus to the password field, which has
            // already been emptied.
            if (code == "step_up_required" || code == "invalid_credentials")
                Focus(m_EmailPassword);
        }

        private async Task SendVerifyCodeAsync(Button button)
        {
            HubSettingsUi.SetStatus(m_EmailStatus, string.Empty, StatusTone.Neutral);
            ApiResult result = await m_Owner.SubmitAsync(
                new HubAccountRequest { Op = HubAccountOp.SendVerifyCode }, button, "SENDING…");
            if (!result.Ok)
            {
                HubSettingsUi.SetStatus(
                    m_EmailStatus,
                    ErrorTexts.Describe(result.Error, ErrorContext.CodeSend, m_Owner.ServerNow),
                    StatusTone.Error);
                return;
            }
            string address = m_Owner.State?.Account?.Email;
            m_CodePurpose = EmailCodePurpose.Verify;
            m_CodeAddress = address;
            if (m_Owner.IsOpen)
            {
                SetEmailState(EmailSectionState.Code);
                Focus(m_CodeField);
            }
            HubSettingsUi.SetStatus(m_EmailStatus, AccountText.VerifyCodeSentText(address), StatusTone.Ok);
        }

        private async Task ConfirmCodeAsync(string code)
        {
            HubSettingsUi.SetStatus(m_EmailStatus, string.Empty, StatusTone.Neutral);
            // The purpose and address are captured before the await. A state change or a reopened
            // box during the request could rewrite the fields, and the confirmation message has to
            // describe the code that was actually sent.
            EmailCodePurpose purpose = m_CodePurpose;
            string address = m_CodeAddress;
            // Read before the submit, so the comparison after it can tell whether confirming the
            // code moved the stored address.
            string emailBefore = m_Owner.State?.Account?.Email;
            var request = new HubAccountRequest { Op = HubAccountOp.ConfirmCode, Value = code };
            code = null;
            ApiResult result = await m_Owner.SubmitAsync(request, m_CodeSubmit, "CONFIRMING…");
            if (!result.Ok)
            {
                HubSettingsUi.SetStatus(m_EmailStatus, ErrorTexts.Describe(result.Error, ErrorContext.CodeConfirm, m_Owner.ServerNow), StatusTone.Error);
                Focus(m_CodeField);
                return;
            }

            // A code entered without a known purpose may still have confirmed
            // a change: when the stored address is now a different one, say that
            // the address changed rather than that it was verified.
            string emailAfter = m_Owner.State?.Account?.Email;
            // The comparison ignores case, so a stored address that differs only in letter case is
            // not reported as a change.
            if (purpose == EmailCodePurpose.Restart
                && !string.IsNullOrEmpty(emailAfter)
                && !string.Equals(emailAfter, emailBefore, StringComparison.OrdinalIgnoreCase))
            {
                purpose = EmailCodePurpose.Change;
                address = emailAfter;
            }

            // The box collapses only if it is still showing. If the player has already moved to
            // another part of the section, that state is left alone.
            if (m_EmailState == EmailSectionState.Code) SetEmailState(EmailSectionState.Summary);
            HubSettingsUi.SetStatus(
                m_EmailStatus,
                purpose == EmailCodePurpose.Change && !string.IsNullOrEmpty(address)
                    ? "Your e-mail address is now " + address + "."
                    : "E-mail verified. You can now add friends and invite them to your party.",
                StatusTone.Ok);
        }

        private void RenderSummary(OnlineState state, DateTime serverNow)
        {
            MeResponse account = state?.Account;
            string pending = state?.PendingEmailChange;
            // A null state is recorded as not rendered, so the next Render with a real state
            // always draws instead of matching the empty values stored here.
            m_Rendered = state != null;
            m_LastAccount = account;
            m_LastPending = pending;
            m_LastDay = serverNow.Date;
            m_LastRevealed = m_Revealed;
            UiElements.SetText(m_Username, account?.Username ?? string.Empty);

            string email = account?.Email;
            UiElements.SetText(m_Email, m_Revealed ? (email ?? string.Empty) : AccountText.MaskEmail(email));
            if (m_Reveal != null) m_Reveal.text = m_Revealed ? "HIDE" : "SHOW";

            bool known = account != null;
            bool verified = known && account.EmailVerified;
            UiElements.SetText(m_Badge, known ? AccountText.BadgeText(verified) : string.Empty);
            m_Badge?.EnableInClassList(VerifiedClass, known && verified);
            m_Badge?.EnableInClassList(UnverifiedClass, known && !verified);

            UiElements.SetText(m_Created, known ? AccountText.MemberSince(account.CreatedAt) : string.Empty);
            UiElements.SetText(m_RenameHint, AccountText.RenameHint(account, serverNow));

            RenderEmailSection();
        }

        private void RenderEmailSection()
        {
            MeResponse account = m_LastAccount;
            // With no account loaded, the section is treated as verified, so neither the verify
            // button nor the 'replaces your code' note shows for an account that has not loaded.
            bool verified = account == null || account.EmailVerified;
            EmailButtonState buttons = AccountText.EmailButtons(verified, m_LastPending);
            bool summary = m_EmailState == EmailSectionState.Summary;

            UiElements.SetVisible(m_EmailChange, summary);
            UiElements.SetVisible(m_VerifySend, summary && account != null && buttons.ShowVerifySend);
            UiElements.SetVisible(m_CodeOpen, summary);
            if (m_CodeOpen != null && m_CodeOpen.text != buttons.CodeOpenText) m_CodeOpen.text = buttons.CodeOpenText;
            UiElements.SetVisible(m_ReplacesHint, m_EmailState == EmailSectionState.Editing && !verified);
            UiElements.SetText(m_CodeText, AccountText.CodeText(m_CodePurpose, m_CodeAddress));
        }

        /// <summary>
        /// Moves between the summary and the two forms, wiping the fields of
        /// whichever form is being left.
        /// </summary>
        private void SetEmailState(EmailSectionState state)
        {
            // The code field is wiped on every state other than Code, and the address and password
            // fields on every state other than Editing. Every move therefore clears whatever the
            // form being left holds, and re-entering the same state keeps that form's fields.
            if (state != EmailSectionState.Code) HubSettingsUi.Clear(m_CodeField);
            if (state != EmailSectionState.Editing)
            {
                HubSettingsUi.Clear(m_EmailPassword);
                HubSettingsUi.Clear(m_EmailNew);
            }
            m_EmailState = state;
            UiElements.SetVisible(m_EmailForm, state == EmailSectionState.Editing);
            UiElements.SetVisible(m_CodeBox, state == EmailSectionState.Code);
            RenderEmailSection();
        }

        private void Focus(TextField field)
        {
            LastFocusRequest = field?.name;
            if (field != null) field.Focus();
        }

        private void OnRenameKey(KeyDownEvent evt)
        {
            if (!HubSettingsUi.IsEnter(evt)) return;
            evt.StopPropagation();
            SubmitRename();
        }

        private void OnEmailKey(KeyDownEvent evt)
        {
            if (!HubSettingsUi.IsEnter(evt)) return;
            evt.StopPropagation();
            SubmitEmailChange();
        }

        private void OnCodeKey(KeyDownEvent evt)
        {
            if (!HubSettingsUi.IsEnter(evt)) return;
            evt.StopPropagation();
            SubmitCode();
        }
    }
}
