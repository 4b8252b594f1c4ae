/*
 * Runs the in-match pause menu as a small page state machine in which ShowPage makes every page
 * change. That keeps m_Page, the cursor lease, the settings view and the shown elements in step.
 * On each Refresh the view first checks the leave fallback. It then closes itself when the client
 * is not connected, ticks the settings view and routes Esc through HandleEscape, where
 * EscapeRouter picks an action and EffectFor turns it plus the current page into one effect. Leave
 * sets a flag that blocks reopening, starts the network teardown and arms a deadline that
 * UpdateLeaveFallback later uses to load the start scene.
 */
using System;
using QuasaVik.Client.Audio;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Controls;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Gameplay.Match;
using QuasaVik.Networking;
using QuasaVik.Online;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    // In-match pause menu. Esc opens it while a match is loaded and the client is connected, and each press
    // closes one layer.
    // Actions: resume; settings (the shared SettingsView); leave, which leaves the online match or shuts the
    // local session down and returns to the start scene; and quit, which closes the application. Leave and
    // quit always ask for confirmation first.
    public sealed class PauseView : UiDocumentView
    {
        /// <summary>
        /// Element names that OnBind looks up in the bound document with UiElements.Require.
        /// </summary>
        public const string RootName = "pause-root";
        public const string MenuName = "pause-menu";
        public const string HintName = "pause-hint";
        public const string ResumeButtonName = "pause-resume";
        public const string SettingsButtonName = "pause-settings";
        public const string LeaveButtonName = "pause-leave";
        public const string QuitButtonName = "pause-quit";
        public const string ConfirmName = "pause-confirm";
        public const string ConfirmTitleName = "pause-confirm-title";
        public const string ConfirmLabelName = "pause-confirm-label";
        public const string ConfirmCancelName = "pause-confirm-cancel";
        public const string ConfirmAcceptName = "pause-confirm-accept";
        public const string SettingsPageName = "pause-settings-page";
        public const string SettingsViewName = "pause-settings-view";

        public const float SortingOrder = 30f;

        private const string LogCategory = "UI";

        // If tearing the session down never finishes, the client still returns to the start scene this many
        // unscaled seconds later.
        private const float LeaveFallbackSeconds = 1.5f;

        /// <summary>
        /// Set by OnBind and cleared by OnUnbind only while it still refers to this view, so an
        /// older view unbinding cannot clear a newer one.
        /// </summary>
        public static PauseView Instance { get; private set; }
        public static bool IsPauseOpen => Instance != null && Instance.IsOpen;

        VisualElement m_PauseRoot;
        VisualElement m_Menu;
        VisualElement m_Confirm;
        VisualElement m_SettingsPage;
        Label m_ConfirmTitle;
        Label m_ConfirmLabel;
        Button m_Resume;
        Button m_SettingsButton;
        Button m_Leave;
        Button m_Quit;
        Button m_ConfirmCancel;
        Button m_ConfirmAccept;
        SettingsView m_Settings;
        /// <summary>
        /// Cursor lease held while any page other than Closed is shown; it is released only through
        /// ReleaseLease.
        /// </summary>
        IDisposable m_Lease;
        PausePage m_Page;

        // Latched when the local player asks to leave; suppresses reopening the menu while the teardown is in
        // flight.
        bool m_LeaveRequested;
        /// <summary>
        /// Unscaled time after which UpdateLeaveFallback may load the start scene; positive
        /// infinity means nothing is armed, because the time check can never pass.
        /// </summary>
        float m_LeaveFallbackAt = float.PositiveInfinity;

        public bool IsOpen => m_Page != PausePage.Closed;
        public PausePage Page => m_Page;

        // The settings view; null while unbound.
        public SettingsView Settings => m_Settings;

        /// <summary>
        /// True while the settings page or a confirmation page is shown.
        /// </summary>
        public bool IsSubPageOpen =>
            m_Page == PausePage.Settings ||
            m_Page == PausePage.ConfirmLeave || m_Page == PausePage.ConfirmQuit;

        // Opens the menu, grabbing the cursor, and plays the open sound. Does nothing unless the menu can open.
        public void Open()
        {
            // The IsOpen guard stops a repeat call from acquiring a second lease over the first
            // and replaying the open sound.
            if (IsOpen || !CanOpen())
            {
                return;
            }

            // The lease is taken before ShowPage, so ShowPage's own acquire is skipped here.
            m_Lease = CursorLease.Acquire(nameof(PauseView));
            ShowPage(PausePage.Menu);
            GameAudio.Play(GameSound.UiConfirm, 0.6f);
        }

        // Hides the menu, releasing the cursor.
        public void Close()
        {
            // Returning early on a closed menu keeps the cancel sound from playing for nothing.
            if (!IsOpen)
            {
                return;
            }

            ShowPage(PausePage.Closed);
            GameAudio.Play(GameSound.UiCancel, 0.6f);
        }

        // Switches the menu page; opening settings opens the settings view on its controls tab.
        public void ShowPage(PausePage page)
        {
            // Handlers call ShowPage directly, so any visible page acquires the lease here if none
            // is held yet.
            if (page != PausePage.Closed && m_Lease == null)
            {
                m_Lease = CursorLease.Acquire(nameof(PauseView));
            }

            // The old page is compared with the new one, so the settings view is closed only when
            // leaving Settings and opened only when entering it, not again on a repeat call.
            if (m_Page == PausePage.Settings && page != PausePage.Settings)
            {
                m_Settings?.Close();
            }

            if (page == PausePage.Settings && m_Page != PausePage.Settings)
            {
                m_Settings?.Open(SettingsTab.Controls);
            }

            if (page == PausePage.ConfirmLeave || page == PausePage.ConfirmQuit)
            {
                // Confirmation text is written before the page becomes visible.
                FillConfirm(page);
            }

            // m_Page changes only after the transition checks above, which need the previous page.
            m_Page = page;
            UiElements.SetVisible(m_PauseRoot, page != PausePage.Closed);
            UiElements.SetVisible(m_Menu, page == PausePage.Menu);
            UiElements.SetVisible(m_Confirm, page == PausePage.ConfirmLeave || page == PausePage.ConfirmQuit);
            UiElements.SetVisible(m_SettingsPage, page == PausePage.Settings);
            // Hiding happens first; the lease goes last, so the cursor is released after the menu
            // disappears.
            if (page == PausePage.Closed)
            {
                ReleaseLease();
            }
        }

        // Esc, routed through EscapeRouter.
        public EscapeAction HandleEscape()
        {
            InventoryView inventory = InventoryView.Instance;
            // The router gets whether a sub-page, the inventory or the pause menu is open and
            // whether the menu could open; its action is returned even when the mapped effect is
            // None.
            EscapeAction action = EscapeRouter.Route(IsSubPageOpen,
                inventory != null && inventory.IsOpen, IsOpen, CanOpen());
            switch (EffectFor(action, m_Page))
            {
                case PauseEscapeEffect.SettingsEscape:
                    // The settings view gets the first chance to consume Esc; only when it returns
                    // false, or no view was built, does the menu page come back.
                    if (m_Settings == null || !m_Settings.HandleEscape())
                    {
                        ShowPage(PausePage.Menu);
                    }
                    break;
                case PauseEscapeEffect.BackToMenu:
                    ShowPage(PausePage.Menu);
                    break;
                case PauseEscapeEffect.CloseInventory:
                    inventory.Close();
                    break;
                case PauseEscapeEffect.ClosePause:
                    Close();
                    break;
                case PauseEscapeEffect.OpenPause:
                    Open();
                    break;
            }
            return action;
        }

        protected override void OnBind(VisualElement root)
        {
            // The document root itself takes no pointer events, so only child elements that pick
            // can receive clicks.
            root.pickingMode = PickingMode.Ignore;
            m_PauseRoot = UiElements.Require<VisualElement>(root, RootName, nameof(PauseView));
            m_Menu = UiElements.Require<VisualElement>(root, MenuName, nameof(PauseView));
            m_Confirm = UiElements.Require<VisualElement>(root, ConfirmName, nameof(PauseView));
            m_SettingsPage = UiElements.Require<VisualElement>(root, SettingsPageName, nameof(PauseView));
            m_ConfirmTitle = UiElements.Require<Label>(root, ConfirmTitleName, nameof(PauseView));
            m_ConfirmLabel = UiElements.Require<Label>(root, ConfirmLabelName, nameof(PauseView));
            m_Resume = UiElements.Require<Button>(root, ResumeButtonName, nameof(PauseView));
            m_SettingsButton = UiElements.Require<Button>(root, SettingsButtonName, nameof(PauseView));
            m_Leave = UiElements.Require<Button>(root, LeaveButtonName, nameof(PauseView));
            m_Quit = UiElements.Require<Button>(root, QuitButtonName, nameof(PauseView));
            m_ConfirmCancel = UiElements.Require<Button>(root, ConfirmCancelName, nameof(PauseView));
            m_ConfirmAccept = UiElements.Require<Button>(root, ConfirmAcceptName, nameof(PauseView));

            // The settings view is built only when its host element exists; otherwise m_Settings
            // stays null and every later use checks for that.
            VisualElement settingsRoot = UiElements.Require<VisualElement>(root, SettingsViewName, nameof(PauseView));
            if (settingsRoot != null)
            {
                m_Settings = new SettingsView(settingsRoot, "BACK");
                m_Settings.CloseRequested += OnSettingsBack;
            }

            // Resume is wired straight to Close, so it also plays the cancel sound.
            if (m_Resume != null) m_Resume.clicked += Close;
            if (m_SettingsButton != null) m_SettingsButton.clicked += OnSettingsClicked;
            if (m_Leave != null) m_Leave.clicked += OnLeaveClicked;
            if (m_Quit != null) m_Quit.clicked += OnQuitClicked;
            if (m_ConfirmCancel != null) m_ConfirmCancel.clicked += OnConfirmCancel;
            if (m_ConfirmAccept != null) m_ConfirmAccept.clicked += OnConfirmAccept;

            // Starting closed and hidden directly acquires no lease and plays no sound.
            m_Page = PausePage.Closed;
            UiElements.SetVisible(m_PauseRoot, false);
            Instance = this;
        }

        protected override void OnUnbind()
        {
            // Closing first, while references are still set, closes the settings view and releases
            // the lease before handlers are detached and fields nulled.
            ShowPage(PausePage.Closed);
            if (m_Resume != null) m_Resume.clicked -= Close;
            if (m_SettingsButton != null) m_SettingsButton.clicked -= OnSettingsClicked;
            if (m_Leave != null) m_Leave.clicked -= OnLeaveClicked;
            if (m_Quit != null) m_Quit.clicked -= OnQuitClicked;
            if (m_ConfirmCancel != null) m_ConfirmCancel.clicked -= OnConfirmCancel;
            if (m_ConfirmAccept != null) m_ConfirmAccept.clicked -= OnConfirmAccept;
            if (m_Settings != null)
            {
                m_Settings.CloseRequested -= OnSettingsBack;
                m_Settings.Dispose();
            }
            m_Settings = null;
            m_PauseRoot = null;
            m_Menu = null;
            m_Confirm = null;
            m_SettingsPage = null;
            m_ConfirmTitle = null;
            m_ConfirmLabel = null;
            m_Resume = null;
            m_SettingsButton = null;
            m_Leave = null;
            m_Quit = null;
            m_ConfirmCancel = null;
            m_ConfirmAccept = null;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Disabling releases the cursor, but m_Page keeps its value.
            ReleaseLease();
        }

        protected override void Refresh()
        {
            // The fallback is checked before the connection test, because leaving disconnects the
            // client and the early return below would otherwise skip it.
            UpdateLeaveFallback();
            // Nothing to show outside a connected match, and a server instance has no client UI.
            if (ClientContext.IsServerOnly || !ClientContext.IsClientConnected)
            {
                if (IsOpen)
                {
                    ShowPage(PausePage.Closed);
                }
                return;
            }
            if (m_Page == PausePage.Settings)
            {
                // The settings view gets unscaled time, so its ticking does not depend on
                // Time.timeScale.
                m_Settings?.Tick(Time.unscaledTime);
            }
            if (CameraInput.EscapePressed())
            {
                HandleEscape();
            }
        }

        /// <summary>
        /// A pure mapping: CloseSubPage on Settings gives SettingsEscape, on ConfirmLeave or
        /// ConfirmQuit it gives BackToMenu, and any unlisted action gives None.
        /// </summary>
        public static PauseEscapeEffect EffectFor(EscapeAction action, PausePage page) => action switch
        {
            EscapeAction.CloseSubPage => page == PausePage.Settings
                ? PauseEscapeEffect.SettingsEscape : PauseEscapeEffect.BackToMenu,
            EscapeAction.CloseInventory => PauseEscapeEffect.CloseInventory,
            EscapeAction.ClosePause => PauseEscapeEffect.ClosePause,
            EscapeAction.OpenPause => PauseEscapeEffect.OpenPause,
            _ => PauseEscapeEffect.None,
        };

        /// <summary>
        /// Host is checked first, so LeaveText(true, true) and LeaveText(false, true) both give the
        /// hosting text; (false, false) gives the main-menu text and (true, false) the Hub text.
        /// </summary>
        public static string LeaveText(bool online, bool host)
        {
            if (host)
            {
                return "You are hosting: leaving ends the match for everyone and returns to the main menu.";
            }
            if (!online)
            {
                return "You return to the main menu.";
            }
            return "You return to the Hub and cannot rejoin this match.";
        }

        public static string QuitText() => "The game closes and you leave the match.";

        /// <summary>
        /// A pending leave keeps the menu from reopening while the teardown runs.
        /// </summary>
        private bool CanOpen() =>
            IsBound && Application.isFocused && ClientContext.IsClientConnected && !m_LeaveRequested;

        private void FillConfirm(PausePage page)
        {
            bool leave = page == PausePage.ConfirmLeave;
            UiElements.SetText(m_ConfirmTitle, leave ? "Leave the match?" : "Quit the game?");
            // IsOnline and IsHost are read when the confirmation page is filled, so the text
            // reflects the session at that moment.
            UiElements.SetText(m_ConfirmLabel, leave ? LeaveText(IsOnline, IsHost) : QuitText());
            // The accept label follows the page, so the same button reads LEAVE or QUIT.
            if (m_ConfirmAccept != null) m_ConfirmAccept.text = leave ? "LEAVE" : "QUIT";
        }

        private static bool IsOnline => OnlineSession.Instance != null && OnlineSession.Instance.IsActive;
        private static bool IsHost
        {
            get
            {
                NetworkManager network = ClientContext.Network;
                return network != null && network.IsHost;
            }
        }

        private void OnSettingsClicked() => ShowPage(PausePage.Settings);
        private void OnSettingsBack() => ShowPage(PausePage.Menu);
        private void OnLeaveClicked() => ShowPage(PausePage.ConfirmLeave);
        private void OnQuitClicked() => ShowPage(PausePage.ConfirmQuit);
        private void OnConfirmCancel() => ShowPage(PausePage.Menu);

        /// <summary>
        /// The action depends on the page shown at click time; on any other page the click does
        /// nothing.
        /// </summary>
        private void OnConfirmAccept()
        {
            if (m_Page == PausePage.ConfirmQuit)
            {
                GqLog.Info(LogCategory, "Quit requested from the pause menu.");
                // Closing first releases the cursor lease and hides the menu before
                // Application.Quit.
                ShowPage(PausePage.Closed);
                Application.Quit();
            }
            else if (m_Page == PausePage.ConfirmLeave)
            {
                Leave();
            }
        }

        // Leaves the match: online through the session, otherwise by shutting the network bootstrap or the
        // network manager down. The fallback returns to the start scene once the session has stopped.
        public void Leave()
        {
            // m_LeaveRequested is set here and not cleared anywhere in this class, so Leave runs
            // at most once per view instance and CanOpen stays false afterwards.
            if (m_LeaveRequested)
            {
                return;
            }

            m_LeaveRequested = true;
            // The menu closes before teardown starts, so the cursor is freed right away.
            ShowPage(PausePage.Closed);
            // The match controller is told about the leave before any network teardown begins.
            MatchControllerBase.ClientRequestLeave();
            OnlineSession online = OnlineSession.Instance;
            GameNetworkBootstrap net = GameNetworkBootstrap.Instance;
            // Preference order: an active online session, then the network bootstrap, then the
            // NetworkManager directly if it is listening.
            if (online != null && online.IsActive)
            {
                GqLog.Info(LogCategory, "Leave match requested from the pause menu (online).");
                online.LeaveMatch();
            }
            else if (net != null)
            {
                GqLog.Info(LogCategory, "Leave match requested from the pause menu.");
                net.Shutdown();
            }
            else
            {
                // No bootstrap: the session is still shut down, so the fallback has something to wait for.
                NetworkManager direct = ClientContext.Network;
                if (direct != null && direct.IsListening)
                {
                    // Passing false keeps Netcode's queued outgoing messages, so they are flushed
                    // before shutdown.
                    direct.Shutdown(false);
                }
            }

            // Armed in every branch. Example: leaving at unscaled time 100 gives a fallback no
            // earlier than 101.5.
            m_LeaveFallbackAt = Time.unscaledTime + LeaveFallbackSeconds;
        }

        private void UpdateLeaveFallback()
        {
            if (!m_LeaveRequested || Time.unscaledTime < m_LeaveFallbackAt)
            {
                return;
            }

            NetworkManager network = ClientContext.Network;
            // While the manager is still listening or shutting down, the fallback keeps waiting.
            // It fires on the first Refresh after both the deadline has passed and networking has
            // stopped, or right at the deadline if there is no manager.
            if (network != null && (network.IsListening || network.ShutdownInProgress))
            {
                return;
            }

            // Disarming before the load makes the scene change happen only once.
            m_LeaveFallbackAt = float.PositiveInfinity;
            if (SceneManager.GetActiveScene().name != "Bootstrap")
            {
                SceneManager.LoadScene("Bootstrap", LoadSceneMode.Single);
            }
        }

        private void ReleaseLease()
        {
            // The field is cleared before disposing, so a re-entrant call finds null and cannot
            // dispose the same lease twice.
            IDisposable lease = m_Lease;
            m_Lease = null;
            lease?.Dispose();
        }
    }
}
