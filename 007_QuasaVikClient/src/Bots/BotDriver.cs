/*
 * Drives a bot or auto-ready client through connecting, readying in the lobby and moving in
 * matches. For online bots it also handles sign-in, queueing and exiting. Each frame, Update
 * derives a BotState from the network manager, lobby and match objects already in the scene. It
 * then runs the timed leave, the ready flood or the ready retry, the misbehaviour hooks, and
 * either the online stage machine or the offline quit timer. Movement is supplied separately
 * through TryReadInput, which picks fighter, looter or wanderer output and leashes the wanderer.
 * The online stages advance from Update, from the async login and queue tasks, and from session
 * events, and all verdicts come from OnlineBotFlow.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using QuasaVik.Client.Dev;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Match;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using QuasaVik.Online;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Client.Bots
{
    /// <summary>
    /// Controller for a bot client.
    ///
    /// A bot is an ordinary client: same lobby requests, same spawn pipeline, same input
    /// as a human. The differences are all in here:
    ///   * input comes from <see cref="BotWanderer"/> via <see cref="PlayerInputRouter"/>;
    ///   * the ready request goes through the real <see cref="LobbyManager.RequestReady"/>,
    ///     retried on a cadence until the server confirms the ready state.
    ///
    /// The driver is spawned on the first scene load (<see cref="EnsureForBotProcess"/>) and
    /// exactly one survives however many scene loads the process has seen. State is
    /// read from the game objects that already exist (GameNetworkBootstrap, LobbyManager,
    /// MatchControllerBase).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BotDriver : MonoBehaviour, IPlayerInputSource
    {
        private const string LogCategory = "Bot";

        /// <summary>Hard leash circle: never more than this far from the island focus point.</summary>
        public const float IslandLeashRadius = 70f;

        /// <summary>Floor of the live play-area leash radius (a shrunk storm circle can be tiny).</summary>
        public const float MinZoneLeashRadius = 5f;

        /// <summary>How much of the live play-area radius a bot may roam: safely inside the edge.</summary>
        public const float ZoneLeashFraction = 0.6f;

        /// <summary>Requests per second while flooding.</summary>
        public const float ReadyFloodPerSecond = 20f;

        /// <summary>How long the flood lasts.</summary>
        public const float ReadyFloodSeconds = 2f;

        /// <summary>The last request alone, this long after the flood.</summary>
        public const float ReadyFloodFinalDelaySeconds = 2.5f;

        /// <summary>
        /// Serves both as the misbehaviour key checked through m_Args.Misbehaves and as the prefix
        /// of the flood's log lines.
        /// </summary>
        private const string ReadyFloodKind = "readyFlood";
        /// <summary>
        /// Flood start and end lines go to this category; the final ready request after the flood
        /// is logged under LogCategory.
        /// </summary>
        private const string CheatLogCategory = "Cheat";

        /// <summary>How often the scene may be scanned for a MatchLayout.</summary>
        private const float LayoutSearchIntervalSeconds = 2f;

        /// <summary>
        /// Used by TickDeltaTime when no network config or tick rate is available, giving a step of
        /// 1/128 s (about 0.0078 s).
        /// </summary>
        private const float FallbackTickRate = 128f;

        /// <summary>How long an -online bot waits for OnlineSession to appear before giving up.</summary>
        private const float OnlineSessionWaitSeconds = 30f;

        /// <summary>
        /// Read in Awake only for -bot processes; a negative or missing value leaves
        /// m_LeaveAfterSeconds at -1, which switches UpdateLeave off.
        /// </summary>
        public const string KeyBotLeaveAfter = "botLeaveAfter";

        private LaunchArguments m_Args;
        /// <summary>
        /// Last state passed to SetState; UpdateReadyFlood, UpdateLeave and UpdateOfflineQuit all
        /// read this value, so Update refreshes it before calling them.
        /// </summary>
        private BotState m_State;
        /// <summary>
        /// Makes the first SetState call log even when the evaluated state equals the enum's
        /// default value.
        /// </summary>
        private bool m_HasLoggedState;
        /// <summary>
        /// Unscaled time before which TryReady does nothing; SetState resets it to 0 on entering
        /// Lobby so the first request goes out at once.
        /// </summary>
        private float m_NextReadyRequest;
        private bool m_Subscribed;
        private bool m_RegisteredInput;
        /// <summary>
        /// Rebuilt by EnsureWanderer whenever the active match differs from m_WanderMatch, so each
        /// match gets a fresh wanderer.
        /// </summary>
        private BotWanderer m_Wanderer;
        private BotLooter m_Looter;
        private MatchControllerBase m_WanderMatch;
        /// <summary>
        /// Cached result of the throttled scene scan in FindLayout, used only when the match
        /// exposes neither a play area nor its own layout.
        /// </summary>
        private MatchLayout m_Layout;
        private float m_NextLayoutSearch;
        private ReadyFloodStage m_ReadyFlood;
        /// <summary>
        /// Unscaled time the flood began; both the flooding and the waiting-for-final stages
        /// measure their elapsed time from here.
        /// </summary>
        private float m_ReadyFloodStart;
        /// <summary>
        /// Number of flood requests issued so far; its parity chooses ready or unready for the next
        /// request.
        /// </summary>
        private int m_ReadyFloodSent;
        private BotMisbehavior m_Misbehavior;
        private BotCombatMisbehavior m_CombatMisbehavior;
        private BotFighter m_Fighter;

        /// <summary>
        /// Set in Awake by the one surviving driver; every per-frame and event entry point returns
        /// early unless it is this instance.
        /// </summary>
        public static BotDriver Instance { get; private set; }

        public BotState State => m_State;

        /// <summary>Is this a bot process at all (never the dedicated server).</summary>
        public static bool IsRequested
        {
            get
            {
                // Either flag qualifies, so an -autoReady human client gets the driver too, but
                // only -bot registers input and runs the online and quit logic.
                var a = LaunchArguments.Current;
                return (a.IsBot || a.AutoReady) && !a.IsDedicatedServer;
            }
        }

        /// <summary>
        /// Clears the singleton before scenes load, so a stale reference left in a reused domain
        /// cannot make EnsureForBotProcess skip spawning.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        /// <summary>
        /// Spawns the driver on the first scene load instead of shipping a prefab in Bootstrap.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureForBotProcess()
        {
            // Only spawns once per process; later scene loads find Instance already set.
            if (Instance != null || !IsRequested)
            {
                return;
            }

            // AddComponent runs the new driver's Awake immediately, and that Awake repeats the
            // request check and claims Instance.
            var bootstrap = new GameObject("BotDriver");
            bootstrap.AddComponent<BotDriver>();
        }

        private void Awake()
        {
            // A component disabled inside Awake gets no OnEnable or Update call and never claims
            // Instance.
            if (!IsRequested || ClientContext.IsDedicatedServer)
            {
                enabled = false;
                return;
            }

            if (Instance != null && Instance != this)
            {
                // Only the duplicate component is removed; its GameObject stays.
                Destroy(this);
                return;
            }

            // A parented copy cannot survive scene loads: re-create it at the root with the same settings.
            if (transform.parent != null)
            {
                // The copy's Awake runs inside AddComponent, before the inspector values are
                // copied over. This works because this component returned before claiming
                // Instance, and the copied fields are read only later, in TryReady and
                // UpdateOfflineQuit.
                var root = new GameObject("BotDriver");
                var copy = root.AddComponent<BotDriver>();
                copy.readyRetrySeconds = this.readyRetrySeconds;
                copy.offlineQuitSeconds = this.offlineQuitSeconds;
                Destroy(this);
                return;
            }

            // DontDestroyOnLoad only applies to root objects, which is why the parented case above
            // is handled first.
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Must be set before BotName is used for the fighter below, since BotName returns null
            // while m_Args is null.
            m_Args = LaunchArguments.Current;
            GqLog.Info(LogCategory, $"Bot driver active (bot={m_Args.IsBot}, autoReady={m_Args.AutoReady}, headless={ClientContext.IsHeadless}).");

            // Online mode needs both -bot and -online; -autoReady alone never enters the
            // matchmaking flow.
            m_Online = m_Args.IsBot && m_Args.IsOnline;
            if (m_Online)
            {
                m_OnlineFlow = new OnlineBotFlow(m_Args.BotMatches, m_Args.OnlineIdleQuitSeconds);
            }

            // Both misbehaviour helpers are created only when the arguments ask for them and the
            // process counts as a development process; otherwise their Update calls are skipped
            // through the null checks.
            if (BotMisbehavior.IsRequested(m_Args, NetworkSimulatorSetup.IsDevelopmentProcess))
            {
                m_Misbehavior = new BotMisbehavior();
            }

            if (BotCombatMisbehavior.IsRequested(m_Args, NetworkSimulatorSetup.IsDevelopmentProcess))
            {
                m_CombatMisbehavior = new BotCombatMisbehavior(m_Args);
            }

            if (BotFighter.IsRequested(m_Args))
            {
                m_Fighter = new BotFighter(m_Args, BotName());
            }

            // For example, -botLeaveAfter 10 makes the bot leave after 10 s of continuous Alive
            // state; 0 leaves on the first Alive frame.
            if (m_Args.IsBot && m_Args.TryGetFloat(KeyBotLeaveAfter, out var leaveAfter) && leaveAfter >= 0f)
            {
                m_LeaveAfterSeconds = leaveAfter;
            }
        }

        private void OnEnable()
        {
            // Guards against registering twice when the component is re-enabled, and keeps a
            // duplicate or a disabled driver from subscribing.
            if (Instance != this || m_Subscribed)
            {
                return;
            }

            m_Subscribed = true;
            GameplayEvents.ResultsReceived += OnResults;
            GameplayEvents.LocalPlayerSpawned += OnLocalSpawned;
            GameplayEvents.LocalPlayerEliminated += OnLocalEliminated;

            // Only -bot drives the avatar's input; -autoReady alone leaves it to the human.
            if (m_Args != null && m_Args.IsBot)
            {
                m_RegisteredInput = true;
                PlayerInputRouter.Register(this);
            }
        }

        private void OnDisable()
        {
            // Input registration is tracked separately from event subscription, so it is undone
            // even if the events were never hooked.
            if (m_RegisteredInput)
            {
                m_RegisteredInput = false;
                PlayerInputRouter.Unregister(this);
            }

            if (!m_Subscribed)
            {
                return;
            }

            m_Subscribed = false;
            GameplayEvents.ResultsReceived -= OnResults;
            GameplayEvents.LocalPlayerSpawned -= OnLocalSpawned;
            GameplayEvents.LocalPlayerEliminated -= OnLocalEliminated;

            // Also detaches the online session handlers, so a disabled driver gets no further
            // sign-out or hub callbacks.
            UnsubscribeOnline();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            if (Instance != this)
            {
                return;
            }

            var nm = ClientContext.Network;
            // Evaluated first so every later step in this frame sees the current state.
            SetState(Evaluate(nm));

            UpdateLeave();

            // The flood runs first each frame and, while it returns true, the normal retry is
            // suppressed. Staging lobbies are never readied.
            if (!UpdateReadyFlood() && m_State == BotState.Lobby && !IsStagingLobby())
            {
                TryReady();
            }
            // Misbehaviour hooks run every frame in any state; each helper decides for itself when
            // to act.
            m_Misbehavior?.Update(Time.unscaledTime);
            m_CombatMisbehavior?.Update();

            // Online bots exit only through FinishOnline, so the offline quit timer below never
            // runs for them.
            if (m_Online)
            {
                UpdateOnline();
                return;
            }

            UpdateOfflineQuit(nm);
        }

        /// <summary>
        /// The lobby is checked before the match controller, so a spawned lobby always wins. In a
        /// running match without a spawned local avatar, every stage except None (the arena still
        /// loading) reads as Eliminated.
        /// </summary>
        private BotState Evaluate(NetworkManager nm)
        {
            // While the network manager is not running as a client, the bootstrap's connecting
            // flag decides between Connecting and Offline.
            var bootstrap = GameNetworkBootstrap.Instance;
            if (nm == null || !nm.IsListening || !nm.IsClient)
            {
                return (bootstrap != null && bootstrap.IsConnecting) ? BotState.Connecting : BotState.Offline;
            }

            // Listening as a client but not yet accepted by the server still counts as Connecting.
            if (!nm.IsConnectedClient)
            {
                return BotState.Connecting;
            }

            var lobby = LobbyManager.Instance;
            if (lobby != null && lobby.IsSpawned)
            {
                // A missing lobby entry also reads as Lobby, which is why TryReady separately
                // requires the entry before sending.
                return lobby.TryGetEntry(nm.LocalClientId, out var entry) && entry.ready ? BotState.Ready : BotState.Lobby;
            }

            var match = MatchControllerBase.Active;
            if (match != null && match.IsSpawned)
            {
                var stage = match.Stage.Value;
                // An ended match reports Results even if the local avatar is still spawned.
                if (stage == MatchStage.Ended)
                {
                    return BotState.Results;
                }

                var avatar = PlayerAvatar.Local;
                if (avatar != null && avatar.IsSpawned)
                {
                    return avatar.IsAlive.Value ? BotState.Alive : BotState.Eliminated;
                }

                // Before the avatar spawns, while the match has not started, the bot is loading, not dead.
                return stage == MatchStage.None ? BotState.ArenaLoading : BotState.Eliminated;
            }

            // Connected but with neither a spawned lobby nor a spawned match, such as between
            // scene loads.
            return BotState.Connected;
        }

        private void TryReady()
        {
            // This throttle is the retry cadence: requests repeat every readyRetrySeconds until
            // Evaluate sees the entry ready and the state moves to Ready.
            if (Time.unscaledTime < m_NextReadyRequest)
            {
                return;
            }

            var lobby = LobbyManager.Instance;
            var nm = ClientContext.Network;
            // Sends nothing until the server has created this client's lobby entry, because a
            // request before then has no entry to set.
            if (lobby == null || !lobby.IsSpawned || nm == null || !lobby.TryGetEntry(nm.LocalClientId, out _))
            {
                return;
            }

            // The next retry is scheduled before the request goes out; with the default of 2 s,
            // requests go out at t, t+2, t+4 while the state stays Lobby.
            m_NextReadyRequest = Time.unscaledTime + readyRetrySeconds;
            lobby.RequestReady(true);
            GqLog.Info(LogCategory, "Ready requested");
        }

        /// <summary>
        /// Drives the ready-flood misbehaviour and returns true while it owns the ready traffic.
        ///
        /// Flood first, final request second: the flood alternates ready and unready, and a
        /// separate, later always-true request follows it. After that the retry loop takes over
        /// again, which it must (a dropped ready would otherwise strand the run).
        /// </summary>
        private bool UpdateReadyFlood()
        {
            if (m_ReadyFlood == ReadyFloodStage.Done)
            {
                return false;
            }

            if (m_ReadyFlood == ReadyFloodStage.NotStarted)
            {
                // Only a -bot process whose arguments name this misbehaviour floods; every other
                // process marks it Done and never checks again.
                if (m_Args == null || !m_Args.IsBot || !m_Args.Misbehaves(ReadyFloodKind))
                {
                    m_ReadyFlood = ReadyFloodStage.Done;
                    return false;
                }

                // Wait for the real lobby before starting: the driver can come up before the match
                // finished loading.
                if (m_State != BotState.Lobby || !TryGetOwnLobby(out var startLobby))
                {
                    return false;
                }

                // No flood in a staging lobby.
                if (startLobby.Staging.Value)
                {
                    // Marked Done, not left NotStarted, so the flood never starts in a later
                    // non-staging lobby.
                    m_ReadyFlood = ReadyFloodStage.Done;
                    return false;
                }

                // Runs only once, when the flood is started; the code below then handles both the
                // flooding and the waiting stages.
                m_ReadyFlood = ReadyFloodStage.Flooding;
                m_ReadyFloodStart = Time.unscaledTime;
                m_ReadyFloodSent = 0;
                GqLog.Info(CheatLogCategory, $"{ReadyFloodKind} start sent=0");
            }

            // Checked every frame of both stages, so losing the lobby ends the flood without the
            // final request.
            if (!TryGetOwnLobby(out var lobby))
            {
                // The lobby went away mid-flood (match started, disconnect): close the flood in the log.
                if (m_ReadyFlood == ReadyFloodStage.Flooding)
                {
                    EndReadyFlood();
                }

                m_ReadyFlood = ReadyFloodStage.Done;
                return false;
            }

            var elapsed = Time.unscaledTime - m_ReadyFloodStart;
            if (m_ReadyFlood == ReadyFloodStage.Flooding)
            {
                // The target is capped at 20 × 2 = 40 requests. At an elapsed time of 0.37 s it is
                // floor(7.4) + 1 = 8, so requests 0 to 7 go out in this frame if none were sent
                // yet. Slow frames catch up in a single burst.
                var target = Mathf.Min(
                    Mathf.RoundToInt(ReadyFloodPerSecond * ReadyFloodSeconds),
                    Mathf.FloorToInt(elapsed * ReadyFloodPerSecond) + 1);
                while (m_ReadyFloodSent < target)
                {
                    // Even counts ask for ready and odd counts for unready, so request 39, the
                    // last of 40, asks for unready. That is why a separate final ready follows.
                    lobby.RequestReady(m_ReadyFloodSent % 2 == 0);
                    m_ReadyFloodSent++;
                }

                // By 2 s the target has reached its cap of 40, so every flood request has been
                // sent before the stage changes.
                if (elapsed >= ReadyFloodSeconds)
                {
                    EndReadyFlood();
                    m_ReadyFlood = ReadyFloodStage.WaitingForFinal;
                }

                return true;
            }

            // With the constants above, the final request is held until 4.5 s after the flood
            // started. Returning true keeps TryReady quiet until then.
            if (elapsed < ReadyFloodSeconds + ReadyFloodFinalDelaySeconds)
            {
                return true;
            }

            // Done before sending, so this final request is issued only once.
            m_ReadyFlood = ReadyFloodStage.Done;

            // The normal path from here on: the retry loop owns readiness again.
            m_NextReadyRequest = Time.unscaledTime + readyRetrySeconds;
            lobby.RequestReady(true);
            GqLog.Info(LogCategory, $"Ready requested ({ReadyFloodKind} final)");
            return true;
        }

        private void EndReadyFlood()
        {
            GqLog.Info(CheatLogCategory, $"{ReadyFloodKind} end sent={m_ReadyFloodSent.ToString(CultureInfo.InvariantCulture)}");
        }

        private static bool IsStagingLobby()
        {
            var lobby = LobbyManager.Instance;
            // Unlike TryGetOwnLobby, this needs only a spawned lobby and ignores the connection
            // and the local entry.
            return lobby != null && lobby.IsSpawned && lobby.Staging.Value;
        }

        private static bool TryGetOwnLobby(out LobbyManager lobby)
        {
            lobby = LobbyManager.Instance;
            var nm = ClientContext.Network;
            // Requires a connected client with its own entry, so the flood never sends before the
            // server has registered this client.
            return lobby != null && lobby.IsSpawned && nm != null && nm.IsConnectedClient
                && lobby.TryGetEntry(nm.LocalClientId, out _);
        }

        /// <summary>
        /// -botLeaveAfter: once this bot has been Alive that long, the driver requests an
        /// intentional leave and then shuts the connection down.
        /// </summary>
        private void UpdateLeave()
        {
            // One-shot: once the leave has been sent, the timer never runs again, even if the bot
            // is alive in a later match.
            if (m_LeaveAfterSeconds < 0f || m_LeaveSent)
            {
                return;
            }

            if (m_State != BotState.Alive)
            {
                // Any frame outside Alive restarts the count, so the time must be one unbroken
                // Alive stretch.
                m_AliveSince = -1f;
                return;
            }

            if (m_AliveSince < 0f)
            {
                m_AliveSince = Time.unscaledTime;
            }

            // With a 10 s setting and Alive first seen at 100 s, the leave fires on the first
            // frame at or after 110 s.
            if (Time.unscaledTime - m_AliveSince < m_LeaveAfterSeconds)
            {
                return;
            }

            m_LeaveSent = true;
            // Shutdown follows whether or not the leave intent could be sent; the log records
            // which case happened.
            var sent = MatchControllerBase.ClientRequestLeave();
            GqLog.Info(LogCategory, $"Leaving the match on purpose (intent {(sent ? "sent" : "not sent")})");
            var bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap != null)
            {
                bootstrap.Shutdown();
            }
        }

        [SerializeField, Min(0.25f),
         Tooltip("Seconds between ready requests while the server has not confirmed the ready state.")]
        private float readyRetrySeconds = 2f;

        [SerializeField, Min(0f),
         Tooltip("Player builds with -bot: quit after this many seconds offline (0 = never).")]
        private float offlineQuitSeconds = 30f;

        /// <summary>
        /// The float timers below use -1 to mean not started; m_PlayAgainPlayed holds the played
        /// count at the last play-again request, -1 meaning none yet.
        /// </summary>
        private float m_OfflineSince = -1f;
        private float m_OnlineWaitSince = -1f;
        private int m_PlayAgainPlayed = -1;
        private float m_LeaveAfterSeconds = -1f;
        private float m_AliveSince = -1f;

        private void UpdateOfflineQuit(NetworkManager nm)
        {
            // Editor sessions are never quit by this timer.
            if (!m_Args.IsBot || offlineQuitSeconds <= 0f || Application.isEditor)
            {
                return;
            }

            // A shutdown in progress does not count as offline, so the timer only starts once the
            // network manager has fully stopped or is gone.
            bool offline = m_State == BotState.Offline && (nm == null || (!nm.IsListening && !nm.ShutdownInProgress));
            if (!offline)
            {
                m_OfflineSince = -1f;
                return;
            }

            // The first offline frame only records the time. With the default of 30 s, a bot
            // offline since 12 s quits on the first frame at or after 42 s.
            if (m_OfflineSince < 0f)
            {
                m_OfflineSince = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - m_OfflineSince >= offlineQuitSeconds)
            {
                var bootstrap = GameNetworkBootstrap.Instance;
                // Falls back to "none" when there is no bootstrap or it has no recorded reason.
                string reason = bootstrap != null && !string.IsNullOrEmpty(bootstrap.LastDisconnectReason) ? bootstrap.LastDisconnectReason : "none";
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Offline for {0:0}s (last reason: {1}); exiting.", offlineQuitSeconds, reason));
                // Disabled before quitting so no further Update runs while the application shuts
                // down.
                enabled = false;
                Application.Quit();
            }
        }

        // ------------------------------------------------------------------ online (matchmaking)

        private bool m_Online;
        /// <summary>
        /// Created in Awake only for online bots; it counts matches, applies the idle timeout and
        /// turns events into verdicts.
        /// </summary>
        private OnlineBotFlow m_OnlineFlow;
        private OnlineStage m_OnlineStage;
        /// <summary>
        /// Unscaled time the Draining stage began, passed to IsDrainOver.
        /// </summary>
        private float m_OnlineDrainSince;
        /// <summary>
        /// Held only so UnsubscribeOnline can detach the handlers added in BeginOnline.
        /// </summary>
        private OnlineSession m_OnlineSession;
        private QuasaVik.Client.Dev.TicketProbe m_Probe;
        /// <summary>
        /// Belongs to the timed leave, not to the online flow; it makes UpdateLeave fire once.
        /// </summary>
        private bool m_LeaveSent;

        private void UpdateOnline()
        {
            // Once finished, nothing further runs, even in the editor where FinishOnline does not
            // quit.
            if (m_OnlineStage == OnlineStage.Finished)
            {
                return;
            }

            var session = OnlineSession.Instance;
            if (m_OnlineStage == OnlineStage.WaitingForSession)
            {
                // Waits for an active session that is still signed out; a session found in any
                // other status is not taken over and counts toward the timeout.
                if (session == null || !session.IsActive || session.Status != OnlineSessionState.SignedOut)
                {
                    // The first waiting frame only records the time, so the timeout counts from
                    // the first frame that finds no usable session.
                    if (m_OnlineWaitSince < 0f)
                    {
                        m_OnlineWaitSince = Time.unscaledTime;
                        return;
                    }

                    if (Time.unscaledTime - m_OnlineWaitSince >= OnlineSessionWaitSeconds)
                    {
                        GqLog.Error(LogCategory, $"No active online session after {OnlineSessionWaitSeconds:0} s (is OnlineSession in the Bootstrap scene?); exiting.");
                        FinishOnline(1);
                    }
                    return;
                }

                // Moves straight to LoggingIn, or to Finished on a configuration error, so this
                // branch does not run again.
                BeginOnline(session);
                return;
            }

            if (m_OnlineStage == OnlineStage.Draining)
            {
                // Draining is entered only from OnOnlineSignedOut; the stored flow verdict is
                // applied once the drain check reports it is over.
                if (OnlineBotFlow.IsDrainOver(IsConnectedToGameServer(), Time.unscaledTime, m_OnlineDrainSince))
                {
                    ApplyOnline(m_OnlineFlow.Verdict);
                }
                return;
            }

            if (m_OnlineStage == OnlineStage.Running && session != null)
            {
                // Idle means sitting in the hub with no current match and no queue; the flow uses
                // this for its idle timeout and can return a finishing verdict from Tick.
                bool idleInHub = session.Status == OnlineSessionState.Hub
                    && !session.Joiner.CurrentMatchId.HasValue
                    && session.State.Queue == null;
                ApplyOnline(m_OnlineFlow.Tick(Time.unscaledTime, idleInHub));
            }
        }

        private void BeginOnline(OnlineSession session)
        {
            string account = m_Args.BotAccount;
            // A missing account is fatal: the process exits with code 1 instead of waiting.
            if (string.IsNullOrEmpty(account))
            {
                GqLog.Error(LogCategory, "An -online bot needs -botAccount <name>; exiting.");
                FinishOnline(1);
                return;
            }

            // The probe runs only in development processes. Auto-join is switched off so the probe
            // decides joins, and LoginOnlineAsync switches it back on when the probe claims its
            // own join.
            if (m_Args.TicketProbe && NetworkSimulatorSetup.IsDevelopmentProcess)
            {
                // A probe that cannot load ends the process with code 1 before any login.
                if (!TicketProbe.TryLoad(out m_Probe))
                {
                    FinishOnline(1);
                    return;
                }
                session.Joiner.AutoJoin = false;
            }

            m_OnlineSession = session;
            // Handlers are attached before login starts, so a sign-out during login is already
            // seen.
            session.ReturnedToHub += OnOnlineReturned;
            session.SignedOut += OnOnlineSignedOut;
            session.Joiner.GaveUp += OnOnlineGaveUp;
            // Set before starting the task; LoginOnlineAsync checks this stage after each await to
            // tell whether something else has ended or moved the flow.
            m_OnlineStage = OnlineStage.LoggingIn;
            GqLog.Info(LogCategory, "Online login account=" + account);
            // The task is discarded; failures in the login call are caught inside and turned into
            // a login failure.
            _ = LoginOnlineAsync(session, account);
        }

        private async Task LoginOnlineAsync(OnlineSession session, string account)
        {
            ApiResult result;
            try
            {
                // The argument names an environment variable, not the password; with no name
                // given, the login passes only the account.
                string passwordEnv = m_Args.BotPasswordEnv;
                if (string.IsNullOrEmpty(passwordEnv))
                {
                    result = await session.LoginAsBotAsync(account);
                }
                else
                {
                    // Read once and clear, so the password does not linger in the process environment.
                    string password = Environment.GetEnvironmentVariable(passwordEnv);
                    Environment.SetEnvironmentVariable(passwordEnv, null);
                    // An unset or empty variable produces a failed result with the "no_password"
                    // code instead of a login call.
                    result = string.IsNullOrEmpty(password)
                        ? new ApiResult(0, new ApiError(0, "no_password", 0, null))
                        : await session.LoginAsBotWithPasswordAsync(account, password);
                }
            }
            catch (Exception e)
            {
                // Only the exception type is logged, and the result is treated as a failed login
                // below.
                GqLog.Warn(LogCategory, "Online login failed: " + e.GetType().Name);
                result = null;
            }

            // Unity's overloaded null check catches a destroyed driver; a changed stage means a
            // session event or FinishOnline took over during the await.
            if (this == null || m_OnlineStage != OnlineStage.LoggingIn)
            {
                return;
            }

            // A successful API result alone is not enough; the session status must also count as
            // signed in.
            bool signedIn = OnlineBotFlow.CountsAsSignedIn(session.Status);
            if (result == null || !result.Ok || !signedIn)
            {
                // Passes the error code, or null when there was none or an exception occurred; the
                // flow returns the verdict that decides whether to finish.
                ApplyOnline(m_OnlineFlow.OnLoginFailed(result != null && result.Error != null ? result.Error.Code : null));
                return;
            }

            if (m_Probe == null)
            {
                // Without a probe, login leads straight to queueing or Running.
                await QueueConfiguredMatchAsync(session);
                return;
            }

            m_OnlineStage = OnlineStage.Probing;
            await m_Probe.RunAsync(session);
            // Same check as after login: a destroyed driver or a changed stage means the probe
            // result is ignored.
            if (this == null || m_OnlineStage != OnlineStage.Probing)
            {
                return;
            }

            // When the probe did not claim a join of its own, the run ends successfully with exit
            // code 0.
            if (!m_Probe.OwnJoin)
            {
                FinishOnline(0);
                return;
            }

            // Auto-join is restored before the stage becomes Running, and the probe's own match is
            // then joined if it reported one.
            session.Joiner.AutoJoin = true;
            m_OnlineStage = OnlineStage.Running;
            if (m_Probe.OwnMatchId.HasValue)
            {
                session.Joiner.Join(m_Probe.OwnMatchId.Value);
            }
        }

        private async Task QueueConfiguredMatchAsync(OnlineSession session)
        {
            // Queueing needs both a hub mode and a variant, a session in the hub, and no existing
            // queue; otherwise the bot runs without queueing and may still join through auto-join.
            if (string.IsNullOrEmpty(m_Args.HubMode) || string.IsNullOrEmpty(m_Args.HubVariant)
                || session.Status != OnlineSessionState.Hub || session.State.Queue != null)
            {
                m_OnlineStage = OnlineStage.Running;
                return;
            }

            m_OnlineStage = OnlineStage.Queueing;
            // Region "auto" is sent when no region was given; the bot count and difficulty are
            // passed through even when absent.
            string region = string.IsNullOrEmpty(m_Args.HubRegion) ? "auto" : m_Args.HubRegion;
            int? bots = m_Args.HubBots;
            string difficulty = m_Args.HubBotDifficulty;
            GqLog.Info(LogCategory, "Online queue mode=" + m_Args.HubMode + " variant=" + m_Args.HubVariant + " region=" + region
                + (bots.HasValue ? " bots=" + bots.Value : "")
                + (difficulty != null ? " difficulty=" + difficulty : ""));

            ApiResult result;
            try
            {
                result = await session.QueueAsync(m_Args.HubMode, m_Args.HubVariant, region, bots, difficulty);
            }
            catch (Exception e)
            {
                GqLog.Warn(LogCategory, "Online queue failed: " + e.GetType().Name);
                result = null;
            }

            // A finish or other stage change during the await wins over this result.
            if (this == null || m_OnlineStage != OnlineStage.Queueing)
            {
                return;
            }

            // A failed queue is handed to the flow, which decides whether the run stops or
            // continues.
            if (result == null || !result.Ok)
            {
                ApplyOnline(m_OnlineFlow.OnQueueFailed(result != null && result.Error != null ? result.Error.Code : null));
                return;
            }

            // In Running, UpdateOnline ticks the flow and TryPlayAgain may act on results.
            m_OnlineStage = OnlineStage.Running;
        }

        private void OnOnlineReturned(string reason)
        {
            // The flow counts the return to the hub and may report that the configured matches are
            // done.
            ApplyOnline(m_OnlineFlow.OnReturnedToHub(reason));
        }

        private void OnOnlineGaveUp(string code)
        {
            ApplyOnline(m_OnlineFlow.OnGaveUp(code));
        }

        private void OnOnlineSignedOut(string reason)
        {
            var verdict = m_OnlineFlow.OnSignedOut(reason);
            // When the flow allows it and the game connection is still up in the Running stage,
            // the verdict is deferred until the drain is over, so the match connection is not cut
            // by quitting.
            if (OnlineBotFlow.ShouldDrainAfterSignOut(verdict, m_OnlineStage == OnlineStage.Running, IsConnectedToGameServer()))
            {
                m_OnlineStage = OnlineStage.Draining;
                m_OnlineDrainSince = Time.unscaledTime;
                return;
            }

            ApplyOnline(verdict);
        }

        private static bool IsConnectedToGameServer()
        {
            // Reads NetworkManager.Singleton directly, whereas Evaluate and TickDeltaTime go
            // through ClientContext.Network.
            var nm = NetworkManager.Singleton;
            return nm != null && nm.IsListening && nm.IsClient && nm.IsConnectedClient;
        }

        private void ApplyOnline(OnlineBotVerdict verdict)
        {
            // Makes late events after finishing harmless.
            if (m_OnlineStage == OnlineStage.Finished)
            {
                return;
            }

            switch (verdict)
            {
                case OnlineBotVerdict.MatchesDone:
                    GqLog.Info(LogCategory, "Online matches done n=" + m_OnlineFlow.Played.ToString(CultureInfo.InvariantCulture));
                    break;
                case OnlineBotVerdict.IdleTimeout:
                    GqLog.Info(LogCategory, "Online idle timeout");
                    break;
                case OnlineBotVerdict.Stopped:
                    GqLog.Info(LogCategory, "Online stopped reason=" + m_OnlineFlow.StopReason);
                    break;
                // Any other verdict means keep going, so it is ignored without logging.
                default:
                    return;
            }

            // All three terminal verdicts exit with code 0; only configuration and probe errors
            // use code 1.
            FinishOnline(0);
        }

        private void FinishOnline(int exitCode)
        {
            m_OnlineStage = OnlineStage.Finished;
            UnsubscribeOnline();
            // In the editor, only the stage and the handlers change; play mode keeps running.
            if (!Application.isEditor)
            {
                Application.Quit(exitCode);
            }
        }

        private void UnsubscribeOnline()
        {
            var session = m_OnlineSession;
            // Cleared before detaching, so a second call from OnDisable after FinishOnline does
            // nothing.
            m_OnlineSession = null;
            if (session == null)
            {
                return;
            }

            session.ReturnedToHub -= OnOnlineReturned;
            session.SignedOut -= OnOnlineSignedOut;
            // The Joiner is checked for null before detaching the give-up handler.
            if (session.Joiner != null)
            {
                session.Joiner.GaveUp -= OnOnlineGaveUp;
            }
        }

        private void SetState(BotState state)
        {
            // Only real transitions are logged and applied, apart from the very first call.
            if (m_HasLoggedState && state == m_State)
            {
                return;
            }

            m_HasLoggedState = true;
            m_State = state;
            if (state == BotState.Lobby)
            {
                // Entering Lobby, including coming back after a match, lets TryReady send
                // immediately.
                m_NextReadyRequest = 0f;
            }

            GqLog.Info(LogCategory, "State -> " + state);
        }

        public bool TryReadInput(PlayerAvatar avatar, out MotorInput input)
        {
            input = default;
            // Returning false hands input back to the router; the wanderer is paused so its motion
            // does not carry over when input resumes.
            if (Instance != this || avatar == null || !avatar.IsSpawned || !avatar.IsAlive.Value)
            {
                m_Wanderer?.Pause();
                return false;
            }

            var match = MatchControllerBase.Active;
            // No input before the match runs or while movement is frozen, such as during a
            // countdown.
            if (match == null || !match.IsSpawned || !match.IsMatchRunning || match.IsMovementFrozen)
            {
                m_Wanderer?.Pause();
                return false;
            }

            // Must run before the steps below: it creates the wanderer and looter they use and
            // resets them when the match changes.
            EnsureWanderer(avatar, match);
            var context = BuildContext(avatar, match);
            // One network tick rather than the frame time; at a 30 Hz tick rate that is about
            // 0.033 s.
            float dt = TickDeltaTime();

            // Priority is fighter, then looter, then wanderer; whichever produces input pauses the
            // wanderer, so its state does not advance underneath.
            if (m_Fighter != null && m_Fighter.TryStep(dt, avatar, match, out input))
            {
                m_Wanderer.Pause();
                return true;
            }

            if (m_Looter != null && m_Looter.TryStep(dt, avatar, in context, out input))
            {
                m_Wanderer.Pause();
                return true;
            }

            // The wanderer always produces input, so a running match with a live avatar always
            // gets bot input.
            input = m_Wanderer.Step(dt, in context);
            return true;
        }

        private void EnsureWanderer(PlayerAvatar avatar, MatchControllerBase match)
        {
            // The same match reuses the wanderer, and a new match object rebuilds it.
            if (m_Wanderer != null && m_WanderMatch == match)
            {
                return;
            }

            m_WanderMatch = match;
            // The seed comes from the bot name, so the same name wanders the same way each match;
            // the initial heading is the avatar's current yaw.
            m_Wanderer = new BotWanderer(WanderSeed(), avatar.transform.eulerAngles.y);
            GqLog.Info(LogCategory, "Wander seed=" + m_Wanderer.Seed.ToString(CultureInfo.InvariantCulture));

            // The looter is created once and reset for each new match, while the fighter is
            // created only in Awake and just reset here.
            if (m_Looter == null)
            {
                m_Looter = new BotLooter(m_Args, BotName());
            }
            else
            {
                m_Looter.Reset();
            }

            m_Fighter?.Reset();
        }

        /// <summary>The bot's name: the player name when given, else the bot account.</summary>
        private string BotName()
        {
            if (m_Args == null)
            {
                return null;
            }
            // An empty player name falls back to the account, which may itself be empty.
            return string.IsNullOrEmpty(m_Args.PlayerName) ? m_Args.BotAccount : m_Args.PlayerName;
        }

        private int WanderSeed()
        {
            string name = BotName();
            if (!string.IsNullOrEmpty(name))
            {
                return BotWanderer.SeedFromName(name);
            }

            // Without a name, the process id seeds the wanderer, so unnamed bots in separate
            // processes usually differ.
            return BotWanderer.SeedFromName(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
        }

        private BotWanderContext BuildContext(PlayerAvatar avatar, MatchControllerBase match)
        {
            var context = new BotWanderContext { Position = avatar.transform.position };

            // The live play area wins over the island leash, so bots follow a shrinking zone.
            if (match.TryGetPlayArea(out var center, out var radius))
            {
                context.LeashCenter = center;
                // For example, a 100 m play area gives a 60 m leash, while a 5 m area gives max(5,
                // 3) = 5 m.
                context.LeashRadius = Mathf.Max(MinZoneLeashRadius, ZoneLeashFraction * radius);
                return context;
            }

            // The match's own layout is preferred, and the throttled scene scan is only a
            // fallback.
            var layout = match.Layout != null ? match.Layout : FindLayout();
            if (layout == null)
            {
                // With no area and no layout, the leash centres on the bot with infinite radius,
                // which removes the limit.
                context.LeashCenter = context.Position;
                context.LeashRadius = float.MaxValue;
                return context;
            }

            context.LeashCenter = layout.FocusPoint;
            context.LeashRadius = IslandLeashRadius;
            return context;
        }

        private MatchLayout FindLayout()
        {
            // Scans at most once every 2 s until a layout is found. Unity's null check makes a
            // destroyed cached layout read as null, so scanning then resumes.
            if (m_Layout == null && Time.unscaledTime >= m_NextLayoutSearch)
            {
                m_NextLayoutSearch = Time.unscaledTime + LayoutSearchIntervalSeconds;
                m_Layout = FindAnyObjectByType<MatchLayout>();
            }

            return m_Layout;
        }

        private static float TickDeltaTime()
        {
            var nm = ClientContext.Network;
            // Falls back to FallbackTickRate when there is no network manager, no config, or a
            // zero tick rate.
            uint tickRate = nm != null && nm.NetworkConfig != null ? nm.NetworkConfig.TickRate : 0u;
            return 1f / (tickRate > 0u ? tickRate : FallbackTickRate);
        }

        private void OnLocalSpawned(PlayerAvatar avatar)
        {
            if (avatar != null)
            {
                GqLog.Info(LogCategory, $"Avatar spawned name={avatar.Name} at {avatar.transform.position}");
            }
        }

        private void OnLocalEliminated(PlayerAvatar avatar)
        {
            GqLog.Info(LogCategory, "Eliminated; spectating");
            // Logged here and again on results, so a bot eliminated before the match ends reports
            // its fighter summary twice.
            m_Fighter?.LogSummary();
        }

        private void OnResults(MatchResults results)
        {
            int placement = 0;
            int kills = 0;
            // The spawned avatar's client id replaces the context id when available; otherwise the
            // context id is used.
            ulong clientId = ClientContext.LocalClientId;
            var avatar = PlayerAvatar.Local;
            if (avatar != null && avatar.IsSpawned)
            {
                clientId = avatar.PlayerClientId.Value;
            }

            // Placement and kills stay 0 when this client has no row or the rows are missing.
            if (results.rows != null)
            {
                for (int i = 0; i < results.rows.Length; i++)
                {
                    if (results.rows[i].clientId == clientId)
                    {
                        placement = results.rows[i].placement;
                        kills = results.rows[i].kills;
                        break;
                    }
                }
            }

            string winner = results.hasWinner ? results.winnerName.ToString() : "none";
            GqLog.Info(LogCategory, $"Results winner={winner} reason={results.reason} placement={placement} kills={kills}");
            m_Fighter?.LogSummary();
            // Play again is only attempted from the results event and only for online bots.
            TryPlayAgain();
        }

        private void TryPlayAgain()
        {
            // Only in the Running stage, and at most once for each played count, so repeated
            // results events for the same match do not request twice.
            if (!m_Online || m_OnlineFlow == null || m_OnlineStage != OnlineStage.Running || m_PlayAgainPlayed == m_OnlineFlow.Played)
            {
                return;
            }

            var session = m_OnlineSession;
            // OnlineBotFlow decides from the play-again flag, the match count reached and whether
            // the session currently allows playing again.
            if (session == null || !OnlineBotFlow.ShouldPlayAgain(m_Args.BotPlayAgain, m_OnlineFlow.IsFinished, m_OnlineFlow.Played, m_OnlineFlow.Matches, session.CanPlayAgain))
            {
                return;
            }

            // Recorded before requesting so a reentrant results event is ignored.
            m_PlayAgainPlayed = m_OnlineFlow.Played;
            GqLog.Info(LogCategory, "Play again");
            session.RequestPlayAgain();
            var bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap != null)
            {
                // The game server connection is shut down after the request, leaving the online
                // session to take the bot to its next match.
                bootstrap.Shutdown();
            }
        }

        /// <summary>
        /// Stages only move forward in normal use, but LoginOnlineAsync can skip Queueing and
        /// Probing, and Draining and Finished can be entered from the event handlers.
        /// </summary>
        private enum OnlineStage : byte
        {
            WaitingForSession = 0,
            LoggingIn = 1,
            Queueing = 2,
            Probing = 3,
            Running = 4,
            Draining = 5,
            Finished = 6,
        }

        /// <summary>
        /// Done is terminal: once reached, UpdateReadyFlood returns false for the rest of the
        /// process.
        /// </summary>
        private enum ReadyFloodStage : byte
        {
            NotStarted = 0,
            Flooding = 1,
            WaitingForFinal = 2,
            Done = 3,
        }
    }
}
