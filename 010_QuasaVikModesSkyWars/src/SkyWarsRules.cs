/*
 * Server-side SkyWars match clock driven by Begin and then repeated Tick calls. Begin schedules a
 * countdown followed by a timed fight; each Tick replays every phase change due by the given time
 * into the caller's event list, and ends the match early once one unit or fewer is alive. The
 * State property turns the current phase into the flags gameplay reads, such as frozen movement
 * and PvP.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;

namespace QuasaVik.Modes.SkyWars
{
    public sealed class SkyWarsRules : IMatchRules
    {
        /// <summary>
        /// Caps the phase transitions one Tick may apply, so a single call always terminates even
        /// after a long gap.
        /// </summary>
        const int MaxStepsPerTick = 16;

        readonly MatchSettings _core;
        readonly SkyWarsSettings _settings;
        bool _beginEventPending;

        public SkyWarsRules(MatchSettings core, SkyWarsSettings settings)
        {
            if (core == null) throw new ArgumentNullException(nameof(core));
            _core = core.Clone();
            _core.Validate();
            _settings = (settings ?? new SkyWarsSettings()).Clone();
            _settings.Validate(_core);
            Phase = SkyWarsPhase.None;
            // All times start unset at positive infinity; only PhaseStartTime is then reset to
            // zero, so an early Step end before Begin would never use an infinite time.
            PhaseStartTime = PhaseEndTime = MatchStartTime = MatchEndTime = EndedAt = double.PositiveInfinity;
            PhaseStartTime = 0;
        }

        public MatchSettings Core => _core;
        public SkyWarsSettings Settings => _settings;
        public SkyWarsPhase Phase { get; private set; }
        public double PhaseStartTime { get; private set; }
        public double PhaseEndTime { get; private set; }
        public double MatchStartTime { get; private set; }
        public double MatchEndTime { get; private set; }
        public MatchEndReason EndReason { get; private set; }
        public double EndedAt { get; private set; }

        public bool IsRunning => Phase == SkyWarsPhase.PreGame || Phase == SkyWarsPhase.Fight;
        public MatchRulesState State => new MatchRulesState
        {
            Stage = Phase == SkyWarsPhase.None ? MatchStage.None
                  : IsRunning ? MatchStage.Running
                  : MatchStage.Ended,
            Phase = (byte)Phase,
            PhaseEndTime = PhaseEndTime,
            MatchEndTime = MatchEndTime,
            PvpEnabled = Phase == SkyWarsPhase.Fight,
            MovementFrozen = Phase == SkyWarsPhase.PreGame,
            SurvivalTicking = Phase == SkyWarsPhase.Fight && _settings.hungerEnabled,
            EndReason = EndReason
        };

        public void Begin(double now)
        {
            RequireFinite(now);
            // A second Begin is ignored, so the schedule is fixed by the first call.
            if (Phase != SkyWarsPhase.None) return;
            MatchStartTime = now + _core.preGameCountdownSeconds;
            MatchEndTime = MatchStartTime + _core.matchDurationSeconds;
            Phase = SkyWarsPhase.PreGame;
            PhaseStartTime = now; PhaseEndTime = MatchStartTime;
            _beginEventPending = true;
        }

        /// <summary>
        /// Worked example: Begin at 100 with a 10 s countdown and 600 s duration gives fight at 110
        /// and end at 710; a later Tick at 720 with two units alive emits Fight at 110, Ended at
        /// 710, then the Ended phase change at 710. Events carry scheduled times, not the tick
        /// time.
        /// </summary>
        public void Tick(double now, AliveSummary alive, List<MatchRulesEvent> events)
        {
            if (events == null) throw new ArgumentNullException(nameof(events));
            RequireFinite(now);
            // The list is cleared first, so it only ever holds this tick's events; the deferred
            // PreGame event from Begin is emitted on the first tick, stamped with the Begin time.
            events.Clear();
            if (_beginEventPending)
            {
                _beginEventPending = false;
                events.Add(MatchRulesEvent.PhaseChange((byte)SkyWarsPhase.PreGame, PhaseStartTime));
            }
            for (int step = 0; step < MaxStepsPerTick; step++)
                if (!Step(now, alive, events)) break;
        }

        bool Step(double now, AliveSummary alive, List<MatchRulesEvent> events)
        {
            if (!IsRunning) return false;
            // The alive check runs before any timer, even during the countdown, and the end time
            // is never earlier than the current phase start.
            if (alive.Units <= 1) { End(DecidedReason(alive), Math.Max(now, PhaseStartTime), events); return false; }
            switch (Phase)
            {
                case SkyWarsPhase.PreGame:
                    if (now < PhaseEndTime) return false;
                    EnterPhase(SkyWarsPhase.Fight, PhaseEndTime, MatchEndTime, events);
                    return true;
                case SkyWarsPhase.Fight:
                    if (now < PhaseEndTime) return false;
                    End(MatchEndReason.TimeLimit, PhaseEndTime, events);
                    return false;
                default: return false;
            }
        }

        static MatchEndReason DecidedReason(AliveSummary alive)
        {
            if (alive.Players <= 0) return MatchEndReason.NoPlayersLeft;
            return alive.TeamMode ? MatchEndReason.LastTeamStanding : MatchEndReason.LastPlayerStanding;
        }

        /// <summary>
        /// The Ended event is added before the phase change to Ended, and the ended phase never
        /// expires.
        /// </summary>
        void End(MatchEndReason reason, double time, List<MatchRulesEvent> events)
        {
            EndReason = reason; EndedAt = time;
            events.Add(MatchRulesEvent.Ended(reason, time));
            EnterPhase(SkyWarsPhase.Ended, time, double.PositiveInfinity, events);
        }

        void EnterPhase(SkyWarsPhase phase, double start, double end, List<MatchRulesEvent> events)
        {
            Phase = phase; PhaseStartTime = start; PhaseEndTime = end;
            events.Add(MatchRulesEvent.PhaseChange((byte)phase, start));
        }

        static void RequireFinite(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now))
                throw new ArgumentOutOfRangeException(nameof(now), now, "Time must be finite.");
        }
    }
}
