using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Security;
using QuasaVik.Core.Teams;
using QuasaVik.Gameplay;
using QuasaVik.Gameplay.Common;
using QuasaVik.Networking;
using QuasaVik.Networking.Allocated;
using QuasaVik.Networking.Security;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuasaVik.Gameplay.Lobby
{
    /// <summary>
    /// Owns the lobby: the authoritative player list, the ready flags, and the
    /// server-decided countdown. The server does all the deciding; clients only
    /// mirror the NetworkVariables.
    ///
    /// Dev server bots (<c>-serverBots=N</c>) are real lobby participants seeded
    /// at spawn with no network connection. Clients see them as ready and they
    /// enter the match, so the scene can be tested with several players.
    /// <para>
    /// Allocated matches: the lobby opens a staging room first. Staging owns the
    /// reserved roster, bots and no-show handling; once it closes, the match
    /// starts for only the connected roster players plus that roster's bots.
    /// Standalone/dev rooms keep the original registry flow.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LobbyManager : NetworkBehaviour
    {
        private const string LogCategory = "Lobby";
        public const float PlayerListFlushIntervalSeconds = 0.1f;
        private const int MaxWarnedSenders = 64;
        private const string MalformedReadyDetail = "channel=LobbyReady reason=command";
        private const string UnknownSenderDetail = "channel=LobbyReady";

        // ---------------------------------------------------------------------
        // Scene data
        // ---------------------------------------------------------------------

        #pragma warning disable CS0649
        [SerializeField]
        [Tooltip("Fallback match tuning when no GameNetworkBootstrap is running; normally the bootstrap's runtime settings are used.")]
        private MatchConfig matchConfig;
        #pragma warning restore CS0649

        // ---------------------------------------------------------------------
        // Synced state
        // ---------------------------------------------------------------------

        public readonly NetworkList<LobbyPlayerEntry> Players = new NetworkList<LobbyPlayerEntry>();
        public readonly NetworkVariable<bool> CountdownActive = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<double> CountdownEndTime = new NetworkVariable<double>(0);
        public readonly NetworkVariable<int> MinPlayers = new NetworkVariable<int>(2);
        public readonly NetworkVariable<int> MaxPlayers = new NetworkVariable<int>(24);
        public readonly NetworkVariable<int> TeamSize = new NetworkVariable<int>(1);
        public readonly NetworkVariable<FixedString32Bytes> Variant = new NetworkVariable<FixedString32Bytes>(default);
        public readonly NetworkVariable<bool> Staging = new NetworkVariable<bool>(false);
        public readonly NetworkVariable<int> RosterSize = new NetworkVariable<int>(0);
        public readonly NetworkVariable<double> StagingDeadline = new NetworkVariable<double>(0);

        // ---------------------------------------------------------------------
        // Runtime (server only)
        // ---------------------------------------------------------------------

        private MatchSettings m_Settings;
        private LobbyCountdown m_Countdown;
        private PlayerSessionRegistry m_Registry;
        private bool m_LoadingArena;
        private bool m_StartHeld;
        private bool m_PlayersDirty;
        private float m_NextPlayersFlush;
        private IntentHandler m_ReadyHandler;
        private StagingRoom m_Staging;

        /// <summary>Per-client ready flags. Kept off the network list so clients can't forge them.</summary>
        private readonly Dictionary<ulong, bool> m_Ready = new Dictionary<ulong, bool>();
        private readonly List<LobbyPlayerEntry> m_Desired = new List<LobbyPlayerEntry>();
        private readonly List<PlayerSession> m_SessionScratch = new List<PlayerSession>();
        private readonly List<PlayerSession> m_Joined = new List<PlayerSession>();
        private readonly HashSet<ulong> m_WarnedSenders = new HashSet<ulong>();
        private bool m_RequireCompleteTeams = true;

        public static LobbyManager Instance { get; private set; }

        /// <summary>True once the server has started loading the arena.</summary>
        public bool IsLoadingArena => m_LoadingArena;

        public int ReadyCount
        {
            get
            {
                var count = 0;
                for (var i = 0; i < Players.Count; i++)
                {
                    if (Players[i].ready) count++;
                }
                return count;
            }
        }

        /// <summary>Looks up the lobby entry of a client.</summary>
        public bool TryGetEntry(ulong clientId, out LobbyPlayerEntry entry)
        {
            for (var i = 0; i < Players.Count; i++)
            {
                if (Players[i].clientId == clientId)
                {
                    entry = Players[i];
                    return true;
                }
            }

            entry = default;
            return false;
        }

        // ---------------------------------------------------------------------
        // Server setup
        // ---------------------------------------------------------------------

        public override void OnNetworkSpawn()
        {
            Instance = this;

            if (!IsServer)
            {
                return;
            }

            // The handler is created once and reused, so the same instance registered here is the
            // one OnNetworkDespawn unregisters, even across respawns.
            m_ReadyHandler = m_ReadyHandler ?? new IntentHandler(OnReadyIntent);
            IntentRouter.Register(IntentChannel.LobbyReady, m_ReadyHandler);
            // Cleared before OpenStaging runs so a standalone lobby never inherits a staging room
            // from an earlier spawn; Update and the ready handler branch on this being null.
            m_Staging = null;
            // Reset to the strict default; only OpenStaging relaxes it, when the no-show policy
            // allows starting shorthanded.
            m_RequireCompleteTeams = true;

            // Serialize lobby settings into synced variables so clients render exactly the
            // server's current values instead of hardcoded defaults.
            m_Settings = EffectiveMatchSettings.Resolve(matchConfig);
            m_Countdown = new LobbyCountdown(m_Settings);
            m_LoadingArena = false;
            m_StartHeld = false;
            MinPlayers.Value = m_Settings.minPlayersToStart;
            MaxPlayers.Value = m_Settings.maxPlayers;

            // Clear stale countdown state from a previous round.
            CountdownActive.Value = false;
            CountdownEndTime.Value = 0;

            var variant = ActiveVariantId();
            TeamSize.Value = m_Settings.teamSize;
            Variant.Value = FixedStrings.To32(variant);

            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture, "Variant mode={0} teamSize={1} friendlyFire={2} players={3}-{4}",
                variant,
                m_Settings.teamSize,
                m_Settings.friendlyFire ? "true" : "false",
                m_Settings.minPlayersToStart,
                m_Settings.maxPlayers));

            // A lobby re-opens at server startup and after abort / return, so the
            // bootstrap's match-state callbacks are cleared first.
            GameNetworkBootstrap.IsMatchInProgress = null;
            GameNetworkBootstrap.IsReturningToLobby = null;

            m_Registry = PlayerSessionRegistry.Instance;
            // A non-null allocated server means a booked match: staging replaces the countdown
            // flow and dev bots are not added.
            var allocated = AllocatedServer.Current;
            if (allocated != null)
            {
                OpenStaging(allocated);
            }

            if (m_Registry != null)
            {
                // Any session left over from a previous round is a player who
                // has returned to the lobby. Bring the roster back to a clean
                // state before clients can ready up.
                NormalizeSessionsForLobby();
                if (allocated == null)
                {
                    // Dev bots only in standalone rooms; allocated matches register their
                    // configured bots inside OpenStaging instead.
                    RegisterDevBots();
                }
                // Subscribed after normalization and bot registration, so the removals and bot
                // additions above do not each trigger a rebuild.
                m_Registry.SessionAdded += OnSessionAdded;
                m_Registry.SessionRemoved += OnSessionRemoved;
                m_Registry.SessionReconnected += OnSessionReconnected;
            }
            else
            {
                GqLog.Warn(LogCategory, "No PlayerSessionRegistry; the lobby list stays empty (start the server from the Bootstrap scene).");
            }

            // Always runs, even with no registry, so a respawned lobby clears any rows left in the
            // synced list.
            RebuildPlayers();

            GqLog.Info(LogCategory, "Lobby open");
            LogCleanup();
        }

        /// <summary>Log how much the bootstrap released on the way into the lobby.</summary>
        private static void LogCleanup()
        {
            var flow = GameNetworkBootstrap.Instance;
            if (flow != null)
            {
                GqLog.Info(LogCategory, "Cleanup " + flow.CaptureCleanupCounts());
            }
        }

        /// <summary>
        /// Dev-mode bots, registered as real sessions so the player list and the
        /// player-count gate treat them like anyone else. `-serverBots=N` is a
        /// target roster size: existing bots are reused first.
        /// </summary>
        private void RegisterDevBots()
        {
            var args = LaunchArguments.Current;
            // The bot target is capped by maxPlayers, so -serverBots=50 with maxPlayers 24 yields
            // at most 24 bots.
            var desired = Mathf.Min(args.ServerBots, m_Settings.maxPlayers);

            var existing = 0;
            var snapshot = m_Registry.All;
            for (var i = 0; i < snapshot.Count; i++)
            {
                if (!snapshot[i].IsBot)
                {
                    continue;
                }

                existing++;
                // Surviving bots had their ready flags cleared by NormalizeSessionsForLobby, so
                // they are marked ready again here.
                m_Ready[snapshot[i].ClientId] = true;
            }

            // Starting at the existing count reuses bots that survived a previous round: with 2
            // existing and a target of 5, three more are registered. If existing already meets or
            // exceeds the target, none are added and none are removed.
            for (var i = existing; i < desired; i++)
            {
                // Per-slot difficulties apply by slot index; slots beyond the list fall back to
                // the single default difficulty.
                var difficulty = i < args.ServerBotDifficulties.Count
                    ? args.ServerBotDifficulties[i]
                    : args.BotDifficulty;
                var session = m_Registry.RegisterBot(null, 0, Guid.NewGuid(), difficulty, Guid.Empty);
                m_Ready[session.ClientId] = true; // bots are always ready
            }

            if (desired > 0)
            {
                var bots = new List<PlayerSession>();
                snapshot = m_Registry.All;
                for (var i = 0; i < snapshot.Count; i++)
                {
                    if (snapshot[i].IsBot)
                    {
                        bots.Add(snapshot[i]);
                    }
                }

                // Starts true only when at least one bot exists, then is cleared by the first
                // difficulty that differs from bot 0's, choosing between the one-value and the
                // list form of the summary log.
                var uniform = bots.Count > 0;
                var uniformDifficulty = uniform ? bots[0].BotDifficulty : args.BotDifficulty;
                var difficulties = new string[bots.Count];
                for (var i = 0; i < bots.Count; i++)
                {
                    difficulties[i] = bots[i].BotDifficulty;
                    uniform &= string.Equals(
                        uniformDifficulty,
                        difficulties[i],
                        StringComparison.Ordinal);
                    GqLog.Info(
                        LogCategory,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Dev server bot slot={0} name={1} difficulty={2}",
                            i + 1,
                            bots[i].Name,
                            difficulties[i]));
                }

                GqLog.Info(
                    LogCategory,
                    uniform
                        ? string.Format(
                            CultureInfo.InvariantCulture,
                            "Dev server bots count={0} difficulty={1}",
                            bots.Count,
                            uniformDifficulty)
                        : string.Format(
                            CultureInfo.InvariantCulture,
                            "Dev server bots count={0} difficulties={1}",
                            bots.Count,
                            string.Join(",", difficulties)));
            }
        }

        public override void OnNetworkDespawn()
        {
            // Runs on clients too, where no handler was registered and m_ReadyHandler may still be
            // null.
            IntentRouter.Unregister(IntentChannel.LobbyReady, m_ReadyHandler);

            if (m_Registry != null)
            {
                m_Registry.SessionAdded -= OnSessionAdded;
                m_Registry.SessionRemoved -= OnSessionRemoved;
                m_Registry.SessionReconnected -= OnSessionReconnected;
                m_Registry = null;
            }

            // Only clears the singleton if it still points here, so a newer lobby that already
            // spawned is not unset.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ---------------------------------------------------------------------
        // Ready handling (client -> server)
        // ---------------------------------------------------------------------

        /// <summary>
        /// The local player toggles their ready flag. Client entry point: sends the
        /// lobby-ready intent. Only the server acts on it.
        /// </summary>
        public void RequestReady(bool ready)
        {
            IntentSender.Send(IntentChannel.LobbyReady, ready ? (byte)1 : (byte)0);
        }

        /// <summary>Server: validate a lobby-ready frame, then apply it.</summary>
        private void OnReadyIntent(ulong sender, FastBufferReader reader)
        {
            // A missing byte leaves raw at 0 and is treated as "not ready"; only values above 1
            // are reported as malformed.
            reader.ReadByteSafe(out var raw);
            if (raw > 1)
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, 1, MalformedReadyDetail, float.NaN);
                return;
            }

            // Staging owns readiness in allocated matches; once the arena loads the flags no longer matter.
            if (m_Staging != null || m_LoadingArena || m_Registry == null)
            {
                return;
            }

            if (!m_Registry.TryGetByClient(sender, out var session))
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.UnknownSender, 1, UnknownSenderDetail, float.NaN);
                return;
            }

            // Gone, or already handed off to the arena: the frame is moot.
            if (!session.Connected || session.State != SessionState.Lobby)
            {
                WarnUnknownSenderOnce(sender);
                return;
            }

            var ready = raw == 1;
            // Repeating the current value does not mark the list dirty, so a client resending the
            // same flag causes no replication.
            if (m_Ready.TryGetValue(sender, out var current) && current == ready)
            {
                return;
            }

            m_Ready[sender] = ready;
            // The list is not rebuilt here; Update flushes it at most every
            // PlayerListFlushIntervalSeconds.
            m_PlayersDirty = true;
        }

        /// <summary>Warn once per unknown sender, with a bounded memory.</summary>
        private void WarnUnknownSenderOnce(ulong sender)
        {
            if (m_WarnedSenders.Contains(sender))
            {
                return;
            }

            // Once 64 distinct senders have been warned the set is emptied, so a sender may be
            // warned again after that; memory never exceeds 64 entries.
            if (m_WarnedSenders.Count >= MaxWarnedSenders)
            {
                // Dropping the whole small set when the cap is hit keeps the
                // memory bounded for this warning-only edge case.
                m_WarnedSenders.Clear();
            }

            m_WarnedSenders.Add(sender);
            GqLog.Warn(LogCategory,
                $"Ignored ready request from unknown client {sender} (further requests from it are ignored silently).");
        }

        // ---------------------------------------------------------------------
        // Updates (server)
        // ---------------------------------------------------------------------

        private void Update()
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            // Staging replaces the countdown and ready flow entirely; the countdown below never
            // runs while a staging room exists.
            if (m_Staging != null)
            {
                UpdateStaging();
                return;
            }

            if (m_LoadingArena || m_Countdown == null)
            {
                return;
            }

            // Uses unscaled time so the flush cadence is unaffected by time scale changes.
            if (m_PlayersDirty && Time.unscaledTime >= m_NextPlayersFlush)
            {
                // NetworkList is one fully replicated stream. Flush coalesced
                // changes at a human-imperceptible cadence instead of resending
                // the whole roster for every connect/disconnect/ready byte.
                m_NextPlayersFlush = Time.unscaledTime + PlayerListFlushIntervalSeconds;
                RebuildPlayers();
            }

            var serverTime = NetworkManager.ServerTime.Time;
            var wasCounting = m_Countdown.IsCounting;
            // Counts come from the synced list, which can lag the registry by up to one flush
            // interval.
            var start = m_Countdown.Update(serverTime, Players.Count, ReadyCount);

            // The state is sampled before and after Update so start and cancel are logged once per
            // transition rather than every frame.
            if (!wasCounting && m_Countdown.IsCounting)
            {
                GqLog.Info(LogCategory, "Countdown started");
            }
            else if (wasCounting && !m_Countdown.IsCounting && !start)
            {
                GqLog.Info(LogCategory, "Countdown cancelled");
            }

            CountdownActive.Value = m_Countdown.IsCounting;
            CountdownEndTime.Value = m_Countdown.IsCounting ? m_Countdown.EndTime : 0;

            // While held, this keeps re-checking every frame after the countdown has ended, until
            // the stale connections clear and the gate turns into Start or Cancel.
            if (start || m_StartHeld)
            {
                // Before starting, give dead connections a chance to clear so a
                // set that only looks viable because a departed player's session
                // still counts is not counted down into the match.
                if (PrepareRoster() == RosterGate.Start)
                {
                    StartMatch(null);
                }
            }
        }

        /// <summary>
        /// How the lobby proceeds once the countdown has run out: stale
        /// connections being replaced hold the start, otherwise the ready count
        /// decides between starting and cancelling.
        /// </summary>
        public static RosterGate DecideRosterGate(int held, int readyCount, int minPlayersToStart)
        {
            // A hold wins even when enough players are ready, because a stale session may be
            // inflating the ready count.
            if (held > 0)
            {
                return RosterGate.Hold;
            }

            // Counts only ready players: with minPlayersToStart 2, two ready out of five starts,
            // one ready cancels.
            return readyCount >= minPlayersToStart ? RosterGate.Start : RosterGate.Cancel;
        }

        /// <summary>Sweep stale lobby sessions, then decide whether the match may start.</summary>
        private RosterGate PrepareRoster()
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            var held = 0;
            var dropped = bootstrap != null ? bootstrap.DropStaleLobbySessions(out held) : 0;
            var wasHeld = m_StartHeld;
            // Rebuilds when sessions were dropped, or when a hold just released, so the ready
            // count used below reflects the cleaned roster.
            if (dropped > 0 || (wasHeld && held == 0))
            {
                RebuildPlayers();
            }

            var gate = DecideRosterGate(held, ReadyCount, m_Settings.minPlayersToStart);
            m_StartHeld = gate == RosterGate.Hold;
            if (m_StartHeld && !wasHeld)
            {
                GqLog.Info(LogCategory, $"Match start held: {held} stale lobby connection(s) being replaced");
            }
            else if (!m_StartHeld && wasHeld)
            {
                GqLog.Info(LogCategory, "Match start hold released");
            }

            if (gate == RosterGate.Cancel)
            {
                // Cancel also writes the synced countdown fields directly, because Update already
                // published the counting state this frame.
                m_Countdown.Reset();
                CountdownActive.Value = false;
                CountdownEndTime.Value = 0;
                GqLog.Info(LogCategory, "Countdown cancelled");
            }

            return gate;
        }

        // ---------------------------------------------------------------------
        // Staging (server)
        // ---------------------------------------------------------------------

        /// <summary>Drive the staging room and mirror its state to clients.</summary>
        private void UpdateStaging()
        {
            m_Staging.Update(NetworkManager.ServerTime.Time);
            // Once staging leaves its Open state, only the countdown fields are cleared; the
            // player list and deadline keep their last values.
            if (m_Staging.State != StagingRoom.RoomState.Open)
            {
                CountdownActive.Value = false;
                CountdownEndTime.Value = 0;
                return;
            }

            RebuildPlayers();
            CountdownActive.Value = m_Staging.IsCounting;
            CountdownEndTime.Value = m_Staging.IsCounting ? m_Staging.CountdownEndTime : 0;
            var deadline = m_Staging.Deadline;
            // A non-finite deadline is sent as 0, which the staging path also uses for "no
            // deadline".
            StagingDeadline.Value = double.IsNaN(deadline) || double.IsInfinity(deadline) ? 0 : deadline;
        }

        /// <summary>Open the staging room for an allocated match, with one session per configured bot.</summary>
        private void OpenStaging(AllocatedServer allocated)
        {
            // Roster size counts reserved players plus configured bots, and it also becomes
            // MaxPlayers for this match.
            var rosterSize = allocated.Roster.Count + allocated.Bots.Count;
            Staging.Value = true;
            RosterSize.Value = rosterSize;
            StagingDeadline.Value = 0;
            MinPlayers.Value = allocated.MinPlayers;
            MaxPlayers.Value = rosterSize;
            // Any policy other than PlayShort requires full teams when the roster is
            // validated in AssignTeams.
            m_RequireCompleteTeams = allocated.NoShowPolicy != NoShowPolicy.PlayShort;

            var bots = new List<StagingRoom.StagingBot>(allocated.Bots.Count);
            // Without a registry no bot sessions are created, so the staging room opens with an
            // empty bot list.
            if (m_Registry != null)
            {
                var configured = allocated.Bots.Members;
                for (var i = 0; i < configured.Count; i++)
                {
                    var bot = configured[i];
                    var session = m_Registry.RegisterBot(bot.Name, bot.Team, bot.BotId, bot.Difficulty, bot.PartyId);
                    bots.Add(new StagingRoom.StagingBot(bot.BotId, session.ClientId, session.Name, session.Team));
                }
            }

            var room = new StagingRoom(
                allocated.Roster.Members,
                bots,
                allocated.NoShowPolicy,
                allocated.JoinDeadlineSeconds,
                allocated.MinPlayers,
                m_Settings.teamSize,
                allocated.MinTeams,
                m_Settings,
                new AllocatedStagingHost(this, allocated));
            m_Staging = room;
            // The lambda captures the local room, not m_Staging, so it keeps reporting this room's
            // phase even if the field is later changed.
            allocated.PhaseProvider = () => room.PhaseName;
            room.Open();
        }

        // ---------------------------------------------------------------------
        // Starting the match (server)
        // ---------------------------------------------------------------------

        /// <summary>Freeze the roster and hand authority to the arena load.</summary>
        private StagingStartResult StartMatch(List<PlayerSession> only)
        {
            CountdownActive.Value = false;
            CountdownEndTime.Value = 0;

            // With a list (staging started the match) only those sessions join;
            // otherwise every connected lobby session does.
            m_Joined.Clear();
            if (only != null)
            {
                for (var i = 0; i < only.Count; i++)
                {
                    JoinMatch(only[i]);
                }
            }
            else if (m_Registry != null)
            {
                foreach (var session in m_Registry.Connected)
                {
                    JoinMatch(session);
                }
            }

            // On failure the sessions already moved to InMatchAlive are put back by RevertMatchStart.
            if (!AssignTeams(m_Joined, out var teamCount, out var fromRoster))
            {
                m_Joined.Clear();
                RevertMatchStart("Team assignment failed");
                return StagingStartResult.InvalidRoster;
            }

            // Set before the scene load so sessions added during loading are parked as
            // Spectating instead of joining the lobby.
            m_LoadingArena = true;
            GameNetworkBootstrap.IsMatchInProgress = MatchStarting;

            GqLog.Info(LogCategory, "Loading arena");
            var bootstrap = GameNetworkBootstrap.Instance;
            var mode = bootstrap != null ? bootstrap.ActiveMode : ActiveGameMode.Fallback;
            GqLog.Info(LogCategory, "Match scene: " + MatchSceneName() + " (" + mode.QueueId + ")");
            GqLog.Info(LogCategory, $"Match roster: {m_Joined.Count} player(s)");
            if (m_Settings.IsTeamMode)
            {
                LogTeams(m_Joined, teamCount, m_Settings.teamSize, fromRoster);
            }

            m_Joined.Clear();

            if (!LoadArena())
            {
                RevertMatchStart("Arena load failed");
                return StagingStartResult.LoadFailed;
            }

            return StagingStartResult.Started;
        }

        private void JoinMatch(PlayerSession session)
        {
            // Skips sessions that are disconnected or no longer in the lobby, so the staging list
            // and the connected set may both yield fewer sessions than were passed in.
            if (!session.Connected || session.State != SessionState.Lobby)
            {
                return;
            }

            session.State = SessionState.InMatchAlive;
            // Kill counts restart at zero for every match.
            session.Kills = 0;
            m_Joined.Add(session);
        }

        /// <summary>Teams come from the roster when every player has one, otherwise from the dev party layout.</summary>
        private bool AssignTeams(List<PlayerSession> joined, out int teamCount, out bool fromRoster)
        {
            teamCount = 0;
            fromRoster = false;
            var teamSize = m_Settings.teamSize;

            // Team size 1 or less means free-for-all: every player is put on team 0 and no roster
            // check runs.
            if (teamSize <= 1)
            {
                for (var i = 0; i < joined.Count; i++)
                {
                    joined[i].Team = 0;
                }
                return true;
            }

            var withRosterTeam = 0;
            for (var i = 0; i < joined.Count; i++)
            {
                if (joined[i].TeamFromRoster)
                {
                    withRosterTeam++;
                }
            }

            // A roster that gives teams to only some players is rejected rather than mixed with
            // dev assignment; for example, 3 of 4 players with teams fails.
            if (withRosterTeam > 0 && withRosterTeam < joined.Count)
            {
                GqLog.Error(LogCategory,
                    $"Team roster incomplete: {withRosterTeam} of {joined.Count} player(s) have a roster team.");
                return false;
            }

            int[] teams;
            // Roster teams are kept as they are, and -devParties is only reported, never applied.
            if (withRosterTeam > 0)
            {
                fromRoster = true;
                teams = new int[joined.Count];
                for (var i = 0; i < joined.Count; i++)
                {
                    teams[i] = joined[i].Team;
                }

                if (!TeamRules.ValidateRoster(teams, teamSize, m_Settings.MaxTeams, m_RequireCompleteTeams, out var error))
                {
                    GqLog.Error(LogCategory, "Invalid team roster: " + error);
                    return false;
                }

                if (LaunchArguments.Current.HasKey("devParties"))
                {
                    GqLog.Warn(LogCategory, "Launch argument -devParties ignored: the teams come from the roster.");
                }

                teamCount = TeamRules.CountDistinct(teams);
                return true;
            }

            // Without roster teams, teams come from the dev party layout; if it cannot be built,
            // the start is reverted.
            if (!LobbyTeamAssignment.TryBuildDevTeams(joined.Count, LaunchArguments.Current.DevParties, teamSize, out teams, out teamCount))
            {
                return false;
            }

            for (var i = 0; i < joined.Count; i++)
            {
                joined[i].Team = teams[i];
            }

            return true;
        }

        private static void LogTeams(List<PlayerSession> joined, int teamCount, int teamSize, bool fromRoster)
        {
            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture, "Teams assigned teams={0} size={1} source={2}",
                teamCount,
                teamSize,
                fromRoster ? "roster" : "dev"));

            var teams = new SortedSet<int>();
            for (var i = 0; i < joined.Count; i++)
            {
                teams.Add(joined[i].Team);
            }

            var names = new StringBuilder();
            foreach (var team in teams)
            {
                names.Clear();
                for (var i = 0; i < joined.Count; i++)
                {
                    if (joined[i].Team == team)
                    {
                        names.Append(names.Length > 0 ? ", " : string.Empty).Append(joined[i].Name);
                    }
                }

                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Team {0}: {1}", team, names));
            }
        }

        private static string ActiveVariantId()
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            var variant = bootstrap != null ? bootstrap.ActiveMode.VariantId : ActiveGameMode.Fallback.VariantId;
            // An empty or missing variant id is reported and synced as "dev".
            return string.IsNullOrEmpty(variant) ? "dev" : variant;
        }

        private static string MatchSceneName()
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            return bootstrap != null ? bootstrap.MatchSceneName : "Arena";
        }

        private bool LoadArena()
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap != null)
            {
                // With a bootstrap, the load goes through it; the direct Netcode load below is
                // used only when no bootstrap exists.
                return bootstrap.ServerLoadScene(bootstrap.MatchSceneName);
            }

            if (NetworkManager.SceneManager == null)
            {
                GqLog.Error(LogCategory, "Cannot load the arena: scene management is disabled.");
                return false;
            }

            var status = NetworkManager.SceneManager.LoadScene(MatchSceneName(), LoadSceneMode.Single);
            // Any status other than Started counts as a failure, so the match start is reverted
            // and players stay in the lobby.
            if (status != SceneEventProgressStatus.Started)
            {
                GqLog.Error(LogCategory, $"Loading the arena failed: {status}.");
                return false;
            }

            return true;
        }

        /// <summary>Undo a match start that could not go ahead and return the players to the lobby.</summary>
        private void RevertMatchStart(string reason)
        {
            GqLog.Warn(LogCategory, reason + (m_Staging != null ? "; the staging room ends." : "; staying in the lobby."));
            m_LoadingArena = false;
            // Clearing the in-progress callback undoes the MatchStarting hook installed in
            // StartMatch.
            GameNetworkBootstrap.IsMatchInProgress = null;

            if (m_Registry != null)
            {
                foreach (var session in m_Registry.Connected)
                {
                    // Only connected InMatchAlive sessions go back to the lobby; disconnected ones are
                    // left as they are.
                    if (session.State == SessionState.InMatchAlive)
                    {
                        session.State = SessionState.Lobby;
                        session.ResetTeam();
                    }
                }
            }

            // The countdown is reset so players must meet the start conditions again before
            // another attempt.
            m_Countdown.Reset();
        }

        // ---------------------------------------------------------------------
        // Player list (server)
        // ---------------------------------------------------------------------

        private void NormalizeSessionsForLobby()
        {
            m_SessionScratch.Clear();
            // Copied first because Remove changes the registry collection while it is being looped
            // over.
            m_SessionScratch.AddRange(m_Registry.All);
            for (var i = 0; i < m_SessionScratch.Count; i++)
            {
                var session = m_SessionScratch[i];
                // Disconnected sessions are dropped; connected ones return to Lobby with their
                // kills and team cleared.
                if (!session.Connected)
                {
                    m_Registry.Remove(session);
                }
                else
                {
                    session.State = SessionState.Lobby;
                    session.Kills = 0;
                    session.ResetTeam();
                }
            }

            m_SessionScratch.Clear();
            // Every ready flag is cleared, so returning players start out not ready; bots are
            // re-marked later in RegisterDevBots.
            m_Ready.Clear();
        }

        /// <summary>Bring the synced list in line with the staging room or the lobby sessions, touching only changed rows.</summary>
        private void RebuildPlayers()
        {
            if (!IsServer)
            {
                return;
            }

            // Clearing the dirty flag here means the event handlers' immediate rebuilds also
            // satisfy a pending flush.
            m_PlayersDirty = false;
            m_Desired.Clear();

            if (m_Staging != null)
            {
                m_Staging.Refresh();
                var entries = m_Staging.Entries;
                for (var i = 0; i < entries.Count; i++)
                {
                    m_Desired.Add(entries[i]);
                }
            }
            else if (m_Registry != null)
            {
                foreach (var session in m_Registry.Connected)
                {
                    if (session.State == SessionState.Lobby)
                    {
                        m_Ready.TryGetValue(session.ClientId, out var ready);
                        m_Desired.Add(new LobbyPlayerEntry(session.ClientId, FixedStrings.To32(session.Name), ready));
                    }
                }
            }

            // Ready flags for clients that no longer appear in the desired list are removed; in
            // staging this removes all of them, because staging entries carry their own ready
            // state.
            PruneReadyFlags();

            // Updates rows by position and writes only those that changed, so a change in the
            // middle resends only the rows from that point on, not the whole list.
            for (var i = 0; i < m_Desired.Count; i++)
            {
                if (i < Players.Count)
                {
                    if (!Players[i].Equals(m_Desired[i]))
                    {
                        Players[i] = m_Desired[i];
                    }
                }
                else
                {
                    Players.Add(m_Desired[i]);
                }
            }

            // Trims from the end so rows that still match are never removed and added again.
            while (Players.Count > m_Desired.Count)
            {
                Players.RemoveAt(Players.Count - 1);
            }
        }

        /// <summary>Forget ready flags of clients no longer in the list.</summary>
        private void PruneReadyFlags()
        {
            if (m_Ready.Count == 0)
            {
                return;
            }

            List<ulong> stale = null;
            foreach (var pair in m_Ready)
            {
                var found = false;
                for (var i = 0; i < m_Desired.Count; i++)
                {
                    if (m_Desired[i].clientId == pair.Key)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    if (stale == null)
                    {
                        stale = new List<ulong>();
                    }
                    stale.Add(pair.Key);
                }
            }

            if (stale != null)
            {
                for (var i = 0; i < stale.Count; i++)
                {
                    m_Ready.Remove(stale[i]);
                }
            }
        }

        private void OnSessionAdded(PlayerSession session)
        {
            // A client that connects while the arena is loading waits for the next match instead
            // of showing up in the lobby list.
            if (m_LoadingArena && session.State == SessionState.Lobby)
            {
                session.State = SessionState.Spectating;
                session.ResetTeam();
            }

            RebuildPlayers();
        }

        private void OnSessionRemoved(PlayerSession session)
        {
            m_Ready.Remove(session.ClientId);
            RebuildPlayers();
        }

        /// <summary>A reconnect re-keys the ready flag onto the continued session.</summary>
        private void OnSessionReconnected(PlayerSession session, ulong oldClientId)
        {
            // Ready flags are keyed by client id, so a reconnect with a new id would otherwise
            // lose the flag and leave a stale entry.
            if (m_Ready.TryGetValue(oldClientId, out var ready))
            {
                m_Ready.Remove(oldClientId);
                m_Ready[session.ClientId] = ready;
            }

            RebuildPlayers();
        }

        /// <summary>
        /// Installed as the bootstrap's in-progress callback while the arena loads; it always
        /// reports true.
        /// </summary>
        private static bool MatchStarting()
        {
            return true;
        }

        /// <summary>Connects the staging room to the allocated server and the lobby's sessions.</summary>
        private sealed class AllocatedStagingHost : IStagingHost
        {
            private readonly LobbyManager m_Lobby;
            private readonly AllocatedServer m_Server;
            private readonly HashSet<Guid> m_Playing = new HashSet<Guid>();
            private readonly HashSet<Guid> m_PlayingBots = new HashSet<Guid>();
            private readonly List<PlayerSession> m_Sessions = new List<PlayerSession>();

            public AllocatedStagingHost(LobbyManager lobby, AllocatedServer server)
            {
                m_Lobby = lobby;
                m_Server = server;
            }

            public double ReadyAt => m_Server.ReadyAtServerTime;

            public bool EventsDelivered => m_Server.EventsDelivered;

            public void CollectConnected(IDictionary<Guid, ulong> connected)
            {
                var registry = m_Lobby.m_Registry;
                if (registry == null)
                {
                    return;
                }

                var all = registry.All;
                for (var i = 0; i < all.Count; i++)
                {
                    var session = all[i];
                    // Only connected Lobby sessions with an account id count; bots and anonymous
                    // sessions are never reported to staging as connected.
                    if (session.Connected && session.State == SessionState.Lobby && session.AccountId != Guid.Empty)
                    {
                        connected[session.AccountId] = session.ClientId;
                    }
                }
            }

            public LobbyConnectionHealth Health(ulong clientId)
            {
                var bootstrap = GameNetworkBootstrap.Instance;
                return bootstrap != null ? bootstrap.GetLobbyConnectionHealth(clientId) : LobbyConnectionHealth.Live;
            }

            public int DropStaleSessions(out int held)
            {
                held = 0;
                var bootstrap = GameNetworkBootstrap.Instance;
                return bootstrap != null ? bootstrap.DropStaleLobbySessions(out held) : 0;
            }

            public void Disconnect(ulong clientId, string reason)
            {
                m_Server.Disconnect(clientId, reason);
            }

            public void MarkDropped(Guid accountId)
            {
                m_Server.Roster.MarkDropped(accountId);
            }

            public void ReportMatchStarted(IReadOnlyList<Guid> connected, IReadOnlyList<Guid> dropped)
            {
                m_Server.ReportMatchStarted(connected, dropped);
            }

            public void ReportMatchAborted(string reason, IReadOnlyList<Guid> connected)
            {
                m_Server.ReportMatchAborted(reason, connected);
            }

            public void DisconnectAll(string reason)
            {
                m_Server.DisconnectAll(reason);
            }

            public void ExitProcess(int code)
            {
                m_Server.ExitProcess(code);
            }

            /// <summary>Start the match for the given roster players and bots only.</summary>
            public StagingStartResult StartMatch(IReadOnlyList<Guid> playing, IReadOnlyList<Guid> playingBots)
            {
                m_Playing.Clear();
                m_PlayingBots.Clear();
                for (var i = 0; i < playing.Count; i++)
                {
                    m_Playing.Add(playing[i]);
                }

                for (var i = 0; i < playingBots.Count; i++)
                {
                    m_PlayingBots.Add(playingBots[i]);
                }

                m_Sessions.Clear();
                var registry = m_Lobby.m_Registry;
                if (registry != null)
                {
                    var all = registry.All;
                    for (var i = 0; i < all.Count; i++)
                    {
                        var session = all[i];
                        // Players are matched by account id and bots by bot id; a session with an
                        // empty account id can join only as a listed bot.
                        if ((session.AccountId != Guid.Empty && m_Playing.Contains(session.AccountId))
                            || (session.IsBot && m_PlayingBots.Contains(session.BotId)))
                        {
                            m_Sessions.Add(session);
                        }
                    }
                }

                // Passing a non-null list makes StartMatch join only these sessions and skip the
                // rest of the lobby.
                var result = m_Lobby.StartMatch(m_Sessions);
                m_Sessions.Clear();
                return result;
            }
        }

        /// <summary>Whether the lobby may start the match once its countdown has run out.</summary>
        public enum RosterGate : byte
        {
            /// <summary>Enough ready players; start the match.</summary>
            Start = 0,
            /// <summary>Stale connections are being replaced; wait.</summary>
            Hold = 1,
            /// <summary>Too few ready players; cancel the countdown.</summary>
            Cancel = 2,
        }
    }
}
