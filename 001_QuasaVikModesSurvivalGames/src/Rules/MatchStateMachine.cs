/*
 * Drives one Survival Games match through PreGame, Grace, Exploration, DeathmatchCountdown,
 * Deathmatch and Ended using a clock supplied by the caller, so it keeps no timers of its own.
 * Begin fixes every scheduled time from the start instant. Each Tick then passes in the current
 * time and the alive counts, and Step runs repeatedly until it reports no further change. A single
 * late Tick therefore replays every transition it skipped and stamps each one with its scheduled
 * time rather than the tick time. Chest refill warnings, refills, the deathmatch trigger and the
 * match end are reported as MatchEvent values appended to the caller's list, which Tick clears
 * first.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Modes.SurvivalGames.Config;

namespace QuasaVik.Modes.SurvivalGames.Rules
{
    /// <summary>
    /// Immutable record of one state change. Time is the scheduled instant the change belongs to,
    /// which can be earlier than the Tick that reported it.
    /// </summary>
    public readonly struct MatchEvent
    {
        public readonly MatchEventType Type;
        public readonly MatchPhase Phase;
        public readonly MatchEndReason EndReason;
        public readonly DeathmatchTrigger Trigger;
        public readonly double Time;

        public MatchEvent(
            MatchEventType type,
            MatchPhase phase,
            MatchEndReason endReason,
            DeathmatchTrigger trigger,
            double time)
        {
            Type = type;
            Phase = phase;
            EndReason = endReason;
            Trigger = trigger;
            Time = time;
        }
    }

    public sealed class MatchStateMachine
    {
        /// <summary>
        /// Upper bound on Step calls per Tick. Each transition or refill event uses one step, and a
        /// whole match produces well under ten, so the cap only bounds the loop.
        /// </summary>
        const int MaxStepsPerTick = 64;

        readonly MatchSettings _settings;
        readonly SurvivalGamesSettings _sg;

        /// <summary>
        /// Begin has no event list, so it sets this flag and the next Tick delivers the PreGame
        /// PhaseChanged event.
        /// </summary>
        bool _beginEventPending;
        /// <summary>
        /// Set when the unit count reaches the deathmatch threshold during Grace. Exploration then
        /// triggers the deathmatch at its own start time instead of waiting.
        /// </summary>
        bool _countTriggerLatched;
        /// <summary>
        /// Instant at which the time limit forces the deathmatch: the hard cap minus the reserved
        /// deathmatch length. It stays infinite until Begin.
        /// </summary>
        double _deathmatchTimeTriggerTime = double.PositiveInfinity;
        /// <summary>
        /// End of the deathmatch, fixed by TriggerDeathmatch and used as the Deathmatch phase end.
        /// </summary>
        double _deathmatchEndTime = double.PositiveInfinity;

        /// <summary>
        /// Throws on null settings, then keeps the results of Clone and validates the mode settings
        /// against the already validated core settings. Every scheduled time stays infinite until
        /// Begin.
        /// </summary>
        public MatchStateMachine(MatchSettings core, SurvivalGamesSettings sg)
        {
            if (core == null)
            {
                throw new ArgumentNullException(nameof(core));
            }

            if (sg == null)
            {
                throw new ArgumentNullException(nameof(sg));
            }

            _settings = core.Clone();
            _settings.Validate();
            _sg = sg.Clone();
            _sg.Validate(_settings);

            Phase = MatchPhase.None;
            PhaseStartTime = 0;
            PhaseEndTime = double.PositiveInfinity;
            MatchStartTime = double.PositiveInfinity;
            MatchEndTime = double.PositiveInfinity;
            HardCapTime = double.PositiveInfinity;
            RefillTime = double.PositiveInfinity;
            RefillWarningTime = double.PositiveInfinity;
            DeathmatchTriggeredAt = double.PositiveInfinity;
            EndedAt = double.PositiveInfinity;
        }

        public MatchSettings Settings => _settings;

        public SurvivalGamesSettings ModeSettings => _sg;

        public MatchPhase Phase { get; private set; }

        public double PhaseStartTime { get; private set; }

        public double PhaseEndTime { get; private set; }

        public double MatchStartTime { get; private set; }

        public double MatchEndTime { get; private set; }

        public double HardCapTime { get; private set; }

        public double RefillTime { get; private set; }

        public double RefillWarningTime { get; private set; }

        public bool RefillWarningDone { get; private set; }

        public bool RefillDone { get; private set; }

        public DeathmatchTrigger DeathmatchTrigger { get; private set; }

        public double DeathmatchTriggeredAt { get; private set; }

        public MatchEndReason EndReason { get; private set; }

        public double EndedAt { get; private set; }

        public bool PvpEnabled => Phase == MatchPhase.Exploration || Phase == MatchPhase.Deathmatch;

        public bool MovementFrozen => Phase == MatchPhase.PreGame || Phase == MatchPhase.DeathmatchCountdown;

        /// <summary>
        /// Every phase whose value lies from PreGame through Deathmatch counts as running, while
        /// None and Ended do not.
        /// </summary>
        public bool IsRunning => Phase >= MatchPhase.PreGame && Phase <= MatchPhase.Deathmatch;

        /// <summary>
        /// Starts the schedule once; later calls are ignored, including calls after the match has
        /// ended. Example, begun at 0 with a 10 s pregame, a 600 s match, refill fraction 0.5, a 30
        /// s warning and 120 s reserved: start 10, hard cap 610, refill 310, warning 280,
        /// time-limit deathmatch at 490.
        /// </summary>
        public void Begin(double now)
        {
            RequireFinite(now);
            if (Phase != MatchPhase.None)
            {
                return;
            }

            double normalLength = _settings.matchDurationSeconds;
            MatchStartTime = now + _settings.preGameCountdownSeconds;
            HardCapTime = MatchStartTime + normalLength;
            MatchEndTime = HardCapTime;
            RefillTime = MatchStartTime + normalLength * _sg.chestRefillAtFraction;
            // Clamped so that a warning longer than the time before the refill is never scheduled
            // before the match starts.
            RefillWarningTime = Math.Max(MatchStartTime, RefillTime - _sg.chestRefillWarningSeconds);
            _deathmatchTimeTriggerTime = HardCapTime - _sg.deathmatchReservedSeconds;
            Phase = MatchPhase.PreGame;
            PhaseStartTime = now;
            PhaseEndTime = MatchStartTime;
            _beginEventPending = true;
        }

        /// <summary>
        /// Wraps a plain count through AliveSummary.Ffa and forwards it to the main overload.
        /// </summary>
        public void Tick(double now, int aliveCount, List<MatchEvent> events)
        {
            Tick(now, AliveSummary.Ffa(aliveCount), events);
        }

        /// <summary>
        /// A null event list is accepted. State still advances, but nothing is reported.
        /// </summary>
        public void Tick(double now, AliveSummary alive, List<MatchEvent> events)
        {
            RequireFinite(now);
            events?.Clear();

            if (_beginEventPending)
            {
                _beginEventPending = false;
                Add(events, new MatchEvent(
                    MatchEventType.PhaseChanged,
                    MatchPhase.PreGame,
                    MatchEndReason.None,
                    DeathmatchTrigger.None,
                    PhaseStartTime));
            }

            // Team counting applies only when both the settings and the summary are in team mode.
            // In that case units counts teams; otherwise it counts players.
            bool teamMode = _settings.IsTeamMode && alive.TeamMode;
            int units = teamMode ? alive.Teams : alive.Players;
            for (int step = 0; step < MaxStepsPerTick; step++)
            {
                if (!Step(now, alive.Players, units, teamMode, alive.Humans, events))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Performs at most one transition or one refill event. Returns true only when another step
        /// may follow; ending the match or finding nothing due returns false.
        /// </summary>
        bool Step(double now, int players, int units, bool teamMode, int humans, List<MatchEvent> events)
        {
            if (!IsRunning)
            {
                return false;
            }

            // One unit left ends the match with a winner. Zero left ends it with NoPlayersLeft.
            if (players <= 0 || units <= 1)
            {
                // A single remaining unit gives LastTeamStanding or LastPlayerStanding, and these
                // checks run even in PreGame. The end time is clamped to the phase start so it
                // never comes before the current phase.
                MatchEndReason emptyReason = players <= 0 || units <= 0
                    ? MatchEndReason.NoPlayersLeft
                    : teamMode ? MatchEndReason.LastTeamStanding : MatchEndReason.LastPlayerStanding;
                End(emptyReason, Math.Max(now, PhaseStartTime), events);
                return false;
            }

            // Ends with NoHumansLeft only when the mode setting requests it and the summary
            // reports zero humans.
            if (_sg.endWithoutHumans && humans == 0)
            {
                End(MatchEndReason.NoHumansLeft, Math.Max(now, PhaseStartTime), events);
                return false;
            }

            int deathmatchThreshold = teamMode ? _sg.deathmatchTeamThreshold : _sg.deathmatchPlayerThreshold;
            switch (Phase)
            {
                case MatchPhase.PreGame:
                    if (now < PhaseEndTime)
                    {
                        return false;
                    }

                    // The next phase starts at the scheduled PhaseEndTime rather than at now, so a
                    // late tick keeps the schedule intact. Grace then lasts gracePeriodSeconds
                    // from that point.
                    EnterPhase(MatchPhase.Grace, PhaseEndTime, PhaseEndTime + _sg.gracePeriodSeconds, events);
                    return true;

                case MatchPhase.Grace:
                    // Reaching the threshold during Grace cannot trigger the deathmatch yet, so
                    // the fact is latched for Exploration.
                    if (units <= deathmatchThreshold)
                    {
                        _countTriggerLatched = true;
                    }

                    // Refill events due before Grace ends are handled here. The horizon keeps
                    // events that belong to Exploration from being stamped with the Grace phase.
                    if (TryFireRefillEvent(Math.Min(now, PhaseEndTime), events))
                    {
                        return true;
                    }

                    if (now < PhaseEndTime)
                    {
                        return false;
                    }

                    // Exploration ends at the time-limit trigger, or at once if Grace already ran
                    // past that point.
                    EnterPhase(
                        MatchPhase.Exploration,
                        PhaseEndTime,
                        Math.Max(PhaseEndTime, _deathmatchTimeTriggerTime),
                        events);
                    return true;

                case MatchPhase.Exploration:
                    // When latched, the count trigger fires at Exploration's start; otherwise it
                    // fires at now once units reach the threshold. The time trigger fires at
                    // PhaseEndTime once that is reached. Example: threshold 3, no latch, 3 players
                    // left at now 200 with PhaseEndTime 490 gives triggerTime 200.
                    double countTime = _countTriggerLatched
                        ? PhaseStartTime
                        : (units <= deathmatchThreshold ? now : double.PositiveInfinity);
                    double timeTime = PhaseEndTime <= now ? PhaseEndTime : double.PositiveInfinity;
                    double triggerTime = Math.Min(countTime, timeTime);
                    // Refill events due at or before the trigger time are emitted first, one per
                    // step. Later ones never fire, because TryFireRefillEvent refuses once a
                    // deathmatch trigger is set.
                    if (TryFireRefillEvent(Math.Min(now, triggerTime), events))
                    {
                        return true;
                    }

                    if (triggerTime > now)
                    {
                        return false;
                    }

                    DeathmatchTrigger countTrigger = teamMode
                        ? DeathmatchTrigger.TeamCount
                        : DeathmatchTrigger.PlayerCount;
                    // Ties go to the count trigger.
                    TriggerDeathmatch(countTime <= timeTime ? countTrigger : DeathmatchTrigger.TimeLimit, triggerTime, events);
                    return true;

                case MatchPhase.DeathmatchCountdown:
                    if (now < PhaseEndTime)
                    {
                        return false;
                    }

                    // Deathmatch runs until the end time fixed when the deathmatch was triggered.
                    EnterPhase(MatchPhase.Deathmatch, PhaseEndTime, _deathmatchEndTime, events);
                    return true;

                case MatchPhase.Deathmatch:
                    if (now < PhaseEndTime)
                    {
                        return false;
                    }

                    // The time limit ends the match at the scheduled end, not at now.
                    End(MatchEndReason.TimeLimit, PhaseEndTime, events);
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Emits at most one event per call: the warning first, then the refill, and only for times
        /// at or before the horizon. Event times are clamped to the phase start, so an event is
        /// never stamped before its phase began.
        /// </summary>
        bool TryFireRefillEvent(double horizon, List<MatchEvent> events)
        {
            if (DeathmatchTrigger != DeathmatchTrigger.None)
            {
                return false;
            }

            if (!RefillWarningDone && RefillWarningTime <= horizon)
            {
                RefillWarningDone = true;
                Add(events, new MatchEvent(
                    MatchEventType.ChestRefillWarning,
                    Phase,
                    MatchEndReason.None,
                    DeathmatchTrigger.None,
                    Math.Max(RefillWarningTime, PhaseStartTime)));
                return true;
            }

            if (!RefillDone && RefillTime <= horizon)
            {
                RefillDone = true;
                Add(events, new MatchEvent(
                    MatchEventType.ChestRefill,
                    Phase,
                    MatchEndReason.None,
                    DeathmatchTrigger.None,
                    Math.Max(RefillTime, PhaseStartTime)));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the deathmatch end to reserved seconds after the trigger, capped by the hard cap
        /// and never before the trigger, and pulls MatchEndTime in to it. Example with hard cap
        /// 610, 120 s reserved and a 10 s countdown: triggered at 200 gives end 320 and countdown
        /// end 210; triggered by time at 490 gives end 610 and countdown end 500.
        /// </summary>
        void TriggerDeathmatch(DeathmatchTrigger trigger, double time, List<MatchEvent> events)
        {
            DeathmatchTrigger = trigger;
            DeathmatchTriggeredAt = time;
            _deathmatchEndTime = Math.Max(
                time,
                Math.Min(HardCapTime, time + _sg.deathmatchReservedSeconds));
            MatchEndTime = Math.Min(MatchEndTime, _deathmatchEndTime);
            double countdownEnd = Math.Min(time + _sg.deathmatchCountdownSeconds, _deathmatchEndTime);
            // DeathmatchTriggered is emitted before the PhaseChanged event for the countdown.
            Add(events, new MatchEvent(
                MatchEventType.DeathmatchTriggered,
                MatchPhase.DeathmatchCountdown,
                MatchEndReason.None,
                trigger,
                time));
            EnterPhase(MatchPhase.DeathmatchCountdown, time, countdownEnd, events);
        }

        /// <summary>
        /// Records the reason and time, then emits MatchEnded followed by PhaseChanged to Ended.
        /// The Ended phase never expires.
        /// </summary>
        void End(MatchEndReason reason, double time, List<MatchEvent> events)
        {
            EndReason = reason;
            EndedAt = time;
            Add(events, new MatchEvent(MatchEventType.MatchEnded, MatchPhase.Ended, reason, DeathmatchTrigger, time));
            EnterPhase(MatchPhase.Ended, time, double.PositiveInfinity, events);
        }

        /// <summary>
        /// PhaseChanged carries the current EndReason and DeathmatchTrigger, so phases after a
        /// trigger or an end report them.
        /// </summary>
        void EnterPhase(MatchPhase phase, double start, double end, List<MatchEvent> events)
        {
            Phase = phase;
            PhaseStartTime = start;
            PhaseEndTime = end;
            Add(events, new MatchEvent(
                MatchEventType.PhaseChanged,
                phase,
                EndReason,
                DeathmatchTrigger,
                start));
        }

        static void Add(List<MatchEvent> events, MatchEvent e)
        {
            events?.Add(e);
        }

        /// <summary>
        /// Rejects NaN and infinities, which would make every comparison in the schedule
        /// meaningless.
        /// </summary>
        static void RequireFinite(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now))
            {
                throw new ArgumentOutOfRangeException(nameof(now), now, "Time must be finite.");
            }
        }
    }
}
