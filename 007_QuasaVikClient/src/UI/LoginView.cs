/*
 * Drives the account screen's four panels from the state of the shared OnlineSession. Refresh
 * decides through ShouldShow whether the screen is up and which panel is visible, posts sign-out
 * reasons and the restoring notice, and re-enables the controls once a request has finished.
 * Clicks and the Enter key reach the submit handlers, which validate the form and pass one request
 * at a time to SubmitAsync. Their callbacks write the status line and set m_Tab, m_ForgotCodeSent
 * or the static s_VerifyRequested, which the next Refresh turns into visible panels. OnBind must
 * run first, and OnUnbind detaches the handlers and drops the element references.
 */
using System;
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
    /// The account screen: sign-in, register, the forgot-password flow and the e-mail
    /// verification, on one page with a tab bar.
    /// </summary>
    /// <remarks>
    /// Every request goes through <see cref="OnlineSession"/>, which owns the tokens -
    /// this view never keeps its own, and never caches an error message: it shows what
    /// the session reported for the call it just made.
    /// </remarks>
    public sealed class LoginView : UiDocumentView
    {
        /// <summary>
        /// Category passed to GqLog for this view's log lines.
        /// </summary>
        private const string LogCategory = "UI";

        /// <summary>
        /// Status-line classes: SetStatus switches on at most one of the two, and neither when the
        /// text is empty.
        /// </summary>
        private const string StatusErrorClass = "gq-status--error";
        private const string StatusInfoClass = "gq-status--info";
        /// <summary>
        /// Marks the tab button of the shown panel; while the verify panel is up no button carries
        /// it, because that panel has no button.
        /// </summary>
        private const string TabActiveClass = "login-tab--active";

        /// <summary>The class the login card plays its arrival under.</summary>
        public const string CardEnterClass = "login__card--enter";

        /// <summary>The class the visible tab body plays its arrival under.</summary>
        public const string PanelEnterClass = "login__panel--enter";

        /// <summary>
        /// Only Login, Register and Forgot have tab buttons; VerifyCode is reached only through the
        /// verify-only state that Refresh computes.
        /// </summary>
        private enum Tab : byte
        {
            Login,
            Register,
            Forgot,
            VerifyCode,
        }

        // ------------------------------------------------------------------ state

        private Button m_LoginTab;
        private Button m_RegisterTab;
        private Button m_ForgotTab;
        private VisualElement m_Tabs;

        private VisualElement m_LoginPanel;
        private VisualElement m_RegisterPanel;
        private VisualElement m_ForgotPanel;
        private VisualElement m_VerifyPanel;

        private TextField m_LoginUsername;
        private TextField m_LoginPassword;
        private Button m_LoginSubmit;

        private TextField m_RegisterUsername;
        private TextField m_RegisterEmail;
        private TextField m_RegisterPassword;
        private Button m_RegisterSubmit;

        private TextField m_ForgotEmail;
        private Button m_ForgotSend;
        private VisualElement m_ForgotResetBox;
        private TextField m_ForgotCode;
        private TextField m_ForgotPassword;
        private Button m_ForgotReset;

        private TextField m_VerifyCode;
        private Button m_VerifySubmit;
        private Button m_VerifyLater;
        private Button m_VerifyResend;

        private Button m_QuitButton;
        private Label m_StatusLabel;
        private VisualElement m_Card;

        /// <summary>
        /// The tab the player picked; Refresh shows it on its next pass unless the verify-only
        /// state overrides it.
        /// </summary>
        private Tab m_Tab;
        /// <summary>
        /// Last panel actually shown. 255 matches no Tab value, so the first ShowTab after a bind
        /// always applies visibility and plays the panel animation instead of taking its early
        /// return.
        /// </summary>
        private Tab m_ShownTab = (Tab)255;
        /// <summary>
        /// True while SubmitAsync has a request in flight; it drops a second submit, blocks tab
        /// switching and the Enter key, and makes IsInteractable false.
        /// </summary>
        private bool m_Busy;
        /// <summary>
        /// Last enabled state pushed to the controls, so Refresh calls SetInteractable only when
        /// the state changes.
        /// </summary>
        private bool m_LastInteractable = true;
        /// <summary>
        /// Whether SetHidden last hid Root, so the status clearing and the card animation run only
        /// on a real change.
        /// </summary>
        private bool m_Hidden;
        /// <summary>
        /// True while the status line holds the restoring notice that Refresh posted itself, so
        /// exactly that notice can be cleared once the session leaves SigningIn.
        /// </summary>
        private bool m_ShowingSigningIn;
        /// <summary>
        /// Set once a reset code was sent. OnUnbind does not reset it, so the reset box stays
        /// visible across rebinds, and it switches Enter on the Forgot tab from sending to
        /// resetting.
        /// </summary>
        private bool m_ForgotCodeSent;

        /// <summary>The account prompt already described for this sign-out.</summary>
        private SignOutInfo m_SignOutShown;

        /// <summary>
        /// True after the account screen has taken the player to the code entry - set
        /// when an account is created.
        /// </summary>
        private static bool s_VerifyRequested;

        /// <summary>
        /// Runs at Unity's subsystem registration step, before a scene loads, so the flag starts
        /// false in each play session even when statics are not reloaded between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_VerifyRequested = false;
        }

        // ----------------------------------------------------------- UiDocumentView

        /// <inheritdoc />
        protected override void OnBind(VisualElement root)
        {
            m_Tabs = UiElements.Require<VisualElement>(root, "login-tabs", nameof(LoginView));
            m_LoginTab = UiElements.Require<Button>(root, "login-tab-button", nameof(LoginView));
            m_RegisterTab = UiElements.Require<Button>(root, "register-tab-button", nameof(LoginView));
            m_ForgotTab = UiElements.Require<Button>(root, "forgot-tab-button", nameof(LoginView));

            m_LoginPanel = UiElements.Require<VisualElement>(root, "login-panel", nameof(LoginView));
            m_RegisterPanel = UiElements.Require<VisualElement>(root, "register-panel", nameof(LoginView));
            m_ForgotPanel = UiElements.Require<VisualElement>(root, "forgot-panel", nameof(LoginView));
            m_VerifyPanel = UiElements.Require<VisualElement>(root, "verify-panel", nameof(LoginView));

            m_LoginUsername = UiElements.Require<TextField>(root, "login-username-field", nameof(LoginView));
            m_LoginPassword = UiElements.Require<TextField>(root, "login-password-field", nameof(LoginView));
            m_LoginSubmit = UiElements.Require<Button>(root, "login-submit-button", nameof(LoginView));

            m_RegisterUsername = UiElements.Require<TextField>(root, "register-username-field", nameof(LoginView));
            m_RegisterEmail = UiElements.Require<TextField>(root, "register-email-field", nameof(LoginView));
            m_RegisterPassword = UiElements.Require<TextField>(root, "register-password-field", nameof(LoginView));
            m_RegisterSubmit = UiElements.Require<Button>(root, "register-submit-button", nameof(LoginView));

            m_ForgotEmail = UiElements.Require<TextField>(root, "forgot-email-field", nameof(LoginView));
            m_ForgotSend = UiElements.Require<Button>(root, "forgot-send-button", nameof(LoginView));
            m_ForgotResetBox = UiElements.Require<VisualElement>(root, "forgot-reset-box", nameof(LoginView));
            m_ForgotCode = UiElements.Require<TextField>(root, "forgot-code-field", nameof(LoginView));
            m_ForgotPassword = UiElements.Require<TextField>(root, "forgot-password-field", nameof(LoginView));
            m_ForgotReset = UiElements.Require<Button>(root, "forgot-reset-button", nameof(LoginView));

            m_VerifyCode = UiElements.Require<TextField>(root, "verify-code-field", nameof(LoginView));
            m_VerifySubmit = UiElements.Require<Button>(root, "verify-submit-button", nameof(LoginView));
            m_VerifyLater = UiElements.Require<Button>(root, "verify-later-button", nameof(LoginView));
            m_VerifyResend = UiElements.Require<Button>(root, "verify-resend-button", nameof(LoginView));

            m_QuitButton = UiElements.Require<Button>(root, "login-quit-button", nameof(LoginView));
            m_StatusLabel = UiElements.Require<Label>(root, "login-status-label", nameof(LoginView));
            m_Card = UiElements.Require<VisualElement>(root, "login-card", nameof(LoginView));

            if (m_LoginPassword != null)
            {
                // Masks the three password fields; the submit handlers still read their values
                // exactly as typed, without trimming.
                m_LoginPassword.isPasswordField = true;
            }

            if (m_RegisterPassword != null)
            {
                m_RegisterPassword.isPasswordField = true;
            }

            if (m_ForgotPassword != null)
            {
                m_ForgotPassword.isPasswordField = true;
            }

            if (m_StatusLabel != null)
            {
                // The status line carries sign-out and error messages; with rich text off, any
                // markup-like characters in them are shown as plain text rather than parsed.
                m_StatusLabel.enableRichText = false;
            }

            // The handlers are method groups, so the matching Unregister calls in OnUnbind remove
            // the same delegates.
            Register(m_LoginTab, OnLoginTab);
            Register(m_RegisterTab, OnRegisterTab);
            Register(m_ForgotTab, OnForgotTab);
            Register(m_LoginSubmit, OnLoginSubmit);
            Register(m_RegisterSubmit, OnRegisterSubmit);
            Register(m_ForgotSend, OnForgotSend);
            Register(m_ForgotReset, OnForgotReset);
            Register(m_VerifySubmit, OnVerifySubmit);
            Register(m_VerifyLater, OnVerifyLater);
            Register(m_VerifyResend, OnVerifyResend);
            Register(m_QuitButton, OnQuitClicked);

            // Enter anywhere on the page runs the tab's default action - the same as
            // clicking its button. Skipped on a button, since each button already holds
            // its own Enter key and would otherwise fire twice.
            root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);

            // Prepares a fresh bind. The sentinel forces the next ShowTab to apply, and storing
            // the opposite of the current interactable state forces the first Refresh to push
            // SetInteractable onto the new elements.
            m_ShownTab = (Tab)255;
            m_LastInteractable = !IsInteractable();
            m_Hidden = false;
            // The reset box follows m_ForgotCodeSent, which outlives an unbind, so a sent code
            // keeps its entry fields after the page is rebuilt.
            UiElements.SetVisible(m_ForgotResetBox, m_ForgotCodeSent);
            SetStatus(string.Empty, false);
            // The card's arrival plays on every bind; SetHidden replays it only when the screen
            // comes back from hidden.
            MainMenuView.PlayEnter(m_Card, CardEnterClass);
        }

        /// <inheritdoc />
        protected override void OnUnbind()
        {
            // Detaches every click handler and the Enter listener before the references are
            // dropped. Form state such as m_Tab and m_ForgotCodeSent is kept for the next bind.
            Unregister(m_LoginTab, OnLoginTab);
            Unregister(m_RegisterTab, OnRegisterTab);
            Unregister(m_ForgotTab, OnForgotTab);
            Unregister(m_LoginSubmit, OnLoginSubmit);
            Unregister(m_RegisterSubmit, OnRegisterSubmit);
            Unregister(m_ForgotSend, OnForgotSend);
            Unregister(m_ForgotReset, OnForgotReset);
            Unregister(m_VerifySubmit, OnVerifySubmit);
            Unregister(m_VerifyLater, OnVerifyLater);
            Unregister(m_VerifyResend, OnVerifyResend);
            Unregister(m_QuitButton, OnQuitClicked);
            // Passes the same handler and TrickleDown phase used in OnBind, which removal needs in
            // order to find the callback.
            Root?.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);

            m_Tabs = null;

            m_LoginTab = m_RegisterTab = m_ForgotTab = null;
            m_LoginPanel = m_RegisterPanel = m_ForgotPanel = m_VerifyPanel = null;
            m_LoginUsername = m_LoginPassword = null;
            m_RegisterUsername = m_RegisterEmail = m_RegisterPassword = null;
            m_ForgotEmail = m_ForgotCode = m_ForgotPassword = null;
            m_VerifyCode = null;
            m_LoginSubmit = m_RegisterSubmit = m_ForgotSend = m_ForgotReset =
                m_VerifySubmit = m_VerifyLater = m_VerifyResend = m_QuitButton = null;
            m_ForgotResetBox = null;
            m_StatusLabel = null;
            m_Card = null;
        }

        /// <inheritdoc />
        protected override void Refresh()
        {
            // A missing or inactive session counts as signed out with no account, which ShouldShow
            // turns into hiding the screen.
            OnlineSession session = OnlineSession.Instance;
            bool active = session != null && session.IsActive;
            OnlineSessionState status = active ? session.Status : OnlineSessionState.SignedOut;
            MeResponse account = active ? session.State?.Account : null;

            // Verified out of band - the registration screen is skipped.
            if (account != null && account.EmailVerified)
            {
                s_VerifyRequested = false;
            }

            // Example: an active session with status Hub, s_VerifyRequested true and the e-mail
            // unverified gives shown true and verifyOnly true. The same session with the flag
            // false gives shown false, and the player carries on.
            bool shown = ShouldShow(active, status, s_VerifyRequested,
                account != null && account.EmailVerified, out bool verifyOnly);
            SetHidden(!shown);
            if (!shown)
            {
                // Forgetting the shown sign-out and the restoring notice means each is posted
                // afresh the next time the screen appears.
                m_SignOutShown = null;
                m_ShowingSigningIn = false;
                return;
            }

            // While a sign-in is still unverified the only place to go is the code.
            ShowTab(verifyOnly ? Tab.VerifyCode : m_Tab == Tab.VerifyCode ? Tab.Login : m_Tab);
            // The tab bar hides in the verify-only state so tabs can't lead away from the code
            // panel; m_Tab is left as it was and takes effect again once that state ends.
            UiElements.SetVisible(m_Tabs, !verifyOnly);

            // By this point shown is true, which requires an active session, so session is
            // non-null here.
            SignOutInfo signOut = status == OnlineSessionState.SignedOut ? session.SignedOutInfo : null;
            // Compared with the info posted last, so each sign-out is described once and a later
            // message, such as a validation error, isn't overwritten on the next Refresh.
            if (signOut != null && !string.IsNullOrEmpty(signOut.Reason)
                && signOut != m_SignOutShown)
            {
                m_SignOutShown = signOut;
                SetStatus(SignedOutText(signOut), SignedOutIsError(signOut));
            }

            bool signingIn = status == OnlineSessionState.SigningIn;
            // Posted only when the session is signing in on its own; during this view's own
            // request m_Busy is set and the busy text is already on the line.
            if (signingIn && !m_Busy && !m_ShowingSigningIn)
            {
                m_ShowingSigningIn = true;
                SetStatus("Signing in...", false);
            }
            else if (!signingIn && m_ShowingSigningIn)
            {
                m_ShowingSigningIn = false;
                // When the session leaves SigningIn for SignedOut, the line is kept, so a sign-out
                // reason posted above or a request's failure message stays visible.
                if (!m_Busy && status != OnlineSessionState.SignedOut)
                {
                    SetStatus(string.Empty, false);
                }
            }

            // Disabled while offline and while the session is restoring - the player
            // never retypes a form the network is about to accept on its own.
            bool interactable = IsInteractable();
            // Only changes are pushed. SubmitAsync leaves m_LastInteractable false when it
            // finishes, so this step re-enables the controls once the session is idle again.
            if (interactable != m_LastInteractable)
            {
                m_LastInteractable = interactable;
                SetInteractable(interactable);
            }
        }

        // ------------------------------------------------- user-visible strings

        /// <summary>
        /// Whether the login screen is on top, and which phase it is showing.
        /// </summary>
        public static bool ShouldShow(bool active, OnlineSessionState status,
            bool verifyRequested, bool emailVerified, out bool verifyOnly)
        {
            // verifyOnly stays false on every path except the last.
            verifyOnly = false;
            // Example: a Hub session with no verification requested returns false, and so does any
            // status other than SignedOut, SigningIn or Hub.
            if (!active)
            {
                return false;
            }

            if (status == OnlineSessionState.SignedOut)
            {
                return true;
            }

            // Signing back in.
            if (status == OnlineSessionState.SigningIn)
            {
                return true;
            }

            // Signed in but unverified only stays on the code screen once the player
            // asked for it. A sign-in that never chose verification carries on.
            verifyOnly = status == OnlineSessionState.Hub && verifyRequested && !emailVerified;
            return verifyOnly;
        }

        /// <summary>
        /// The message for a sign-out with no structured report attached, kept for
        /// callers that only have the reason.
        /// </summary>
        public static string SignedOutText(string reason)
            => string.IsNullOrEmpty(reason) ? string.Empty : SignedOutText(new SignOutInfo(reason, null, null));

        /// <summary>
        /// How a forced sign-out is described to the player, from its reason code and
        /// whatever information the server sent with it.
        /// </summary>
        public static string SignedOutText(SignOutInfo info, TimeZoneInfo zone = null)
        {
            // info?.Reason is null for a null info, so a missing report lands in case null and
            // yields an empty message.
            switch (info?.Reason)
            {
                case "banned":
                    // The dated sentence says what the plain one does, so an unparseable
                    // date never costs the player the fact that the account is banned.
                    return info.BannedUntil is DateTime until
                        ? $"This account has been banned. The ban ends on {AccountText.DateTimeText(until, zone)}."
                        : "This account has been banned.";

                case "account_deleted":
                    // Without a date the fallback sentence is used. A report built only from a
                    // reason string has both dates null, so it always gets the undated wording
                    // here and for "banned".
                    return info.DeletionEffectiveAt is DateTime deleted
                        ? $"Your account will be deleted on {AccountText.DateText(deleted, zone)}. "
                          + "Sign in before then to keep it."
                        : "Your account is scheduled for deletion. Signing in within 7 days keeps it.";

                case "session_revoked":
                    return "You were signed out. Please sign in again.";

                case "revoked":
                    return "This device was signed out from your account settings on another device.";

                case "logout_all":
                    return "You were signed out on every device, including this one. If "
                         + "that wasn't you, sign in and change your password.";

                case "password_changed":
                    return "Your password was changed on another device, so you were signed "
                         + "out here. If that wasn't you, use Forgot password.";

                case "password_reset":
                    return "Your password was reset, so every device was signed out. Sign in "
                         + "with your new password.";

                case "refresh_reuse":
                    return "For your safety you were signed out: this sign-in was used from "
                         + "two places. If this happens again, change your password.";

                case "admin":
                    return "You were signed out by the QuasaVik team.";

                case "session_expired":
                    return "Your session expired. Please sign in again.";

                // A type pattern never matches null, so this arm catches only the empty string,
                // and null needs its own case below.
                case string reason when string.IsNullOrEmpty(reason):
                    return string.Empty;

                case null:
                    return string.Empty;

                // Any other non-empty reason gets the generic sentence, so a reason code not
                // listed here still shows a message.
                default:
                    return "You were signed out.";
            }
        }

        /// <summary>
        /// Whether a sign-out should be shown as an error or as information - both are
        /// legible, only the colour differs.
        /// </summary>
        public static bool SignedOutIsError(SignOutInfo info) => info != null
            && SignOutReasons.IsWarning(info.Reason);

        /// <summary>
        /// The message for a failure that carried no report of its own - kept for
        /// callers that only have the code.
        /// </summary>
        public static string ErrorText(string code) => ErrorTexts.Describe(
            new ApiError(0, code, 0, null), ErrorContext.General, DateTime.UtcNow);

        // ------------------------------------------------------------- interaction

        private bool IsInteractable()
        {
            // False while this view has a request in flight, with no active session, and while the
            // session is signing in. Refresh compares the result with m_LastInteractable.
            OnlineSession session = OnlineSession.Instance;
            return !m_Busy
                && session != null
                && session.IsActive
                && session.Status != OnlineSessionState.SigningIn;
        }

        /// <summary>
        /// Applies a panel change: exactly one panel is made visible, the matching tab button is
        /// marked, and the new panel's arrival animation plays.
        /// </summary>
        private void ShowTab(Tab tab)
        {
            // Refresh calls this on every pass; the early return keeps the animation from
            // replaying when nothing changed.
            if (tab == m_ShownTab)
            {
                return;
            }

            m_ShownTab = tab;
            UiElements.SetVisible(m_LoginPanel, tab == Tab.Login);
            UiElements.SetVisible(m_RegisterPanel, tab == Tab.Register);
            UiElements.SetVisible(m_ForgotPanel, tab == Tab.Forgot);
            UiElements.SetVisible(m_VerifyPanel, tab == Tab.VerifyCode);

            // No tab button exists for VerifyCode, so in that state none is marked active.
            m_LoginTab?.EnableInClassList(TabActiveClass, tab == Tab.Login);
            m_RegisterTab?.EnableInClassList(TabActiveClass, tab == Tab.Register);
            m_ForgotTab?.EnableInClassList(TabActiveClass, tab == Tab.Forgot);

            MainMenuView.PlayEnter(PanelOf(tab), PanelEnterClass);
        }

        /// <summary>
        /// Any value other than the three tab panels maps to the verify panel.
        /// </summary>
        private VisualElement PanelOf(Tab tab)
        {
            switch (tab)
            {
                case Tab.Login:
                    return m_LoginPanel;
                case Tab.Register:
                    return m_RegisterPanel;
                case Tab.Forgot:
                    return m_ForgotPanel;
                default:
                    return m_VerifyPanel;
            }
        }

        /// <summary>
        /// Only stores the choice and clears the status line; the panel switches when Refresh next
        /// calls ShowTab. Ignored while a request runs.
        /// </summary>
        private void SelectTab(Tab tab)
        {
            if (m_Busy)
            {
                return;
            }

            m_Tab = tab;
            SetStatus(string.Empty, false);
        }

        private void OnLoginTab() => SelectTab(Tab.Login);
        private void OnRegisterTab() => SelectTab(Tab.Register);
        private void OnForgotTab() => SelectTab(Tab.Forgot);

        private void OnLoginSubmit()
        {
            // The username is trimmed and the password is taken exactly as typed. The password
            // field is wiped before validation, so it is empty even when the form is rejected.
            string login = Read(m_LoginUsername);
            string password = m_LoginPassword?.value;
            Clear(m_LoginPassword);

            if (login.Length == 0 || string.IsNullOrEmpty(password))
            {
                SetStatus("Enter your username or e-mail and your password.", true);
                return;
            }

            // On success nothing is written here; the busy text stays on the line until a later
            // SetStatus or hiding the screen replaces it.
            SubmitAsync("Signing in...", s => s.LoginAsync(login, password), result =>
            {
                if (!result.Ok)
                {
                    SetStatus(Describe(result.Error, ErrorContext.SignIn), true);
                }
            });
        }

        private void OnRegisterSubmit()
        {
            string username = Read(m_RegisterUsername);
            string email = Read(m_RegisterEmail);
            string password = m_RegisterPassword?.value;
            Clear(m_RegisterPassword);

            // Read returns an empty string for a missing field or value, so the Length checks
            // cover those cases; a missing password field gives null, which IsNullOrEmpty covers.
            if (username.Length == 0 || email.Length == 0 || string.IsNullOrEmpty(password))
            {
                SetStatus("Enter a username, an e-mail address and a password.", true);
                return;
            }

            SubmitAsync("Creating your account...", s => s.RegisterAsync(username, email, password), result =>
            {
                if (!result.Ok)
                {
                    SetStatus(Describe(result.Error, ErrorContext.General), true);
                    return;
                }

                // The acceptance flow: straight to the code entry, and back here once
                // the address is confirmed and the new account is already signed in.
                s_VerifyRequested = true;
                // The flag makes Refresh show only the code panel once the session is a Hub
                // session with the e-mail unverified. m_Tab returns to Login, so a later showing
                // of the screen opens on sign-in rather than registration.
                m_Tab = Tab.Login;
                SetStatus("Account created. Enter the code we sent to your e-mail address.", false);
            });
        }

        private void OnForgotSend()
        {
            // The e-mail field isn't cleared after sending, because OnForgotReset reads it again.
            string email = Read(m_ForgotEmail);
            if (email.Length == 0)
            {
                SetStatus("Enter your e-mail address.", true);
                return;
            }

            SubmitAsync("Sending a code...", s => s.ForgotAsync(email), result =>
            {
                if (!result.Ok)
                {
                    SetStatus(Describe(result.Error, ErrorContext.CodeSend), true);
                    return;
                }

                // From here Enter on this tab runs OnForgotReset instead, and the reset box stays
                // visible even after a rebind.
                m_ForgotCodeSent = true;
                UiElements.SetVisible(m_ForgotResetBox, true);
                MainMenuView.PlayEnter(m_ForgotResetBox, PanelEnterClass);
                SetStatus("If that address has an account, a code is on its way.", false);
            });
        }

        private void OnForgotReset()
        {
            // The code and the password are both wiped before validation; the e-mail stays for
            // another attempt.
            string email = Read(m_ForgotEmail);
            string code = Read(m_ForgotCode);
            string password = m_ForgotPassword?.value;
            Clear(m_ForgotPassword);
            Clear(m_ForgotCode);

            if (email.Length == 0 || code.Length == 0 || string.IsNullOrEmpty(password))
            {
                SetStatus("Enter your e-mail address, the code and a new password.", true);
                return;
            }

            SubmitAsync("Changing your password...", s => s.ResetAsync(email, code, password), result =>
            {
                if (!result.Ok)
                {
                    SetStatus(Describe(result.Error, ErrorContext.CodeConfirm), true);
                    return;
                }

                // Success returns the form to its first step and queues the Login tab for the next
                // Refresh.
                m_ForgotCodeSent = false;
                UiElements.SetVisible(m_ForgotResetBox, false);
                m_Tab = Tab.Login;
                SetStatus("Password changed. Sign in with your new password.", false);
            });
        }

        private void OnVerifySubmit()
        {
            // The code field is cleared before validation, so a rejected code has to be typed
            // again.
            string code = Read(m_VerifyCode);
            Clear(m_VerifyCode);

            if (code.Length == 0)
            {
                SetStatus("Enter the code from the e-mail.", true);
                return;
            }

            SubmitAsync("Verifying...", s => s.VerifyEmailAsync(code), result =>
            {
                if (!result.Ok)
                {
                    SetStatus(Describe(result.Error, ErrorContext.CodeConfirm), true);
                    return;
                }

                // With the flag cleared, the next Refresh no longer holds a Hub session on the
                // code panel, so the screen hides.
                s_VerifyRequested = false;
                SetStatus(string.Empty, false);
            });
        }

        private void OnVerifyResend()
        {
            // Needs no input and goes through the same busy guard and error handling as the other
            // submits.
            SubmitAsync("Sending a new code...", s => s.SendVerifyCodeAsync(), result =>
            {
                if (!result.Ok)
                {
                    SetStatus(Describe(result.Error, ErrorContext.CodeSend), true);
                    return;
                }

                SetStatus("A new code is on its way. It replaces any earlier code.", false);
            });
        }

        private void OnVerifyLater()
        {
            // Clearing the flag lets ShouldShow return false for an unverified Hub session, so the
            // screen hides on the next Refresh. This handler doesn't check m_Busy, but
            // SetInteractable disables its button while a request runs.
            s_VerifyRequested = false;
            SetStatus(string.Empty, false);
        }

        // ----------------------------------------------------------------- quit

        private void OnQuitClicked()
        {
            // The Quit button is left out of SetInteractable, so it still works while a request is
            // in flight.
            GqLog.Info(LogCategory, "Quit requested from the login screen.");
            Application.Quit();
        }

        // ------------------------------------------------------- keyboard (Enter)

        /// <summary>
        /// Runs the visible tab's default action - sign in, register, send or redeem a
        /// reset code, or confirm the e-mail code - and does nothing once one is already
        /// in flight.
        /// </summary>
        private void OnKeyDown(KeyDownEvent evt)
        {
            // Handled in the trickle-down phase, before the focused field sees the key. Only
            // Return and keypad Enter count, and the action follows the panel on screen
            // (m_ShownTab), not the one last picked.
            if ((evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)
                || m_Busy || evt.target is Button)
            {
                return;
            }

            switch (m_ShownTab)
            {
                case Tab.Login:
                    OnLoginSubmit();
                    break;
                case Tab.Register:
                    OnRegisterSubmit();
                    break;
                case Tab.Forgot:
                    // Before a code was sent, Enter sends one; after that, Enter redeems it.
                    if (m_ForgotCodeSent)
                    {
                        OnForgotReset();
                    }
                    else
                    {
                        OnForgotSend();
                    }

                    break;
                case Tab.VerifyCode:
                    OnVerifySubmit();
                    break;
            }
        }

        // --------------------------------------------------------------- requests

        /// <summary>
        /// Runs one account request behind a busy state, then hands its result over.
        /// Every way the request can end - including a throw - releases the busy state:
        /// a button that stayed disabled after a lost connection is a worse screen than
        /// the connection having dropped, because it never says so.
        /// </summary>
        private async Task SubmitAsync(string busyText, Func<OnlineSession, Task<ApiResult>> call,
            Action<ApiResult> done)
        {
            // A submit with no active session, or one made while another is running, is dropped
            // without a message.
            OnlineSession session = OnlineSession.Instance;
            if (session == null || !session.IsActive || m_Busy)
            {
                return;
            }

            // The busy state goes on before the await. m_LastInteractable is set to match the
            // disabled controls, so once m_Busy clears, the next Refresh sees IsInteractable turn
            // true and re-enables them; this method never re-enables them itself.
            m_Busy = true;
            SetInteractable(false);
            m_LastInteractable = false;
            SetStatus(busyText, false);

            ApiResult result;
            try
            {
                // A thrown call and a null result both end with result null and the generic
                // message below; only the exception's type name is logged.
                result = await call(session);
            }
            catch (Exception e)
            {
                GqLog.Warn(LogCategory, $"LoginView: the request failed ({e.GetType().Name}).");
                result = null;
            }
            finally
            {
                // Cleared on every exit, including a throw, and before the callback runs.
                m_Busy = false;
            }

            // The view may have left the screen while the request was in flight (the
            // player went offline and the menu is back on screen): a status change no
            // longer has anywhere to land.
            if (this == null)
            {
                return;
            }

            if (result == null)
            {
                SetStatus("Something went wrong. Please try again.", true);
                return;
            }

            // done runs only for a non-null result; each handler checks result.Ok and writes its
            // own message.
            done(result);
        }

        /// <summary>
        /// Covers the tabs and every field and button on all four panels, hidden or not; the Quit
        /// button stays enabled.
        /// </summary>
        private void SetInteractable(bool interactable)
        {
            m_LoginTab?.SetEnabled(interactable);
            m_RegisterTab?.SetEnabled(interactable);
            m_ForgotTab?.SetEnabled(interactable);

            m_LoginUsername?.SetEnabled(interactable);
            m_LoginPassword?.SetEnabled(interactable);
            m_LoginSubmit?.SetEnabled(interactable);

            m_RegisterUsername?.SetEnabled(interactable);
            m_RegisterEmail?.SetEnabled(interactable);
            m_RegisterPassword?.SetEnabled(interactable);
            m_RegisterSubmit?.SetEnabled(interactable);

            m_ForgotEmail?.SetEnabled(interactable);
            m_ForgotSend?.SetEnabled(interactable);
            m_ForgotCode?.SetEnabled(interactable);
            m_ForgotPassword?.SetEnabled(interactable);
            m_ForgotReset?.SetEnabled(interactable);

            m_VerifyCode?.SetEnabled(interactable);
            m_VerifySubmit?.SetEnabled(interactable);
            m_VerifyLater?.SetEnabled(interactable);
            m_VerifyResend?.SetEnabled(interactable);
        }

        /// <summary>
        /// Null text is shown as empty, and an empty line carries neither status class.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            if (m_StatusLabel == null)
            {
                return;
            }

            UiElements.SetText(m_StatusLabel, text ?? string.Empty);
            bool hasText = !string.IsNullOrEmpty(text);
            m_StatusLabel.EnableInClassList(StatusErrorClass, hasText && isError);
            m_StatusLabel.EnableInClassList(StatusInfoClass, hasText && !isError);
        }

        /// <summary>
        /// Hiding clears the status line, and showing replays the card animation; both happen only
        /// when the hidden state actually changes.
        /// </summary>
        private void SetHidden(bool hidden)
        {
            if (hidden == m_Hidden)
            {
                return;
            }

            m_Hidden = hidden;
            UiElements.SetVisible(Root, !hidden);

            if (hidden)
            {
                SetStatus(string.Empty, false);
            }
            else
            {
                MainMenuView.PlayEnter(m_Card, CardEnterClass);
            }
        }

        // ----------------------------------------------------------------- utils

        private static string Describe(ApiError error, ErrorContext context)
            => ErrorTexts.Describe(error, context, DateTime.UtcNow);

        /// <summary>
        /// Trims surrounding whitespace; a missing field or a null value gives an empty string,
        /// never null.
        /// </summary>
        private static string Read(TextField field) => field?.value?.Trim() ?? string.Empty;

        private static void Clear(TextField field)
        {
            if (field != null)
            {
                // SetValueWithoutNotify empties the field without sending a change event.
                field.SetValueWithoutNotify(string.Empty);
            }
        }

        /// <summary>
        /// Both helpers skip a missing button. Removal works because a delegate built from the same
        /// method group on the same instance compares equal.
        /// </summary>
        private static void Register(Button button, Action handler)
        {
            if (button != null)
            {
                button.clicked += handler;
            }
        }

        private static void Unregister(Button button, Action handler)
        {
            if (button != null)
            {
                button.clicked -= handler;
            }
        }
    }
}
