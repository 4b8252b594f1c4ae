/*
 * Binds the logged-out menu's fields and buttons from the UI root and fills them from launch
 * arguments, saved PlayerPrefs or the bootstrap's network settings. It then hands Join, Host and
 * Online clicks to GameNetworkBootstrap or OnlineSession. Refresh, driven by the base view, keeps
 * one subscription to the current bootstrap's connect and disconnect events. It hides the menu in
 * the online hub or once a connected client leaves the Bootstrap scene. It unlocks or locks the
 * controls only when the busy state flips. m_LastBusy is the shared state between click and event
 * handlers and Refresh: handlers set it to the opposite of the current busy state, so the next
 * Refresh re-applies interactivity.
 */
using System;
using System.Globalization;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Networking;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Logged-out main menu. Presentation only: every action calls an
    /// existing game system. HOST and CLIENT call GameNetworkBootstrap's real public methods;
    /// the status line and button lock react to connection lifecycle events. No business logic
    /// (role selection, connection handling, spawning, starting the game) is reimplemented here.
    /// Logged-in clients never see this view — they are in the hub and go by invitation only.
    /// </summary>
    public sealed class MainMenuView : UiDocumentView
    {
        /// <summary>
        /// PlayerPrefs keys for the last Join endpoint. Persist writes them only after both the
        /// name and the endpoint validate, and LoadFieldValues reads them back.
        /// </summary>
        public const string LastAddressPrefsKey = "gq.lastAddress";
        public const string LastPortPrefsKey = "gq.lastPort";
        public const string CardEnterClass = "main-menu__card--enter";
        /// <summary>
        /// Milliseconds the enter class stays on the card before PlayEnter's scheduled removal.
        /// </summary>
        public const long EnterDelayMs = 30;
        private const string LogCategory = "UI";
        private const string StatusErrorClass = "gq-status--error";
        private const string StatusInfoClass = "gq-status--info";

        private TextField m_NameField;
        private TextField m_AddressField;
        private TextField m_PortField;
        private Button m_JoinButton;
        private Button m_HostButton;
        private Button m_QuitButton;
        private Label m_StatusLabel;
        private Button m_OnlineButton;
        private VisualElement m_Card;

        private GameNetworkBootstrap m_SubscribedBootstrap;
        private bool m_LastBusy = true;
        /// <summary>
        /// Lets SetHidden skip repeated requests, so the enter animation replays only on a
        /// hidden-to-shown change.
        /// </summary>
        private bool m_Hidden;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Scene changes are watched for the whole enabled lifetime, not just while bound.
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        protected override void OnDisable()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            // Passing null detaches the handlers from the current bootstrap, so its events stop
            // reaching a disabled view.
            SubscribeBootstrap(null);
            base.OnDisable();
        }

        protected override void OnBind(VisualElement root)
        {
            // Every control is null-checked later, so handlers and helpers tolerate an element
            // this lookup leaves null.
            m_NameField = UiElements.Require<TextField>(root, "name-field", nameof(MainMenuView));
            m_AddressField = UiElements.Require<TextField>(root, "address-field", nameof(MainMenuView));
            m_PortField = UiElements.Require<TextField>(root, "port-field", nameof(MainMenuView));
            m_JoinButton = UiElements.Require<Button>(root, "join-button", nameof(MainMenuView));
            m_HostButton = UiElements.Require<Button>(root, "host-button", nameof(MainMenuView));
            m_QuitButton = UiElements.Require<Button>(root, "quit-button", nameof(MainMenuView));
            m_StatusLabel = UiElements.Require<Label>(root, "status-label", nameof(MainMenuView));
            m_Card = UiElements.Require<VisualElement>(root, "dev-panel", nameof(MainMenuView));
            m_OnlineButton = UiElements.Require<Button>(root, "dev-online-button", nameof(MainMenuView));

            if (m_JoinButton != null) m_JoinButton.clicked += OnJoinClicked;
            if (m_HostButton != null) m_HostButton.clicked += OnHostClicked;
            if (m_QuitButton != null) m_QuitButton.clicked += OnQuitClicked;
            if (m_OnlineButton != null) m_OnlineButton.clicked += OnOnlineClicked;

            if (m_NameField != null)
            {
                m_NameField.maxLength = 16;
                // Enter in the name field submits as Join. The callback uses the trickle-down
                // phase, so OnUnbind must unregister it with the same phase.
                m_NameField.RegisterCallback<KeyDownEvent>(OnFieldKeyDown, TrickleDown.TrickleDown);
            }

            // HOST makes no sense in a release process (a headless dedicated server is a
            // separate player).
            if (m_HostButton != null && !IsHostAvailable)
                UiElements.SetVisible(m_HostButton, false);
            // The demo account is a developer tool; the button is absent outside development.
            UiElements.SetVisible(m_OnlineButton, IsOnlineButtonAvailable);

            LoadFieldValues();
            ShowInitialStatus();
            // Seeded as the opposite of the current busy state, so the first Refresh always sees a
            // change and applies SetInteractable. Example: idle gives busy false, so m_LastBusy
            // becomes true and Refresh unlocks the controls.
            m_LastBusy = !IsBusy();
            m_Hidden = false;
            // Visibility and m_Hidden are forced to agree before Refresh decides whether to hide
            // the menu.
            UiElements.SetVisible(root, true);
            PlayEnter(m_Card, CardEnterClass);
        }

        protected override void OnUnbind()
        {
            if (m_JoinButton != null) m_JoinButton.clicked -= OnJoinClicked;
            if (m_HostButton != null) m_HostButton.clicked -= OnHostClicked;
            if (m_QuitButton != null) m_QuitButton.clicked -= OnQuitClicked;
            if (m_OnlineButton != null) m_OnlineButton.clicked -= OnOnlineClicked;
            if (m_NameField != null) m_NameField.UnregisterCallback<KeyDownEvent>(OnFieldKeyDown, TrickleDown.TrickleDown);

            // Helpers use null checks or ?. on these fields, so late calls after unbinding become
            // no-ops.
            m_NameField = null;
            m_AddressField = null;
            m_PortField = null;
            m_JoinButton = null;
            m_HostButton = null;
            m_QuitButton = null;
            m_StatusLabel = null;
            m_OnlineButton = null;
            m_Card = null;
        }

        protected override void Refresh()
        {
            // The singleton is re-read on each Refresh, so a replaced or destroyed bootstrap moves
            // the event subscription with it.
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            SubscribeBootstrap(bootstrap);

            // Dedicated servers never carry a UI; a client in the online hub leaves the menu hidden.
            if (ClientContext.IsServerOnly || IsOnlineActive)
            {
                SetHidden(true);
                return;
            }

            // A connected client that has left the Bootstrap scene is inside the game.
            if (ClientContext.IsClientConnected && SceneManager.GetActiveScene().name != "Bootstrap")
            {
                SetHidden(true);
                return;
            }

            SetHidden(false);

            // Re-evaluated on every Refresh because OnlineSession.Instance is read live.
            UiElements.SetVisible(m_OnlineButton, IsOnlineButtonAvailable);

            bool busy = IsBusy();
            // Controls are touched only when busy flips, so a lock set by a click handler holds
            // until the state really changes. Example: after Join, m_LastBusy is true and stays
            // matched while connecting; when busy turns false, the controls unlock.
            if (busy != m_LastBusy)
            {
                m_LastBusy = busy;
                SetInteractable(!busy && bootstrap != null);
            }
        }

        private void SubscribeBootstrap(GameNetworkBootstrap bootstrap)
        {
            // Idempotent for the same instance, so calling it on every Refresh costs nothing. Null
            // detaches.
            if (bootstrap == m_SubscribedBootstrap) return;
            if (m_SubscribedBootstrap != null)
            {
                // The old instance is released before the swap, so a view never listens to two
                // bootstraps.
                m_SubscribedBootstrap.ClientDisconnectedWithReason -= OnClientDisconnected;
                m_SubscribedBootstrap.ClientConnected -= OnClientConnected;
            }
            m_SubscribedBootstrap = bootstrap;
            if (bootstrap != null)
            {
                bootstrap.ClientDisconnectedWithReason += OnClientDisconnected;
                bootstrap.ClientConnected += OnClientConnected;
            }
        }

        private static bool IsHostAvailable => NetworkSimulatorSetup.IsDevelopmentProcess;

        /// <summary>
        /// The demo-account button is a developer shortcut: visible only in a development
        /// process and only where an OnlineSession exists (the Bootstrap around the UI scene).
        /// </summary>
        private static bool IsOnlineButtonAvailable =>
            NetworkSimulatorSetup.IsDevelopmentProcess && OnlineSession.Instance != null;

        /// <summary>True once the Dev panel's OnlineSession has created its session.</summary>
        private static bool IsOnlineActive => OnlineSession.Instance != null && OnlineSession.Instance.IsActive;

        /// <summary>
        /// True while the network layer is busy (or unavailable). Kept in one place so every
        /// public GameNetworkBootstrap entry point, and the Dev-panel online flow, uses the same
        /// "is networking active" state.
        /// </summary>
        private static bool IsBusy()
        {
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap == null) return true;
            var manager = bootstrap.NetworkManager;
            // Busy covers a pending connect, a running session (IsListening) and a shutdown still
            // in flight. Join and Host therefore stay blocked until the previous session has fully
            // stopped. A missing bootstrap also counts as busy.
            return bootstrap.IsConnecting || (manager != null && (manager.IsListening || manager.ShutdownInProgress));
        }

        private void LoadFieldValues()
        {
            // LaunchArguments override PlayerPrefs (CLI tooling: role, host address/port, bot).
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            // Without a bootstrap there are no settings, and the literal loopback address and port
            // below apply.
            NetworkSettingsConfig settings = bootstrap != null ? bootstrap.NetworkSettings : null;
            LaunchArguments cli = LaunchArguments.Current;

            // The name comes from the CLI name if it is not blank, otherwise from the saved name,
            // otherwise it is empty.
            string defaultName = !string.IsNullOrWhiteSpace(cli.PlayerName)
                ? cli.PlayerName
                : PlayerPrefs.GetString("gq.playerName", string.Empty);
            string defaultAddress = settings != null ? settings.EffectiveDefaultAddress : "127.0.0.1";
            ushort defaultPort = settings != null ? settings.EffectiveDefaultPort : (ushort)7777;

            string address = cli.HasAddress ? cli.Address : PlayerPrefs.GetString(LastAddressPrefsKey, defaultAddress);
            int port = cli.HasPort ? cli.Port : PlayerPrefs.GetInt(LastPortPrefsKey, defaultPort);
            // A saved or CLI port outside 1..65535 falls back to the default. Example: a stored 0
            // or 70000 becomes defaultPort.
            if (port < 1 || port > ushort.MaxValue) port = defaultPort;

            // SetValueWithoutNotify fills the fields without raising change events.
            m_NameField?.SetValueWithoutNotify(defaultName ?? string.Empty);
            m_AddressField?.SetValueWithoutNotify(string.IsNullOrWhiteSpace(address) ? defaultAddress : address);
            m_PortField?.SetValueWithoutNotify(port.ToString(CultureInfo.InvariantCulture));
        }

        private void ShowInitialStatus()
        {
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap == null)
            {
                SetStatus("Networking is not available (start from the Bootstrap scene).", true);
                return;
            }
            // A recorded disconnect reason is shown once and then cleared, so a later bind does
            // not repeat a stale error.
            if (!string.IsNullOrEmpty(bootstrap.LastDisconnectReason))
            {
                SetStatus(bootstrap.LastDisconnectReason, true);
                bootstrap.ClearLastDisconnectReason();
                return;
            }
            SetStatus(bootstrap.IsConnecting ? "Connecting..." : string.Empty, false);
        }

        private void OnJoinClicked()
        {
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            // Order matters: the endpoint is saved only after validation, and the controls are
            // locked with m_LastBusy true before StartClient. The lock therefore holds until
            // Refresh sees busy turn false.
            if (bootstrap == null || IsBusy()) return;
            if (!TryReadName(out string playerName) || !TryReadEndpoint(out string address, out ushort port)) return;

            Persist(playerName, address, port);
            SetStatus($"Connecting to {address}:{port}...", false);
            SetInteractable(false);
            m_LastBusy = true;
            if (!bootstrap.StartClient(address, port, playerName))
            {
                // Only a failure with no recorded reason gets this generic message. A recorded
                // reason leaves the status untouched here.
                if (string.IsNullOrEmpty(bootstrap.LastDisconnectReason))
                    SetStatus("Could not start the connection; networking is busy.", true);
                // Re-arms Refresh. Example: if networking is idle, m_LastBusy becomes true, so the
                // next Refresh sees a change and unlocks the controls.
                m_LastBusy = !IsBusy();
            }
        }

        private void OnHostClicked()
        {
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            // IsHostAvailable is checked here as well as by hiding the button, so the handler
            // refuses outside development.
            if (bootstrap == null || IsBusy() || !IsHostAvailable) return;
            if (!TryReadName(out string playerName)) return;

            // Hosting saves only the name. The endpoint keys are left unchanged.
            PlayerPrefs.SetString("gq.playerName", playerName);
            PlayerPrefs.Save();
            SetStatus("Starting host...", false);
            SetInteractable(false);
            m_LastBusy = true;
            if (!bootstrap.StartHost(playerName))
            {
                if (string.IsNullOrEmpty(bootstrap.LastDisconnectReason))
                    SetStatus("Could not start the host; networking is busy.", true);
                m_LastBusy = !IsBusy();
            }
        }

        private void OnQuitClicked()
        {
            GqLog.Info(LogCategory, "Quit requested from the main menu.");
            // Application.Quit has no effect inside the Unity editor.
            Application.Quit();
        }

        /// <summary>Dev-panel demo account: log in and enter the online hub (OnlineUI shows it).</summary>
        private void OnOnlineClicked()
        {
            OnlineSession session = OnlineSession.Instance;
            // Refused when no session exists, it is already active, networking is busy, or the
            // process is not a development one.
            if (session == null || session.IsActive || IsBusy() || !IsOnlineButtonAvailable) return;
            GqLog.Info(LogCategory, "Online mode requested from the Dev panel.");
            session.ActivateDevOnline();
        }

        private void OnFieldKeyDown(KeyDownEvent evt)
        {
            // Both Enter keys go through OnJoinClicked's own guards, so Enter while busy does
            // nothing.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                OnJoinClicked();
        }

        private void OnClientDisconnected(string reason)
        {
            // An empty or null reason falls back to a generic message. m_LastBusy is then re-armed
            // so the next Refresh unlocks the controls once networking is idle.
            SetStatus(string.IsNullOrEmpty(reason) ? "Disconnected." : reason, true);
            m_LastBusy = !IsBusy();
        }

        private void OnClientConnected()
        {
            SetStatus("Connected. Loading the lobby...", false);
        }

        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // The authored LobbyScene / GameScene own their own lobby and game-over screens;
            // the development-only connection menu must not overlay them.
            if (next.name != "Bootstrap")
                SetHidden(true);
        }

        private bool TryReadName(out string playerName)
        {
            // A missing field or null value reads as empty, and the name is trimmed before
            // PlayerNameRules checks it.
            playerName = m_NameField != null ? m_NameField.value?.Trim() ?? string.Empty : string.Empty;
            if (PlayerNameRules.IsValid(playerName)) return true;
            // The upper bound in this message matches the maxLength set on the field in OnBind.
            SetStatus($"Name must be {3}-{16} characters: letters, digits or _.", true);
            return false;
        }

        private bool TryReadEndpoint(out string address, out ushort port)
        {
            address = m_AddressField != null ? m_AddressField.value?.Trim() ?? string.Empty : string.Empty;
            port = 0;
            if (address.Length == 0)
            {
                SetStatus("Enter the server address.", true);
                return false;
            }
            string portText = m_PortField != null ? m_PortField.value?.Trim() ?? string.Empty : string.Empty;
            // NumberStyles.None rejects signs, spaces and separators, ushort rejects values above
            // 65535, and port 0 is refused explicitly. Example: "8080" passes, while "-1", "70000"
            // and "0" fail.
            if (!ushort.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0)
            {
                SetStatus("Port must be a number between 1 and 65535.", true);
                return false;
            }
            return true;
        }

        private static void Persist(string playerName, string address, ushort port)
        {
            PlayerPrefs.SetString("gq.playerName", playerName);
            PlayerPrefs.SetString(LastAddressPrefsKey, address);
            PlayerPrefs.SetInt(LastPortPrefsKey, port);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Quit is not included, so it stays usable while networking is busy.
        /// </summary>
        private void SetInteractable(bool interactable)
        {
            m_JoinButton?.SetEnabled(interactable);
            m_HostButton?.SetEnabled(interactable);
            m_NameField?.SetEnabled(interactable);
            m_AddressField?.SetEnabled(interactable);
            m_PortField?.SetEnabled(interactable);
            m_OnlineButton?.SetEnabled(interactable);
        }

        private void SetStatus(string text, bool isError)
        {
            if (m_StatusLabel == null) return;
            UiElements.SetText(m_StatusLabel, text ?? string.Empty);
            // Empty text clears both style classes, so a blank status carries neither. Non-empty
            // text carries exactly one, chosen by isError.
            bool hasText = !string.IsNullOrEmpty(text);
            m_StatusLabel.EnableInClassList(StatusErrorClass, hasText && isError);
            m_StatusLabel.EnableInClassList(StatusInfoClass, hasText && !isError);
        }

        private void SetHidden(bool hidden)
        {
            if (hidden == m_Hidden) return;
            m_Hidden = hidden;
            // Root comes from the base view, so the whole document is shown or hidden, not just
            // the card.
            UiElements.SetVisible(Root, !hidden);
            if (!hidden) PlayEnter(m_Card, CardEnterClass);
        }

        /// <summary>
        /// Microinteraction: the enter class starts the panel in its USS enter
        /// state and is removed after <see cref="EnterDelayMs"/>, so the USS transition to the
        /// normal state plays.
        /// </summary>
        public static void PlayEnter(VisualElement element, string enterClass)
        {
            if (element == null || string.IsNullOrEmpty(enterClass)) return;
            // The class is added now and removed by the element's own scheduler after EnterDelayMs
            // (30 ms), which lets the USS transition run from the enter state.
            element.AddToClassList(enterClass);
            element.schedule.Execute(() => element.RemoveFromClassList(enterClass)).StartingIn(EnterDelayMs);
        }
    }
}
