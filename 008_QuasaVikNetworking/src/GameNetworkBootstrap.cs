/*
 * Boots one Unity Netcode process in one of three roles, chosen from the launch arguments:
 * dedicated server, host, or client/bot. Awake picks the NetworkManager, keeps a single instance,
 * resolves the game mode and match settings, builds the session registry and approval handler, and
 * configures the transport. Start launches the chosen role. Update then drives the recurring work
 * on the main thread: the allocated boot step machine, the intent guard, queued drops, approval
 * sweeps, heartbeats, retries and background throttling. Netcode callbacks only queue drops and
 * set flags, and Update acts on them later, so the two share state through those fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Allocated;
using QuasaVik.Networking.Join;
using QuasaVik.Networking.Security;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Boots one process either as a dedicated server, a host or a client, depending on the
    /// launch arguments parsed by <see cref="LaunchArguments.Current"/>.
    /// It owns the <c>NetworkManager</c>, configures it from <see cref="NetworkSettingsConfig"/>
    /// and <see cref="MatchConfig"/>, and handles client connect/disconnect events. It is a
    /// singleton: a duplicate in another scene destroys itself.
    /// With <c>-agent</c> the process runs as an allocated dedicated server driven by a local agent.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class GameNetworkBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Resolved by ResolveNetworkManager in this order: this field, a NetworkManager on the
        /// same GameObject, NetworkManager.Singleton, then any NetworkManager in the loaded scenes.
        /// When a duplicate bootstrap is discarded, DestroyDuplicate destroys this field's
        /// GameObject if it is not the manager the surviving bootstrap kept.
        /// </summary>
        [Tooltip("NetworkManager to configure. Defaults to one on this GameObject or NetworkManager.Singleton.")]
        [SerializeField] private NetworkManager networkManager;
        /// <summary>
        /// When unassigned, Awake creates a default NetworkSettingsConfig instance. A -tickRate
        /// override is written to a runtime clone, so the assigned asset is never modified.
        /// </summary>
        [Tooltip("Transport and protocol defaults.")]
        [SerializeField] private NetworkSettingsConfig networkSettings;
        /// <summary>
        /// BaseMatchSettings clones this config's settings, or uses a new MatchSettings when the
        /// config or its settings are null. ManifestSettingsMapper receives these settings as the
        /// base for an allocated match.
        /// </summary>
        [Tooltip("Match tuning. A runtime clone with launch-argument overrides is used.")]
        [SerializeField] private MatchConfig matchConfig;
        /// <summary>
        /// Read by ResolveServerMode and by ManifestValidation. When it is null, resolution logs a
        /// warning and the process runs with ActiveGameMode.Fallback.
        /// </summary>
        [Tooltip("Every game mode of this build (generated). The server resolves -modeId/-variant against it.")]
        [SerializeField] private GameModeCatalog gameModeCatalog;
        /// <summary>
        /// ConfigureNetworkManager adds this list only when NetworkConfig.Prefabs does not already
        /// contain it, so re-running configuration never adds it twice.
        /// </summary>
        [Tooltip("Optional prefab list added to NetworkConfig.Prefabs if missing.")]
        [SerializeField] private NetworkPrefabsList networkPrefabs;
        /// <summary>
        /// The initial budget copied into m_AutoRetriesLeft. Each scheduled retry decrements it,
        /// and a successful connection restores it. With 15 retries and a 2 s delay, an unreachable
        /// server is tried 16 times before the client returns to the menu.
        /// </summary>
        [Min(0)] [Tooltip("How many times an auto-started client (-mode client / -bot) retries an unreachable server.")]
        [SerializeField] private int autoConnectRetries = 15;
        /// <summary>
        /// ScheduleRetryOrReturn sets m_RetryAt to the current unscaled time plus this delay, so it
        /// is measured from the moment the previous attempt stopped.
        /// </summary>
        [Min(0.1f)] [Tooltip("Delay between auto-connect retries, in seconds.")]
        [SerializeField] private float autoConnectRetryDelaySeconds = 2f;

        /// <summary>
        /// Assigned only in AwakeAllocated, so a process without -agent keeps the enum default. The
        /// Allocated value turns on drop-reason recording, agent notifications on join, leave and
        /// kick, and exiting the process when the server stops.
        /// </summary>
        private ServerRunMode m_RunMode;
        // `-agent`: an allocated process — the agent owns boot, the port and the lifecycle.
        private bool m_AgentRequested;
        // Allocated boot as an explicit step machine. Asynchronous agent calls run as tasks
        // that Update polls; every exit goes through ExitAllocated.
        private AllocatedStep m_AllocatedStep;
        /// <summary>
        /// Created in StartAllocated only after every boot check has passed. ExitAllocated and
        /// TeardownAllocated dispose it.
        /// </summary>
        private AgentLink m_AgentLink;
        /// <summary>
        /// A single token shared by the manifest, ready and refusal tasks. ExitAllocated and
        /// TeardownAllocated cancel it and it is never recreated, so allocated boot runs at most
        /// once per component.
        /// </summary>
        private readonly CancellationTokenSource m_AllocatedCts = new CancellationTokenSource();
        // Worker-thread agent operations — null while idle.
        private Task<ManifestFetch> m_ManifestTask;
        /// <summary>
        /// Completes with true when the agent acknowledged the ready call. UpdateAllocated polls it
        /// during the Readying step.
        /// </summary>
        private Task<bool> m_ReadyTask;
        /// <summary>
        /// Flushes the queued abort event to the agent before exit. UpdateAllocated polls it during
        /// the Refusing step.
        /// </summary>
        private Task<bool> m_RefusalTask;
        /// <summary>
        /// Copied from the launch arguments only after it has been checked against
        /// GQ_ALLOCATION_ID.
        /// </summary>
        private Guid m_AllocationId;
        /// <summary>
        /// The validated -port value. It is passed to ReadyAsync and logged once the agent
        /// acknowledges.
        /// </summary>
        private ushort m_AllocatedPort;
        /// <summary>
        /// Realtime at which the allocated server started listening. The WaitingForStaging fallback
        /// measures its 5 s from here.
        /// </summary>
        private float m_ServerStartedAt;
        /// <summary>
        /// Next unscaled time at which the Running step may publish an agent heartbeat. Pushing it
        /// 0.25 s ahead on each publish throttles heartbeats to four per second.
        /// </summary>
        private float m_NextHeartbeatPublish;
        /// <summary>
        /// Records whether OnAllocatedLoadEventCompleted is attached, so
        /// UnsubscribeAllocatedSceneEvents detaches it at most once.
        /// </summary>
        private bool m_SceneEventsSubscribed;
        /// <summary>
        /// Next unscaled time for SweepPendingApprovals. Update pushes it forward by
        /// PendingSweepIntervalSeconds each time a sweep runs.
        /// </summary>
        private float m_NextPendingSweep;
        /// <summary>
        /// Built from the manifest's ticket key in HandleManifest and handed to the approval
        /// handler. ExitAllocated and TeardownAllocated dispose it.
        /// </summary>
        private TicketAuthenticator m_TicketAuthenticator;
        /// <summary>
        /// Created on the first manifest and then reused through the null-coalescing assignment.
        /// </summary>
        private UsedTicketSet m_UsedTickets;
        /// <summary>
        /// The allocated match runtime. Until a manifest has been accepted it is null, and every
        /// allocated hook checks for that.
        /// </summary>
        private AllocatedServer m_Allocated;
        /// <summary>
        /// Taken from the manifest's seed. Processes without -agent leave it null.
        /// </summary>
        private int? m_MatchSeed;
        /// <summary>
        /// In allocated mode each Update adds the frame time in milliseconds, for example about
        /// 33.3 at 30 fps. The heartbeat reports its P95 value.
        /// </summary>
        private readonly TickTimer m_TickTimer = new TickTimer(TickTimer.DefaultCapacity);

        /// <summary>
        /// Static, so the missing-guard warning is logged only once per domain.
        /// ResetSecurityStatics clears it at each play start.
        /// </summary>
        private static bool s_WarnedGuardMissing;
        /// <summary>
        /// The policy, store, guard and inbound monitor below are created together by
        /// StartIntentGuard and cleared together by StopIntentGuard. They are non-null only while a
        /// server is running.
        /// </summary>
        private ViolationPolicy m_Policy;
        private ViolationStore m_Store;
        private IntentGuard m_Guard;
        private InboundTransportMonitor m_InboundMonitor;
        /// <summary>
        /// Realtime, not unscaled time, because it is compared against RealtimeNow in
        /// UpdateIntentGuard.
        /// </summary>
        private double m_NextStorePrune;

        private NetworkManager m_NetworkManager;
        private UnityTransport m_Transport;
        /// <summary>
        /// Either the assigned asset, a default instance, or a clone carrying the -tickRate
        /// override. Callers read it through NetworkSettings.
        /// </summary>
        private NetworkSettingsConfig m_NetworkSettings;
        /// <summary>
        /// Always a clone or a freshly mapped object, never the MatchConfig asset's own settings,
        /// so overrides never leak into the asset.
        /// </summary>
        private MatchSettings m_MatchSettings;
        private LaunchArguments m_Args;
        /// <summary>
        /// The registry and the approval handler are created once in Awake and reused for every
        /// server start. PrepareServerState and OnServerStopped empty them between runs.
        /// </summary>
        private PlayerSessionRegistry m_Registry;
        private ConnectionApprovalHandler m_Approval;
        /// <summary>
        /// Guards the four NetworkManager event subscriptions so ConfigureNetworkManager and
        /// Unsubscribe stay balanced.
        /// </summary>
        private bool m_Subscribed;
        /// <summary>
        /// Cached client token returned by ClientToken. TryScheduleTokenRetry replaces it with a
        /// new token when the retry policy asks for a fresh one.
        /// </summary>
        private string m_ProcessToken;
        private NetworkBandwidthMonitor m_Bandwidth;
        private ServerPerfMonitor m_ServerPerf;
        private ActiveGameMode m_ActiveMode = ActiveGameMode.Fallback;
        /// <summary>
        /// Set once a mode source has been decided: launch arguments in ResolveServerMode, or the
        /// manifest in AwakeAllocated. EnsureModeAvailable resolves lazily only while it is false,
        /// for example when a plain graphical process later starts a host.
        /// </summary>
        private bool m_ModeResolved;
        private IReadOnlyDictionary<string, string> m_SettingOverrides;
        private IModeRuntimeSettings m_ModeSettings;
        private string m_ModeError;
        private string m_ModeRequest;
        /// <summary>
        /// True for a graphical process launched neither as client nor as bot. The first
        /// StartClient call applies the launch overrides and clears the flag. ResolveServerMode
        /// clears it because the server path applies the overrides itself.
        /// </summary>
        private bool m_ClientOverridesPending;
        /// <summary>
        /// True from BeginClientAttempt until the attempt is reported failed or the client stops.
        /// IsConnecting and ClientNetworkingIdle both read it.
        /// </summary>
        private bool m_ClientAttemptActive;
        private bool m_ClientWasConnected;
        /// <summary>
        /// Makes ReportClientDisconnect fire once per attempt. The disconnect event, the stop
        /// callback and start failures can each try to report.
        /// </summary>
        private bool m_ClientDisconnectReported;
        /// <summary>
        /// Set when the server's own reason ended the attempt and that reason is not transient.
        /// ScheduleRetryOrReturn then skips auto-retry and returns to the menu.
        /// </summary>
        private bool m_LastReasonFromServer;
        /// <summary>
        /// Set by Shutdown and cleared by each new attempt or server start. It suppresses
        /// disconnect reports and retries, and turns the dedicated server's exit code into 0.
        /// </summary>
        private bool m_UserRequestedShutdown;
        private bool m_ReturnToMenuPending;
        /// <summary>
        /// Unscaled time of the next auto-connect retry. A value of -1 means none is scheduled.
        /// </summary>
        private float m_RetryAt = -1f;
        private bool m_AutoConnect;
        private string m_AutoAddress;
        private ushort m_AutoPort;
        private string m_AutoName;
        private int m_AutoRetriesLeft;
        // Server-side heartbeat registry: last client packet per client.
        private readonly ConnectionHeartbeats m_Heartbeats = new ConnectionHeartbeats();
        /// <summary>
        /// Pairs of client id and reason. Callbacks add entries and DropQueuedClients disconnects
        /// them on the main thread. QueueDrop ignores a client that is already queued, so the first
        /// reason wins.
        /// </summary>
        private readonly List<KeyValuePair<ulong, string>> m_DropQueue = new List<KeyValuePair<ulong, string>>();
        // Reused per-sweep scratch buffers; sweeps run from Update.
        private readonly List<ulong> m_StalledScratch = new List<ulong>();
        private readonly List<ulong> m_ExpiredScratch = new List<ulong>();
        private readonly List<PlayerSession> m_StaleScratch = new List<PlayerSession>();
        private float m_NextHeartbeat;
        /// <summary>
        /// These three delegates are created once in Awake and reused by every sweep, so no
        /// delegate is built per call.
        /// </summary>
        private Func<ulong, bool> m_HasConnectedSession;
        private Func<ulong, bool> m_IsConnectionStaleFn;
        private Func<PlayerSession, bool> m_HasPendingTakeoverFn;
        /// <summary>
        /// Decides whether a token-in-use refusal is retried, with which token and after what
        /// delay. Update and StartClient mark a scheduled retry as this process's own.
        /// </summary>
        private readonly TokenInUseRetry m_TokenRetry = new TokenInUseRetry();
        /// <summary>
        /// Spans the gap between the client's disconnect event and OnClientStopped. The first
        /// TryScheduleTokenRetry decides the retry; the second call only sees this flag and turns
        /// it into a timestamp.
        /// </summary>
        private bool m_TokenRetryPending;
        private float m_TokenRetryAt = -1f;
        private float m_TokenRetryDelay;
        private bool m_TokenRetryFresh;
        /// <summary>
        /// The background fields save the state that KeepRunningInBackground and
        /// SetBackgroundThrottle change, so RestoreRunInBackground and the throttle-off branch can
        /// put it back.
        /// </summary>
        private bool m_RunInBackgroundForced;
        private bool m_RunInBackgroundBefore;
        private bool m_BackgroundThrottled;
        private int m_ThrottledTargetFrameRate;
        private int m_ThrottledVSyncCount;
        private float m_ThrottledSince;
        private int m_ThrottledFrameStart;
        // True while the current client attempt uses a join ticket.
        private bool m_TicketAttempt;
        /// <summary>
        /// The last connect target. A scheduled token retry reconnects to it. m_LastName is null
        /// after a ticket attempt.
        /// </summary>
        private string m_LastAddress;
        private ushort m_LastPort;
        private string m_LastName;
        /// <summary>
        /// Filled only in allocated mode. OnAllocatedClientDisconnected reads and removes the entry
        /// for the departing client.
        /// </summary>
        private readonly Dictionary<ulong, string> m_DropReasons = new Dictionary<ulong, string>();
        /// <summary>
        /// Scratch list for KickAccount; it is cleared before and after each use.
        /// </summary>
        private readonly List<ulong> m_CancelledScratch = new List<ulong>();
        private const string AgentCategory = "Agent";
        private const string MatchCategory = "Match";
        private const float HeartbeatPublishIntervalSeconds = 0.25f;
        private const float StagingFallbackSeconds = 5f;
        /// <summary>
        /// 1024 × 1024, used to turn the profiler's allocated bytes into whole megabytes.
        /// </summary>
        private const int BytesPerMegabyte = 1048576;
        private const string AntiCheatCategory = "AntiCheat";
        private const double StorePruneIntervalSeconds = 60d;

        /// <summary>
        /// Give-up limits passed to the agent link's asynchronous calls for the manifest fetch, the
        /// ready call and the refusal flush.
        /// </summary>
        private static readonly TimeSpan ManifestGiveUp = TimeSpan.FromSeconds(25d);
        private static readonly TimeSpan ReadyGiveUp = TimeSpan.FromSeconds(10d);
        private static readonly TimeSpan RefusalFlushTimeout = TimeSpan.FromSeconds(10d);

        /// <summary>PlayerPrefs key holding the saved player token.</summary>
        public const string PlayerTokenPrefsKey = "gq.playerToken";

        /// <summary>PlayerPrefs key holding the player's game name for the login flow.</summary>
        public const string PlayerNamePrefsKey = "gq.playerName";

        /// <summary>
        /// The server listens on every IPv4 interface. StartHost also passes it as the listen
        /// address while its own client uses loopback.
        /// </summary>
        public const string ServerListenAddress = "0.0.0.0";
        private const string LogCategory = "Net";
        /// <summary>
        /// The host's own client connects through loopback to the server in the same process.
        /// </summary>
        private const string LoopbackAddress = "127.0.0.1";
        /// <summary>
        /// A disconnect reason starting with this prefix comes from the transport rather than the
        /// server. DescribeDisconnect logs it and replaces it with generic text.
        /// </summary>
        private const string TransportDisconnectPrefix = "[Disconnect Event]";

        // Connect attempt UTP's ConnectTimeoutMS: an unreachable server releases the client
        // shortly after Netcode's ClientConnectionBufferTimeout.
        private const int ConnectAttemptIntervalMs = 1000;
        // Cadence of the server's pending-connection timeout sweep.
        private const float PendingSweepIntervalSeconds = 1f;
        // Sent server -> a connection whose session was taken over by a newer connection.
        private const string ResumedByNewConnectionReason = "Your session was resumed by a new connection.";
        // Sent server -> a client whose connection stayed silent too long while it only
        // held a lobby session.
        private const string StaleLobbyConnectionReason = "The server has not heard from this client for too long.";
        // Client -> server keep-alive message name.
        public const string HeartbeatMessageName = "gq.heartbeat";
        // Interval between client heartbeats.
        public const float HeartbeatIntervalSeconds = 1f;
        // A client silent at least this long counts as stale.
        public const float StaleConnectionSeconds = 5f;
        // A client silent at least this long (but not yet stale) counts as suspect.
        public const float SuspectSilenceSeconds = 2f;
        // Extra time a connection still synchronizing scenes gets before it is dropped.
        public const float SceneSyncAllowanceSeconds = 30f;
        // Frame rate of an unfocused client.
        public const int BackgroundFrameRate = 30;

        /// <summary>
        /// Each hook starts as AlwaysFalse, and its setter swaps null back to AlwaysFalse, so the
        /// hooks can be invoked without null checks.
        /// </summary>
        private static Func<bool> s_IsMatchInProgress = new Func<bool>(AlwaysFalse);
        private static Func<bool> s_IsReturningToLobby = new Func<bool>(AlwaysFalse);
        private static Func<bool> s_KeepClientRunning = new Func<bool>(AlwaysFalse);

        /// <summary>Process-wide access to the current bootstrap, or null before Awake.</summary>
        public static GameNetworkBootstrap Instance { get; private set; }

        // Set by the match module: true while a match is running. A null value resets it.
        public static Func<bool> IsMatchInProgress
        {
            get => s_IsMatchInProgress;
            // Reads the static field, so the hook is shared by every bootstrap instance in the
            // domain.
            set => s_IsMatchInProgress = value ?? new Func<bool>(AlwaysFalse);
        }

        // Set by the game flow: true while the server returns to the lobby after a match,
        // so new connections are turned away. A null value resets it.
        public static Func<bool> IsReturningToLobby
        {
            get => s_IsReturningToLobby;
            set => s_IsReturningToLobby = value ?? new Func<bool>(AlwaysFalse);
        }

        // True while the client must keep running in the background even when its
        // networking is idle. A null value resets it.
        public static Func<bool> KeepClientRunning
        {
            get => s_KeepClientRunning;
            set => s_KeepClientRunning = value ?? new Func<bool>(AlwaysFalse);
        }

        /// <summary>Client-side: the connection attempt ended; carries the reason.</summary>
        public event Action<string> ClientDisconnectedWithReason;

        /// <summary>Client-side (or host): the local client is connected.</summary>
        public event Action ClientConnected;

        /// <summary>
        /// Server-only: a client with a connected session disconnected. Fires with its session.
        /// </summary>
        public event Action<PlayerSession> ServerClientDisconnected;

        /// <summary>This process's NetworkManager.</summary>
        public NetworkManager NetworkManager => m_NetworkManager;

        /// <summary>Transport settings in effect after the launch-argument overrides.</summary>
        public NetworkSettingsConfig NetworkSettings => m_NetworkSettings;

        /// <summary>The match tuning for this process after mode resolution and overrides.</summary>
        public QuasaVik.Core.Config.MatchSettings MatchSettings => m_MatchSettings;

        /// <summary>The launch arguments this process was started with.</summary>
        public LaunchArguments Arguments => m_Args;

        /// <summary>The resolved queue, staging and match scene names for this process.</summary>
        public ActiveGameMode ActiveMode => m_ActiveMode;

        /// <summary>Scene shown while online users wait for a match.</summary>
        public string StagingSceneName
        {
            // Falls back to "Lobby" when the active mode names no staging scene. MatchSceneName
            // does the same with "Arena".
            get => string.IsNullOrEmpty(m_ActiveMode.StagingScene) ? "Lobby" : m_ActiveMode.StagingScene;
        }
        /// <summary>Scene loaded when a generated game mode starts.</summary>
        public string MatchSceneName
        {
            get => string.IsNullOrEmpty(m_ActiveMode.MatchScene) ? "Arena" : m_ActiveMode.MatchScene;
        }
        /// <summary>Effective mode settings before game-module interpretation.</summary>
        public IReadOnlyDictionary<string, string> SettingOverrides => m_SettingOverrides ?? (m_Args ?? LaunchArguments.Current).Values;
        /// <summary>Game-module view over the effective mode settings, when available.</summary>
        public IModeRuntimeSettings ModeSettings => m_ModeSettings;
        /// <summary>
        /// Non-null when resolution of -modeId/-variant failed. A dedicated server then logs the
        /// error and quits with code 2, and a host refuses to start.
        /// </summary>
        public string ModeError => m_ModeError;

        /// <summary>The server's per-connection registry.</summary>
        public PlayerSessionRegistry Sessions => m_Registry;

        /// <summary>Outgoing-bandwidth monitor, enabled by launch arguments.</summary>
        public NetworkBandwidthMonitor Bandwidth => m_Bandwidth;

        /// <summary>True when this process was launched with -mode server.</summary>
        public bool IsDedicatedServer { get; private set; }

        /// <summary>Machine-readable process mode.</summary>
        public ServerRunMode RunMode => m_RunMode;

        /// <summary>Match seed from the allocation manifest; null otherwise.</summary>
        public int? MatchSeed => m_MatchSeed;

        /// <summary>
        /// True while this client's connection attempt is still in progress: it has
        /// neither connected nor failed.
        /// </summary>
        public bool IsConnecting => m_ClientAttemptActive && !m_ClientWasConnected;

        /// <summary>
        /// Reason the most recent connection attempt ended, or null when one is in
        /// progress. Polled by the main menu, which clears it when it consumes it.
        /// </summary>
        public string LastDisconnectReason { get; private set; }

        /// <summary>
        /// Clears the last disconnect reason so a stale failure cannot resurface after a
        /// deliberate menu return.
        /// </summary>
        public void ClearLastDisconnectReason()
        {
            // Only the reason is cleared; an attempt in progress is left running.
            LastDisconnectReason = null;
        }

        private void Awake()
        {
            // A second bootstrap, for example in a scene loaded later, hands off to the first one
            // and destroys itself together with its extra NetworkManagers.
            if (Instance != null && Instance != this)
            {
                // Defer to the instance already bootstrapping this run and discard this one.
                DestroyDuplicate();
                return;
            }

            // This must run before Instance is set: without a manager Instance stays unset, so
            // Start and OnDestroy return early on this component.
            m_NetworkManager = ResolveNetworkManager();
            if (m_NetworkManager == null)
            {
                GqLog.Error(LogCategory, "GameNetworkBootstrap found no NetworkManager; networking is disabled.");
                // A disabled component gets no Update calls, so nothing else touches the missing
                // manager.
                enabled = false;
                return;
            }

            Instance = this;
            // Unity's DontDestroyOnLoad only works on root objects, so a bootstrap nested under a
            // parent lives and dies with that parent.
            if (transform.parent == null)
            {
                DontDestroyOnLoad(gameObject);
            }
            m_Args = LaunchArguments.Current;
            IsDedicatedServer = m_Args.IsDedicatedServer;
            m_NetworkSettings = networkSettings != null ? networkSettings : ScriptableObject.CreateInstance<NetworkSettingsConfig>();
            // Runs before ConfigureNetworkManager and before any frame-rate setting, so
            // NetworkConfig.TickRate and the headless frame caps all see the overridden rate.
            ApplyTickRateOverride();

            if (matchConfig == null)
            {
                GqLog.Warn(LogCategory, "No MatchConfig assigned to GameNetworkBootstrap; using built-in defaults.");
            }

            // -agent is checked before the dedicated or host path. An allocated process takes its
            // mode from the agent's manifest, so Awake only seeds base settings here.
            m_AgentRequested = m_Args.HasKey("agent");
            if (m_AgentRequested)
            {
                AwakeAllocated();
            }
            else if (IsDedicatedServer || m_Args.Mode == LaunchMode.Host)
            {
                // A server process needs its mode now to configure the NetworkManager and transport.
                ResolveServerMode();
            }
            else
            {
                // Client / headless bot: take the match settings and apply launch overrides now.
                if (m_Args.Mode == LaunchMode.Client || m_Args.IsBot)
                {
                    // A client takes its mode from the server, so mode-selection arguments have no
                    // effect in this branch.
                    if (m_Args.HasKey("modeId") || m_Args.HasKey("variant"))
                    {
                        GqLog.Warn(LogCategory, "Launch arguments -modeId/-variant only apply to a server or host; ignored.");
                    }
                }
                // Every branch above leaves m_MatchSettings non-null. The approval handler created
                // below reads its reconnect window.
                m_MatchSettings = BaseMatchSettings();
                if (m_Args.Mode == LaunchMode.Client || m_Args.IsBot)
                {
                    m_Args.ApplyOverrides(m_MatchSettings);
                }
                else
                {
                    // A plain graphical launch defers the overrides until the first StartClient
                    // call.
                    m_ClientOverridesPending = true;
                }
            }

            // Created on every path because PrepareServerState and Update use it, whether or not
            // -netStats enabled it.
            m_Bandwidth = new NetworkBandwidthMonitor(m_Args.NetStatsSeconds);
            m_Registry = new PlayerSessionRegistry();
            // The reconnect window given here is only a starting value; PrepareServerState
            // refreshes it on each server start from the settings in effect then.
            m_Approval = new ConnectionApprovalHandler(m_Registry, m_NetworkSettings.protocolVersion, m_MatchSettings.reconnectWindowSeconds)
            {
                IsConnectionStale = IsConnectionStale,
                IsReturningToLobby = ServerIsReturningToLobby,
            };
            // The sweeps reuse these cached delegates. HasPendingTakeoverOf is bound to this
            // particular approval handler instance.
            m_HasConnectedSession = HasConnectedSession;
            m_IsConnectionStaleFn = IsConnectionStale;
            m_HasPendingTakeoverFn = m_Approval.HasPendingTakeoverOf;
            InstallNetcodeLogThrottle();
            // The error marker is installed for a dedicated server or any batch-mode process,
            // whichever role it plays.
            if (IsDedicatedServer || Application.isBatchMode)
            {
                GqLog.InstallErrorMarker();
            }
            // Runs last because it needs m_NetworkSettings, m_Args and m_Approval from the steps
            // above.
            ConfigureNetworkManager();
        }

        private void Start()
        {
            // A destroyed duplicate, or a bootstrap that found no NetworkManager, does nothing
            // here.
            if (Instance != this)
            {
                return;
            }

            // Only a dedicated server with a positive -perfServer period gets the perf monitor.
            // OnDestroy disposes it.
            if (IsDedicatedServer && m_Args.PerfServerSeconds > 0f)
            {
                m_ServerPerf = new ServerPerfMonitor(m_NetworkManager, m_Bandwidth, m_Args.PerfServerSeconds);
                m_ServerPerf.Install();
            }

            // An allocated process does not listen yet. HandleManifest calls StartServer once the
            // agent's manifest has been validated.
            if (m_AgentRequested)
            {
                StartAllocated();
                return;
            }

            if (IsDedicatedServer)
            {
                ConfigureDedicatedServerProcess();
                // Exit code 2 means the mode request could not be resolved. In the editor the
                // process keeps running so the log can be read.
                if (m_ModeError != null)
                {
                    LogModeError();
                    if (!Application.isEditor)
                    {
                        Application.Quit(2);
                    }
                    return;
                }
                // Exit code 1 means the server failed to start, for example because the port was
                // taken.
                if (!StartServer() && !Application.isEditor)
                {
                    Application.Quit(1);
                }
                return;
            }

            // A headless client runs at the tick rate (or -botFrameRate for bots), without
            // vSync, and keeps running in the background.
            if (Application.isBatchMode)
            {
                QualitySettings.vSyncCount = 0;
                var botTickRate = m_NetworkSettings.EffectiveTickRate;
                // Only bots read -botFrameRate. For example, a tick rate of 30 with -botFrameRate
                // 10 caps the headless bot at 10 frames per second.
                if (m_Args.IsBot && m_Args.BotFrameRate is { } botFrameRate)
                {
                    botTickRate = botFrameRate;
                    GqLog.Info(LogCategory, $"Headless bot frame rate {botFrameRate} (tick rate {m_NetworkSettings.EffectiveTickRate}, -botFrameRate).");
                }
                Application.targetFrameRate = botTickRate;
                Application.runInBackground = true;
            }

            if (m_Args.Mode == LaunchMode.Host)
            {
                // Unlike a dedicated server, a host with a mode error just logs it and stays idle,
                // without quitting.
                if (m_ModeError != null)
                {
                    LogModeError();
                    return;
                }
                StartHost(DefaultPlayerName());
                return;
            }

            // A client or bot launched without online ticket arguments connects directly.
            if (m_Args.Mode == LaunchMode.Client || m_Args.IsBot)
            {
                // An online process (ticket arguments or a ticket probe) does not connect here;
                // only a direct launch connects with auto-retry.
                if (!IsOnlineProcess())
                {
                    m_AutoConnect = true;
                    // Explicit -address and -port win, otherwise the configured defaults. These
                    // values are kept for every later auto-retry.
                    m_AutoAddress = m_Args.HasAddress ? m_Args.Address : m_NetworkSettings.EffectiveDefaultAddress;
                    m_AutoPort = m_Args.HasPort ? m_Args.Port : m_NetworkSettings.EffectiveDefaultPort;
                    m_AutoName = DefaultPlayerName();
                    m_AutoRetriesLeft = autoConnectRetries;
                    StartClient(m_AutoAddress, m_AutoPort, m_AutoName);
                }
            }
        }

        private void Update()
        {
            // A duplicate bootstrap destroys itself during Awake.
            if (Instance != this || m_NetworkManager == null)
            {
                return;
            }

            // The allocated step machine runs before the server checks below, so the frame that
            // starts the server already runs the guard and sweeps.
            if (m_AgentRequested)
            {
                UpdateAllocated();
            }

            // IsServer alone can be true while shutting down or before listening; requiring
            // IsListening keeps the server work to a live server.
            var serverRunning = m_NetworkManager.IsServer && m_NetworkManager.IsListening;
            if (serverRunning)
            {
                UpdateIntentGuard();
            }

            // Drops are queued from callbacks and performed here on the main thread.
            if (serverRunning && m_DropQueue.Count > 0)
            {
                DropQueuedClients();
            }

            // Expire connections stuck during approval.
            if (serverRunning && UnityEngine.Time.unscaledTime >= m_NextPendingSweep)
            {
                // The next deadline is set before the sweep runs, so a sweep that throws still
                // keeps the one-second cadence.
                m_NextPendingSweep = UnityEngine.Time.unscaledTime + PendingSweepIntervalSeconds;
                SweepPendingApprovals();
            }

            // Sample egress bandwidth on the main thread.
            if (serverRunning && m_Bandwidth.IsEnabled)
            {
                // Passes only remote clients, so a host's own client does not count toward
                // per-client bandwidth.
                m_Bandwidth.Update(m_Transport, RemoteClientCount(),
                    Time.realtimeSinceStartupAsDouble);
            }

            // Opt-in periodic perf-window counters; main thread.
            if (serverRunning && m_ServerPerf != null)
            {
                m_ServerPerf.Update(RemoteClientCount(), UnityEngine.Time.realtimeSinceStartupAsDouble);
            }

            // Client -> server heartbeat. Every client process sends heartbeats -- real
            // players and headless bots alike; the server's stale sweep treats a silent
            // client as dead.
            if (m_NetworkManager.IsClient && !m_NetworkManager.IsServer && m_NetworkManager.IsConnectedClient
                && Time.unscaledTime >= m_NextHeartbeat)
            {
                // Only a pure, connected client sends heartbeats. A host's own client is the
                // server, and the server's sweeps skip the server client id.
                m_NextHeartbeat = Time.unscaledTime + HeartbeatIntervalSeconds;
                SendHeartbeat();
            }

            // Scheduled retry after the server reported that the player token is in use.
            if (m_TokenRetryAt >= 0f && Time.unscaledTime >= m_TokenRetryAt
                && !m_NetworkManager.IsListening && !m_NetworkManager.ShutdownInProgress)
            {
                // Fires once, only after the previous connection has fully stopped. MarkOwnRetry
                // tags the next StartClient call so the retry policy counts it as its own attempt
                // rather than a new user request.
                m_TokenRetryAt = -1f;
                GqLog.Info(LogCategory, m_TokenRetryFresh
                    ? "Retrying the connection with a fresh player token."
                    : "Retrying the connection with the same player token.");
                m_TokenRetry.MarkOwnRetry();
                StartClient(m_LastAddress, m_LastPort, m_LastName);
            }

            // Scheduled reconnect attempt after a connection loss or refusal.
            if (m_RetryAt >= 0f && Time.unscaledTime >= m_RetryAt
                && !m_NetworkManager.IsListening && !m_NetworkManager.ShutdownInProgress)
            {
                // Decrements before logging, so the count reads from 1. With 15 retries the first
                // retry prints 1/15 and leaves 14.
                m_RetryAt = -1f;
                m_AutoRetriesLeft--;
                // Every auto-retry is also marked as an own attempt for the token retry policy.
                GqLog.Info(LogCategory, $"Retrying connection ({autoConnectRetries - m_AutoRetriesLeft}/{autoConnectRetries}).");
                m_TokenRetry.MarkOwnRetry();
                StartClient(m_AutoAddress, m_AutoPort, m_AutoName);
            }

            // Deferred return to menu: loads the bootstrap scene once networking has fully
            // stopped, outside the Netcode callback stack.
            if (m_ReturnToMenuPending && !m_NetworkManager.IsListening && !m_NetworkManager.ShutdownInProgress)
            {
                m_ReturnToMenuPending = false;
                // Skips the load when the bootstrap scene is already active, so a failed attempt
                // started from the menu does not reload it.
                if (SceneManager.GetActiveScene().name != "Bootstrap")
                {
                    SceneManager.LoadScene("Bootstrap", LoadSceneMode.Single);
                }
            }

            // Keep a graphical client simulating while minimized or unfocused when asked to.
            if (!m_RunInBackgroundForced && ShouldForceRunInBackground(
                    Application.isBatchMode, IsDedicatedServer, s_KeepClientRunning))
            {
                KeepRunningInBackground();
            }

            if (m_RunInBackgroundForced)
            {
                // Background running is released only when networking is idle and no external hook
                // still wants it; otherwise the unfocused frame-rate throttle is updated.
                if (ClientNetworkingIdle() && !s_KeepClientRunning())
                {
                    RestoreRunInBackground();
                }
                else
                {
                    // Lower the frame rate while unfocused.
                    UpdateBackgroundThrottle();
                }
            }
        }

        private void OnDestroy()
        {
            if (Instance != this)
            {
                return;
            }

            // Allocated teardown runs first, cancelling the agent tasks and disposing keys before
            // the guard and the event subscriptions are removed.
            if (m_AgentRequested)
            {
                TeardownAllocated();
            }
            StopIntentGuard();
            Unsubscribe();
            m_ServerPerf?.Dispose();
            m_ServerPerf = null;
            // Removes the network simulator settings applied in ConfigureNetworkManager.
            NetworkSimulatorSetup.Remove();
            NetcodeLogThrottle.Uninstall();
            // Clear the published registry only when it still points at this process's registry.
            if (PlayerSessionRegistry.Instance == m_Registry)
            {
                PlayerSessionRegistry.Instance = null;
            }
            Instance = null;
        }

        // -- Lifecycle -------------------------------------------------------

        /// <summary>Starts a listening server using the launch arguments.</summary>
        public bool StartServer()
        {
            // CanStart runs first so a manager that is already running is never reconfigured.
            // EnsureModeAvailable may resolve the mode here for a process that did not resolve it
            // in Awake.
            if (!CanStart() || !EnsureModeAvailable())
            {
                return false;
            }

            // For example, -port 7777 wins over the configured default port.
            var port = m_Args.HasPort ? m_Args.Port : m_NetworkSettings.EffectiveDefaultPort;
            m_Transport.SetConnectionData(true, ServerListenAddress, port, ServerListenAddress);
            // A dedicated server has no local player, so it sends no connection payload.
            m_NetworkManager.NetworkConfig.ConnectionData = Array.Empty<byte>();

            // Runs before NetworkManager.StartServer so approvals arriving right after start see
            // empty state and the published registry.
            PrepareServerState();
            if (!m_NetworkManager.StartServer())
            {
                GqLog.Error(LogCategory, $"Server failed to start on {ServerListenAddress}:{port} (port in use?).");
                // Undoes the registry publication that PrepareServerState made for a server that
                // never started.
                PlayerSessionRegistry.Instance = null;
                return false;
            }

            // The guard, and the IntentRouter it installs, need a listening NetworkManager, so
            // they start after a successful start.
            StartIntentGuard();
            LogDevLobbyMode();
            GqLog.Info(LogCategory, $"Server listening on {ServerListenAddress}:{port}");
            // Every run starts in the staging scene, loaded through Netcode so joining clients
            // follow it.
            ServerLoadScene(StagingSceneName);
            return true;
        }

        /// <summary>
        /// Starts a client connecting to the given address and port with a join ticket.
        /// </summary>
        public bool StartClient(string address, ushort port, JoinTicketResponse ticket)
        {
            // A null ticket throws instead of returning false, unlike every other failure in this
            // method.
            if (ticket == null)
            {
                throw new ArgumentNullException(nameof(ticket));
            }
            if (!CanStart())
            {
                return false;
            }

            // A plain graphical process applies its deferred launch overrides on its first
            // connection attempt.
            if (m_ClientOverridesPending)
            {
                m_ClientOverridesPending = false;
                m_Args.ApplyOverrides(m_MatchSettings);
            }

            // A blank address falls back to the configured default and any other address is
            // trimmed. A port of 0 likewise means the default port.
            address = string.IsNullOrWhiteSpace(address) ? m_NetworkSettings.EffectiveDefaultAddress : address.Trim();
            if (port == 0)
            {
                port = m_NetworkSettings.EffectiveDefaultPort;
            }

            byte[] payload;
            try
            {
                // ForTicket throws ArgumentException for ticket data it cannot encode. The attempt
                // is then recorded as refused by the server, so ScheduleRetryOrReturn goes back to
                // the menu instead of retrying.
                payload = ConnectionPayload.ForTicket(m_NetworkSettings.protocolVersion, ticket.Ticket);
            }
            catch (ArgumentException)
            {
                // BeginClientAttempt resets the attempt flags before the failure is reported, so
                // the report is not swallowed by an earlier attempt's state.
                BeginClientAttempt(isHost: false);
                m_TicketAttempt = true;
                m_LastReasonFromServer = true;
                ReportClientDisconnect("Invalid connection data.");
                m_ClientAttemptActive = false;
                ScheduleRetryOrReturn();
                return false;
            }

            m_NetworkManager.NetworkConfig.ConnectionData = payload;
            m_Transport.SetConnectionData(true, address, port, serverListenAddress: null);
            m_LastAddress = address;
            m_LastPort = port;
            // Cleared because a ticket attempt sends no player name.
            m_LastName = null;

            BeginClientAttempt(isHost: false);
            // Set after BeginClientAttempt, which resets it to false. TryScheduleTokenRetry reads
            // it to tell ticket attempts apart.
            m_TicketAttempt = true;
            GqLog.Info(LogCategory, $"Connecting to {address}:{port} with a join ticket");
            if (!m_NetworkManager.StartClient())
            {
                // NetworkManager.StartClient returned false, so no stop callback will follow; this
                // path reports the failure and schedules the retry or return itself.
                ReportClientDisconnect($"Could not start the client for {address}:{port}.");
                m_ClientAttemptActive = false;
                ScheduleRetryOrReturn();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a client connecting to the given address and port; the player's name and
        /// token ride the connection-approval payload.
        /// </summary>
        public bool StartClient(string address, ushort port, string playerName)
        {
            // The own-retry mark is taken before CanStart, so a rejected call still consumes it
            // and cannot carry it over to a later user-started attempt.
            var ownRetry = m_TokenRetry.TakeOwnRetryMark();
            if (!CanStart())
            {
                return false;
            }
            // From this point the retry policy knows whether this attempt is its own retry or a
            // new request.
            m_TokenRetry.BeginAttempt(ownRetry);

            // A process whose launch overrides were deferred applies them now.
            if (m_ClientOverridesPending)
            {
                m_ClientOverridesPending = false;
                m_Args.ApplyOverrides(m_MatchSettings);
            }

            address = string.IsNullOrWhiteSpace(address) ? m_NetworkSettings.EffectiveDefaultAddress : address.Trim();
            if (port == 0)
            {
                port = m_NetworkSettings.EffectiveDefaultPort;
            }

            // The approval payload carries the protocol version, the player name and the token
            // from ClientToken, which may read or create the saved token.
            var payload = new ConnectionPayload(m_NetworkSettings.protocolVersion, playerName, ClientToken());
            m_NetworkManager.NetworkConfig.ConnectionData = payload.ToBytes();
            m_Transport.SetConnectionData(true, address, port, serverListenAddress: null);
            m_LastAddress = address;
            m_LastPort = port;
            m_LastName = playerName;

            BeginClientAttempt(isHost: false);
            GqLog.Info(LogCategory, $"Connecting to {address}:{port} as {playerName}");
            if (!m_NetworkManager.StartClient())
            {
                ReportClientDisconnect($"Could not start the client for {address}:{port}.");
                m_ClientAttemptActive = false;
                ScheduleRetryOrReturn();
                return false;
            }

            return true;
        }

        /// <summary>Hosts a server and a client in the same process.</summary>
        public bool StartHost(string playerName)
        {
            // IsHostAllowed runs first so a release build rejects host mode before any state
            // changes.
            if (!IsHostAllowed() || !CanStart() || !EnsureModeAvailable())
            {
                return false;
            }

            var port = m_Args.HasPort ? m_Args.Port : m_NetworkSettings.EffectiveDefaultPort;
            // The host's own client connects to loopback while the server listens on every
            // interface at the same port.
            m_Transport.SetConnectionData(true, LoopbackAddress, port, ServerListenAddress);

            // A host is a player in its own match and sends its own connection payload.
            var payload = new ConnectionPayload(m_NetworkSettings.protocolVersion, playerName, ClientToken());
            m_NetworkManager.NetworkConfig.ConnectionData = payload.ToBytes();

            // Keeps the host simulating while unfocused. Both this and PrepareServerState force
            // runInBackground, and this call records the previous value.
            KeepRunningInBackground();
            PrepareServerState();
            // isHost true marks the attempt as already connected, so IsConnecting stays false and
            // a later stop is reported as a lost connection, not a timeout.
            BeginClientAttempt(isHost: true);
            if (!m_NetworkManager.StartHost())
            {
                GqLog.Error(LogCategory, $"Host failed to start on {ServerListenAddress}:{port} (port in use?).");
                // The host never started; do not leave the registry published.
                PlayerSessionRegistry.Instance = null;
                // Host failure reports to the UI but does not call ScheduleRetryOrReturn, so no
                // retry and no menu reload follow.
                ReportClientDisconnect($"Could not host on port {port}.");
                m_ClientAttemptActive = false;
                return false;
            }

            StartIntentGuard();
            LogDevLobbyMode();
            GqLog.Info(LogCategory, $"Server listening on {ServerListenAddress}:{port}");
            ServerLoadScene(StagingSceneName);
            return true;
        }

        /// <summary>Stops networking and drops back to the idle state.</summary>
        public void Shutdown()
        {
            // The flags are set before NetworkManager.Shutdown so the stop callbacks see a user
            // request: no disconnect report, no retry, and exit code 0 for a dedicated server.
            m_UserRequestedShutdown = true;
            m_RetryAt = -1f;
            m_TokenRetryAt = -1f;
            m_TokenRetryPending = false;
            // Cancels any pending token retry so a retry cannot fire after a deliberate stop.
            m_TokenRetry.Reset();
            if (m_NetworkManager != null && (m_NetworkManager.IsServer || m_NetworkManager.IsClient))
            {
                // OnClientStopped (or OnServerStopped for a server) finishes the cleanup.
                m_NetworkManager.Shutdown();
            }
            else if (!IsDedicatedServer)
            {
                // No connection to tear down; just return to the menu.
                m_ClientAttemptActive = false;
                // With nothing running, only a client returns to the menu; a dedicated server that
                // is not running stays as it is.
                m_ReturnToMenuPending = true;
            }
        }

        /// <summary>
        /// Loads a scene for all clients through Netcode scene management. Server and host only.
        /// </summary>
        /// <returns>True when the scene load was initiated without an immediate error.</returns>
        public bool ServerLoadScene(string sceneName)
        {
            // Requires the server role and Netcode scene management; ConfigureNetworkManager turns
            // scene management on.
            if (m_NetworkManager == null || !m_NetworkManager.IsServer || m_NetworkManager.SceneManager == null)
            {
                GqLog.Error(LogCategory, $"Cannot load scene '{sceneName}': not running as server with scene management.");
                return false;
            }

            var status = m_NetworkManager.SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
            // Any status other than Started, such as a load already in progress, is logged and
            // reported as false.
            if (status != SceneEventProgressStatus.Started)
            {
                GqLog.Error(LogCategory, $"Loading scene '{sceneName}' failed: {status}.");
                return false;
            }

            return true;
        }

        // -- Allocated mode --------------------------------------------------

        private void AwakeAllocated()
        {
            // -agent without -mode server still comes here. StartAllocated then exits with code 3.
            m_RunMode = IsDedicatedServer && m_Args.IsAllocated ? ServerRunMode.Allocated : ServerRunMode.DevLobby;
            // Marked resolved so StartServer's EnsureModeAvailable does not resolve from
            // -modeId/-variant; the mode comes from the manifest.
            m_ModeResolved = true;
            m_MatchSettings = BaseMatchSettings();
            if (m_Args.HasKey("modeId") || m_Args.HasKey("variant"))
            {
                GqLog.Warn(LogCategory, "Launch arguments -modeId/-variant ignored in Allocated mode");
            }
        }

        private void StartAllocated()
        {
            // The token is read and removed from the environment before any check, so it does not
            // stay there even when boot is refused.
            var processToken = ReadProcessToken();
            if (!IsDedicatedServer)
            {
                GqLog.Error(LogCategory, "Allocated mode needs -mode server");
                ExitAllocated(3);
                return;
            }
            // The headless frame rate and log settings apply even if a check below refuses the
            // boot.
            ApplyDedicatedServerProcessSettings();
            if (!m_Args.IsAllocated)
            {
                RefuseAllocatedBoot("-agent must be an absolute http:// URL with a loopback host");
                return;
            }

            var allocationId = m_Args.AllocationId;
            // Logs only the first 8 of the 32 hex digits of the "N" form of the allocation id, or
            // "-" when it is absent. The refusal follows after this log line.
            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture,
                "Allocated boot alloc={0} pid={1}",
                allocationId.HasValue ? allocationId.Value.ToString("N").Substring(0, 8) : "-",
                ProcessIdString()));
            if (!allocationId.HasValue)
            {
                RefuseAllocatedBoot("-allocation is missing or not a UUID");
                return;
            }
            // The environment variable must parse in the hyphenated "D" form and equal the
            // -allocation value. An unset variable becomes an empty string and fails the parse.
            if (!Guid.TryParseExact(Environment.GetEnvironmentVariable("GQ_ALLOCATION_ID") ?? string.Empty, "D", out var environmentAllocation)
                || environmentAllocation != allocationId.Value)
            {
                RefuseAllocatedBoot("-allocation does not match GQ_ALLOCATION_ID");
                return;
            }
            if (string.IsNullOrEmpty(processToken))
            {
                RefuseAllocatedBoot("GQ_PROCESS_TOKEN is missing");
                return;
            }
            if (!m_Args.HasPort)
            {
                RefuseAllocatedBoot("-port is missing");
                return;
            }

            // Every check has passed; from here on the allocation id, port and agent link are
            // fixed for the process.
            m_AllocationId = allocationId.Value;
            m_AllocatedPort = m_Args.Port;
            m_AgentLink = new AgentLink(m_Args.AgentUrl, m_AllocationId, processToken, null, null);
            // Drops this method's reference once the token is inside the agent link.
            processToken = null;
            // The worker task captures these locals rather than fields, so it keeps the link and
            // token it started with even if the fields change.
            var link = m_AgentLink;
            var ct = m_AllocatedCts.Token;
            m_ManifestTask = Task.Run(() => link.FetchManifestAsync(ManifestGiveUp, ct));
            // The step is set after the task starts; UpdateAllocated polls it each frame from now
            // on.
            m_AllocatedStep = AllocatedStep.FetchingManifest;
        }

        // Reads the process token and removes it from the environment.
        private static string ReadProcessToken()
        {
            string token = null;
            try
            {
                token = Environment.GetEnvironmentVariable("GQ_PROCESS_TOKEN");
                Environment.SetEnvironmentVariable("GQ_PROCESS_TOKEN", null);
            }
            catch (Exception)
            {
            }
            return token;
        }

        private void RefuseAllocatedBoot(string what)
        {
            GqLog.Error(LogCategory, "Allocated boot refused: " + what);
            // Exit code 3 is used for every refused or failed agent handshake.
            ExitAllocated(3);
        }

        private void UpdateAllocated()
        {
            // Frame time is recorded on every allocated step, not only while Running.
            m_TickTimer.Add(Time.unscaledDeltaTime * 1000d);
            switch (m_AllocatedStep)
            {
                case AllocatedStep.FetchingManifest:
                    if (m_ManifestTask != null && m_ManifestTask.IsCompleted)
                    {
                        // A faulted or cancelled fetch is treated as Unreachable, which
                        // HandleManifest refuses with exit code 3.
                        var fetch = m_ManifestTask.Status == TaskStatus.RanToCompletion
                            ? m_ManifestTask.Result
                            : new ManifestFetch(ManifestFetchStatus.Unreachable, null);
                        m_ManifestTask = null;
                        HandleManifest(fetch);
                    }
                    break;
                case AllocatedStep.Refusing:
                    // A missing refusal task also ends the step. The exit code is 0 after a
                    // refusal whose abort was flushed or timed out.
                    if (m_RefusalTask == null || m_RefusalTask.IsCompleted)
                    {
                        m_RefusalTask = null;
                        ExitAllocated(0);
                    }
                    break;
                case AllocatedStep.WaitingForStaging:
                    // Fallback when the staging load event was missed.
                    if (Time.realtimeSinceStartup - m_ServerStartedAt >= StagingFallbackSeconds
                        && SceneManager.GetActiveScene().name == StagingSceneName)
                    {
                        BeginReady();
                    }
                    break;
                case AllocatedStep.Readying:
                    if (m_ReadyTask != null && m_ReadyTask.IsCompleted)
                    {
                        // Acknowledged requires a completed task that returned true. A fault, a
                        // cancellation or a false result all exit with code 3.
                        var acknowledged = m_ReadyTask.Status == TaskStatus.RanToCompletion && m_ReadyTask.Result;
                        m_ReadyTask = null;
                        if (!acknowledged)
                        {
                            GqLog.Error(AgentCategory, "Ready not acknowledged");
                            ExitAllocated(3);
                            return;
                        }
                        GqLog.Info(AgentCategory, string.Format(CultureInfo.InvariantCulture, "Ready port={0}", m_AllocatedPort));
                        // Marks ready, switches to Running, forces one heartbeat right away, and
                        // only then starts the link's background work.
                        m_Allocated.MarkReady(ServerNow(), RealtimeNow());
                        m_AllocatedStep = AllocatedStep.Running;
                        PublishAllocatedHeartbeat(true);
                        m_AgentLink.StartBackground();
                    }
                    break;
                case AllocatedStep.Running:
                    // Running publishes throttled heartbeats and pumps the match runtime each
                    // frame.
                    PublishAllocatedHeartbeat(false);
                    m_Allocated.Pump(RealtimeNow());
                    break;
            }
        }

        private void HandleManifest(ManifestFetch fetch)
        {
            // Every non-Ok status exits with code 3. Unreachable and any unlisted status go
            // through RefuseAllocatedBoot, which sends the agent no report.
            switch (fetch.Status)
            {
                case ManifestFetchStatus.NoManifestYet:
                    GqLog.Error(LogCategory, "Agent sent no manifest");
                    ExitAllocated(3);
                    return;
                case ManifestFetchStatus.Refused:
                    GqLog.Error(LogCategory, "Agent refused the process token");
                    ExitAllocated(3);
                    return;
                case ManifestFetchStatus.Invalid:
                    GqLog.Error(LogCategory, "Manifest invalid");
                    ExitAllocated(3);
                    return;
                case ManifestFetchStatus.Ok:
                    break;
                default:
                    RefuseAllocatedBoot("the agent is unreachable");
                    return;
            }

            var manifest = fetch.Manifest;
            // Checks the manifest against this allocation, the protocol version and the catalog,
            // and yields the resolved mode, the roster and the keys.
            if (!ManifestValidation.Check(manifest, m_AllocationId, m_NetworkSettings.protocolVersion, gameModeCatalog, out var check))
            {
                RefuseManifest(manifest, check.Detail, check.RosterError);
                return;
            }

            MappedSettings mapped;
            try
            {
                // A mapping exception clears the keys and refuses with the detail
                // "invalid_settings".
                mapped = ManifestSettingsMapper.Map(manifest, check.Mode, matchConfig != null ? matchConfig.settings : null);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
                check.ClearKeys();
                RefuseManifest(manifest, "invalid_settings", null);
                return;
            }

            // Clears any earlier mode error so StartServer's EnsureModeAvailable passes with the
            // manifest's mode.
            m_ModeError = null;
            m_ActiveMode = check.Mode;
            m_ModeRequest = check.Mode.QueueId;
            // An empty read-only map replaces null so SettingOverrides never falls back to the
            // launch arguments in allocated mode.
            m_SettingOverrides = mapped.Values ?? new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
            m_MatchSettings = mapped.Core;
            m_ModeSettings = mapped.Mode;
            m_MatchSeed = manifest.Seed;
            m_UsedTickets = m_UsedTickets ?? new UsedTicketSet();
            m_Allocated = new AllocatedServer(this, m_AgentLink, manifest, check, mapped, null);
            try
            {
                // The finally block below clears the keys even if construction or UseReportKey
                // throws; the exception still propagates to Update.
                m_TicketAuthenticator = new TicketAuthenticator(
                    check.TicketKey, manifest.MatchId, manifest.AllocationId, check.Roster, m_UsedTickets,
                    UtcNowUnix, KickReasonOf);
                m_AgentLink.UseReportKey(check.ReportKey, manifest.MatchId);
            }
            finally
            {
                // The keys live only in the authenticator and the agent link.
                check.ClearKeys();
                manifest.TicketKey = null;
                manifest.ReportKey = null;
            }
            // Joins are authenticated by ticket from here on. The match-over check reads the
            // captured server runtime, not the field.
            m_Approval.Authenticator = m_TicketAuthenticator;
            var server = m_Allocated;
            m_Approval.IsMatchOver = () => server.IsMatchOver;
            AllocatedServer.SetCurrent(m_Allocated);

            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture,
                "Allocated match={0:D} mode={1}/{2} roster={3}",
                manifest.MatchId, check.Mode.ModeId, check.Mode.VariantId, check.Roster.Count));
            LogGameMode();
            LogDedicatedServerMode();
            // A start failure after the manifest was accepted exits with code 1.
            if (!StartServer())
            {
                ExitAllocated(1);
                return;
            }

            m_ServerStartedAt = Time.realtimeSinceStartup;
            // The staging load started inside StartServer; this subscription catches its
            // completion, and the WaitingForStaging timer covers the case where it is missed.
            if (m_NetworkManager.SceneManager != null)
            {
                m_NetworkManager.SceneManager.OnLoadEventCompleted += OnAllocatedLoadEventCompleted;
                m_SceneEventsSubscribed = true;
            }
            m_AllocatedStep = AllocatedStep.WaitingForStaging;
        }

        private void RefuseManifest(MatchManifest manifest, string detail, string rosterError)
        {
            // The keys are cleared even on refusal so they do not stay in memory.
            if (manifest != null)
            {
                manifest.TicketKey = null;
                manifest.ReportKey = null;
            }
            if (!string.IsNullOrEmpty(rosterError))
            {
                GqLog.Warn(LogCategory, "Allocated roster invalid: " + rosterError);
            }
            // The reason is always "unsupported_mode"; only the detail differs, defaulting to
            // "invalid_manifest".
            GqLog.Warn(LogCategory, string.Format(
                CultureInfo.InvariantCulture,
                "Allocated manifest refused reason={0} detail={1}",
                "unsupported_mode", detail ?? "invalid_manifest"));
            // The abort report lists no connected players, because no server was started for this
            // manifest.
            m_AgentLink.Report("match_aborted", new EventData { Reason = "unsupported_mode", Connected = new List<Guid>() });
            var link = m_AgentLink;
            var ct = m_AllocatedCts.Token;
            m_RefusalTask = Task.Run(() => link.FlushEventsAsync(RefusalFlushTimeout, ct));
            // Refusing waits for the flush task, then exits with code 0.
            m_AllocatedStep = AllocatedStep.Refusing;
        }

        private void OnAllocatedLoadEventCompleted(string sceneName, LoadSceneMode loadSceneMode, List<ulong> completed, List<ulong> timedOut)
        {
            // Reacts only while waiting and only to the staging scene, by ordinal name comparison;
            // later scene loads are ignored.
            if (m_AllocatedStep == AllocatedStep.WaitingForStaging
                && string.Equals(sceneName, StagingSceneName, StringComparison.Ordinal))
            {
                BeginReady();
            }
        }

        private void BeginReady()
        {
            // Unsubscribes first, and the step changes to Readying, so the event and the fallback
            // timer cannot both start a ready call.
            UnsubscribeAllocatedSceneEvents();
            var link = m_AgentLink;
            var port = m_AllocatedPort;
            var ct = m_AllocatedCts.Token;
            m_ReadyTask = Task.Run(() => link.ReadyAsync(port, ReadyGiveUp, ct));
            m_AllocatedStep = AllocatedStep.Readying;
        }

        private void UnsubscribeAllocatedSceneEvents()
        {
            if (m_SceneEventsSubscribed && m_NetworkManager != null && m_NetworkManager.SceneManager != null)
            {
                m_NetworkManager.SceneManager.OnLoadEventCompleted -= OnAllocatedLoadEventCompleted;
            }
            m_SceneEventsSubscribed = false;
        }

        private void PublishAllocatedHeartbeat(bool force)
        {
            if (!force && Time.unscaledTime < m_NextHeartbeatPublish)
            {
                return;
            }
            m_NextHeartbeatPublish = Time.unscaledTime + HeartbeatPublishIntervalSeconds;
            // The count is 0 before a registry exists.
            var connected = m_Registry != null ? m_Registry.ConnectedCount : 0;
            // Allocated bytes divided by 1048576 and capped at int.MaxValue. For example
            // 3,221,225,472 bytes becomes 3072 MB.
            var memoryMb = (int)Math.Min(int.MaxValue, Profiler.GetTotalAllocatedMemoryLong() / BytesPerMegabyte);
            m_Allocated.PublishHeartbeat(connected, m_TickTimer.P95(), memoryMb, m_AllocatedStep == AllocatedStep.Exited);
        }

        internal void ExitAllocated(int code)
        {
            // Idempotent: the step becomes Exited first, so the OnServerStopped call triggered by
            // the Shutdown below returns here, and the first exit code wins.
            if (m_AllocatedStep == AllocatedStep.Exited)
            {
                return;
            }
            m_AllocatedStep = AllocatedStep.Exited;
            GqLog.Info(MatchCategory, "Exit code=" + code.ToString(CultureInfo.InvariantCulture));
            UnsubscribeAllocatedSceneEvents();
            // Cancels the agent tasks before the link is disposed.
            m_AllocatedCts.Cancel();
            m_TicketAuthenticator?.Dispose();
            m_AgentLink?.Dispose();
            // Clears the static current server only if it is still this process's runtime.
            if (AllocatedServer.Current == m_Allocated)
            {
                AllocatedServer.SetCurrent(null);
            }
            if (m_NetworkManager != null && (m_NetworkManager.IsServer || m_NetworkManager.IsClient)
                && !m_NetworkManager.ShutdownInProgress)
            {
                m_NetworkManager.Shutdown();
            }
            // In the editor the state is torn down but play mode keeps running.
            if (!Application.isEditor)
            {
                Application.Quit(code);
            }
        }

        /// <summary>
        /// Used from OnDestroy. It releases the same resources as ExitAllocated but neither shuts
        /// the manager down nor quits.
        /// </summary>
        private void TeardownAllocated()
        {
            m_AllocatedCts.Cancel();
            UnsubscribeAllocatedSceneEvents();
            m_TicketAuthenticator?.Dispose();
            m_AgentLink?.Dispose();
            if (AllocatedServer.Current == m_Allocated)
            {
                AllocatedServer.SetCurrent(null);
            }
        }

        private bool PrecheckAllocatedConnection(ulong clientId)
        {
            // Passes the match-over and match-in-progress states to the check. A refusal queues a
            // drop with the reason it returns.
            if (AllocatedConnect.CheckPending(m_Approval, clientId, KickReasonOf,
                    m_Allocated != null && m_Allocated.IsMatchOver, s_IsMatchInProgress(), out var reason))
            {
                return true;
            }
            QueueDrop(clientId, reason);
            return false;
        }

        private void OnAllocatedClientApproved(PlayerSession session)
        {
            if (m_Allocated == null || session == null)
            {
                return;
            }
            // When the RTT is unavailable, rttMs stays 0 and is still passed on.
            TryGetCurrentRtt(session.ClientId, out var rttMs);
            m_Allocated.OnClientApproved(session, rttMs);
        }

        private void OnAllocatedClientDisconnected(PlayerSession session, ulong clientId)
        {
            if (m_Allocated == null)
            {
                return;
            }
            // The reason is null when no drop was queued for this client, for example a client
            // that left on its own.
            m_DropReasons.TryGetValue(clientId, out var reason);
            m_DropReasons.Remove(clientId);
            m_Allocated.OnClientDisconnected(session, reason);
        }

        private void OnViolationRecorded(PlayerSession session, ViolationKind kind, int count, float effectiveWeight)
        {
            m_Allocated?.OnViolationRecorded(session, kind, count, effectiveWeight);
        }

        private void OnAllocatedLocalKick(ulong clientId)
        {
            m_Allocated?.OnLocalKick(SessionByClient(clientId));
        }

        internal void QueueAllocatedDrop(ulong clientId, string reason)
        {
            QueueDrop(clientId, reason);
        }

        /// <summary>
        /// Appends the remote client ids without clearing the list first; the server's own client
        /// id is skipped.
        /// </summary>
        internal void CollectRemoteClients(List<ulong> into)
        {
            if (m_NetworkManager == null || !m_NetworkManager.IsServer)
            {
                return;
            }
            var ids = m_NetworkManager.ConnectedClientsIds;
            for (var i = 0; i < ids.Count; i++)
            {
                if (ids[i] != NetworkManager.ServerClientId)
                {
                    into.Add(ids[i]);
                }
            }
        }

        internal bool TryGetCurrentRtt(ulong clientId, out long rttMs)
        {
            rttMs = 0L;
            // Returns false with 0 when not serving, or for the server's own id.
            if (m_Transport == null || m_NetworkManager == null || !m_NetworkManager.IsServer
                || clientId == NetworkManager.ServerClientId)
            {
                return false;
            }
            try
            {
                // The transport reports an unsigned value; clamping keeps the cast to long from
                // wrapping negative.
                rttMs = (long)Math.Min(m_Transport.GetCurrentRtt(clientId), (ulong)long.MaxValue);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal void KickAccount(Guid accountId, string reason)
        {
            m_CancelledScratch.Clear();
            // Cancels pending joins for the account first, so a connection still in approval is
            // dropped too.
            m_Approval.CancelPendingForAccount(accountId, m_CancelledScratch);
            for (var i = 0; i < m_CancelledScratch.Count; i++)
            {
                QueueDrop(m_CancelledScratch[i], reason);
            }
            m_CancelledScratch.Clear();
            if (m_Registry != null && m_Registry.TryGetByAccount(accountId, out var session))
            {
                // The kick reason is stored on the session even when it is not connected; only a
                // connected session gets a drop.
                session.KickReason = reason;
                if (session.Connected)
                {
                    GqLog.Info(LogCategory, $"Client {session.ClientId} kicked reason={reason}");
                    QueueDrop(session.ClientId, reason);
                    return;
                }
            }
            GqLog.Info(LogCategory, "Account " + AllocatedServer.AccountLogId(accountId) + " kicked reason=" + reason + " (not connected)");
        }

        private string KickReasonOf(Guid accountId)
        {
            // Null means not kicked, or no allocated match yet.
            if (m_Allocated == null || !m_Allocated.IsKicked(accountId, out var reason))
            {
                return null;
            }
            return reason;
        }

        private static long UtcNowUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // -- Intent guard ----------------------------------------------------

        private void StartIntentGuard()
        {
            // Stops any earlier guard first, so a restart never leaves old handlers, the router or
            // the static instance behind.
            StopIntentGuard();
            var tickRate = m_NetworkSettings.EffectiveTickRate;
            m_Policy = m_Args.ApplyPolicyOverrides(ViolationPolicy.CreateDefault());
            m_Store = new ViolationStore(m_Policy, 4096);
            // The store holds up to 4096 entries, and the block length comes from minutes turned
            // into seconds.
            m_Guard = new IntentGuard(SessionByClient, m_Store, m_Policy, new SystemicFilter(3, 0.25f), RealtimeNow, tickRate)
            {
                BlockSeconds = m_Args.AcBlockMinutes * 60d,
                SummaryPeriodSeconds = m_Args.NetStatsSeconds,
            };
            m_Guard.KickRequested += OnKickRequested;
            m_Guard.Recorded += OnViolationRecorded;
            // Published statically; StopIntentGuard clears it only if it still points at this
            // guard.
            IntentGuard.Instance = m_Guard;
            var inbound = m_Args.ApplyInboundOverrides(new InboundBudgetSettings());
            m_InboundMonitor = new InboundTransportMonitor(m_NetworkManager, m_Guard, inbound, RealtimeNow);
            IntentRouter.Install(m_NetworkManager, tickRate);
            // Client heartbeats arrive on the intent router's heartbeat channel and refresh the
            // server's heartbeat registry.
            IntentRouter.Register(IntentChannel.Heartbeat, OnHeartbeatReceived);
            var store = m_Store;
            // The closure captures this run's store, so token-block checks use it until
            // StopIntentGuard removes the check.
            m_Approval.IsTokenBlocked = hash => store.IsBlocked(hash, RealtimeNow());
            m_NextStorePrune = RealtimeNow() + StorePruneIntervalSeconds;
            GqLog.Info(AntiCheatCategory, string.Format(
                CultureInfo.InvariantCulture,
                "Policy kick={0} flag={1:0.##} kickScore={2:0.##} halfLife={3:0.##}s interest={4} inboundKBps={5:0.##}",
                m_Policy.kickEnabled ? "on" : "off",
                m_Policy.flagScore,
                m_Policy.kickScore,
                m_Policy.halfLifeSeconds,
                m_Args.InterestEnabled ? "on" : "off",
                inbound.bytesPerSecond / 1024f));
        }

        private void StopIntentGuard()
        {
            if (m_Guard != null)
            {
                m_Guard.KickRequested -= OnKickRequested;
                m_Guard.Recorded -= OnViolationRecorded;
                if (IntentGuard.Instance == m_Guard)
                {
                    IntentGuard.Instance = null;
                }
            }
            // Disposed and cleared even when no guard exists, so this method is safe to call
            // repeatedly and from OnDestroy.
            m_InboundMonitor?.Dispose();
            m_InboundMonitor = null;
            m_Guard = null;
            m_Store?.Clear();
            m_Store = null;
            m_Policy = null;
            if (m_Approval != null)
            {
                m_Approval.IsTokenBlocked = null;
            }
            // The router is uninstalled unconditionally, including when no guard was started.
            IntentRouter.Uninstall();
        }

        private void UpdateIntentGuard()
        {
            if (m_Guard == null)
            {
                // Warns only outside the editor, only once, and only when no guard exists
                // anywhere.
                if (IntentGuard.Instance == null && !s_WarnedGuardMissing && !Application.isEditor)
                {
                    s_WarnedGuardMissing = true;
                    GqLog.Warn(AntiCheatCategory, "IntentGuard missing; intents admitted unguarded");
                }
                return;
            }
            m_Guard.Tick();
            m_InboundMonitor?.Update();
            var now = RealtimeNow();
            // The store is pruned once per 60 s interval.
            if (now >= m_NextStorePrune)
            {
                m_NextStorePrune = now + StorePruneIntervalSeconds;
                m_Store.Prune(now, 1800d);
            }
        }

        private void OnKickRequested(ulong clientId, ViolationEntry entry, ViolationKind top)
        {
            // A guard kick uses a generic reason. In allocated mode the agent is also told.
            QueueDrop(clientId, "Removed by the server.");
            if (m_RunMode == ServerRunMode.Allocated)
            {
                OnAllocatedLocalKick(clientId);
            }
        }

        private PlayerSession SessionByClient(ulong clientId)
        {
            if (m_Registry == null || !m_Registry.TryGetByClient(clientId, out var session))
            {
                return null;
            }
            return session;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSecurityStatics()
        {
            IntentGuard.ResetStatics();
            IntentRouter.ResetStatics();
            NetcodeLogThrottle.ResetStatics();
            s_WarnedGuardMissing = false;
        }

        // -- Configuration ---------------------------------------------------

        private void ConfigureNetworkManager()
        {
            var config = m_NetworkManager.NetworkConfig;
            var tickRate = m_NetworkSettings.EffectiveTickRate;

            // Every connection goes through OnApprovalRequested and the approval handler.
            config.ConnectionApproval = true;
            // No player object is spawned automatically for a client.
            config.PlayerPrefab = null;
            // Scene management is on so clients follow the server's scenes.
            config.EnableSceneManagement = true;
            config.TickRate = (uint)tickRate;
            // Netcode abandons an unfinished join after this many seconds; the transport's
            // connect attempts below cover the same time.
            config.ClientConnectionBufferTimeout = Mathf.CeilToInt(m_NetworkSettings.EffectiveConnectTimeoutSeconds);
            ConfigureNetworkLogging(config);

            // Reuse a UnityTransport on the NetworkManager's GameObject or in the config, otherwise add one.
            m_Transport = m_NetworkManager.GetComponent<UnityTransport>();
            if (m_Transport == null)
            {
                m_Transport = config.NetworkTransport as UnityTransport;
            }
            if (m_Transport == null)
            {
                m_Transport = m_NetworkManager.gameObject.AddComponent<UnityTransport>();
            }
            config.NetworkTransport = m_Transport;
            // Short connect attempts instead of UTP's 50 s default (see above).
            m_Transport.ConnectTimeoutMS = ConnectAttemptIntervalMs;
            // The number of attempts covers the connect timeout. For example, 10 s at 1000 ms per
            // attempt gives 10 attempts; a timeout of 0 still gives 1.
            m_Transport.MaxConnectAttempts = Mathf.Max(
                1, Mathf.CeilToInt(m_NetworkSettings.EffectiveConnectTimeoutSeconds * 1000f / ConnectAttemptIntervalMs));
            NetworkSimulatorSetup.Apply(m_Transport, m_Args);

            if (networkPrefabs != null && !config.Prefabs.NetworkPrefabsLists.Contains(networkPrefabs))
            {
                config.Prefabs.NetworkPrefabsLists.Add(networkPrefabs);
            }

            // Assigned on every call, while the event subscriptions below are guarded so they are
            // added once.
            m_NetworkManager.ConnectionApprovalCallback = OnApprovalRequested;

            if (!m_Subscribed)
            {
                m_NetworkManager.OnConnectionEvent += OnConnectionEvent;
                m_NetworkManager.OnClientStopped += OnClientStopped;
                m_NetworkManager.OnServerStopped += OnServerStopped;
                m_NetworkManager.OnTransportFailure += OnTransportFailure;
                m_Subscribed = true;
            }
        }

        private void ConfigureNetworkLogging(NetworkConfig config)
        {
            // Netcode's network log forwarding is off; only the local log level is set.
            config.EnableNetworkLogs = false;
            var level = IsDedicatedServer ? Unity.Netcode.LogLevel.Error : Unity.Netcode.LogLevel.Normal;
            // A -netLogLevel argument wins; otherwise a dedicated server logs errors only and
            // other processes use Normal.
            m_NetworkManager.LogLevel = m_Args.NetLogLevel.GetValueOrDefault(level);
        }

        private void InstallNetcodeLogThrottle()
        {
            // Only a headless dedicated server gets the log throttle; OnDestroy uninstalls it.
            if (IsDedicatedServer && Application.isBatchMode)
            {
                NetcodeLogThrottle.Install();
            }
        }

        private static bool IsHostAllowed()
        {
            if (NetworkSimulatorSetup.IsDevelopmentProcess)
            {
                return true;
            }
            GqLog.Warn(LogCategory, "Host mode is disabled in release builds");
            return false;
        }

        private void Unsubscribe()
        {
            if (!m_Subscribed || m_NetworkManager == null)
            {
                return;
            }

            m_NetworkManager.OnConnectionEvent -= OnConnectionEvent;
            m_NetworkManager.OnClientStopped -= OnClientStopped;
            m_NetworkManager.OnServerStopped -= OnServerStopped;
            m_NetworkManager.OnTransportFailure -= OnTransportFailure;
            // Comparing with a new delegate works because delegate equality checks the target and
            // method, so a callback set by other code is left in place.
            if (m_NetworkManager.ConnectionApprovalCallback
                == new Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse>(OnApprovalRequested))
            {
                m_NetworkManager.ConnectionApprovalCallback = null;
            }
            m_Subscribed = false;
        }

        /// <summary>
        /// Counts connected clients except the server's own id, so a host's local player is
        /// excluded.
        /// </summary>
        private int RemoteClientCount()
        {
            var ids = m_NetworkManager.ConnectedClientsIds;
            var count = 0;
            for (var i = 0; i < ids.Count; i++)
            {
                if (ids[i] != NetworkManager.ServerClientId)
                {
                    count++;
                }
            }
            return count;
        }

        private MatchSettings BaseMatchSettings()
        {
            // Cloning keeps runtime overrides off the asset's settings.
            return (matchConfig != null && matchConfig.settings != null ? matchConfig.settings : new MatchSettings()).Clone();
        }

        /// <summary>
        /// Server/host: resolve -modeId/-variant against this build's GameModeCatalog, merge
        /// launch-argument overrides, and build the match settings. An unresolvable request
        /// records a mode error and keeps the fallback mode.
        /// </summary>
        private void ResolveServerMode()
        {
            m_ModeResolved = true;
            // The server path applies launch overrides itself, so deferred client overrides must
            // not be applied a second time.
            m_ClientOverridesPending = false;
            // Describes the request for LogModeError even when resolution fails.
            m_ModeRequest = GameModeResolver.DescribeRequest(gameModeCatalog, m_Args.ModeId, m_Args.Variant);
            if (gameModeCatalog == null)
            {
                GqLog.Warn(LogCategory, "No GameModeCatalog; using " + ActiveGameMode.Fallback.QueueId);
            }

            ActiveGameMode mode;
            string error;
            if (GameModeResolver.TryResolve(gameModeCatalog, m_Args.ModeId, m_Args.Variant, null, out mode, out error))
            {
                m_ModeError = null;
                m_ActiveMode = mode;
                var definitionSettings = mode.Definition != null ? mode.Definition.settings : null;
                // Variant defaults are merged under the launch values, then core settings are
                // built from the merged map.
                m_SettingOverrides = MergeSettingOverrides(
                    mode.Variant, m_Args.Values, definitionSettings != null ? definitionSettings.Keys : null);
                var settings = BuildCoreSettings(BaseMatchSettings(), mode, m_SettingOverrides);
                m_MatchSettings = settings;
                m_ModeSettings = definitionSettings != null
                    ? definitionSettings.CreateRuntime(settings, m_SettingOverrides, SettingSource.LaunchArgument)
                    : null;
                LogGameMode();
            }
            else
            {
                // A failed resolution keeps the fallback mode but still applies the launch
                // overrides to base settings, so the process has usable values.
                m_ModeError = error;
                m_ActiveMode = ActiveGameMode.Fallback;
                m_SettingOverrides = m_Args.Values;
                m_ModeSettings = null;
                m_MatchSettings = BaseMatchSettings();
                m_Args.ApplyOverrides(m_MatchSettings);
            }
        }

        private void LogGameMode()
        {
            GqLog.Info(
                LogCategory,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Game mode {0} module={1} staging={2} match={3} teamSize={4} friendlyFire={5}",
                    m_ActiveMode.QueueId,
                    m_ActiveMode.GameModule,
                    StagingSceneName,
                    MatchSceneName,
                    m_MatchSettings.teamSize,
                    m_MatchSettings.friendlyFire ? "true" : "false"));
            if (m_ModeSettings != null)
            {
                GqLog.Info(LogCategory, "Mode settings: " + m_ModeSettings.Describe());
            }
        }

        private void LogDevLobbyMode()
        {
            if (m_RunMode == ServerRunMode.DevLobby)
            {
                GqLog.Info(LogCategory, "DevLobby mode (legacy token identity)");
            }
        }

        /// <summary>
        /// True when the online ticket fields are present on the launch line; otherwise the
        /// process connects directly.
        /// </summary>
        private bool IsOnlineProcess()
        {
            return m_Args.IsOnline || m_Args.TicketProbe;
        }

        /// <summary>Builds match settings from the mode's team size, then launch overrides.</summary>
        public static MatchSettings BuildCoreSettings(MatchSettings core, ActiveGameMode mode, IReadOnlyDictionary<string, string> values)
        {
            if (core == null)
            {
                throw new ArgumentNullException(nameof(core));
            }
            // Team modes start from the mode's team size and free-for-all modes from 1, before
            // launch values are applied.
            core.teamSize = mode.IsTeamMode ? mode.TeamSize : 1;
            SettingsOverrides.Apply(values, CoreSettingKeys.All, core, SettingSource.LaunchArgument);
            // A free-for-all variant always plays with a team size of one.
            if (!mode.IsTeamMode && core.teamSize != 1)
            {
                if (core.teamSize > 1)
                {
                    GqLog.Warn(LogCategory, string.Format(
                        CultureInfo.InvariantCulture,
                        "Launch argument -{0} {1} does not apply to the free-for-all variant {2}; using 1.",
                        "teamSize", Math.Min(core.teamSize, 8), mode.QueueId));
                }
                core.teamSize = 1;
            }
            // The same object is mutated, validated and returned.
            core.Validate();
            return core;
        }

        /// <summary>Applies mode-definition defaults before live launch overrides are resolved.</summary>
        public static IReadOnlyDictionary<string, string> MergeSettingOverrides(
            GameModeVariant variant, IReadOnlyDictionary<string, string> argv, IReadOnlyList<SettingKey> modeKeys)
        {
            // Keys compare case-insensitively, so "TeamSize" and "teamsize" are one entry.
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (variant != null && variant.settingDefaults != null)
            {
                foreach (var value in variant.settingDefaults)
                {
                    if (string.IsNullOrWhiteSpace(value.key))
                    {
                        continue;
                    }
                    var key = value.key.Trim();
                    // A variant default is dropped when the launch values set the same key in any
                    // case; Remove also discards an earlier duplicate entry of that key.
                    if (argv != null && ContainsKey(argv, key))
                    {
                        merged.Remove(key);
                        continue;
                    }
                    var definition = SettingsOverrides.Find(CoreSettingKeys.All, key)
                        ?? SettingsOverrides.Find(modeKeys, key);
                    // Core keys are checked before mode keys. A key with no definition is kept
                    // without validation; an invalid value removes the key.
                    if (definition != null && !SettingsOverrides.IsValidValue(definition, value.value, SettingSource.VariantDefault))
                    {
                        merged.Remove(key);
                        continue;
                    }
                    merged[key] = value.value;
                }
            }
            if (argv != null)
            {
                foreach (var kv in argv)
                {
                    // Launch values are copied last and win. For example, a default teamSize=2
                    // plus a launch TEAMSIZE=3 leaves one entry with 3.
                    merged[kv.Key] = kv.Value;
                }
            }
            return new ReadOnlyDictionary<string, string>(merged);
        }

        private static bool ContainsKey(IReadOnlyDictionary<string, string> values, string key)
        {
            // The fast lookup uses the dictionary's own comparer; the scan adds a case-insensitive
            // match when that comparer is case-sensitive.
            if (values.ContainsKey(key))
            {
                return true;
            }
            foreach (var kv in values)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private bool EnsureModeAvailable()
        {
            // Resolves lazily for a process that did not resolve in Awake, such as a plain
            // graphical launch that starts a host.
            if (!m_ModeResolved)
            {
                ResolveServerMode();
            }
            if (m_ModeError == null)
            {
                return true;
            }
            LogModeError();
            return false;
        }

        private void LogModeError()
        {
            GqLog.Error(LogCategory, "Game mode '" + m_ModeRequest + "' unavailable: " + m_ModeError);
        }

        private void ApplyTickRateOverride()
        {
            var tickRate = m_Args.TickRateOverride;
            // No override, or one equal to the current rate, leaves the settings object untouched.
            if (tickRate == null || tickRate.Value == m_NetworkSettings.EffectiveTickRate)
            {
                return;
            }

            var configured = m_NetworkSettings.EffectiveTickRate;
            // Clones before writing, so the shared asset keeps its configured tick rate.
            m_NetworkSettings = Instantiate(m_NetworkSettings);
            m_NetworkSettings.tickRate = tickRate.Value;
            GqLog.Info(LogCategory, $"Tick rate override: {m_NetworkSettings.EffectiveTickRate} (configured {configured}, -tickRate).");
        }

        /// <summary>
        /// Dedicated servers run headless at the configured tick rate: vSync is disabled
        /// and the frame-rate cap set explicitly.
        /// </summary>
        private void ConfigureDedicatedServerProcess()
        {
            ApplyDedicatedServerProcessSettings();
            LogDedicatedServerMode();
        }

        private void ApplyDedicatedServerProcessSettings()
        {
            var tickRate = m_NetworkSettings.EffectiveTickRate;
            QualitySettings.vSyncCount = 0;
            // The frame cap equals the tick rate, so the server runs about one frame per network
            // tick.
            Application.targetFrameRate = tickRate;
            Application.runInBackground = true;
            // No stack traces on log and warning lines.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        }

        private void LogDedicatedServerMode()
        {
            var tickRate = m_NetworkSettings.EffectiveTickRate;
            GqLog.Info(LogCategory, $"Dedicated server mode: tickRate={tickRate} protocol={m_NetworkSettings.protocolVersion} maxPlayers={m_MatchSettings.maxPlayers} minPlayers={m_MatchSettings.minPlayersToStart}");
        }

        private void PrepareServerState()
        {
            // Clears everything left from a previous run, including queued drops, before a new
            // start.
            m_Registry.Clear();
            m_Approval.ClearPending();
            m_Heartbeats.Clear();
            m_DropQueue.Clear();
            m_DropReasons.Clear();
            m_Bandwidth.Reset();
            // Refreshed on each start because the settings may have been replaced after Awake
            // built the handler, for example by an allocated manifest.
            m_Approval.ReconnectWindowSeconds = m_MatchSettings.reconnectWindowSeconds;
            PlayerSessionRegistry.Instance = m_Registry;
            m_UserRequestedShutdown = false;
            // A server keeps running while unfocused.
            Application.runInBackground = true;
        }

        private bool CanStart()
        {
            if (m_NetworkManager == null || m_Transport == null)
            {
                GqLog.Error(LogCategory, "Networking is not configured.");
                return false;
            }

            // A second start while the manager is running or still shutting down is rejected.
            if (m_NetworkManager.IsListening || m_NetworkManager.ShutdownInProgress || m_NetworkManager.IsServer || m_NetworkManager.IsClient)
            {
                GqLog.Warn(LogCategory, "Networking is already running or shutting down; start request ignored.");
                return false;
            }

            return true;
        }

        // -- Server side callbacks -------------------------------------------

        private void OnApprovalRequested(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            bool matchInProgress;
            // An exception from the hook is logged and treated as no match in progress, so
            // approval continues.
            try { matchInProgress = s_IsMatchInProgress(); }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); matchInProgress = false; }
            // Process fills in the Netcode response. A denied connection leaves no heartbeat
            // entry.
            var approved = m_Approval.Process(request, response, m_MatchSettings.maxPlayers, matchInProgress, ServerNow());
            if (!approved.Approved)
            {
                return;
            }

            // Seeds the heartbeat at approval so a new client is not judged stale before its first
            // heartbeat.
            m_Heartbeats.Heard(approved.ClientId, RealtimeNow());
            if (approved.ReplacesConnection)
            {
                GqLog.Info(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "Client {0} may {1} {2}: the connection of client {3} has been silent for {4:0} s or more.",
                    approved.ClientId,
                    approved.Outcome == ApprovalOutcome.NewPlayer ? "replace" : "resume",
                    approved.ReconnectSession.Name,
                    approved.ReconnectSession.ClientId,
                    StaleConnectionSeconds));
            }
        }

        /// <summary>
        /// Detaches the old connection of a session taken over by a new connection and
        /// drops it with a reason its client can show.
        /// </summary>
        private void ReplaceStaleConnection(PlayerSession session, ulong newClientId, bool removeSession)
        {
            // The old id is read before any state changes; a session that is already disconnected
            // is left as it is.
            var oldClient = session.ClientId;
            if (!session.Connected)
            {
                return;
            }

            GqLog.Info(LogCategory, $"Client {newClientId} resumes {session.Name}; replacing stale connection of client {oldClient}.");
            if (m_RunMode == ServerRunMode.Allocated)
            {
                // The agent learns of the old connection's departure before the session is removed
                // or marked.
                OnAllocatedClientDisconnected(session, oldClient);
            }
            // Removes the session outright when a new player takes over; otherwise it is marked
            // disconnected and raises ServerClientDisconnected.
            if (removeSession)
            {
                m_Registry.Remove(session);
            }
            else
            {
                MarkSessionDisconnected(session, oldClient);
            }
            // The host's own client is never dropped.
            if (oldClient != NetworkManager.ServerClientId)
            {
                QueueDrop(oldClient, ResumedByNewConnectionReason);
            }
        }

        private void QueueDrop(ulong clientId, string reason)
        {
            // A linear scan keeps one entry per client, and the first reason queued is the one
            // sent.
            for (var i = 0; i < m_DropQueue.Count; i++)
            {
                if (m_DropQueue[i].Key == clientId)
                {
                    return;
                }
            }
            m_DropQueue.Add(new KeyValuePair<ulong, string>(clientId, reason));
            if (m_RunMode == ServerRunMode.Allocated)
            {
                m_DropReasons[clientId] = reason;
            }
        }

        private void DropQueuedClients()
        {
            // Disconnects only clients Netcode still lists, never the server's own id, then
            // empties the whole queue.
            for (var i = 0; i < m_DropQueue.Count; i++)
            {
                var clientId = m_DropQueue[i].Key;
                if (clientId != NetworkManager.ServerClientId
                    && m_NetworkManager.ConnectedClients.ContainsKey(clientId))
                {
                    m_NetworkManager.DisconnectClient(clientId, m_DropQueue[i].Value);
                }
            }
            m_DropQueue.Clear();
        }

        private void SweepPendingApprovals()
        {
            m_StalledScratch.Clear();
            m_ExpiredScratch.Clear();
            var timeout = m_NetworkSettings.EffectiveConnectTimeoutSeconds;
            // A connection still synchronizing scenes when its approval times out gets
            // an extra allowance before it is dropped.
            m_Approval.ExpirePending(
                ServerNow(), timeout, timeout + SceneSyncAllowanceSeconds,
                IsClientStillConnecting, m_StalledScratch, m_ExpiredScratch);
            // An expired pending join also leaves its heartbeat entry behind.
            m_Heartbeats.ForgetExpired(m_ExpiredScratch, m_HasConnectedSession);
            m_ExpiredScratch.Clear();
            for (var i = 0; i < m_StalledScratch.Count; i++)
            {
                var clientId = m_StalledScratch[i];
                // A stalled client with a connected session is kept; any other stalled client is
                // dropped.
                if (!m_Registry.TryGetByClient(clientId, out var session) || !session.Connected)
                {
                    QueueDrop(clientId, "Connection timed out while synchronizing with the server.");
                }
            }
            m_StalledScratch.Clear();
            // Queued drops run right away instead of waiting for the next frame.
            if (m_DropQueue.Count > 0)
            {
                DropQueuedClients();
            }
        }

        private void OnHeartbeatReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Only refreshes existing entries; approval and connection create them.
            m_Heartbeats.TryRefresh(senderClientId, RealtimeNow());
        }

        private void SendHeartbeat()
        {
            // Sends a single value of 1 on the heartbeat channel. A send failure only logs a
            // warning.
            try { IntentSender.Send(IntentChannel.Heartbeat, 1); }
            catch (Exception ex) { GqLog.Warn(LogCategory, $"Heartbeat could not be sent: {ex.Message}"); }
        }

        /// <summary>
        /// True when the client is no longer listed by Netcode or has sent nothing for at
        /// least <see cref="StaleConnectionSeconds"/>.
        /// </summary>
        public bool IsConnectionStale(ulong clientId)
        {
            if (m_NetworkManager == null || clientId == NetworkManager.ServerClientId)
            {
                return false;
            }
            // A client Netcode no longer lists is gone.
            if (!m_NetworkManager.ConnectedClients.ContainsKey(clientId))
            {
                return true;
            }
            // For example, last heard at 100.0 s and now 105.2 s means at least 5 s of silence, so
            // the client is stale.
            return m_Heartbeats.IsSilentFor(clientId, RealtimeNow(), StaleConnectionSeconds);
        }

        /// <summary>
        /// How one client connection stands on this server: stale (and whether a newer
        /// connection waits to take it over) or suspect after a shorter silence.
        /// </summary>
        public LobbyConnectionHealth GetLobbyConnectionHealth(ulong clientId)
        {
            if (m_NetworkManager == null || clientId == NetworkManager.ServerClientId)
            {
                return LobbyConnectionHealth.Live;
            }
            var stale = IsConnectionStale(clientId);
            var pendingTakeover = false;
            var suspect = false;
            // A pending takeover is checked only for a stale connection, and a suspect silence of
            // at least 2 s only for a live one.
            if (stale)
            {
                pendingTakeover = m_Registry != null && m_Approval != null
                    && m_Registry.TryGetByClient(clientId, out var owner)
                    && m_Approval.HasPendingTakeoverOf(owner);
            }
            else
            {
                suspect = m_Heartbeats.IsSilentFor(clientId, RealtimeNow(), SuspectSilenceSeconds);
            }
            return LobbyConnectionHealthRules.Classify(stale, pendingTakeover, suspect);
        }

        /// <summary>
        /// Lobby-only cleanup of stale client sessions. Sessions held by a pending takeover
        /// are left alone. The client is sent the stale-connection reason and dropped.
        /// Returns the number of sessions dropped; main thread only.
        /// </summary>
        public int DropStaleLobbySessions(out int held)
        {
            held = 0;
            if (m_Registry == null || m_NetworkManager == null || !m_NetworkManager.IsServer)
            {
                return 0;
            }
            m_StaleScratch.Clear();
            // The registry picks stale lobby sessions, skips those held by a pending takeover, and
            // counts those in held.
            var dropped = m_Registry.CollectStaleLobbySessions(
                m_IsConnectionStaleFn,
                m_HasPendingTakeoverFn, m_StaleScratch, out held);
            for (var i = 0; i < m_StaleScratch.Count; i++)
            {
                var session = m_StaleScratch[i];
                var clientId = session.ClientId;
                GqLog.Info(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "Client {0} dropped name={1}: stale lobby connection (silent for {2:0} s or more)",
                    clientId, session.Name, StaleConnectionSeconds));
                if (m_RunMode == ServerRunMode.Allocated)
                {
                    // The agent is told before the session is removed.
                    OnAllocatedClientDisconnected(session, clientId);
                }
                m_Registry.Remove(session);
                QueueDrop(clientId, StaleLobbyConnectionReason);
            }
            m_StaleScratch.Clear();
            // Drops run immediately when any session was collected.
            if (dropped > 0)
            {
                DropQueuedClients();
            }
            return dropped;
        }

        /// <summary>
        /// Current counts of the resources that must not outlive a match.
        /// </summary>
        public ServerCleanupCounts CaptureCleanupCounts()
        {
            // Registry sessions are counted as humans or bots from each session's IsBot flag.
            int humans = 0, bots = 0;
            if (m_Registry != null)
            {
                var all = m_Registry.All;
                for (var i = 0; i < all.Count; i++)
                {
                    if (all[i].IsBot)
                    {
                        bots++;
                    }
                    else
                    {
                        humans++;
                    }
                }
            }

            var spawnedButNotRemoved = 0;
            var connectedClientCount = 0;
            // Spawned objects and connected clients are counted only while serving.
            if (m_NetworkManager != null && m_NetworkManager.IsServer)
            {
                spawnedButNotRemoved = m_NetworkManager.SpawnManager != null
                    ? m_NetworkManager.SpawnManager.SpawnedObjectsList.Count : 0;
                connectedClientCount = m_NetworkManager.ConnectedClientsIds.Count;
            }

            return new ServerCleanupCounts(humans, spawnedButNotRemoved, connectedClientCount,
                m_Approval != null ? m_Approval.PendingCount : 0,
                m_Heartbeats.Count,
                bots);
        }

        private bool HasConnectedSession(ulong clientId)
        {
            // Used by the heartbeat cleanup to keep entries of clients that hold a connected
            // session.
            return m_Registry.TryGetByClient(clientId, out var session) && session.Connected;
        }

        private static bool ServerIsReturningToLobby() { return s_IsReturningToLobby(); }
        private static double RealtimeNow() { return Time.realtimeSinceStartupAsDouble; }

        private void OnConnectionEvent(NetworkManager nm, ConnectionEventData data)
        {
            // The server handles every client's events; a client reacts only to its own.
            if (nm.IsServer)
            {
                if (data.EventType == ConnectionEvent.ClientConnected)
                {
                    HandleServerClientConnected(data.ClientId);
                }
                else if (data.EventType == ConnectionEvent.ClientDisconnected)
                {
                    HandleServerClientDisconnected(nm, data.ClientId);
                }
                return;
            }

            if (data.ClientId != nm.LocalClientId)
            {
                return;
            }

            if (data.EventType == ConnectionEvent.ClientConnected)
            {
                // A successful connection restores the full auto-retry budget and resets the token
                // retry state.
                m_ClientWasConnected = true;
                m_AutoRetriesLeft = autoConnectRetries;
                m_TokenRetry.Reset();
                GqLog.Info(LogCategory, $"Connected to server as client {data.ClientId}");
                RaiseClientConnected();
            }
            else if (data.EventType == ConnectionEvent.ClientDisconnected)
            {
                // A token-in-use refusal schedules a retry instead of being reported to the UI.
                if (TryScheduleTokenRetry(nm.DisconnectReason))
                {
                    return;
                }
                ReportClientDisconnect(DescribeDisconnect(nm.DisconnectReason));
            }
        }

        private bool TryScheduleTokenRetry(string reason)
        {
            // The disconnect event and OnClientStopped both call this method; the second call sees
            // the pending flag, and OnClientStopped turns it into a timestamp.
            if (m_TokenRetryPending)
            {
                return true;
            }
            // Counts as user-initiated only for a name attempt that was not deliberately stopped
            // and had not connected.
            var userInitiated = !m_TicketAttempt
                && !m_UserRequestedShutdown && !m_ClientWasConnected;
            var step = m_TokenRetry.Next(reason, userInitiated, out var delay);
            if (step == TokenRetryStep.None)
            {
                return false;
            }

            m_TokenRetryPending = true;
            m_TokenRetryDelay = delay;
            m_TokenRetryFresh = step == TokenRetryStep.FreshToken;
            if (m_TokenRetryFresh)
            {
                // Replacing the cached token makes ClientToken return the new one on the retry.
                m_ProcessToken = ConnectionPayload.NewToken();
                GqLog.Info(LogCategory, "The server reports that another client uses this player token; retrying with a fresh token.");
            }
            else
            {
                GqLog.Info(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "The server reports that this player token is in use; retrying with the same token in {0:0} s (a crashed earlier connection is replaced once it has been silent for {1:0} s).",
                    delay, StaleConnectionSeconds));
            }
            return true;
        }

        private void HandleServerClientConnected(ulong clientId)
        {
            // Decided once; the catch block below needs it as well.
            var allocated = m_RunMode == ServerRunMode.Allocated;
            try
            {
                // Heard before the prechecks, so even a client dropped below has a heartbeat entry
                // until it disconnects.
                m_Heartbeats.Heard(clientId, RealtimeNow());
                if (allocated && !PrecheckAllocatedConnection(clientId))
                {
                    return;
                }
                var takeover = m_Approval.CheckTakeover(clientId, out var pending);
                // Refuses the new connection when the owner became active again or the session
                // entered the match meanwhile.
                if (takeover == TakeoverCheck.RefuseActive || takeover == TakeoverCheck.RefuseInMatch)
                {
                    var owner = pending.ReconnectSession;
                    m_Approval.CancelPending(clientId);
                    GqLog.Info(LogCategory, takeover == TakeoverCheck.RefuseInMatch
                        ? $"Client {clientId} may not replace {owner.Name}: the session entered the match meanwhile."
                        : $"Client {clientId} may not resume {owner.Name}: client {owner.ClientId} is active again.");
                    // A lobby owner gets the token-in-use message; otherwise the
                    // player-already-connected message, which clients treat as transient.
                    QueueDrop(clientId, owner.State == SessionState.Lobby
                        ? "This player token is already in use by another client."
                        : "This player is already connected.");
                    return;
                }
                if (takeover == TakeoverCheck.Replace)
                {
                    ReplaceStaleConnection(pending.ReconnectSession, clientId, pending.Outcome == ApprovalOutcome.NewPlayer);
                }

                PlayerSession session;
                bool reconnect;
                ulong oldClientId;
                if (allocated)
                {
                    // In allocated mode a join without a completed ticket approval is dropped.
                    if (!AllocatedConnect.TryComplete(m_Approval, clientId, out session, out reconnect, out oldClientId))
                    {
                        QueueDrop(clientId, "Invalid connection data.");
                        return;
                    }
                }
                else if (!m_Approval.TryCompleteConnection(clientId, out session, out reconnect, out oldClientId))
                {
                    // A connection the approval never saw: register a fallback session so the
                    // rest of the lobby lifecycle keeps working instead of the client hanging.
                    if (!m_Registry.TryGetByClient(clientId, out session) || !session.Connected)
                    {
                        GqLog.Warn(LogCategory, $"Client {clientId} connected without a pending approval; registering a fallback session.");
                        session = m_Registry.Register(ConnectionPayload.NewToken(), clientId, null);
                    }
                }

                GqLog.Info(LogCategory, $"Client {clientId} approved name={session.Name}");
                if (reconnect)
                {
                    GqLog.Info(LogCategory, $"Client {clientId} reconnected name={session.Name} previousClient={oldClientId}");
                }
                if (allocated)
                {
                    OnAllocatedClientApproved(session);
                }

                // A host learns its own client connected here, because the client branch of
                // OnConnectionEvent is skipped on a server.
                if (m_NetworkManager.IsHost && clientId == m_NetworkManager.LocalClientId)
                {
                    RaiseClientConnected();
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
                // Any exception is logged; in allocated mode the client is also dropped rather
                // than left half registered.
                if (allocated)
                {
                    QueueDrop(clientId, "Invalid connection data.");
                }
            }
        }

        private void HandleServerClientDisconnected(NetworkManager nm, ulong clientId)
        {
            // Runs even during shutdown so the guard holds no entry for a departed client.
            m_Guard?.ForgetClient(clientId);
            // Clients disconnected by a shutdown are cleaned up by OnServerStopped.
            if (nm.ShutdownInProgress)
            {
                return;
            }

            m_Approval.CancelPending(clientId);
            m_Heartbeats.Forget(clientId);

            // A client without a connected session only needs its stored drop reason removed.
            if (!m_Registry.TryGetByClient(clientId, out var session) || !session.Connected)
            {
                m_DropReasons.Remove(clientId);
                return;
            }

            if (m_RunMode == ServerRunMode.Allocated)
            {
                OnAllocatedClientDisconnected(session, clientId);
            }
            // A session that never got past the lobby is removed outright.
            if (session.State == SessionState.Lobby)
            {
                m_Registry.Remove(session);
                GqLog.Info(LogCategory, $"Client {clientId} left name={session.Name}");
                return;
            }
            MarkSessionDisconnected(session, clientId);
        }

        private void MarkSessionDisconnected(PlayerSession session, ulong clientId)
        {
            m_Registry.MarkDisconnected(clientId, ServerNow());
            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture,
                "Client {0} disconnected name={1} state={2}; reconnect window {3:0.#}s",
                clientId, session.Name, session.State, m_MatchSettings.reconnectWindowSeconds));
            // A subscriber exception is logged so disconnect handling completes.
            var handler = ServerClientDisconnected;
            if (handler != null)
            {
                try { handler(session); }
                catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
            }
        }

        private void OnClientStopped(bool wasHost)
        {
            // A pending token retry becomes a timestamp here, and this stop is neither reported
            // nor rescheduled.
            if (!wasHost && m_ClientAttemptActive && TryScheduleTokenRetry(m_NetworkManager.DisconnectReason))
            {
                m_TokenRetryPending = false;
                m_TokenRetryAt = Time.unscaledTime + m_TokenRetryDelay;
                return;
            }

            if (m_ClientAttemptActive && !m_UserRequestedShutdown && !m_ClientDisconnectReported)
            {
                // Reports "Disconnected" if the attempt connected, otherwise "timed out", unless a
                // reason was already reported.
                ReportClientDisconnect(m_ClientWasConnected
                    ? "Disconnected from the server."
                    : "Could not connect to the server (timed out).");
            }
            m_ClientAttemptActive = false;

            ScheduleRetryOrReturn();
        }

        private void OnServerStopped(bool wasHost)
        {
            // Clears all server state, including the static registry, whatever caused the stop.
            m_Registry.Clear();
            m_Approval.ClearPending();
            m_Heartbeats.Clear();
            m_DropQueue.Clear();
            m_DropReasons.Clear();
            m_Bandwidth.Reset();
            StopIntentGuard();
            // Do not leave the published static registry populated between sessions.
            if (PlayerSessionRegistry.Instance == m_Registry)
            {
                PlayerSessionRegistry.Instance = null;
            }
            GqLog.Info(LogCategory, "Server stopped");
            // In allocated mode any server stop exits with code 1, unless an earlier exit already
            // ran.
            if (m_RunMode == ServerRunMode.Allocated)
            {
                ExitAllocated(1);
                return;
            }
            if (IsDedicatedServer && !Application.isEditor)
            {
                // A dedicated server quits with 0 after a requested shutdown and 1 after any other
                // stop.
                Application.Quit(m_UserRequestedShutdown ? 0 : 1);
            }
        }

        private void OnTransportFailure()
        {
            // Only logs; the stop callbacks handle the cleanup.
            GqLog.Error(LogCategory, "Transport failure; networking is shutting down.");
        }

        // -- Client reconnect and UI bridge ------------------------------

        private void BeginClientAttempt(bool isHost)
        {
            // Keep the client running while unfocused for the whole attempt.
            KeepRunningInBackground();
            // Resets every per-attempt flag and any scheduled auto-retry; a scheduled token retry
            // is left untouched.
            m_ClientAttemptActive = true;
            m_TicketAttempt = false;
            m_ClientWasConnected = isHost;
            m_ClientDisconnectReported = false;
            m_LastReasonFromServer = false;
            m_UserRequestedShutdown = false;
            m_ReturnToMenuPending = false;
            m_RetryAt = -1f;
            LastDisconnectReason = null;
        }

        private void KeepRunningInBackground()
        {
            // Saves the original setting only on the first forcing, so nested calls restore the
            // true original.
            if (!m_RunInBackgroundForced)
            {
                m_RunInBackgroundBefore = Application.runInBackground;
                m_RunInBackgroundForced = true;
            }
            Application.runInBackground = true;
        }

        private void RestoreRunInBackground()
        {
            // The throttle is always undone first; a dedicated server keeps running in the
            // background.
            SetBackgroundThrottle(throttle: false);
            if (m_RunInBackgroundForced && !IsDedicatedServer)
            {
                m_RunInBackgroundForced = false;
                Application.runInBackground = m_RunInBackgroundBefore;
            }
        }

        private bool ClientNetworkingIdle()
        {
            // Idle means no attempt, no pending menu return or retry, and a manager that is
            // neither listening nor shutting down.
            return !m_ClientAttemptActive
                && !m_ReturnToMenuPending
                && m_RetryAt < 0f
                && m_TokenRetryAt < 0f
                && !m_NetworkManager.IsListening
                && !m_NetworkManager.ShutdownInProgress;
        }

        private void UpdateBackgroundThrottle()
        {
            var focused = Application.isFocused;
            // Perf flow counts only while unfocused.
            var throttle = ShouldThrottleBackground(
                focused, Application.isBatchMode, IsDedicatedServer, m_NetworkManager.IsServer,
                m_Args != null ? m_Args.PerfCaptureSeconds : 0f,
                !focused && m_Args != null && m_Args.PerfFlow);
            SetBackgroundThrottle(throttle);
        }

        /// <summary>
        /// True when a graphical, non-server process is asked to keep simulating while unfocused.
        /// </summary>
        internal static bool ShouldForceRunInBackground(bool batchMode, bool dedicated, Func<bool> keep)
        {
            // Batch and dedicated processes never need forcing; the hook is invoked only when it
            // is non-null.
            return !batchMode && !dedicated && keep != null && keep();
        }

        /// <summary>
        /// True when an unfocused graphical client should run at the background frame rate:
        /// not a server and not capturing performance data.
        /// </summary>
        internal static bool ShouldThrottleBackground(
            bool focused, bool batchMode, bool dedicated, bool isServer,
            float perfCaptureSeconds, bool perfFlow)
        {
            // Throttles only an unfocused graphical client that is not a server and is not
            // capturing perf data.
            return !focused
                && !batchMode
                && !dedicated
                && !isServer
                && perfCaptureSeconds <= 0f
                && !perfFlow;
        }

        /// <summary>
        /// Applies or reverts the background frame-rate throttle, logging the transition.
        /// </summary>
        private void SetBackgroundThrottle(bool throttle)
        {
            // A no-op when the state already matches, so Update can call this every frame.
            if (throttle == m_BackgroundThrottled)
            {
                return;
            }
            m_BackgroundThrottled = throttle;
            if (throttle)
            {
                // Saves the frame cap and vSync, then drops to 30 fps without vSync.
                m_ThrottledTargetFrameRate = Application.targetFrameRate;
                m_ThrottledVSyncCount = QualitySettings.vSyncCount;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = BackgroundFrameRate;
                m_ThrottledSince = Time.unscaledTime;
                m_ThrottledFrameStart = Time.frameCount;
                GqLog.Info(LogCategory, $"Background throttle on fps={BackgroundFrameRate}");
            }
            else
            {
                QualitySettings.vSyncCount = m_ThrottledVSyncCount;
                Application.targetFrameRate = m_ThrottledTargetFrameRate;
                // Logs the throttled span, for example 12 s and 360 frames gives an average of
                // 30.0 fps.
                var elapsed = Time.unscaledTime - m_ThrottledSince;
                var frames = Time.frameCount - m_ThrottledFrameStart;
                GqLog.Info(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "Background throttle off after {0:0.0}s frames={1} avgFps={2:0.0}",
                    elapsed, frames, elapsed > 0f ? frames / elapsed : 0f));
            }
        }

        private void ScheduleRetryOrReturn()
        {
            // A dedicated server neither retries nor returns to the menu.
            if (IsDedicatedServer)
            {
                return;
            }

            // Retries only an auto-connect that never connected, was not stopped by the user, was
            // not refused by the server, and has retries left; otherwise it returns to the menu.
            if (m_AutoConnect && !m_UserRequestedShutdown
                && !m_ClientWasConnected && !m_LastReasonFromServer && m_AutoRetriesLeft > 0)
            {
                m_RetryAt = Time.unscaledTime + autoConnectRetryDelaySeconds;
            }
            else
            {
                m_ReturnToMenuPending = true;
            }
        }

        private void ReportClientDisconnect(string reason)
        {
            // Reports at most once per attempt and never after a user-requested shutdown.
            if (m_ClientDisconnectReported || m_UserRequestedShutdown)
            {
                return;
            }
            m_ClientDisconnectReported = true;
            LastDisconnectReason = reason;
            GqLog.Info(LogCategory, $"Client disconnected: {reason}");
            var handler = ClientDisconnectedWithReason;
            if (handler != null)
            {
                try { handler(reason); }
                catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
            }
        }

        private void RaiseClientConnected()
        {
            var handler = ClientConnected;
            if (handler == null)
            {
                return;
            }

            // A subscriber may throw; log it so the rest of the connection handling still runs.
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogException(ex);
            }
        }

        private string DescribeDisconnect(string raw)
        {
            // A non-empty reason without the transport prefix came from the server; a transient
            // one still allows auto-retry.
            if (!string.IsNullOrEmpty(raw) && !raw.StartsWith(TransportDisconnectPrefix, StringComparison.Ordinal))
            {
                m_LastReasonFromServer = !IsTransientRejection(raw);
                return raw;
            }

            if (!string.IsNullOrEmpty(raw))
            {
                GqLog.Info(LogCategory, raw);
            }

            // A transport reason or an empty one gives generic text that depends on whether the
            // attempt had connected.
            return m_ClientWasConnected
                ? "Connection to the server was lost."
                : "Could not connect to the server.";
        }

        /// <summary>
        /// These exact, case-sensitive server reasons mark refusals that may pass on a later
        /// attempt.
        /// </summary>
        public static bool IsTransientRejection(string reason)
        {
            return string.Equals(reason, "This player is already connected.", StringComparison.Ordinal)
                || string.Equals(reason, "This player is already connecting.", StringComparison.Ordinal)
                || string.Equals(reason, "The match has ended and the server is returning to the lobby. Please try again in a moment.", StringComparison.Ordinal);
        }

        /// <summary>True while Netcode still lists the client as connected.</summary>
        private bool IsClientStillConnecting(ulong clientId)
        {
            return m_NetworkManager != null && m_NetworkManager.ConnectedClients.ContainsKey(clientId);
        }

        /// <summary>The NetworkManager's server time, or 0 without a NetworkManager.</summary>
        private double ServerNow()
        {
            return m_NetworkManager != null ? m_NetworkManager.ServerTime.Time : 0.0;
        }

        private string ClientToken()
        {
            // Resolved once per process and then reused, until a fresh-token retry replaces it.
            if (m_ProcessToken != null)
            {
                return m_ProcessToken;
            }

            var lockDirectory = Application.persistentDataPath;
            // The resolver reads and saves PlayerPrefs and claims a per-token lock under
            // persistentDataPath.
            var resolver = new PlayerTokenResolver(
                key => PlayerPrefs.GetString(key, string.Empty),
                (key, value) => { PlayerPrefs.SetString(key, value); PlayerPrefs.Save(); },
                token => PlayerTokenLock.TryClaim(lockDirectory, token),
                null);
            m_ProcessToken = resolver.Resolve(m_Args, out var source);
            // Logs when another client on the machine holds the saved token or when -token
            // supplied one.
            if (source == PlayerTokenSource.ProcessFallback)
            {
                GqLog.Info(LogCategory, "The saved player token is in use by another client on this machine; this process uses its own token.");
            }
            else if (source == PlayerTokenSource.LaunchArgument)
            {
                GqLog.Info(LogCategory, "Using the player token from -token.");
            }
            return m_ProcessToken;
        }

        private string DefaultPlayerName()
        {
            // -name wins, then bots get a name from the process id, then the saved name, then
            // "Player".
            if (!string.IsNullOrWhiteSpace(m_Args.PlayerName))
            {
                return m_Args.PlayerName;
            }

            // Bots get a PID-derived name.
            if (m_Args.IsBot)
            {
                return "Bot_" + ProcessIdString();
            }

            var stored = PlayerPrefs.GetString(PlayerNamePrefsKey, string.Empty);
            return string.IsNullOrWhiteSpace(stored) ? "Player" : stored;
        }

        private static string ProcessIdString()
        {
            try
            {
                var pid = Process.GetCurrentProcess().Id;
                return pid.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // If the process id cannot be read, a random number from 1000 to 99998 is used.
                var fallback = UnityEngine.Random.Range(1000, 99999);
                return fallback.ToString(CultureInfo.InvariantCulture);
            }
        }

        private NetworkManager ResolveNetworkManager()
        {
            // The assigned field wins, then this GameObject, then the singleton, then any
            // NetworkManager in the loaded scenes.
            if (networkManager != null)
            {
                return networkManager;
            }

            var local = GetComponent<NetworkManager>();
            if (local != null)
            {
                return local;
            }

            return NetworkManager.Singleton != null ? NetworkManager.Singleton : FindAnyObjectByType<NetworkManager>();
        }

        private void DestroyDuplicate()
        {
            // Keeps the surviving bootstrap's manager and destroys every other NetworkManager in
            // this duplicate's scene, including inactive ones.
            var retained = Instance.m_NetworkManager;

            if (networkManager != null && networkManager != retained)
            {
                Destroy(networkManager.gameObject);
            }

            var scene = gameObject.scene;
            if (scene.IsValid() && scene.isLoaded)
            {
                var roots = scene.GetRootGameObjects();
                for (var rootIndex = 0; rootIndex < roots.Length; rootIndex++)
                {
                    var candidates = roots[rootIndex].GetComponentsInChildren<NetworkManager>(true);
                    for (var candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                    {
                        var candidate = candidates[candidateIndex];
                        if (candidate != null && candidate != retained)
                        {
                            Destroy(candidate.gameObject);
                        }
                    }
                }
            }

            // The duplicate removes its own GameObject last.
            Destroy(gameObject);
        }

        /// <summary>
        /// Default for the static hooks.
        /// </summary>
        private static bool AlwaysFalse()
        {
            return false;
        }

        /// <summary>
        /// Allocated boot moves from None to FetchingManifest, then to either Refusing or
        /// WaitingForStaging, Readying and Running. Exited is terminal, and ExitAllocated can reach
        /// it from any step.
        /// </summary>
        private enum AllocatedStep : byte
        {
            None = 0,
            FetchingManifest = 1,
            Refusing = 2,
            WaitingForStaging = 3,
            Readying = 4,
            Running = 5,
            Exited = 6,
        }
    }
}
