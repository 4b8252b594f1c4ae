/*
 * Adapts the Survival Games state machine to the core match-rules interface. Begin is forwarded
 * unchanged. Each Tick runs the machine with the alive summary into a private event buffer, then
 * translates those events in order into the caller's list. State builds a fresh snapshot from the
 * machine on every read.
 */
using System;
using System.Collections.Generic;
using CoreMatchStage = QuasaVik.Core.Match.MatchStage;
using CoreMatchRulesState = QuasaVik.Core.Match.MatchRulesState;
using CoreMatchRulesEvent = QuasaVik.Core.Match.MatchRulesEvent;
using CoreAliveSummary = QuasaVik.Core.Match.AliveSummary;

namespace QuasaVik.Modes.SurvivalGames.Rules
{
    // The Survival-Games mode's <see cref="QuasaVik.Core.Match.IMatchRules"/>: drives a
    // <see cref="MatchStateMachine"/> and hands its transitions up as the pattern-free
    // <see cref="CoreMatchRulesEvent"/> vocabulary.
    public sealed class SurvivalGamesRules : QuasaVik.Core.Match.IMatchRules
    {
        readonly MatchStateMachine m_Machine;
        /// <summary>
        /// Reused buffer for the machine's own events, so Tick does not allocate a list each call;
        /// it is emptied after translation.
        /// </summary>
        readonly List<MatchEvent> m_Events = new List<MatchEvent>();

        public SurvivalGamesRules(MatchStateMachine machine)
        {
            m_Machine = machine ?? throw new ArgumentNullException(nameof(machine));
        }

        public MatchStateMachine Machine => m_Machine;

        public CoreMatchRulesState State
        {
            get
            {
                // Stage is None only before the machine's first phase; once running stops it
                // reports Ended, even if the phase never reached Ended.
                MatchPhase phase = m_Machine.Phase;
                CoreMatchStage stage =
                    phase == MatchPhase.None ? CoreMatchStage.None :
                    m_Machine.IsRunning ? CoreMatchStage.Running : CoreMatchStage.Ended;
                return new CoreMatchRulesState
                {
                    Stage = stage,
                    Phase = (byte)phase,
                    PhaseEndTime = m_Machine.PhaseEndTime,
                    MatchEndTime = m_Machine.MatchEndTime,
                    PvpEnabled = m_Machine.PvpEnabled,
                    MovementFrozen = m_Machine.MovementFrozen,
                    // Survival ticks from the grace period through the deathmatch.
                    SurvivalTicking = phase >= MatchPhase.Grace && phase <= MatchPhase.Deathmatch,
                    EndReason = m_Machine.EndReason,
                };
            }
        }

        // Shares the state machine's clock.
        public double MatchStartTime => m_Machine.MatchStartTime;

        public void Begin(double now)
        {
            m_Machine.Begin(now);
        }

        public void Tick(double now, CoreAliveSummary alive, List<CoreMatchRulesEvent> events)
        {
            // The caller's list is cleared first, so it holds only this tick's events and must be
            // consumed before the next Tick.
            events.Clear();
            m_Machine.Tick(now, alive, m_Events);
            for (int i = 0; i < m_Events.Count; i++)
            {
                MatchEvent mode = m_Events[i];
                // Event types missing from this switch are dropped. Chest events carry a 0
                // payload, and the deathmatch event carries its trigger as a byte.
                switch (mode.Type)
                {
                    case MatchEventType.PhaseChanged:
                        events.Add(CoreMatchRulesEvent.PhaseChange((byte)mode.Phase, mode.Time));
                        break;
                    case MatchEventType.ChestRefillWarning:
                        events.Add(CoreMatchRulesEvent.Mode(SurvivalGamesMode.ChestRefillWarning, 0, mode.Time));
                        break;
                    case MatchEventType.ChestRefill:
                        events.Add(CoreMatchRulesEvent.Mode(SurvivalGamesMode.ChestRefill, 0, mode.Time));
                        break;
                    case MatchEventType.DeathmatchTriggered:
                        events.Add(CoreMatchRulesEvent.Mode(SurvivalGamesMode.DeathmatchTriggered, (byte)mode.Trigger, mode.Time));
                        break;
                    case MatchEventType.MatchEnded:
                        events.Add(CoreMatchRulesEvent.Ended(mode.EndReason, mode.Time));
                        break;
                }
            }

            // Clearing here means the next Tick's machine output is not mixed with events already
            // translated.
            m_Events.Clear();
        }
    }
}
