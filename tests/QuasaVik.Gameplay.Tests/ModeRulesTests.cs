/*
 * Drives the Survival Games and Sky Wars rule objects directly, with no scene or network. Each
 * test begins the rules at time 0, feeds them timed ticks carrying a summary of who is alive, and
 * checks the events they raise. Run gathers the events of every tick in order. Describe flattens
 * an event to a short string so a whole sequence compares in one assertion. End picks out the
 * single match-ended event.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Modes.SkyWars;
using QuasaVik.Modes.SurvivalGames;
using QuasaVik.Modes.SurvivalGames.Config;
using QuasaVik.Modes.SurvivalGames.Rules;

namespace QuasaVik.Gameplay.Tests
{
    // The match rules each mode hands the match controller: phases, timed events and the end.
    public class ModeRulesTests
    {
        /// <summary>
        /// Ten seconds of pre-game and a 600 second match mean play starts at 10 and the time limit
        /// falls at 610 in the tests below.
        /// </summary>
        static MatchSettings Core(int teamSize = 1) =>
            new MatchSettings { preGameCountdownSeconds = 10, matchDurationSeconds = 600, teamSize = teamSize };

        static List<MatchRulesEvent> Run(IMatchRules rules, params (double now, AliveSummary alive)[] ticks)
        {
            var all = new List<MatchRulesEvent>();
            // One buffer is handed to every Tick and its contents are copied into all after each
            // call, so all keeps the events in tick order.
            var events = new List<MatchRulesEvent>();
            rules.Begin(0);
            foreach (var (now, alive) in ticks)
            {
                rules.Tick(now, alive, events);
                all.AddRange(events);
            }
            return all;
        }

        /// <summary>
        /// Single throws if no end event was raised, or more than one, so each caller also proves
        /// the match ended exactly once.
        /// </summary>
        static MatchRulesEvent End(List<MatchRulesEvent> events) => events.Single(e => e.Kind == MatchRulesEventKind.MatchEnded);

        static string Describe(MatchRulesEvent e) => e.Kind switch
        {
            MatchRulesEventKind.PhaseChanged => "phase " + (MatchPhase)e.Phase,
            MatchRulesEventKind.ModeEvent => "mode " + e.ModeCode,
            _ => "ended " + e.EndReason,
        };

        [Fact]
        public void SurvivalGamesRunsGraceRefillDeathmatchToALastPlayer()
        {
            var sg = new SurvivalGamesSettings();
            var rules = new SurvivalGamesRules(new MatchStateMachine(Core(), sg));
            var six = AliveSummary.Ffa(6);
            // Ticks at 0 and 10 cover the pre-game and its ten-second countdown; the fall from six
            // alive to three and then to one is what moves the expected sequence into the
            // deathmatch and then to its end.
            List<MatchRulesEvent> events = Run(rules, (0, six), (10, six), (40, six), (300, six), (310, six),
                (320, AliveSummary.Ffa(3)), (330, AliveSummary.Ffa(3)), (340, AliveSummary.Ffa(1)));

            Assert.Equal(new[]
            {
                "phase PreGame", "phase Grace", "phase Exploration",
                "mode " + SurvivalGamesMode.ChestRefillWarning, "mode " + SurvivalGamesMode.ChestRefill,
                "mode " + SurvivalGamesMode.DeathmatchTriggered, "phase DeathmatchCountdown", "phase Deathmatch",
                "ended LastPlayerStanding", "phase Ended",
            }, events.Select(Describe).ToArray());
            // Besides the events, the state machine behind the rules must itself be left in the
            // Ended stage.
            Assert.Equal(MatchStage.Ended, rules.State.Stage);
        }

        [Theory]
        [InlineData(1, 0, 0, 1, MatchEndReason.NoPlayersLeft)]
        [InlineData(1, 1, 1, 1, MatchEndReason.LastPlayerStanding)]
        [InlineData(2, 3, 1, 3, MatchEndReason.LastTeamStanding)]
        [InlineData(1, 5, 5, 0, MatchEndReason.NoHumansLeft)]
        public void SurvivalGamesEndsOnWhoIsLeft(int teamSize, int players, int teams, int humans, MatchEndReason reason)
        {
            var sg = new SurvivalGamesSettings { endWithoutHumans = true };
            var rules = new SurvivalGamesRules(new MatchStateMachine(Core(teamSize), sg));
            // The fourth argument counts living humans; with endWithoutHumans set, five players
            // with no human among them end as NoHumansLeft rather than playing on.
            var alive = new AliveSummary(players, teams, teamSize > 1, humans);
            // A single tick at 20, past the ten-second pre-game, is where each case is expected to
            // end.
            List<MatchRulesEvent> events = Run(rules, (20, alive));

            Assert.Equal(reason, End(events).EndReason);
        }

        [Fact]
        public void SkyWarsFightsFromTheCountdownToTheTimeLimit()
        {
            var rules = new SkyWarsRules(Core(), new SkyWarsSettings());
            var four = AliveSummary.Ffa(4);
            // 609 is still inside the 600 seconds of play that begin at 10; the tick at 611 passes
            // the limit.
            List<MatchRulesEvent> events = Run(rules, (0, four), (10, four), (609, four), (611, four));

            Assert.Equal(new[] { (byte)SkyWarsPhase.PreGame, (byte)SkyWarsPhase.Fight, (byte)SkyWarsPhase.Ended },
                events.Where(e => e.Kind == MatchRulesEventKind.PhaseChanged).Select(e => e.Phase).ToArray());
            Assert.Equal(MatchEndReason.TimeLimit, End(events).EndReason);
            // The end event carries 610, the limit itself, not 611, the time of the tick that
            // noticed it.
            Assert.Equal(610, End(events).Time);
        }

        [Theory]
        [InlineData(1, 1, 1, MatchEndReason.LastPlayerStanding)]
        [InlineData(2, 2, 1, MatchEndReason.LastTeamStanding)]
        [InlineData(1, 0, 0, MatchEndReason.NoPlayersLeft)]
        public void SkyWarsEndsWhenOneSideIsLeft(int teamSize, int players, int teams, MatchEndReason reason)
        {
            var rules = new SkyWarsRules(Core(teamSize), new SkyWarsSettings());
            // With team size 2, two players in one team end as LastTeamStanding; with team size 1,
            // a single player ends as LastPlayerStanding.
            List<MatchRulesEvent> events = Run(rules, (20, new AliveSummary(players, teams, teamSize > 1)));

            Assert.Equal(reason, End(events).EndReason);
        }
    }
}
