using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Security;
using QuasaVik.Core.Spawning;
using QuasaVik.Core.Teams;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Player;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Networking;
using QuasaVik.Networking.Allocated;
using QuasaVik.Networking.Security;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace QuasaVik.Gameplay.Match
{
    /// <summary>
    /// Server authority for one arena match: spawns one avatar per playing session,
    /// drives the shared rules core from the network clock, and replicates the small
    /// public state (stage, phase, alive count) to clients. Concrete modes extend this.
    /// </summary>
    public abstract partial class MatchControllerBase : NetworkBehaviour
    {
        /// <summary>The live match controller on this machine (server or client), maintained
        /// by its OnNetworkSpawn/OnNetworkDespawn. Null outside a spawned match.</summary>
        public static MatchControllerBase Active { get; private set; }

        /// <summary>
        /// SERVER. Raised by a mode when the chest pads should be refilled. Each subscriber
        /// is invoked on its own, so one throwing handler does not stop the others.
        /// Cleared on subsystem registration.
        /// </summary>
        public static event Action<MatchControllerBase> ServerChestRefillRequested;

        protected const string LogCategory = "Match";
        const float LobbyLoadRetrySeconds = 2f;
        const float LoadEventGraceSeconds = 5f;
        const float FinishWaitCapSeconds = 35f;
        const float ExitDelaySeconds = 1f;
        const double TeamStatusIntervalSeconds = 0.25;

        [Tooltip("Fallback match tuning when no GameNetworkBootstrap is running; normally the bootstrap's runtime settings are used.")]
        [SerializeField]
        protected MatchConfig matchConfig;
        [Tooltip("Player avatar prefab (NetworkObject with PlayerAvatar, PlayerVitals, PlayerMotor). Must be in the network prefab list.")]
        [SerializeField]
        protected NetworkObject playerPrefab;

        public readonly NetworkVariable<MatchStage> Stage = new NetworkVariable<MatchStage>(MatchStage.None);
        public readonly NetworkVariable<byte> Phase = new NetworkVariable<byte>(0);
        public readonly NetworkVariable<double> PhaseEndTime = new NetworkVariable<double>(double.PositiveInfinity);
        public readonly NetworkVariable<double> MatchEndTime = new NetworkVariable<double>(double.PositiveInfinity);
        public readonly NetworkVariable<int> AliveCount = new NetworkVariable<int>(0);
        /// <summary>How many participants the match began with (the denominator of the
        /// "alive / starting" HUD count). Set once at spawn.</summary>
        public readonly NetworkVariable<int> StartingPlayers = new NetworkVariable<int>(0);
        /// <summary>Teams still holding a living player — team formats only (0 in FFA).
        /// Kept in lock-step with the same roster recount as AliveCount.</summary>
        public readonly NetworkVariable<int> AliveTeams = new NetworkVariable<int>(0);
        /// <summary>Teams holding at least one starter — team formats only (0 in FFA).</summary>
        public readonly NetworkVariable<bool> PvpEnabled = new NetworkVariable<bool>(false);
        // Starts frozen; the lobby stage keeps it frozen once the rules state replicates.
        public readonly NetworkVariable<bool> MovementFrozen = new NetworkVariable<bool>(true);
        /// <summary>Whether this match plays in teams. Replicated so clients know which UI
        /// applies. Set once from the effective match settings before the avatars spawn.</summary>
        public readonly NetworkVariable<bool> TeamMode = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<int> StartingTeams = new NetworkVariable<int>(0);

        IMatchRules m_Rules;
        MatchSettings m_Settings;
        MatchLayout m_Layout;
        PlayerSpawner m_Spawner;
        PlayerSessionRegistry m_Registry;
        GameNetworkBootstrap m_Bootstrap;
        NetworkSceneManager m_SceneManager;
        bool m_PlayersSpawned;
        float m_LoadEventDeadline;
        bool m_ResultsSent;
        bool m_ReturningToLobby;
        bool m_LobbyLoadStarted;
        float m_NextLobbyLoadAttempt;
        int m_EliminationCount;
        bool m_ResolvingDecidedMatch;
        string m_HudTimerText;
        int m_HudTimerKey = int.MinValue;
        double m_ReturnToLobbyAt = double.PositiveInfinity;
        IntentHandler m_LeaveHandler;

        readonly List<MatchRulesEvent> m_Events = new List<MatchRulesEvent>();
        readonly List<MatchRulesEvent> m_DecidedEvents = new List<MatchRulesEvent>();
        readonly List<MatchParticipant> m_Participants = new List<MatchParticipant>();
        readonly List<PlayerAvatar> m_AliveBuffer = new List<PlayerAvatar>();
        readonly List<PlayerStanding> m_Standings = new List<PlayerStanding>();
        readonly List<PlayerSession> m_SessionScratch = new List<PlayerSession>();
        readonly List<int> m_TeamScratch = new List<int>();

        readonly ClientIdDirectory m_Directory = new ClientIdDirectory();
        readonly Dictionary<int, MatchParticipant> m_ParticipantById = new Dictionary<int, MatchParticipant>();
        readonly Dictionary<int, TeamChannel> m_TeamChannels = new Dictionary<int, TeamChannel>();
        readonly List<TeamChannel> m_TeamChannelList = new List<TeamChannel>();
        readonly List<MatchParticipant> m_RosterPending = new List<MatchParticipant>();
        Func<ulong, PlayerAvatar, bool> m_TeamAlwaysRelevant;
        Func<ulong, List<PlayerAvatar>, int> m_TeamViewpoints;
        bool m_TeamChannelActive;
        double m_NextTeamStatusAt;
        static bool s_WarnedForgedTeamMessage;

        // Index = (int)DamageType.
        static readonly string[] s_CauseNames =
            { "melee", "projectile", "fall", "fire", "hazard", "zone", "starvation" };

        /// <summary>Results of the last finished match (null while still running).</summary>
        public MatchResults? LatestResults { get; private set; }

        public MatchLayout Layout
        {
            get { return m_Layout; }
        }

        /// <summary>Whether survival (and with it the play-area boundary) currently counts,
        /// per the server rules. The boundary indicator polls this every frame.</summary>
        public bool IsSurvivalTicking
        {
            get { return m_Rules != null && m_Rules.State.SurvivalTicking; }
        }

        /// <summary>SERVER. The resolved settings for this match; null on clients.</summary>
        public MatchSettings Settings
        {
            get { return m_Settings; }
        }

        /// <summary>
        /// Whether this match is actually running right now: on the server the rules say so
        /// directly, before the network Stage variable has replicated; clients read the
        /// replicated Stage.
        /// </summary>
        public bool IsMatchRunning
        {
            get
            {
                // Clients, and a server before its rules exist, fall back to the replicated stage.
                if (!IsServer || m_Rules == null)
                    return Stage.Value == MatchStage.Running;
                return IsRulesRunning;
            }
        }

        /// <summary>Whether PvP applies right now — server rules on the server, the
        /// replicated flag on clients. Always false while the match is not running.</summary>
        public bool IsPvpActive
        {
            get
            {
                if (!IsMatchRunning) return false;
                if (!IsServer || m_Rules == null) return PvpEnabled.Value;
                return m_Rules.State.PvpEnabled;
            }
        }

        /// <summary>
        /// Whether movement is frozen right now — true for the whole lobby stage, and
        /// whenever the rules freeze movement. Server reads the rules flag; clients read
        /// the replicated one.
        /// </summary>
        public bool IsMovementFrozen
        {
            get
            {
                if (IsServer && m_Rules != null)
                {
                    MatchRulesState s = m_Rules.State;
                    // The lobby stage always counts as frozen, whatever the rules flag says.
                    return s.MovementFrozen || s.Stage == MatchStage.None;
                }
                return Stage.Value == MatchStage.None || MovementFrozen.Value;
            }
        }

        /// <summary>Whether this match plays in teams (the replicated flag).</summary>
        public bool IsTeamMode
        {
            get { return TeamMode.Value; }
        }

        /// <summary>True while SERVER rules say the match is Running — independent of the
        /// replicated Stage variable. Always false on clients.</summary>
        bool IsRulesRunning
        {
            get { return m_Rules != null && m_Rules.State.Stage == MatchStage.Running; }
        }

        /// <summary>All currently-alive player avatars: the participants on the server once
        /// players have spawned, otherwise every replicated avatar that is alive. The list
        /// is reused; callers must not hold it across frames.</summary>
        public IReadOnlyList<PlayerAvatar> AlivePlayers
        {
            get
            {
                m_AliveBuffer.Clear();
                // Once players have spawned, the server reads its participants directly. Before
                // that, or on clients, it scans every replicated avatar.
                if (IsServer && m_PlayersSpawned)
                {
                    for (int i = 0; i < m_Participants.Count; i++)
                    {
                        MatchParticipant p = m_Participants[i];
                        if (p.Alive && p.Avatar != null)
                            m_AliveBuffer.Add(p.Avatar);
                    }
                }
                else
                {
                    IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (all[i] != null && all[i].IsAlive.Value)
                            m_AliveBuffer.Add(all[i]);
                    }
                }
                return m_AliveBuffer;
            }
        }

        protected IReadOnlyList<MatchParticipant> Participants
        {
            get { return m_Participants; }
        }

        protected IMatchRules Rules
        {
            get { return m_Rules; }
        }

        /// <summary>Maps a replicated match-phase id (the Phase NetworkVariable) to a display
        /// name. Each mode supplies its own table.</summary>
        public abstract string GetPhaseName(byte phase);

        /// <summary>Fills the frame's HUD inputs from this controller's replicated state.
        /// The timer text is only rebuilt when the shown second changes.
        /// <paramref name="serverNow"/> is the NetworkManager clock. The base shows the
        /// match countdown (warning at 30 seconds or less) and no badge.</summary>
        public virtual void GetHudInfo(double serverNow, ref MatchHudInfo info)
        {
            int secondsLeft;
            bool warn = false;
            switch (Stage.Value)
            {
                case MatchStage.Running:
                    // Rounds up, so 0.2 seconds left still shows 00:01. The warning turns on from
                    // 30 seconds down.
                    secondsLeft = MatchHudInfo.CeilSeconds(MatchEndTime.Value - serverNow);
                    warn = secondsLeft <= 30;
                    break;
                case MatchStage.Ended:
                    // -2 and -1 are sentinel keys: 00:00 during results, --:-- otherwise. Both are
                    // distinct from any real second count, so the cached text changes with the
                    // stage.
                    secondsLeft = -2;
                    break;
                default:
                    secondsLeft = -1;
                    break;
            }

            // Text is only rebuilt when the shown second or the stage changes, not on every frame.
            if (secondsLeft != m_HudTimerKey || m_HudTimerText == null)
            {
                m_HudTimerKey = secondsLeft;
                m_HudTimerText = secondsLeft >= 0
                    ? MatchHudInfo.MinutesSeconds(secondsLeft)
                    : secondsLeft == -2 ? "00:00" : "--:--";
            }

            info.TimerKey = secondsLeft;
            info.TimerText = m_HudTimerText;
            info.TimerWarning = warn;
            // The base match has no badge.
            info.BadgeVisible = false;
            info.BadgeKey = -1;
            info.BadgeText = null;
        }

        /// <summary>Placement of the currently enforced play area, for the boundary
        /// indicator. The base match has none.</summary>
        public virtual bool TryGetPlayArea(out Vector3 center, out float radius)
        {
            center = Vector3.zero;
            radius = 0f;
            return false;
        }

        /// <summary>CLIENT. Asks the server to take this player out of the match.
        /// False on the server or when no match is active.</summary>
        public static bool ClientRequestLeave()
        {
            MatchControllerBase active = Active;
            // Only a pure client sends the request. A host or dedicated server has no leave
            // channel to itself.
            if (active == null || active.IsServer || !active.IsClient)
                return false;
            return IntentSender.Send(IntentChannel.Leave, (byte)1);
        }

        /// <summary>Whether a leave request eliminates the participant: only a living
        /// participant of a spawned, not yet finished match that is not returning to the lobby.</summary>
        public static bool LeaveEliminates(bool participantAlive, bool playersSpawned, MatchStage stage, bool returningToLobby)
        {
            // A leave request eliminates only while players are spawned and before results or the
            // lobby return. At other times it is ignored.
            return participantAlive && playersSpawned && stage != MatchStage.Ended && !returningToLobby;
        }

        /// <summary>The log line written when an avatar is handed back to its client.</summary>
        public static string HandBackLine(string name, ulong clientId, float health, float hunger)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Avatar of {0} handed back to client {1} health={2:0.0} hunger={3:0.0}",
                name, clientId, health, hunger);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Statics are reset when the subsystem registers, so a static from an earlier play
            // session cannot carry over without a domain reload.
            Active = null;
            ServerChestRefillRequested = null;
        }

        public sealed override void OnNetworkSpawn()
        {
            Active = this;
            LatestResults = null;
            m_Layout = FindAnyObjectByType<MatchLayout>();

            if (IsClient)
                ClientOnSpawned();

            if (!IsServer)
                return;

            m_Settings = EffectiveMatchSettings.Resolve(matchConfig);
            m_Bootstrap = GameNetworkBootstrap.Instance;
            m_Rules = ServerCreateRules(m_Settings, m_Bootstrap != null ? m_Bootstrap.ModeSettings : null);

            if (m_Layout == null)
                GqLog.Warn(LogCategory, "No MatchLayout in the match scene; using fallback spawn rings around the origin.");

            m_Spawner = new PlayerSpawner(playerPrefab, gameObject.scene);
            // The bootstrap polls these hooks. The match-in-progress hook is installed here, and
            // the returning hook is cleared until results are sent.
            GameNetworkBootstrap.IsMatchInProgress = MatchInProgress;
            GameNetworkBootstrap.IsReturningToLobby = null;

            m_Registry = PlayerSessionRegistry.Instance;
            if (m_Registry != null)
            {
                m_Registry.SessionAdded += OnSessionAdded;
                m_Registry.SessionRemoved += OnSessionRemoved;
                m_Registry.SessionReconnected += OnSessionReconnected;
            }
            else
            {
                GqLog.Warn(LogCategory, "No PlayerSessionRegistry; no players will join this match (start the server from the Bootstrap scene).");
            }

            if (m_Bootstrap != null)
                m_Bootstrap.ServerClientDisconnected += OnServerClientDisconnected;

            ServerRegisterLeave();

            m_Allocated = AllocatedServer.Current;
            if (m_Allocated != null)
                ServerAllocatedSpawn();

            // The replicated team flag requires both the bootstrap's mode and the resolved
            // settings to be team-based. With no bootstrap it is always false, even if the
            // settings ask for teams.
            TeamMode.Value = m_Bootstrap != null && m_Bootstrap.ActiveMode.IsTeamMode && m_Settings.IsTeamMode;

            ServerOnSpawned();
            ReplicateRulesState();

            // The fallback deadline is the transport's scene load timeout plus a grace period. If
            // no load-completed event arrives by then, Update starts the match with whoever is
            // connected.
            m_LoadEventDeadline = Time.unscaledTime + NetworkManager.NetworkConfig.LoadSceneTimeOut + LoadEventGraceSeconds;
            m_SceneManager = NetworkManager.SceneManager;
            if (m_SceneManager != null)
                m_SceneManager.OnLoadEventCompleted += OnLoadEventCompleted;

            // The arena's load event may already have completed before this controller spawned.
            if (ServerSceneSpawner.TryGetForScene(gameObject.scene.name, out ServerSceneSpawner sceneSpawner)
                && sceneSpawner.LoadEventCompleted)
            {
                SpawnPlayersAndBegin(sceneSpawner.ClientsTimedOut);
                return;
            }

            // Without scene management there is no load event to wait for, so the match starts at
            // once with nobody timed out.
            if (m_SceneManager == null)
                SpawnPlayersAndBegin(Array.Empty<ulong>());
        }

        public sealed override void OnNetworkDespawn()
        {
            if (Active == this)
                Active = null;
            // Runs on clients too, so no team data outlives the match on any machine.
            LocalTeam.Clear();

            if (!IsServer)
                return;

            ServerOnDespawn();
            ServerTeamsEnd();

            if (m_Allocated != null)
                ServerAllocatedDespawn();

            if (m_SceneManager != null)
            {
                m_SceneManager.OnLoadEventCompleted -= OnLoadEventCompleted;
                m_SceneManager = null;
            }

            if (m_Registry != null)
            {
                m_Registry.SessionAdded -= OnSessionAdded;
                m_Registry.SessionRemoved -= OnSessionRemoved;
                m_Registry.SessionReconnected -= OnSessionReconnected;
                m_Registry = null;
            }

            if (m_Bootstrap != null)
            {
                m_Bootstrap.ServerClientDisconnected -= OnServerClientDisconnected;
                m_Bootstrap = null;
            }

            ServerUnregisterLeave();

            // When despawn is part of the return to the lobby, the hooks are left alone; only a
            // despawn for another reason clears them.
            if (!m_ReturningToLobby)
            {
                GameNetworkBootstrap.IsMatchInProgress = null;
                GameNetworkBootstrap.IsReturningToLobby = null;
            }
        }

        /// <summary>SERVER. Broadcasts an announcement to every client.</summary>
        public void ServerAnnounce(AnnouncementType type, string text)
        {
            if (!IsServer || !IsSpawned)
                return;
            AnnounceRpc(new Announcement(type, FixedStrings.To128(text), NetworkManager.ServerTime.Time));
        }

        void Update()
        {
            if (!IsServer || !IsSpawned || m_Rules == null)
                return;

            // Once the return has started, nothing else runs on the server here, apart from
            // retrying the lobby load every LobbyLoadRetrySeconds.
            if (m_ReturningToLobby)
            {
                if (!m_LobbyLoadStarted && Time.unscaledTime >= m_NextLobbyLoadAttempt)
                    TryLoadLobby();
                return;
            }

            if (!m_PlayersSpawned)
            {
                if (Time.unscaledTime >= m_LoadEventDeadline)
                {
                    GqLog.Warn(LogCategory, "Arena load event never completed; starting with the players connected now.");
                    SpawnPlayersAndBegin(Array.Empty<ulong>());
                }
                return;
            }

            double now = NetworkManager.ServerTime.Time;
            // Hand-backs are retried every frame before the rules tick, so an avatar that fell
            // back to the server is returned to its client with the least delay.
            ProcessPendingOwnershipTransfers();

            // Reconnect and kill-height checks only apply while the rules are Running. In the
            // lobby and results stages nobody is eliminated by falling or by dropping.
            if (IsRulesRunning)
            {
                CheckReconnectTimeouts(now);
                CheckKillHeight();
            }

            // Tick clears and refills m_Events, which is why the list is reused each frame and not
            // reallocated.
            m_Rules.Tick(now, CurrentAlive(), m_Events);
            for (int i = 0; i < m_Events.Count; i++)
                HandleRulesEvent(m_Events[i], now);

            ServerUpdateMode(now);
            ReplicateRulesState();
            ServerTeamsTick(now);

            // The exit path returns early on every frame, so an allocated server never runs
            // ReturnToLobby.
            if (m_ResultsSent && now >= m_ReturnToLobbyAt)
            {
                if (m_Allocated != null)
                {
                    UpdateAllocatedExit();
                    return;
                }
                ReturnToLobby();
            }
        }

        /// <summary>Builds this mode's rules core. <paramref name="core"/> holds the
        /// resolved match settings; the mode owns its own phases and timings.</summary>
        protected abstract IMatchRules ServerCreateRules(MatchSettings core, IModeRuntimeSettings modeSettings);

        /// <summary>SERVER. The controller has spawned and its rules exist; the players
        /// have not been spawned yet.</summary>
        protected virtual void ServerOnSpawned() { }

        /// <summary>
        /// SERVER. The start poses for this match: the layout's poses, or the default ring
        /// around the origin when there is no layout.
        /// </summary>
        protected virtual Pose[] ServerGetStartSlots()
        {
            return DefaultStartSlots(m_Layout != null ? m_Layout.GetStartPoses() : null);
        }

        /// <summary>
        /// The default start poses — the supplied poses, or the classic ring on the
        /// arena floor when there are none.
        /// </summary>
        public static Pose[] DefaultStartSlots(Pose[] layoutPoses)
        {
            // The fallback ring is used when the layout is missing or has no poses.
            return layoutPoses != null && layoutPoses.Length > 0
                ? layoutPoses
                : RingLayout.Ring(Vector3.zero, 18f, 24, 0f);
        }

        /// <summary>
        /// SERVER. The rules core reported a phase transition. Mode-specific side effects
        /// hook here; the base does nothing.
        /// </summary>
        protected virtual void ServerOnPhaseChanged(byte phase, double now) { }

        /// <summary>SERVER. Called for every event the rules core surfaced, after the base handled it.</summary>
        protected virtual void ServerOnRulesEvent(in MatchRulesEvent e, double now) { }

        /// <summary>SERVER. Per-tick mode simulation. No-op by default.</summary>
        protected virtual void ServerUpdateMode(double now) { }

        /// <summary>SERVER. A player was just eliminated; <paramref name="alive"/> is what is left.
        /// Mode-specific consequences hook here.</summary>
        protected virtual void ServerOnEliminated(MatchParticipant p, AliveSummary alive) { }

        /// <summary>CLIENT. The network session is up. No-op by default.</summary>
        protected virtual void ClientOnSpawned() { }

        /// <summary>SERVER. Called before base teardown on despawn. No-op by default.</summary>
        protected virtual void ServerOnDespawn() { }

        /// <summary>
        /// SERVER. Mode-specific career numbers to merge into a participant's stats row.
        /// A throw here must not strand the match, so the caller logs and carries on with
        /// what was already collected.
        /// </summary>
        protected virtual void ServerCollectModeStats(MatchParticipant p, IDictionary<string, long> stats) { }

        /// <summary>SERVER. Living players, living humans and (in team mode) living teams.</summary>
        protected AliveSummary CurrentAlive()
        {
            int players = CountAlive(m_Participants, out int humans);
            if (!TeamMode.Value)
                return AliveSummary.Ffa(players, humans);

            m_TeamScratch.Clear();
            for (int i = 0; i < m_Participants.Count; i++)
            {
                MatchParticipant p = m_Participants[i];
                // Counts distinct non-zero teams that still have a living player. Teamless players
                // add to players but not to teams.
                if (p.Alive && p.Team != 0 && !m_TeamScratch.Contains(p.Team))
                    m_TeamScratch.Add(p.Team);
            }

            return new AliveSummary(players, m_TeamScratch.Count, true, humans);
        }

        /// <summary>SERVER. Moves every living avatar onto the given slots (team blocks in team mode).</summary>
        protected void ServerTeleportAlive(Pose[] slots)
        {
            var alive = new List<MatchParticipant>();
            for (int i = 0; i < m_Participants.Count; i++)
            {
                if (m_Participants[i].Alive && m_Participants[i].Avatar != null)
                    alive.Add(m_Participants[i]);
            }

            Pose[] poses;
            if (TeamMode.Value)
            {
                // Sorted in the same order used at spawn, so team blocks line up with
                // AssignTeamPoses.
                alive.Sort(CompareByTeam);
                poses = PlayerSpawner.AssignTeamPoses(slots, TeamsOf(alive));
            }
            else
            {
                poses = PlayerSpawner.AssignPoses(slots, alive.Count);
            }

            for (int i = 0; i < alive.Count; i++)
                alive[i].Avatar.ServerTeleport(poses[i].position, poses[i].rotation);
        }

        /// <summary>SERVER. Raises ServerChestRefillRequested, isolating each subscriber.</summary>
        protected void RaiseChestRefillRequested()
        {
            Action<MatchControllerBase> handlers = ServerChestRefillRequested;
            if (handlers == null)
                return;

            // Each subscriber is called on its own, so an exception is logged and the rest still
            // run.
            Delegate[] list = handlers.GetInvocationList();
            for (int i = 0; i < list.Length; i++)
            {
                try { ((Action<MatchControllerBase>)list[i])(this); }
                catch (Exception exc) { Debug.LogException(exc); }
            }
        }

        protected static string FormatSeconds(float seconds)
        {
            return Mathf.RoundToInt(seconds).ToString(CultureInfo.InvariantCulture);
        }

        void OnLoadEventCompleted(string sceneName, LoadSceneMode mode,
                                  List<ulong> clientsCompleted, List<ulong> clientsTimedOut)
        {
            // Load events for other scenes are ignored.
            if (sceneName != gameObject.scene.name)
                return;
            SpawnPlayersAndBegin(clientsTimedOut);
        }

        /// <summary>
        /// SERVER. Creates a participant for every playing session, spawns the avatars of
        /// those that loaded the arena, eliminates those that timed out, and begins the rules.
        /// Runs once.
        /// </summary>
        void SpawnPlayersAndBegin(IReadOnlyList<ulong> clientsTimedOut)
        {
            // Several paths can call this (the load event, the pre-completed check, the deadline,
            // scene management being off). The flag is set before any work, so only the first call
            // counts, even if a later step throws.
            if (m_PlayersSpawned || m_Rules == null)
                return;
            m_PlayersSpawned = true;

            double now = NetworkManager.ServerTime.Time;
            var spawning = new List<MatchParticipant>();
            var timedOut = new List<MatchParticipant>();

            if (m_Registry != null)
            {
                IReadOnlyList<PlayerSession> sessions = m_Registry.All;
                for (int i = 0; i < sessions.Count; i++)
                {
                    PlayerSession s = sessions[i];
                    if (s.State != SessionState.InMatchAlive)
                        continue;

                    // Participant ids start at 1 and follow registry order. Zero is left free,
                    // which FindParticipant(PlayerAvatar) relies on through AvatarObjectId as the
                    // "not spawned" marker.
                    var p = new MatchParticipant(s, m_Participants.Count + 1);
                    m_Participants.Add(p);
                    // Only a session that is still connected is treated as timed out. A session
                    // already dropped goes on to spawn and waits out the reconnect window like any
                    // other disconnect.
                    if (s.Connected && Contains(clientsTimedOut, s.ClientId))
                        timedOut.Add(p);
                    else
                        spawning.Add(p);
                }
            }

            // Sorting by team, then by participant id, puts teammates next to each other.
            // AssignTeamPoses can then give each team a contiguous block, and poses[i] lines up
            // with spawning[i].
            spawning.Sort(CompareByTeam);
            List<int> teams = TeamsOf(spawning);
            Pose[] slots = ServerGetStartSlots();
            // Team poses are used even in FFA. Each participant then carries its own team value,
            // and the log line is only written in team mode.
            Pose[] poses = PlayerSpawner.AssignTeamPoses(slots, teams);
            if (TeamMode.Value)
                GqLog.Info(LogCategory, "Spawn blocks " + PlayerSpawner.DescribeTeamBlocks(slots != null ? slots.Length : 0, teams));

            int spawned = 0;
            for (int i = 0; i < spawning.Count; i++)
            {
                MatchParticipant p = spawning[i];
                PlayerSession s = p.Session;
                bool online = !s.IsBot && s.Connected && NetworkManager.ConnectedClients.ContainsKey(s.ClientId);
                if (!s.IsBot && !online)
                {
                    // Spawned anyway; the reconnect window decides whether they make it back.
                    p.Disconnected = true;
                    // The drop time is kept when the session has one. Otherwise the window starts
                    // now. A session still marked connected but absent from the transport also
                    // starts now.
                    p.DisconnectedAt = s.Connected || double.IsInfinity(s.DisconnectedAt) ? now : s.DisconnectedAt;
                }

                p.Avatar = m_Spawner.Spawn(s, poses[i], online);
                if (p.Avatar != null)
                {
                    p.AvatarObjectId = p.Avatar.NetworkObjectId;
                    spawned++;
                }
            }

            // The directory and participant map are filled before the timed-out players are
            // eliminated below. Lookups by client id done during those eliminations can then
            // resolve.
            ServerTeamsBegin(m_Participants);
            StartingPlayers.Value = m_Participants.Count;
            StartingTeams.Value = TeamMode.Value ? CountTeams() : 0;

            GqLog.Info(LogCategory, string.Format("Arena loaded: {0} avatar(s) spawned on pedestals, {1} timed out",
                spawned, timedOut.Count));

            // Timed-out players are eliminated before the rules begin. They count as eliminated
            // with order 1..k, and not as starters who left mid-match.
            for (int i = 0; i < timedOut.Count; i++)
                Eliminate(timedOut[i], null, DamageType.Hazard, true, false, false);

            // Begin comes last so that the first tick sees the final participant list and alive
            // counts.
            m_Rules.Begin(now);
            ReplicateRulesState();
        }

        void HandleRulesEvent(MatchRulesEvent e, double now)
        {
            switch (e.Kind)
            {
                case MatchRulesEventKind.PhaseChanged:
                    // The first phase change is treated as the real match start, and later phase
                    // changes leave this time unchanged. If the match ends before any phase
                    // change, ServerBeginFinish falls back to the end time.
                    if (m_StartedAtUtc == default(DateTime))
                    {
                        m_StartedAtUtc = DateTime.UtcNow;
                        ServerPerfMonitor.Active?.BeginMatch();
                    }
                    Phase.Value = e.Phase;
                    GqLog.Info(LogCategory, "Phase -> " + GetPhaseName(e.Phase));
                    ServerOnPhaseChanged(e.Phase, now);
                    break;
                case MatchRulesEventKind.MatchEnded:
                    OnMatchEnded(e, now);
                    ServerPerfMonitor.Active?.EndMatch();
                    break;
            }

            ServerOnRulesEvent(in e, now);
        }

        /// <summary>SERVER. Copies the rules state into the replicated variables.</summary>
        void ReplicateRulesState()
        {
            MatchRulesState state = m_Rules.State;
            Stage.Value = state.Stage;
            Phase.Value = state.Phase;
            // While the results screen shows, the phase timer counts down to the lobby return.
            PhaseEndTime.Value = state.Stage == MatchStage.Ended && m_ResultsSent
                ? m_ReturnToLobbyAt : state.PhaseEndTime;
            MatchEndTime.Value = state.MatchEndTime;
            AliveSummary alive = CurrentAlive();
            AliveCount.Value = alive.Players;
            AliveTeams.Value = alive.TeamMode ? alive.Teams : 0;
            PvpEnabled.Value = state.PvpEnabled;
            MovementFrozen.Value = state.MovementFrozen || state.Stage == MatchStage.None;
        }

        static bool Contains(IReadOnlyList<ulong> list, ulong value)
        {
            if (list == null)
                return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == value)
                    return true;
            }
            return false;
        }

        static int CompareByTeam(MatchParticipant a, MatchParticipant b)
        {
            int byTeam = a.Team.CompareTo(b.Team);
            return byTeam != 0 ? byTeam : a.ParticipantId.CompareTo(b.ParticipantId);
        }

        static List<int> TeamsOf(List<MatchParticipant> participants)
        {
            var teams = new List<int>(participants.Count);
            for (int i = 0; i < participants.Count; i++)
                teams.Add(participants[i].Team);
            return teams;
        }

        static bool MatchInProgress() => true;

        static bool MatchEndedHook() => true;

        void ServerRegisterLeave()
        {
            m_LeaveHandler = m_LeaveHandler ?? new IntentHandler(OnLeaveIntent);
            IntentRouter.Register(IntentChannel.Leave, m_LeaveHandler);
        }

        void ServerUnregisterLeave()
        {
            if (m_LeaveHandler != null)
                IntentRouter.Unregister(IntentChannel.Leave, m_LeaveHandler);
        }

        /// <summary>SERVER. A client asked to leave the running match on purpose.</summary>
        void OnLeaveIntent(ulong sender, FastBufferReader reader)
        {
            // The leave payload must be exactly the byte 1. Any other value is reported as invalid
            // and ignored.
            reader.ReadByteSafe(out byte value);
            if (value != 1)
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, 1, "channel=Leave reason=value", float.NaN);
                return;
            }

            // A sender with no session is reported and ignored.
            if (m_Registry == null || !m_Registry.TryGetByClient(sender, out PlayerSession session))
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.UnknownSender, 1, "channel=Leave", float.NaN);
                return;
            }

            MatchParticipant p = FindParticipant(session);
            if (p == null || !LeaveEliminates(p.Alive, m_PlayersSpawned, m_Rules.State.Stage, m_ReturningToLobby))
                return;

            GqLog.Info(LogCategory, p.Name + " left the match on purpose");
            Eliminate(p, null, DamageType.Hazard, true, false, true);
        }

        /// <summary>SERVER. A participant's transport dropped mid-match: start its reconnect window.</summary>
        void OnServerClientDisconnected(PlayerSession session)
        {
            if (m_ReturningToLobby)
                return;

            MatchParticipant p = FindParticipant(session);
            if (p == null)
                return;

            // A pending hand-back aimed at the dropped connection is cancelled. The reconnect
            // handler queues a fresh one with the new client id.
            p.OwnershipTransferPending = false;
            // Drops before players spawn, after death or during results start no reconnect window.
            // The participant stays as it is.
            if (!p.Alive || m_Rules.State.Stage == MatchStage.Ended || !m_PlayersSpawned)
                return;

            p.Disconnected = true;
            p.DisconnectCount++;
            // Uses the registry's drop time when it has one, so the window is measured from the
            // real drop and not from when this handler ran.
            p.DisconnectedAt = double.IsInfinity(session.DisconnectedAt)
                ? NetworkManager.ServerTime.Time : session.DisconnectedAt;
            if (p.Avatar != null)
                p.Avatar.ServerSetDisconnected(true);

            float window = m_Settings.reconnectWindowSeconds;
            GqLog.Info(LogCategory, p.Name + " disconnected mid-match; eliminated in " + FormatSeconds(window) + "s unless they reconnect");
            ServerAnnounce(AnnouncementType.Connection, p.Name + " disconnected (" + FormatSeconds(window) + "s to reconnect).");
        }

        /// <summary>SERVER. A session came back on a new connection. Participants get their
        /// avatar handed back; anyone else joins as a non-participant.</summary>
        void OnSessionReconnected(PlayerSession session, ulong oldClientId)
        {
            if (m_ReturningToLobby)
                return;

            MatchParticipant p = FindParticipant(session);
            if (p == null)
            {
                // A session that is not a participant is made teamless. Once the match has spawned
                // players it is also kept out of play, so a reconnecting late joiner cannot enter
                // this match.
                session.Team = 0;
                if (m_PlayersSpawned && session.State == SessionState.Lobby)
                    session.State = SessionState.Spectating;
                return;
            }

            p.Disconnected = false;
            p.DisconnectedAt = double.PositiveInfinity;
            ServerTeamsOnReconnect(p, session.ClientId);

            if (p.Avatar == null)
                return;

            // The client id is updated even for eliminated participants, so their avatar can still
            // be handed back.
            p.Avatar.ServerSetPlayerClientId(session.ClientId);
            if (p.Alive)
            {
                p.Avatar.ServerSetDisconnected(false);
                GqLog.Info(LogCategory, string.Format("{0} reconnected as client {1} (was {2})",
                    p.Name, session.ClientId, oldClientId));
                ServerAnnounce(AnnouncementType.Connection, p.Name + " reconnected.");
            }

            // Set before trying, so a transfer that cannot happen yet (client not connected or not
            // visible) is retried from Update.
            p.OwnershipTransferPending = true;
            TryTransferOwnership(p);
        }

        /// <summary>SERVER. A session joining during the match does not take part in it.</summary>
        void OnSessionAdded(PlayerSession session)
        {
            // A session that joins mid-match is marked Spectating and teamless, so it stays out of
            // play until the return to the lobby resets it.
            if (!m_ReturningToLobby && session.State == SessionState.Lobby)
            {
                session.State = SessionState.Spectating;
                session.Team = 0;
            }
        }

        void OnSessionRemoved(PlayerSession session)
        {
            if (m_ReturningToLobby)
                return;

            MatchParticipant p = FindParticipant(session);
            // A removed session is eliminated as a disconnect, with no reconnect window.
            if (p != null && p.Alive && m_PlayersSpawned)
                Eliminate(p, null, DamageType.Hazard, true, false, false);
        }

        bool IsBackendKicked(PlayerSession session)
        {
            return session.KickReason != null
                   || (m_KickedAccounts.Count > 0 && m_KickedAccounts.Contains(session.AccountId));
        }

        /// <summary>SERVER. Retries pending avatar hand-backs, and re-queues any avatar that
        /// fell back to the server after it was handed back.</summary>
        void ProcessPendingOwnershipTransfers()
        {
            for (int i = 0; i < m_Participants.Count; i++)
            {
                MatchParticipant p = m_Participants[i];
                // This catches an avatar that reverted to server ownership after a successful
                // hand-back. The check only applies to connected human participants whose client
                // id is not the server; a server bot's avatar always stays with the server.
                if (!p.OwnershipTransferPending && LostAvatarToServer(p))
                {
                    GqLog.Info(LogCategory, "Avatar of " + p.Name + " went to the server after its hand-back (stale connection cleanup); handing it back");
                    p.OwnershipTransferPending = true;
                }
                if (p.OwnershipTransferPending)
                    TryTransferOwnership(p);
            }
        }

        bool LostAvatarToServer(MatchParticipant p)
        {
            PlayerAvatar avatar = p.Avatar;
            if (avatar == null || p.Disconnected || p.Session == null || !p.Session.Connected
                || p.Session.IsBot || p.Session.ClientId == NetworkManager.ServerClientId)
                return false;
            NetworkObject netObject = avatar.NetworkObject;
            return netObject != null && netObject.IsSpawned && netObject.OwnerClientId == NetworkManager.ServerClientId;
        }

        /// <summary>SERVER. Hands a participant's avatar to its current client once that
        /// client is connected and can see it; otherwise stays pending.</summary>
        void TryTransferOwnership(MatchParticipant p)
        {
            PlayerAvatar avatar = p.Avatar;
            if (avatar == null || !p.Session.Connected)
            {
                // With no avatar or no connection there is nothing to hand back, and the flag is
                // cleared so Update stops retrying.
                p.OwnershipTransferPending = false;
                return;
            }

            NetworkObject netObject = avatar.NetworkObject;
            ulong clientId = p.Session.ClientId;
            // A transfer that is already done, or an object that has despawned, also ends the
            // pending state.
            if (netObject == null || !netObject.IsSpawned || netObject.OwnerClientId == clientId)
            {
                p.OwnershipTransferPending = false;
                return;
            }

            // Ownership is changed only once the target client is known to the transport and can
            // see the object. Otherwise the flag stays set for the next frame.
            if (!NetworkManager.ConnectedClients.ContainsKey(clientId) || !netObject.IsNetworkVisibleTo(clientId))
                return;

            netObject.ChangeOwnership(clientId);
            p.OwnershipTransferPending = false;
            PlayerVitals vitals = avatar.Vitals;
            GqLog.Info(LogCategory, HandBackLine(p.Name, clientId,
                vitals != null ? vitals.ServerHealth : float.NaN,
                vitals != null ? vitals.ServerHunger : float.NaN));
        }

        /// <summary>SERVER. The rules ended the match: build, validate, announce and send the
        /// results, then schedule the lobby return (and, allocated, the backend finish).</summary>
        void OnMatchEnded(MatchRulesEvent e, double now)
        {
            // Results are built and sent only once. Each call to OnMatchEnded after the first
            // returns at once.
            if (m_ResultsSent)
                return;

            MatchResults results = BuildResults(e.EndReason, e.Time, out int teams);
            string winner = results.hasWinner ? results.winnerName.ToString() : "none";
            GqLog.Info(LogCategory, string.Format("Ended reason={0} winner={1}", e.EndReason, winner));
            // From here on the bootstrap sees the match as heading back to the lobby.
            GameNetworkBootstrap.IsReturningToLobby = MatchEndedHook;

            // A failed check is only logged. The results are still announced, sent and reported.
            if (ResultsInvariants.Check(in results, m_EliminationCount, out string problem))
                GqLog.Info(LogCategory, string.Format("Results mode={0} teams={1} rows={2} valid=true",
                    ModeLabel(), teams, results.rows.Length));
            else
                GqLog.Error(LogCategory, "Results invalid: " + problem);

            string announcement;
            if (!results.hasWinner)
                announcement = "The match ended without a winner.";
            else if (results.teamSize > 1)
                announcement = string.Format("Team {0} wins the match! ({1})",
                    results.winnerTeam, TeamMemberNames(in results, results.winnerTeam));
            else
                announcement = winner + " wins the match!";
            ServerAnnounce(AnnouncementType.MatchEnd, announcement);

            ResultsRpc(results);
            m_ResultsSent = true;
            // The lobby return is scheduled on the network clock, relative to the tick that ended
            // the match.
            m_ReturnToLobbyAt = now + m_Settings.resultsScreenSeconds;

            if (m_Allocated != null)
                ServerBeginFinish(in results);
        }

        AllocatedServer m_Allocated;
        bool m_ExitDropSent;
        float m_ExitAt = float.PositiveInfinity;
        bool m_ExitRequested;
        DateTime m_StartedAtUtc;

        /// <summary>
        /// SERVER, allocated mode. Builds the central result rows — one per human with its
        /// mode stats, one per bot — and hands them to the backend; the bounded wait for
        /// its acknowledgement starts now.
        /// </summary>
        void ServerBeginFinish(in MatchResults results)
        {
            var now = DateTime.UtcNow;
            // If no phase change ever started the clock, the match is reported as lasting zero
            // seconds.
            DateTime started = m_StartedAtUtc == default ? now : m_StartedAtUtc;
            m_Allocated.MarkMatchOver();

            var humans = new List<ResultInput>(m_Participants.Count);
            var bots = new List<BotResultInput>();
            for (int i = 0; i < m_Participants.Count; i++)
            {
                MatchParticipant p = m_Participants[i];
                if (p.Session.IsBot)
                {
                    bots.Add(new BotResultInput(p.Session.BotId, p.ClientId));
                    continue;
                }
                var stats = new Dictionary<string, long>(StringComparer.Ordinal);
                // A mode that throws while collecting stats loses only its extra numbers. The row
                // is still sent with whatever was collected.
                try { ServerCollectModeStats(p, stats); }
                catch (Exception exc) { Debug.LogException(exc); }
                Guid account = p.Session.AccountId;
                humans.Add(new ResultInput(account, p.ClientId, p.DisconnectCount,
                    m_Allocated.AverageRttMs(account), stats, p.BotKills));
            }

            var central = AllocatedResults.Build(results, humans, bots,
                m_Allocated.ModeId, m_Allocated.VariantId, started, now,
                m_Allocated.StatKeys);
            central.MatchId = m_Allocated.MatchId;
            central.AllocationId = m_Allocated.AllocationId;

            m_FinishBegun = true;
            m_FinishStartedAt = Time.unscaledTime;
            m_Allocated.BeginFinish(central);
        }

        /// <summary>
        /// SERVER per-frame ending of an allocated match: waits (at most
        /// FinishWaitCapSeconds) for the backend to finish the results, disconnects every
        /// client, and exits the process shortly after.
        /// </summary>
        void UpdateAllocatedExit()
        {
            if (m_ExitRequested)
                return;
            float now = Time.unscaledTime;
            if (!m_ExitDropSent)
            {
                // With no finish started, the exit proceeds at once. Otherwise it waits for the
                // backend acknowledgement, but never longer than FinishWaitCapSeconds after the
                // finish began.
                bool ready = !m_FinishBegun || m_Allocated.IsFinishDone;
                if (!ready && now < m_FinishStartedAt + FinishWaitCapSeconds)
                    return;
                m_ExitDropSent = true;
                // Disconnecting all clients and exiting the process are spread over two frames,
                // ExitDelaySeconds apart, so clients get the disconnect before the process ends.
                m_ExitAt = now + ExitDelaySeconds;
                m_Allocated.DisconnectAll("match_over");
                return;
            }
            // Ceiling for a client that never acts on the disconnect.
            if (now >= m_ExitAt)
            {
                m_ExitRequested = true;
                // m_ExitRequested makes sure ExitProcess is called only once, even if Update keeps
                // running.
                m_Allocated.ExitProcess(0);
            }
        }

        void ServerAllocatedSpawn()
        {
            // The handler and provider delegates are cached, so the same instances are removed on
            // despawn.
            m_AccountKickedHandler = m_AccountKickedHandler ?? OnAccountKicked;
            m_Allocated.AccountKicked += m_AccountKickedHandler;
            m_PhaseProvider = m_PhaseProvider ?? HeartbeatPhase;
            m_PhaseProviderLive = true;
            m_Allocated.PhaseProvider = m_PhaseProvider;
        }

        void ServerAllocatedDespawn()
        {
            m_Allocated.AccountKicked -= m_AccountKickedHandler;
            // The provider may still be called after despawn; it then reports "Exiting" and no
            // longer reads the Phase variable.
            m_PhaseProviderLive = false;
            m_Allocated = null;
        }

        string HeartbeatPhase()
        {
            return m_PhaseProviderLive ? GetPhaseName(Phase.Value) : "Exiting";
        }

        Action<Guid, string> m_AccountKickedHandler;
        readonly HashSet<Guid> m_KickedAccounts = new HashSet<Guid>();

        void OnAccountKicked(Guid accountId, string reason)
        {
            // The empty account id is never recorded, so a kick report without an account cannot
            // match accountless sessions.
            if (accountId != Guid.Empty)
                m_KickedAccounts.Add(accountId);
        }

        Func<string> m_PhaseProvider;
        bool m_PhaseProviderLive; // false once despawned; the provider then reports "Exiting"

        bool m_FinishBegun;
        float m_FinishStartedAt;

        /// <summary>
        /// SERVER. Builds the results the panel reads: one standing per participant, ranked
        /// by the team resolver in team mode and by the shared WinnerResolver otherwise,
        /// one row per placement.
        /// </summary>
        MatchResults BuildResults(MatchEndReason reason, double endTime, out int teams)
        {
            m_Standings.Clear();
            for (int i = 0; i < m_Participants.Count; i++)
            {
                MatchParticipant p = m_Participants[i];
                // Eliminated players, and alive players with no avatar or vitals, rank with zero
                // health.
                float health = p.Alive && p.Avatar != null && p.Avatar.Vitals != null
                    ? p.Avatar.Vitals.ServerHealth : 0f;
                m_Standings.Add(new PlayerStanding(p.ClientId, p.Name, health, p.Session.Kills,
                    p.Alive, p.EliminatedAt, p.EliminationOrder, p.Team));
            }

            double startedAt = m_Rules.MatchStartTime;
            bool teamMode = TeamMode.Value;
            TeamRanking ranking = null;
            IReadOnlyList<PlayerStanding> placements;
            PlayerStanding? winner;
            if (teamMode)
            {
                ranking = TeamWinnerResolver.Rank(m_Standings);
                placements = ranking.Players;
                // In team mode the winner is the first placement from the team ranking, and the
                // winning team is ranking.WinnerTeam.
                winner = placements.Count > 0 ? placements[0] : (PlayerStanding?)null;
                teams = ranking.Teams.Count;
            }
            else
            {
                // Placements and winner come from the same resolver, so they cannot disagree.
                placements = WinnerResolver.RankPlacements(m_Standings);
                winner = WinnerResolver.Resolve(m_Standings);
                teams = 0;
            }

            var results = new MatchResults
            {
                hasWinner = winner.HasValue,
                winnerClientId = winner.HasValue ? winner.Value.ClientId : 0UL,
                winnerName = winner.HasValue ? FixedStrings.To32(winner.Value.Name) : default(FixedString32Bytes),
                reason = reason,
                matchSeconds = (float)Math.Max(0d, endTime - startedAt),
                teamSize = teamMode ? Math.Max(2, m_Settings.teamSize) : 1,
                winnerTeam = teamMode && winner.HasValue ? ranking.WinnerTeam : 0,
                rows = new MatchResultRow[placements.Count]
            };

            for (int r = 0; r < placements.Count; r++)
            {
                PlayerStanding s = placements[r];
                MatchParticipant p = FindParticipant(s.ClientId);
                // Survival ends at the elimination time, or at the match end for those alive.
                // Started at 10 and eliminated at 70 gives 60 seconds. The value is clamped
                // between 0 and the match end.
                double endedAt = s.Alive ? endTime : s.EliminatedAt;
                results.rows[r] = new MatchResultRow
                {
                    clientId = s.ClientId,
                    name = FixedStrings.To32(s.Name),
                    placement = r + 1,
                    kills = s.Kills,
                    survivalSeconds = (float)Math.Max(0d, Math.Min(endedAt, endTime) - startedAt),
                    damageDealt = p != null ? p.DamageDealt : 0f,
                    alive = s.Alive,
                    isBot = p != null && p.Session.IsBot,
                    team = teamMode ? s.Team : 0,
                    teamPlacement = teamMode ? ranking.TeamPlacementOf(s.Team) : 0
                };
            }

            return results;
        }

        /// <summary>The names on one team's rows, for the match-end announcement.</summary>
        static string TeamMemberNames(in MatchResults results, int team)
        {
            var names = new StringBuilder();
            for (int i = 0; i < results.rows.Length; i++)
            {
                if (results.rows[i].team != team)
                    continue;
                if (names.Length > 0)
                    names.Append(", ");
                names.Append(results.rows[i].name.ToString());
            }

            return names.ToString();
        }

        /// <summary>The running mode's variant id, else "dev".</summary>
        string ModeLabel()
        {
            // An empty variant id is logged as "dev".
            string label = m_Bootstrap != null ? m_Bootstrap.ActiveMode.VariantId : ActiveGameMode.Fallback.VariantId;
            return string.IsNullOrEmpty(label) ? "dev" : label;
        }

        void ReturnToLobby()
        {
            if (m_ReturningToLobby)
                return;
            m_ReturningToLobby = true;

            GqLog.Info(LogCategory, "Returning to lobby");

            // Channels and relevance hooks are torn down before the avatars despawn.
            ServerTeamsEnd();   // match over — no teamcast may target a despawned avatar

            for (int i = 0; i < m_Participants.Count; i++)
            {
                PlayerSpawner.Despawn(m_Participants[i].Avatar);
                m_Participants[i].Avatar = null;
            }

            if (m_Registry != null)
            {
                m_SessionScratch.Clear();
                // The registry is copied first because disconnected sessions are removed from it
                // inside the loop.
                m_SessionScratch.AddRange(m_Registry.All);
                for (int i = 0; i < m_SessionScratch.Count; i++)
                {
                    PlayerSession s = m_SessionScratch[i];
                    if (s.Connected)
                    {
                        // Keep the session for the next match; reset its per-match state.
                        s.State = SessionState.Lobby;
                        s.Kills = 0;
                        s.Team = 0;   // re-drawn at the next match's spawn
                    }
                    else
                    {
                        // The client quit: nothing to rejoin, drop the session.
                        m_Registry.Remove(s);
                    }
                }
                m_SessionScratch.Clear();
            }

            TryLoadLobby();
        }

        /// <summary>
        /// SERVER. Starts loading the lobby scene. When the load cannot start, Update
        /// retries after LobbyLoadRetrySeconds.
        /// </summary>
        void TryLoadLobby()
        {
            bool loaded;
            if (m_Bootstrap != null)
            {
                loaded = m_Bootstrap.ServerLoadScene(m_Bootstrap.StagingSceneName);
            }
            else if (NetworkManager.SceneManager != null)
            {
                // Without the bootstrap, the lobby scene is loaded by the fixed name "Lobby".
                loaded = NetworkManager.SceneManager.LoadScene("Lobby", LoadSceneMode.Single)
                         == SceneEventProgressStatus.Started;
            }
            else
            {
                GqLog.Error(LogCategory, "Cannot return to the lobby: scene management is disabled.");
                loaded = false;
            }

            // On success no retry is scheduled. On failure Update tries again after
            // LobbyLoadRetrySeconds.
            m_LobbyLoadStarted = loaded;
            if (!loaded)
                m_NextLobbyLoadAttempt = Time.unscaledTime + LobbyLoadRetrySeconds;
        }

        /// <summary>
        /// SERVER. A client's spawned avatar. Null on clients and for any non-participant.
        /// </summary>
        public PlayerAvatar ServerFindAvatar(ulong clientId)
        {
            MatchParticipant p = IsServer ? FindParticipant(clientId) : null;
            return p?.Avatar;
        }

        /// <summary>
        /// SERVER. The damage gate a hit passes through: decides from the match state, the
        /// friendly-fire setting, the damage type and the attacker/victim relationship.
        /// </summary>
        public DamageVerdict ServerCheckDamage(PlayerAvatar victim, DamageType type, PlayerAvatar source)
        {
            if (!IsServer || m_Settings == null)
                return DamageVerdict.NotRunning;

            bool resolved = source != null;
            bool selfInflicted = resolved && source == victim;
            // Friendly-fire and liveness are judged only for a different, resolved source. A self
            // hit or an environmental hit has no attacker.
            MatchParticipant attacker = resolved && !selfInflicted
                ? FindParticipant(source) : null;
            bool attackerAlive = attacker != null && attacker.Alive;
            // A self-inflicted source is never a teammate relationship.
            bool teammates = resolved && !selfInflicted && ServerAreTeammates(source, victim);

            return DamageGate.Check(IsMatchRunning, IsPvpActive,
                m_Settings.friendlyFire, type, resolved, selfInflicted, attackerAlive, teammates);
        }

        /// <summary>
        /// SERVER. Whether two avatars play on the same team. False outside team mode,
        /// for a teamless avatar, and on self-compares.
        /// </summary>
        public bool ServerAreTeammates(PlayerAvatar a, PlayerAvatar b)
        {
            if (!IsServer || !TeamMode.Value
                || a == null || b == null || a == b)
                return false;
            MatchParticipant pa = FindParticipant(a);
            MatchParticipant pb = FindParticipant(b);
            // Team 0 means teamless, so two teamless participants are never teammates.
            return pa != null && pb != null && pa != pb
                && pa.Team != 0 && pa.Team == pb.Team;
        }

        /// <summary>
        /// SERVER. Called when a player's health hits zero. Records the elimination and runs
        /// the match's consequences. <paramref name="killer"/> is null for environmental deaths.
        /// </summary>
        public void ServerReportElimination(PlayerAvatar victim, PlayerAvatar killer, DamageType cause)
        {
            if (!IsServer || victim == null)
                return;

            MatchParticipant p = FindParticipant(victim);
            if (p == null)
            {
                GqLog.Warn(LogCategory, "Elimination reported for " + victim.Name + ", who is not part of this match.");
                // A non-participant's avatar is still marked eliminated, so its own state stays
                // consistent with the health that reached zero.
                victim.ServerMarkEliminated();   // keep the avatar consistent even so
                return;
            }

            Eliminate(p, FindParticipant(killer), cause, false);
        }

        /// <summary>SERVER. Counts dealt damage toward the hitter's results row
        /// (MatchResults damageDealt). No-op for non-participants and non-positive amounts.</summary>
        public void ServerRecordDamageDealt(PlayerAvatar source, float amount)
        {
            // The negated check also drops NaN amounts.
            if (!IsServer || !(amount > 0f))
                return;

            MatchParticipant p = FindParticipant(source);
            if (p != null)
                p.DamageDealt += amount;
        }

        /// <summary>SERVER. Eliminates any player who has slipped below the layout's kill height.</summary>
        void CheckKillHeight()
        {
            if (m_Layout == null)
                return;

            float killHeight = m_Layout.killHeight;
            for (int i = 0; i < m_Participants.Count; i++)
            {
                // An elimination earlier in this pass may have ended the match already.
                if (!IsRulesRunning)
                    break;

                MatchParticipant p = m_Participants[i];
                if (!p.Alive || p.Avatar == null)
                    continue;
                if (p.Avatar.transform.position.y >= killHeight)
                    continue;

                // The avatar is killed through its vitals first, so its health matches the
                // elimination recorded next.
                if (p.Avatar.Vitals != null)
                    p.Avatar.Vitals.ServerKill(DamageType.Hazard);
                Eliminate(p, null, DamageType.Hazard, false);
            }
        }

        /// <summary>SERVER. Eliminates blocked or backend-kicked players, and disconnected
        /// players whose reconnect window has run out.</summary>
        void CheckReconnectTimeouts(double now)
        {
            float window = m_Settings.reconnectWindowSeconds;
            for (int i = 0; i < m_Participants.Count; i++)
            {
                // The same guard as the kill-height pass: one timeout can end the match partway
                // through the loop.
                if (!IsRulesRunning)
                    break;

                MatchParticipant p = m_Participants[i];
                // A disconnected player who is blocked by the guard counts as kicked, and so does
                // any player flagged by the backend, whether connected or not. A kicked player is
                // removed at once and does not wait out the reconnect window.
                bool kicked = p.Alive &&
                              ((p.Disconnected && (IntentGuard.Instance?.IsBlocked(p.Session) ?? false)) ||
                               IsBackendKicked(p.Session));
                if (p.Alive &&
                    (kicked || (p.Disconnected && now - p.DisconnectedAt >= window)))
                {
                    GqLog.Info(LogCategory, kicked
                        ? p.Name + " was removed by the server"
                        : p.Name + " did not reconnect within " + FormatSeconds(window) + "s");
                    Eliminate(p, null, DamageType.Hazard, true, kicked, false);
                }
            }
        }

        /// <summary>SERVER. Shared elimination bookkeeping: order, announcement, mode hook, count.</summary>
        void Eliminate(MatchParticipant p, MatchParticipant killer, DamageType cause, bool disconnected,
                       bool kicked = false, bool left = false)
        {
            // Eliminations are idempotent: a second report for the same participant, or any report
            // once the results stage is reached, changes nothing. EliminationOrder therefore stays
            // a dense 1..n sequence.
            if (p == null || !p.Alive || m_Rules.State.Stage == MatchStage.Ended)
                return;

            double now = NetworkManager.ServerTime.Time;
            p.Alive = false;
            p.EliminatedAt = now;
            m_EliminationCount++;
            // Numbers grow with each elimination, so the first player out gets 1. The same counter
            // is passed to ResultsInvariants.Check as the expected total.
            p.EliminationOrder = m_EliminationCount;
            if (p.Session.State == SessionState.InMatchAlive)
                p.Session.State = SessionState.Eliminated;

            // A self-inflicted kill is a death, not a KO.
            if (killer == p)
                killer = null;

            // Team matches charge no kill for teammate deaths.
            if (killer != null && TeamMode.Value && killer.Team != 0
                && killer.Team == p.Team)
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Team kill ignored killer={0} victim={1} team={2}",
                    killer.Name, p.Name, p.Team));
                killer = null;
            }

            if (killer != null)
            {
                killer.Session.Kills++;
                if (p.Session.IsBot) killer.BotKills++;
            }

            if (p.Avatar != null)
            {
                if (p.Avatar.Vitals != null)
                    p.Avatar.Vitals.ServerOnEliminated();
                p.Avatar.ServerMarkEliminated();
            }

            // AliveCount and AliveTeams are pushed at once, not on the next replicate, so the
            // announcement and the mode hook below see the counts without this player.
            AliveSummary alive = CurrentAlive();
            int remaining = alive.Players;
            AliveCount.Value = remaining;
            AliveTeams.Value = alive.TeamMode ? alive.Teams : 0;

            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Eliminated name={0} cause={1} killer={2}{3} alive={4}",
                p.Name, cause, killer != null ? killer.Name : "none",
                disconnected ? " (disconnected)" : string.Empty, remaining));
            // Allocated: tell the backend who left and why.
            if (m_Allocated != null)
                ReportEliminatedToAgent(p, killer, cause, disconnected, kicked, remaining);

            KillFeedEntry feed = new KillFeedEntry
            {
                hasKiller = killer != null,
                killerClientId = killer != null ? killer.ClientId : 0UL,
                killerName = killer != null ? FixedStrings.To32(killer.Name) : default(FixedString32Bytes),
                killerIsBot = killer != null && killer.Session.IsBot,
                victimClientId = p.ClientId,
                victimName = FixedStrings.To32(p.Name),
                victimIsBot = p.Session.IsBot,
                cause = cause,
                disconnected = disconnected,
                time = now
            };
            KillFeedRpc(feed);

            string remainingText;
            if (alive.TeamMode && p.Team != 0 && !HasAliveMember(p.Team))
            {
                int teams = alive.Teams;
                remainingText = string.Format(CultureInfo.InvariantCulture,
                    "Team {0} has been eliminated. ", p.Team)
                    + (teams == 1 ? "1 team remains." : string.Format(CultureInfo.InvariantCulture, "{0} teams remain.", teams));
            }
            else
            {
                remainingText = remaining == 1 ? "1 player remains." : string.Format(CultureInfo.InvariantCulture, "{0} players remain.", remaining);
            }
            ServerAnnounce(AnnouncementType.Elimination,
                DescribeElimination(p.Name, killer != null ? killer.Name : null, cause, disconnected, left) + " " + remainingText);

            ServerOnEliminated(p, alive);

            // Decide the match now rather than on the next tick when at most one unit is
            // left, or when the last human has gone.
            if (alive.Units <= 1
                || (alive.Humans == 0 && !p.Session.IsBot))
                ResolveDecidedMatch(now);
        }

        /// <summary>
        /// SERVER. Decides a match the counts just decided, mid-handler: ticks the rules
        /// core with the current counts and applies the resulting events exactly as the
        /// tick loop would. Guarded against re-entry; no-op once the match has left Running.
        /// </summary>
        void ResolveDecidedMatch(double now)
        {
            // Eliminate can run inside HandleRulesEvent or a mode hook during this very tick. The
            // flag stops that nested call from ticking the rules a second time, and the Running
            // check makes the call a no-op once the match has ended.
            if (m_ResolvingDecidedMatch || !IsRulesRunning)
                return;

            m_ResolvingDecidedMatch = true;
            try
            {
                // This list is kept apart from m_Events because it can be filled while Update is
                // still iterating m_Events. Sharing one list would change that loop's contents
                // under it.
                m_DecidedEvents.Clear();
                m_Rules.Tick(now, CurrentAlive(), m_DecidedEvents);
                for (int i = 0; i < m_DecidedEvents.Count; i++)
                    HandleRulesEvent(m_DecidedEvents[i], now);
                m_DecidedEvents.Clear();
                ReplicateRulesState();
            }
            finally
            {
                // The flag is cleared in finally, so a throwing mode hook cannot leave later
                // decisions blocked for the rest of the match.
                m_ResolvingDecidedMatch = false;
            }
        }

        /// <summary>
        /// SERVER, allocated mode. Reports one elimination to the backend. Cause strings
        /// are "kicked", "disconnected" or the damage cause name; the alive count sent
        /// includes this player.
        /// </summary>
        void ReportEliminatedToAgent(MatchParticipant p, MatchParticipant killer,
            DamageType cause, bool disconnected, bool kicked, int alive)
        {
            Guid accountId = p.Session.AccountId;
            // Participants without an account, such as bots, are never reported one by one.
            if (accountId == Guid.Empty)
                return;
            // A session kick reason overrides the reason passed in, so a backend kick is reported
            // as "kicked" even when it arrived through a plain disconnect.
            string causeName = kicked || p.Session.KickReason != null
                ? "kicked"
                : disconnected ? "disconnected" : CauseName(cause);
            Guid? killerAccount = killer != null && killer.Session.AccountId != Guid.Empty
                ? killer.Session.AccountId : (Guid?)null;
            // The backend receives the count from before this elimination: with 5 left after this
            // player, it is told 6.
            m_Allocated.ReportEliminated(accountId, killerAccount, causeName, alive + 1);
        }

        static string CauseName(DamageType cause)
        {
            int index = (int)cause;
            // Maps DamageType to a name by position in s_CauseNames, so the table must follow the
            // enum's order. Values outside the table fall back to the lowercased enum name.
            return index >= 0 && index < s_CauseNames.Length
                ? s_CauseNames[index] : cause.ToString().ToLowerInvariant();
        }

        static string DescribeElimination(string victim, string killer, DamageType cause,
                                          bool disconnected, bool left)
        {
            if (left)
                return victim + " left the match.";
            if (disconnected)
                return victim + " disconnected and was eliminated.";
            if (killer != null)
                return victim + " was eliminated by " + killer + ".";

            switch (cause)
            {
                case DamageType.Fall:        return victim + " fell to their death.";
                case DamageType.Fire:        return victim + " burned to death.";
                case DamageType.Hazard:      return victim + " fell out of the world.";
                case DamageType.Zone:        return victim + " was caught by the zone.";
                case DamageType.Starvation:  return victim + " starved to death.";
            }
            return victim + " was eliminated.";
        }

        /// <summary>Counts living players and the humans among them — the two numbers
        /// the rules core needs.</summary>
        internal static int CountAlive(List<MatchParticipant> participants, out int humans)
        {
            int alive = 0;
            humans = 0;
            for (int i = 0; i < participants.Count; i++)
            {
                MatchParticipant p = participants[i];
                if (!p.Alive)
                    continue;
                alive++;
                if (!p.Session.IsBot)
                    humans++;
            }

            return alive;
        }

        /// <summary>SERVER. Whether any living participant plays on the given non-zero team.</summary>
        bool HasAliveMember(int team)
        {
            for (int i = 0; i < m_Participants.Count; i++)
            {
                if (m_Participants[i].Alive && m_Participants[i].Team == team)
                    return true;
            }

            return false;
        }

        /// <summary>SERVER. Distinct non-zero teams among all participants (eliminated included).</summary>
        int CountTeams()
        {
            m_TeamScratch.Clear();
            for (int i = 0; i < m_Participants.Count; i++)
            {
                int team = m_Participants[i].Team;
                if (team != 0 && !m_TeamScratch.Contains(team))
                    m_TeamScratch.Add(team);
            }

            return m_TeamScratch.Count;
        }

        MatchParticipant FindParticipant(PlayerAvatar avatar)
        {
            if (avatar == null)
                return null;
            ulong objectId = avatar.NetworkObjectId;
            for (int i = 0; i < m_Participants.Count; i++)
            {
                MatchParticipant participant = m_Participants[i];
                // Matches only a spawned avatar (object id not 0) and also compares the instance.
                // This means a reused network object id cannot map to a stale participant.
                if (participant.AvatarObjectId != 0 &&
                    participant.AvatarObjectId == objectId &&
                    participant.Avatar == avatar)
                    return participant;
            }
            return null;
        }

        /// <summary>SERVER. Identity lookup for one match participant by session.</summary>
        MatchParticipant FindParticipant(PlayerSession session)
        {
            for (int i = 0; i < m_Participants.Count; i++)
                if (ReferenceEquals(m_Participants[i].Session, session))
                    return m_Participants[i];
            return null;
        }

        MatchParticipant FindParticipant(ulong clientId)
        {
            if (m_Participants.Count == 0)
                return null;

            // The directory is tried first because it also knows aliases from reconnects. The scan
            // by current client id is the fallback.
            if (ServerTryResolveParticipant(clientId, out MatchParticipant resolved) && resolved != null)
                return resolved;

            for (int i = 0; i < m_Participants.Count; i++)
            {
                if (m_Participants[i].ClientId == clientId)
                    return m_Participants[i];
            }

            return null;
        }

        /// <summary>SERVER. Whether friendly fire is on for this match.</summary>
        public bool ServerFriendlyFireEnabled =>
            IsServer && m_Rules != null && m_Settings != null && m_Settings.friendlyFire;

        /// <summary>SERVER. Returns a client's team, or 0.</summary>
        public int ServerGetTeam(ulong clientId)
        {
            if (!IsServer)
                return 0;
            return m_Directory.TeamOf(clientId);
        }

        public bool ServerAreTeammates(ulong a, ulong b) =>
            IsServer && m_Directory.AreTeammates(a, b);

        /// <summary>
        /// SERVER. Resolves a client identifier to its canonical match participant. If this
        /// returns false, the caller must treat the client as not in the match.
        /// </summary>
        public bool ServerTryResolveParticipant(ulong clientId, out MatchParticipant participant)
        {
            participant = null;
            // Resolves an old or a new client id of a reconnected participant to the same
            // participant, through the directory aliases.
            return IsServer && m_Directory.TryGetParticipant(clientId, out int participantId)
                && m_ParticipantById.TryGetValue(participantId, out participant)
                && participant != null;
        }

        /// <summary>SERVER. Whether a source client may harm a victim client.</summary>
        public DamageVerdict ServerCanHarm(ulong? sourceClientId, ulong victimClientId, DamageType type)
        {
            if (!IsServer || m_Settings == null)
                return DamageVerdict.NotRunning;
            if (!ServerTryResolveParticipant(victimClientId, out MatchParticipant victim) ||
                !victim.Alive || victim.Avatar == null)
                return DamageVerdict.Ignored;
            if (sourceClientId == null)
                return ServerCheckDamage(victim.Avatar, type, null);
            ulong source = sourceClientId.Value;
            if (ServerTryResolveParticipant(source, out MatchParticipant attacker) &&
                attacker.Avatar != null)
                return ServerCheckDamage(victim.Avatar, type, attacker.Avatar);
            // Reached when the source resolved to a participant with no avatar, or did not
            // resolve. Since attacker is null when resolution fails, teammates can only be true
            // for an attacker without an avatar.
            bool teammates = attacker != null && m_Directory.AreTeammates(source, victimClientId);
            return DamageGate.Check(
                IsMatchRunning, IsPvpActive, m_Settings.friendlyFire, type, true, false, false, teammates);
        }

        // ---- Team channel ----

        void ServerTeamsBegin(IReadOnlyList<MatchParticipant> participants)
        {
            // Channels and directory from any earlier begin are always cleared first.
            ServerTeamsEnd();   // no stale channel may outlive its match
            if (!IsServer || participants == null)
                return;
            for (int i = 0; i < participants.Count; i++)
            {
                MatchParticipant p = participants[i];
                if (p == null) continue;
                m_Directory.Register(p.ParticipantId, p.ClientId, p.Team);
                m_ParticipantById[p.ParticipantId] = p;
            }
            // Channels open only when both the replicated team flag and the settings agree on team
            // play.
            m_TeamChannelActive = TeamMode.Value && m_Settings != null
                                  && m_Settings.IsTeamMode;
            if (!m_TeamChannelActive)
                return;
            for (int i = 0; i < participants.Count; i++)
            {
                MatchParticipant p = participants[i];
                if (p == null || p.Team == 0) continue;
                TeamChannel ch;
                if (!m_TeamChannels.TryGetValue(p.Team, out ch))
                {
                    ch = new TeamChannel(p.Team);
                    m_TeamChannels.Add(p.Team, ch);
                    m_TeamChannelList.Add(ch);
                }
                ch.Members.Add(p);
                MarkRosterPending(p);
            }
            // Channels are kept sorted by team number, so status broadcasts go out in a stable
            // order.
            m_TeamChannelList.Sort((TeamChannel a, TeamChannel b) => a.Team.CompareTo(b.Team));
            for (int i = 0; i < m_TeamChannelList.Count; i++)
            {
                TeamChannel ch = m_TeamChannelList[i];
                // The status arrays are sized once from the member count. Members are only
                // appended during begin, so the indexes stay aligned with Members.
                ch.Current = new TeamMemberStatus[ch.Members.Count];
                ch.Sent = new TeamMemberStatus[ch.Members.Count];
            }
            // Negative infinity makes the first eligible tick send status at once.
            m_NextTeamStatusAt = double.NegativeInfinity;
            InstallTeamRelevanceHooks();
        }

        /// <summary>SERVER. A participant returned on a new transport connection: register
        /// its new client id and queue one fresh full roster to every teammate.</summary>
        void ServerTeamsOnReconnect(MatchParticipant participant, ulong newClientId)
        {
            if (!IsServer || participant == null
                || !m_ParticipantById.ContainsKey(participant.ParticipantId))
                return;
            // The old client id stays registered as an alias, so messages and lookups that still
            // use it resolve.
            m_Directory.AddAlias(participant.ParticipantId, newClientId);
            TeamChannel ch;
            if (!m_TeamChannelActive
                || !m_TeamChannels.TryGetValue(participant.Team, out ch))
                return;
            // The rejoiner learns the team; the other members learn who is back.
            for (int i = 0; i < ch.Members.Count; i++)
                MarkRosterPending(ch.Members[i]);
        }

        /// <summary>SERVER. Per-update team work: pending roster delivery, then delta-only
        /// status broadcasts at most every TeamStatusIntervalSeconds once the match has left
        /// the lobby stage. A member with no connected target keeps its queue entry.</summary>
        void ServerTeamsTick(double now)
        {
            if (!IsServer || !m_TeamChannelActive || !m_PlayersSpawned)
                return;
            FlushPendingRosters();
            // Rosters are delivered even in the lobby stage, but status broadcasts wait until the
            // match leaves it. They are throttled to one pass per TeamStatusIntervalSeconds.
            if (m_Rules == null || m_Rules.State.Stage == MatchStage.None
                || now < m_NextTeamStatusAt)
                return;
            m_NextTeamStatusAt = now + TeamStatusIntervalSeconds;
            for (int i = 0; i < m_TeamChannelList.Count; i++)
                SendTeamStatusIfChanged(m_TeamChannelList[i]);
        }

        void ServerTeamsEnd()
        {
            UninstallTeamRelevanceHooks();
            m_Directory.Clear();
            m_ParticipantById.Clear();
            m_TeamChannels.Clear();
            m_TeamChannelList.Clear();
            m_RosterPending.Clear();
            m_TeamChannelActive = false;
            m_NextTeamStatusAt = double.NegativeInfinity;
        }

        void MarkRosterPending(MatchParticipant p)
        {
            TeamChannel ch;
            if (m_TeamChannels.TryGetValue(p.Team, out ch))
                ch.RosterDirty = true;
            if (!m_RosterPending.Contains(p))
                m_RosterPending.Add(p);
        }

        void FlushPendingRosters()
        {
            // Walks backward so RemoveAt leaves the unvisited entries where they are.
            for (int i = m_RosterPending.Count - 1; i >= 0; i--)
            {
                MatchParticipant p = m_RosterPending[i];
                TeamChannel ch;
                if (!m_TeamChannels.TryGetValue(p.Team, out ch))
                {
                    m_RosterPending.RemoveAt(i);   // defensive: drop an orphaned entry
                    continue;
                }
                if (!CanReceiveTeamMessages(p, ch.Team))
                    continue;   // keep queued; retried next update
                TeamRosterRpc(BuildRoster(ch), RpcTarget.Single(p.ClientId, RpcTargetUse.Temp));
                // Removed only after a send, so a member who cannot receive yet is retried on
                // every tick.
                m_RosterPending.RemoveAt(i);
            }
        }

        TeamRoster BuildRoster(TeamChannel channel)
        {
            // The roster array is cached and shared by every send until a reconnect or begin marks
            // it dirty again.
            if (channel.RosterDirty || channel.Roster == null)
            {
                TeamMember[] members = new TeamMember[channel.Members.Count];
                for (int i = 0; i < members.Length; i++)
                {
                    MatchParticipant p = channel.Members[i];
                    members[i] = new TeamMember
                    {
                        clientId = p.ClientId,
                        avatarObjectId = p.AvatarObjectId,
                        name = FixedStrings.To32(p.Name),
                        isBot = p.Session.IsBot
                    };
                }
                channel.Roster = members;
                channel.RosterDirty = false;
            }
            return new TeamRoster
            {
                team = channel.Team,
                teamSize = m_Settings.teamSize,
                members = channel.Roster
            };
        }

        void SendTeamStatusIfChanged(TeamChannel channel)
        {
            // A change in recipients, or no send so far, forces a full status send even when no
            // member's status changed.
            bool pending = RefreshStatusTargets(channel) || !channel.HasSentStatus;
            List<MatchParticipant> members = channel.Members;
            for (int i = 0; i < members.Count; i++)
            {
                TeamMemberStatus status = StatusOf(members[i]);
                channel.Current[i] = status;
                if (!pending && !SameStatus(status, channel.Sent[i]))
                    pending = true;
            }
            // Nothing is sent when no member can receive. Sent is then left unchanged, so the
            // change is still pending next time.
            if (!pending || channel.Targets.Length == 0)
                return;

            TeamStatus message = new TeamStatus { team = channel.Team, members = channel.Current };
            TeamStatusRpc(message, RpcTarget.Group(channel.Targets, RpcTargetUse.Temp));
            // Sent is copied from Current because Current is reused as the message array on every
            // tick.
            Array.Copy(channel.Current, channel.Sent, channel.Current.Length);
            channel.HasSentStatus = true;
        }

        bool RefreshStatusTargets(TeamChannel channel)
        {
            List<MatchParticipant> members = channel.Members;
            ulong[] targets = channel.Targets;
            int count = 0;
            bool same = true;
            for (int i = 0; i < members.Count; i++)
            {
                MatchParticipant p = members[i];
                if (!IsStatusTarget(p, channel.Team))
                    continue;
                // Compares against the current recipient array in member order without allocating.
                // A new array is built only when membership or order changed.
                if (count >= targets.Length || targets[count] != p.ClientId)
                    same = false;
                count++;
            }
            if (same && count == targets.Length)
                return false;

            ulong[] fresh = new ulong[count];
            int slot = 0;
            for (int i = 0; i < members.Count; i++)
            {
                MatchParticipant p = members[i];
                if (IsStatusTarget(p, channel.Team))
                    fresh[slot++] = p.ClientId;
            }
            channel.Targets = fresh;
            return true;
        }

        bool IsStatusTarget(MatchParticipant p, int team)
        {
            // Pending rows already carry their current status through the full roster.
            return !m_RosterPending.Contains(p) && CanReceiveTeamMessages(p, team);
        }

        bool CanReceiveTeamMessages(MatchParticipant p, int team)
        {
            // Teamless members, disconnected sessions and players who left the match never receive
            // team traffic.
            if (p.Team != team || team == 0
                || !p.Session.Connected || p.Session.State == SessionState.Spectating)
                return false;
            ulong targetId = p.ClientId;
            if (targetId == NetworkManager.ServerClientId && !IsHost)
                return false;   // a dedicated server is no recipient
            int canonicalId;
            // The client id must still resolve to this very participant and team, be connected,
            // and see the controller object. Otherwise the RPC target would be stale or invalid.
            return m_Directory.TryGetParticipant(targetId, out canonicalId)
                && canonicalId == p.ParticipantId
                && m_Directory.TeamOf(targetId) == team
                && NetworkManager.ConnectedClients.ContainsKey(targetId)
                && NetworkObject.IsNetworkVisibleTo(targetId);
        }

        static TeamMemberStatus StatusOf(MatchParticipant p)
        {
            PlayerVitals vitals = p.Avatar != null ? p.Avatar.Vitals : null;
            return new TeamMemberStatus
            {
                clientId = p.ClientId,
                healthPercent = p.Alive && vitals != null
                    ? HealthPercent(vitals.ServerHealth, vitals.MaxHealth) : (byte)0,
                alive = p.Alive,
                disconnected = p.Disconnected
            };
        }

        /// <summary>Exact round-up percent: sub-percent health stays visibly alive
        /// until health is truly zero.</summary>
        internal static byte HealthPercent(float health, float maxHealth)
        {
            // The negated comparisons also reject NaN. A zero or NaN max health, or non-positive
            // health, reads as 0 percent.
            if (!(maxHealth > 0f) || !(health > 0f))
                return 0;
            float exact = health / maxHealth * 100f;
            // Checked before rounding so that health at or above max, or a NaN ratio, maps
            // straight to 100 and not to a larger value.
            if (!(exact < 100f))
                return 100;
            int rounded = (int)Math.Round(exact, MidpointRounding.AwayFromZero);
            // Rounds half away from zero, then clamps to 1..100. Health 0.2 of 100 gives 0.2%,
            // which rounds to 0 and is lifted to 1, so a living member never shows 0. Health 99.6
            // of 100 gives exactly 99.6 and rounds to 100.
            return (byte)Math.Max(1, Math.Min(100, rounded));
        }

        static bool SameStatus(in TeamMemberStatus a, in TeamMemberStatus b)
        {
            return a.clientId == b.clientId && a.healthPercent == b.healthPercent
                   && a.alive == b.alive && a.disconnected == b.disconnected;
        }

        bool IsFromServer(RpcParams rpcParams, string rpc)
        {
            if (!IsClient)
                return false;   // a dedicated server never receives team messages
            // Team RPCs are accepted only when they come from the server. A forged message is
            // logged once per process and then dropped without a log line.
            if (rpcParams.Receive.SenderClientId == NetworkManager.ServerClientId)
                return true;
            if (!s_WarnedForgedTeamMessage)
            {
                s_WarnedForgedTeamMessage = true;
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Dropped {0} from client {1}: only the server sends team messages",
                    rpc, rpcParams.Receive.SenderClientId));
            }
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTeamStatics()
        {
            s_WarnedForgedTeamMessage = false;
        }

        void InstallTeamRelevanceHooks()
        {
            m_TeamAlwaysRelevant = m_TeamAlwaysRelevant ?? IsTeammateOfObserver;
            m_TeamViewpoints = m_TeamViewpoints ?? CollectTeamViewpoints;
            AvatarRelevance.AlwaysRelevant = m_TeamAlwaysRelevant;
            AvatarRelevance.ViewpointProvider = m_TeamViewpoints;
        }

        void UninstallTeamRelevanceHooks()
        {
            // A hook is cleared only if it is still this controller's own delegate, so one
            // installed by another controller is left in place.
            if (m_TeamAlwaysRelevant != null
                && AvatarRelevance.AlwaysRelevant == m_TeamAlwaysRelevant)
                AvatarRelevance.AlwaysRelevant = null;
            if (m_TeamViewpoints != null
                && AvatarRelevance.ViewpointProvider == m_TeamViewpoints)
                AvatarRelevance.ViewpointProvider = null;
        }

        bool IsTeammateOfObserver(ulong observerClientId, PlayerAvatar subject)
        {
            // An avatar is always relevant to its observer's teammates while the team channel is
            // active.
            return m_TeamChannelActive && subject != null
                   && m_Directory.AreTeammates(observerClientId, subject.PlayerClientId.Value);
        }

        int CollectTeamViewpoints(ulong observerClientId, List<PlayerAvatar> viewpoints)
        {
            if (!m_TeamChannelActive || viewpoints == null
                || !ServerTryResolveParticipant(observerClientId, out MatchParticipant observer))
                return 0;
            // A living observer sees from its own avatar only. An eliminated observer sees from
            // each living, spawned teammate.
            if (observer.Alive)
            {
                if (observer.Avatar == null || !observer.Avatar.IsSpawned)
                    return 0;
                viewpoints.Add(observer.Avatar);
                return 1;
            }
            TeamChannel channel;
            if (!m_TeamChannels.TryGetValue(observer.Team, out channel))
                return 0;
            int count = 0;
            List<MatchParticipant> members = channel.Members;
            for (int i = 0; i < members.Count; i++)
            {
                MatchParticipant p = members[i];
                if (ReferenceEquals(p, observer) || !p.Alive
                    || p.Avatar == null || !p.Avatar.IsSpawned)
                    continue;
                viewpoints.Add(p.Avatar);
                count++;
            }
            return count;
        }

        /// <summary>One team's private channel. Members are appended in participant order;
        /// Roster is rebuilt only when it changed, and the status arrays are
        /// double-buffered (Current is reused each tick and copied into Sent).</summary>
        sealed class TeamChannel
        {
            public readonly int Team;
            public readonly List<MatchParticipant> Members = new List<MatchParticipant>(8);
            public bool RosterDirty = true;
            public TeamMember[] Roster;
            public TeamMemberStatus[] Current = Array.Empty<TeamMemberStatus>();
            public TeamMemberStatus[] Sent = Array.Empty<TeamMemberStatus>();
            public bool HasSentStatus;
            public ulong[] Targets = Array.Empty<ulong>();

            public TeamChannel(int team)
            {
                Team = team;
            }
        }
    }
}
