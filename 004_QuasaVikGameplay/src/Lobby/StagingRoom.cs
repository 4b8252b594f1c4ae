/*
 * Holds a pre-match wait window. Each Update refreshes a per-slot view from the host's connected
 * sessions and their health, passes it to StagingRules.Evaluate and acts on the verdict. Human
 * roster members take the first slots and bots follow them, so one index space serves the members,
 * client ids, entries, names and health arrays. When everyone is in, a countdown gates the start,
 * and the start is held while a session is suspect or replacing. Starting or aborting reports to
 * the host, and an abort or a load failure moves the room into a timed exit that ends with the
 * host's ExitProcess.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Common;
using QuasaVik.Networking;
using QuasaVik.Networking.Join;
using Unity.Collections;

namespace QuasaVik.Gameplay.Lobby
{
    // The pre-match staging room: a bounded wait window that collects the
    // roster, resolves it into playing and dropped members when it closes,
    // runs the pre-match countdown and starts the match.
    internal sealed class StagingRoom
    {
        /// <summary>
        /// Upper bound on the exit wait: BeginExit sets m_ExitAt to now plus this value.
        /// </summary>
        public const double ExitDelaySeconds = 10d;
        /// <summary>
        /// Minimum time after BeginExit before delivered events are allowed to trigger the exit.
        /// </summary>
        public const double MinExitDelaySeconds = 1d;

        internal const string LogCategory = "Staging";
        const string LobbyLogCategory = "Lobby";

        readonly IReadOnlyList<RosterMember> m_Roster; // immutable after construction
        readonly IReadOnlyList<StagingBot> m_Bots;
        /// <summary>
        /// Roster count plus bot count; slots at index m_Roster.Count and above are bots.
        /// </summary>
        readonly int m_Total;

        readonly IStagingHost m_Host;
        readonly StagingInput m_Input;
        readonly StagingMember[] m_Members;  // evaluator view (connected + team)
        /// <summary>
        /// ulong.MaxValue marks a slot with no available session, and Start checks it to skip the
        /// disconnect call.
        /// </summary>
        readonly ulong[] m_ClientIds;        // transport id, or ulong.MaxValue
        readonly LobbyPlayerEntry[] m_Entries; // published snapshot, per roster slot
        readonly FixedString32Bytes[] m_Names;
        /// <summary>
        /// Not cleared when a session disappears, so a member who was Stale or Replacing and later
        /// returns with a healthy session is logged as back.
        /// </summary>
        readonly LobbyConnectionHealth[] m_Health;      // last applied, per slot
        /// <summary>
        /// True once TrackHealth has seen a session for the slot.
        /// </summary>
        readonly bool[] m_Present;                      // a session has been seen

        readonly Dictionary<Guid, ulong> m_Connected = new Dictionary<Guid, ulong>(); // scratch

        readonly LobbyCountdown m_Countdown;

        /// <summary>
        /// NaN until the first Update that reaches Evaluate; while a start is held, evaluation is
        /// skipped and the last value stays.
        /// </summary>
        public double Deadline { get; private set; } = double.NaN;

        /// <summary>
        /// Infinite until BeginExit sets them, and read only in the Exiting state.
        /// </summary>
        double m_ExitAt = double.PositiveInfinity;
        double m_ExitStart = double.PositiveInfinity;
        int m_ExitCode;
        int m_SuspectConnected; // connected members in Suspect health: holds the start
        int m_Replacing;        // Replacing specifically: holds and is logged

        /// <summary>
        /// Set when a start was due but held. While it is set, Update returns before evaluating as
        /// long as any member is suspect or replacing, and an AllConnected verdict retries the
        /// start without waiting for the countdown.
        /// </summary>
        bool m_StartPending;

        public StagingRoom(
            IReadOnlyList<RosterMember> roster,
            NoShowPolicy policy,
            float joinDeadlineSeconds,
            int minPlayers,
            int teamSize,
            int minTeams,
            MatchSettings settings,
            IStagingHost host)
            : this(roster, Array.Empty<StagingBot>(), policy, joinDeadlineSeconds, minPlayers, teamSize, minTeams, settings, host)
        {
        }

        /// <summary>
        /// Bots start as available and carry their own client id and a connected entry. Humans
        /// start unavailable with ulong.MaxValue until Refresh finds their session.
        /// </summary>
        public StagingRoom(
            IReadOnlyList<RosterMember> roster,
            IReadOnlyList<StagingBot> bots,
            NoShowPolicy policy,
            float joinDeadlineSeconds,
            int minPlayers,
            int teamSize,
            int minTeams,
            MatchSettings settings,
            IStagingHost host)
        {
            m_Roster = roster ?? throw new ArgumentNullException(nameof(roster));
            m_Bots = bots ?? throw new ArgumentNullException(nameof(bots));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            int total = roster.Count + bots.Count;
            m_Total = total;
            m_Members = new StagingMember[total];
            m_ClientIds = new ulong[total];
            m_Entries = new LobbyPlayerEntry[total];
            m_Names = new FixedString32Bytes[total];
            m_Health = new LobbyConnectionHealth[total];
            m_Present = new bool[total];

            for (int i = 0; i < total; i++)
            {
                bool isBot = i >= roster.Count;
                // Index into bots for bot slots; for human slots it is negative and unused.
                int rosterIndex = i - roster.Count;
                string name = isBot ? bots[rosterIndex].Name : roster[i].Name;
                int team = isBot ? bots[rosterIndex].Team : roster[i].Team;
                ulong clientId = isBot ? bots[rosterIndex].ClientId : ulong.MaxValue;

                m_Names[i] = FixedStrings.To32(name);
                m_ClientIds[i] = clientId;
                m_Members[i] = new StagingMember(team, isBot, isBot);
                m_Entries[i] = new LobbyPlayerEntry(clientId, m_Names[i], false, isBot, isBot);
            }

            m_Input = new StagingInput
            {
                Roster = m_Members,
                ReadyAt = double.NaN,
                JoinDeadlineSeconds = joinDeadlineSeconds,
                MinPlayers = minPlayers,
                TeamSize = teamSize,
                MinTeams = minTeams,
                Policy = policy,
            };

            // The countdown treats the whole room as one group.
            var timing = settings.Clone();
            // Update always passes total as both the connected and the ready count, so these
            // settings describe the whole room rather than teams. Math.Max keeps maxPlayers at 1
            // or more when both roster and bots are empty.
            timing.teamSize = 1;
            timing.maxPlayers = Math.Max(1, total);
            timing.minPlayersToStart = 1;
            m_Countdown = new LobbyCountdown(timing);
        }

        internal enum RoomState : byte
        {
            Open,
            Started,
            Exiting,
            Exited,
        }

        /// <summary>
        /// A bot placed after the roster: BotId goes to StartMatch, ClientId fills its entry, and
        /// Team fills its staging member.
        /// </summary>
        internal readonly struct StagingBot
        {
            public StagingBot(Guid botId, ulong clientId, string name, int team)
            {
                BotId = botId;
                ClientId = clientId;
                Name = name;
                Team = team;
            }

            public Guid BotId { get; }
            public ulong ClientId { get; }
            public string Name { get; }
            public int Team { get; }
        }

        public RoomState State { get; private set; } = RoomState.Open;

        // The published room, one entry per roster slot, updated by Refresh.
        public IReadOnlyList<LobbyPlayerEntry> Entries => m_Entries;

        public int ConnectedCount { get; private set; }

        public bool IsStartHeld => m_StartPending;

        public bool IsCounting => m_Countdown.IsCounting;

        public double CountdownEndTime => m_Countdown.EndTime;

        /// <summary>
        /// In Open this reports Countdown while counting and LogCategory's value otherwise; Started
        /// reads as Countdown, and both Exiting and Exited read as Exiting.
        /// </summary>
        public string PhaseName
        {
            get
            {
                switch (State)
                {
                    case RoomState.Open:
                        return m_Countdown.IsCounting ? "Countdown" : LogCategory;
                    case RoomState.Started:
                        return "Countdown";
                    default:
                        return "Exiting";
                }
            }
        }

        /// <summary>
        /// Logs the room settings and runs one Refresh, so Entries reflect current sessions before
        /// the first Update.
        /// </summary>
        public void Open()
        {
            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture, "Open roster={0} deadline={1:0.#}s policy={2}",
                m_Total, m_Input.JoinDeadlineSeconds, NoShowPolicyNames.ToName(m_Input.Policy)));
            Refresh();
        }

        /// <summary>
        /// Rebuilds every slot from the host's current sessions and returns true when any published
        /// entry changed. It also sets ConnectedCount and the suspect and replacing counts that
        /// hold a start. Once the room has left Open it does nothing and returns false.
        /// </summary>
        public bool Refresh()
        {
            if (State != RoomState.Open) return false;

            // The host refills the map, keyed by account id, on every call.
            m_Connected.Clear();
            m_Host.CollectConnected(m_Connected);

            bool changed = false;
            int connectedCount = 0;
            int suspect = 0;
            int replacing = 0;

            for (int i = 0; i < m_Total; i++)
            {
                bool isBot = i >= m_Roster.Count;
                int rosterIndex = i - m_Roster.Count;
                ulong clientId = ulong.MaxValue;
                // Bots count as connected without a session; the short-circuit keeps bot slots
                // from indexing m_Roster.
                bool connected = isBot || m_Connected.TryGetValue(m_Roster[i].AccountId, out clientId);
                bool slotAvailable = connected;

                if (isBot)
                {
                    clientId = m_Bots[rosterIndex].ClientId;
                }
                else if (connected)
                {
                    LobbyConnectionHealth health = m_Host.Health(clientId);
                    // Reached only for humans with a session, so TrackHealth's roster name lookup
                    // stays in range.
                    TrackHealth(i, health);
                    // Only Live and Suspect sessions fill a slot; Stale and Replacing leave it
                    // empty even though a session exists.
                    slotAvailable = health == LobbyConnectionHealth.Live
                        || health == LobbyConnectionHealth.Suspect;
                    if (health == LobbyConnectionHealth.Suspect) suspect++;
                    else if (health == LobbyConnectionHealth.Replacing) replacing++;
                }
                else
                {
                    // No session on this pass, so the next Stale or Replacing health is logged as
                    // new.
                    m_Present[i] = false;
                }

                // Evaluator view: a member counts only while its session is
                // available.
                if (!slotAvailable) clientId = ulong.MaxValue;
                else connectedCount++;

                m_ClientIds[i] = clientId;
                int team = isBot ? m_Bots[rosterIndex].Team : m_Roster[i].Team;
                m_Members[i] = new StagingMember(team, slotAvailable, isBot);

                // Ready is always published as false. A slot is overwritten only when it differs,
                // so the return value reports real changes.
                var snapshot = new LobbyPlayerEntry(clientId, m_Names[i], false, slotAvailable, isBot);
                if (!m_Entries[i].Equals(snapshot))
                {
                    m_Entries[i] = snapshot;
                    changed = true;
                }
            }

            ConnectedCount = connectedCount;
            m_SuspectConnected = suspect;
            m_Replacing = replacing;
            return changed;
        }

        /// <summary>
        /// Logs each health transition once. Entering Stale or Replacing is logged when the
        /// previous health differs or no session was seen before, and any other health that follows
        /// Stale or Replacing logs the member as back. The health is always stored and the slot
        /// marked present.
        /// </summary>
        void TrackHealth(int index, LobbyConnectionHealth health)
        {
            LobbyConnectionHealth previous = m_Health[index];
            bool hadSession = m_Present[index];
            bool wasDegraded = previous == LobbyConnectionHealth.Stale
                || previous == LobbyConnectionHealth.Replacing;

            switch (health)
            {
                case LobbyConnectionHealth.Stale:
                    if (!hadSession || previous != LobbyConnectionHealth.Stale)
                    {
                        GqLog.Info(LogCategory, $"Member stale name={m_Roster[index].Name}");
                    }
                    break;

                case LobbyConnectionHealth.Replacing:
                    if (!hadSession || previous != LobbyConnectionHealth.Replacing)
                    {
                        GqLog.Info(LogCategory, $"Member replacing name={m_Roster[index].Name}");
                    }
                    break;

                default:
                    if (wasDegraded)
                    {
                        GqLog.Info(LogCategory, $"Member back name={m_Roster[index].Name}");
                    }
                    break;
            }

            m_Health[index] = health;
            m_Present[index] = true;
        }

        /// <summary>
        /// Drives the room once per tick with the caller's clock. In Exiting it only waits to exit,
        /// in Started or Exited it does nothing, and in Open it refreshes, evaluates and acts on
        /// the verdict.
        /// </summary>
        public void Update(double now)
        {
            if (State == RoomState.Exiting)
            {
                // Exit once events are delivered, but not before the minimum
                // delay, and at the latest when the exit deadline passes.
                bool waitLimit = now >= m_ExitAt;
                // && binds tighter than ||, so the timeout alone is enough, while delivery counts
                // only after the minimum delay. For example, with the exit begun at 100, delivery
                // known at 100.4 exits on the first tick at or after 101, and with no delivery the
                // room exits at 110.
                if (waitLimit || now >= m_ExitStart + MinExitDelaySeconds && m_Host.EventsDelivered)
                {
                    State = RoomState.Exited;
                    GqLog.Info(LogCategory, string.Format(
                        CultureInfo.InvariantCulture, "Exit events={0} after={1:F1}s code={2}",
                        waitLimit ? "timeout" : "delivered", now - m_ExitStart, m_ExitCode));
                    m_Host.ExitProcess(m_ExitCode);
                }
                return;
            }

            if (State != RoomState.Open) return;

            // Refresh runs first so the hold check and the evaluation both see this tick's
            // sessions.
            Refresh();

            // A held start waits while any member is still suspect or replacing.
            if (m_StartPending && IsHoldingMember()) return;

            // The evaluator reads the same m_Members array that Refresh just rewrote, through
            // m_Input.Roster.
            m_Input.Now = now;
            m_Input.ReadyAt = m_Host.ReadyAt;

            StagingDecision decision = StagingRules.Evaluate(m_Input);
            Deadline = decision.Deadline;

            if (decision.Verdict == StagingVerdict.AllConnected)
            {
                int total = m_Total;
                bool wasCounting = m_Countdown.IsCounting;
                // Passing total for both counts makes every slot read as connected and ready to
                // the countdown.
                bool elapsed = m_Countdown.Update(now, connectedCount: total, readyCount: total);

                if (!wasCounting && m_Countdown.IsCounting)
                {
                    GqLog.Info(LobbyLogCategory, "Countdown started");
                }

                // With everyone in, the countdown decides when the match
                // starts; a held start is retried straight away.
                if (elapsed || m_StartPending)
                {
                    // Everyone plays and no one is dropped. A pending start reaches this call as
                    // soon as the hold clears, even in the middle of a countdown.
                    TryStart(AllIndices(), Array.Empty<int>(), now);
                }
                return;
            }

            // Cancellation is logged only when a countdown was running or had completed.
            if (m_Countdown.IsCounting || m_Countdown.IsCompleted)
            {
                GqLog.Info(LobbyLogCategory, "Countdown cancelled");
            }
            // Any verdict other than AllConnected resets the countdown, so a brief dip restarts it from
            // the beginning.
            m_Countdown.Reset();

            // Start uses the evaluator's own playing and dropped slot lists, and Abort reports the
            // human accounts still available after this tick's Refresh. Any other verdict keeps
            // waiting, and both Abort and waiting release a pending hold.
            switch (decision.Verdict)
            {
                case StagingVerdict.Start:
                    TryStart(decision.Playing, decision.Dropped, now);
                    break;
                case StagingVerdict.Abort:
                    ReleasePending();
                    Abort(decision.AbortReason, ConnectedAccounts(), now);
                    break;
                default:
                    ReleasePending();
                    break;
            }
        }

        /// <summary>
        /// Both counts come from the latest Refresh.
        /// </summary>
        bool IsHoldingMember() => m_SuspectConnected > 0 || m_Replacing > 0;

        // Drops stale sessions before starting and holds the start while any
        // member is still suspect or replacing.
        void TryStart(IReadOnlyList<int> playing, IReadOnlyList<int> dropped, double now)
        {
            // held starts from the counts of the last Refresh. Only when those are clear does the
            // host drop stale sessions and report how many of the remaining sessions are still
            // suspect.
            int dropCount = 0;
            int stillSuspect = 0;
            bool held = IsHoldingMember();
            if (!held)
            {
                dropCount = m_Host.DropStaleSessions(out stillSuspect);
                held = stillSuspect > 0;
            }
            // The hold is logged once; m_StartPending makes Update retry on later ticks.
            if (held)
            {
                if (!m_StartPending)
                {
                    m_StartPending = true;
                    GqLog.Info(LogCategory, string.Format(
                        CultureInfo.InvariantCulture, "Start held suspect={0} replacing={1}",
                        m_SuspectConnected, Math.Max(m_Replacing, stillSuspect)));
                }
                return;
            }

            // If dropping stale sessions changed the available head-count, nothing starts this
            // tick, m_StartPending stays as it was, and Update evaluates again on the next tick.
            if (dropCount > 0)
            {
                int before = ConnectedCount;
                Refresh();
                if (ConnectedCount != before)
                {
                    // Recounting changes the inputs to the decision: the
                    // countdown is cancelled rather than letting the decision
                    // stand on a stale head-count.
                    if (m_Countdown.IsCompleted || m_Countdown.IsCounting)
                    {
                        m_Countdown.Reset();
                        GqLog.Info(LobbyLogCategory, "Countdown cancelled");
                    }
                    return;
                }
            }

            ReleasePending();
            Start(playing, dropped, now);
        }

        // The condition that held the start cleared, so the hold releases.
        void ReleasePending()
        {
            if (!m_StartPending) return;

            m_StartPending = false;
            GqLog.Info(LogCategory, "Start hold released");
        }

        /// <summary>
        /// Moves to Started before calling the host, so later Update and Refresh calls return
        /// early. Dropped humans are disconnected when they hold a client id and are then marked
        /// dropped, while bot slots are skipped. Playing slots split into human accounts and bot
        /// ids by their position relative to the roster.
        /// </summary>
        void Start(IReadOnlyList<int> playing, IReadOnlyList<int> dropped, double now)
        {
            State = RoomState.Started;

            var droppedAccounts = new List<Guid>(dropped.Count);
            for (int i = 0; i < dropped.Count; i++)
            {
                int slot = dropped[i];
                if (slot >= m_Roster.Count) continue; // bots are never dropped
                Guid accountId = m_Roster[slot].AccountId;
                droppedAccounts.Add(accountId);

                if (m_ClientIds[slot] != ulong.MaxValue)
                {
                    m_Host.Disconnect(m_ClientIds[slot], "requeued");
                }
                m_Host.MarkDropped(accountId);
            }

            var playingAccounts = new List<Guid>(playing.Count);
            var playingBots = new List<Guid>(m_Bots.Count);
            for (int i = 0; i < playing.Count; i++)
            {
                int slot = playing[i];
                if (slot < m_Roster.Count) playingAccounts.Add(m_Roster[slot].AccountId);
                else playingBots.Add(m_Bots[slot - m_Roster.Count].BotId);
            }
            // The start is reported before StartMatch runs, so an InvalidRoster or LoadFailed
            // result follows a start that was already reported.
            m_Host.ReportMatchStarted(playingAccounts, droppedAccounts);

            // The bot form of the message is used whenever the room has any bots, even if none of
            // them play.
            GqLog.Info(LogCategory, playingBots.Count > 0 || m_Bots.Count > 0
                ? string.Format(
                    CultureInfo.InvariantCulture, "Start connected={0} bots={1} dropped={2}", playingAccounts.Count, playingBots.Count, droppedAccounts.Count)
                : string.Format(
                    CultureInfo.InvariantCulture, "Start connected={0} dropped={1}", playingAccounts.Count, droppedAccounts.Count));

            // InvalidRoster aborts with the playing accounts and exit code 0, and LoadFailed exits
            // with code 1; any other result leaves the room in Started.
            switch (m_Host.StartMatch(playingAccounts, playingBots))
            {
                case StagingStartResult.InvalidRoster:
                    Abort("invalid_roster", playingAccounts, now);
                    break;

                case StagingStartResult.LoadFailed:
                    GqLog.Error(LogCategory, "The arena could not be loaded; exiting.");
                    BeginExit(1, now);
                    break;
            }
        }

        /// <summary>
        /// Reports the abort with the given accounts and starts an exit with code 0.
        /// </summary>
        void Abort(string reason, IReadOnlyList<Guid> connected, double now)
        {
            m_Host.ReportMatchAborted(reason, connected);

            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture, "Abort reason={0} connected={1}", reason, connected.Count));
            BeginExit(0, now);
        }

        /// <summary>
        /// Sets the exit window that Update checks: the exit comes no earlier than
        /// MinExitDelaySeconds after now once events are delivered, and no later than
        /// ExitDelaySeconds after now. All sessions are disconnected immediately.
        /// </summary>
        void BeginExit(int code, double now)
        {
            State = RoomState.Exiting;
            m_Countdown.Reset(); // a cancelled room must not also carry a pending countdown
            m_ExitCode = code;
            m_ExitStart = now;
            m_ExitAt = now + ExitDelaySeconds;
            m_Host.DisconnectAll("requeued");
        }

        // Authoritative at the moment of the decision: this is what gets told.
        Guid[] ConnectedAccounts()
        {
            // Only human slots are included. Connected here is the availability set by the last
            // Refresh, so Stale and Replacing sessions are left out.
            var connected = new List<Guid>(m_Roster.Count);
            for (int i = 0; i < m_Roster.Count; i++)
            {
                if (m_Members[i].Connected) connected.Add(m_Roster[i].AccountId);
            }
            return connected.ToArray();
        }

        /// <summary>
        /// Every slot, bots included, in order from 0 to m_Total - 1.
        /// </summary>
        int[] AllIndices()
        {
            var indices = new int[m_Total];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            return indices;
        }
    }
}
