/*
 * Tests two things. AllocatedResults.Build joins the server's wire rows, keyed by client id, with
 * the per-account ResultInput and BotResultInput lists into a fleet results block. StagingRoom
 * waits for its roster before starting the match through IStagingHost. The Build helper fixes a
 * two-account, one-bot roster, so the winner and end-reason tests vary only the wire. The Host
 * double records every call as a string, so the staging test checks the exact order of host calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Match;
using QuasaVik.Networking;
using QuasaVik.Networking.Join;
using Wire = QuasaVik.Gameplay.Match.MatchResults;

namespace QuasaVik.Gameplay.Tests
{
    // The results block an allocated server posts, and the staging room that starts its match.
    public class AllocatedResultsTests
    {
        static readonly Guid Ann = new Guid("00000000-0000-0000-0000-00000000000a");
        static readonly Guid Ben = new Guid("00000000-0000-0000-0000-00000000000b");
        static readonly Guid Gone = new Guid("00000000-0000-0000-0000-00000000000c");
        static readonly Guid Bot = new Guid("00000000-0000-0000-0000-0000000000b0");
        static readonly DateTime Start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Every row carries survival 30 s and damage 12, which the bot assertions read back.
        /// </summary>
        static MatchResultRow Row(ulong client, int placement, int kills, int team = 0, int teamPlacement = 0) =>
            new MatchResultRow { clientId = client, placement = placement, kills = kills, team = team, teamPlacement = teamPlacement, survivalSeconds = 30f, damageDealt = 12f };

        static QuasaVik.Contracts.Fleet.MatchResults Build(Wire wire) =>
            AllocatedResults.Build(wire,
                new[] { new ResultInput(Ann, 1, 0, 40, null), new ResultInput(Ben, 2, 0, 40, null) },
                new[] { new BotResultInput(Bot, 9) },
                "survival-games", "solo", Start, Start.AddMinutes(5), Array.Empty<string>());

        [Fact]
        public void RowsJoinByClientIdAndTheServerCountersAreClampedAndFiltered()
        {
            // Rows arrive out of placement order and with bad values: negative survival, NaN
            // damage, negative kills, and a team of 5 in a match whose teamSize is 0.
            var wire = new Wire
            {
                reason = MatchEndReason.LastPlayerStanding,
                rows = new[]
                {
                    Row(9, 3, 1),
                    new MatchResultRow { clientId = 2, placement = 1, kills = 4, team = 5, survivalSeconds = -1f, damageDealt = float.NaN },
                    Row(1, 2, -3),
                },
            };
            // Each input gives an account, its client id, disconnects, average round trip and mode
            // stats. Gone has client 7, which no row carries.
            var inputs = new[]
            {
                new ResultInput(Ann, 1, -2, 40000, new Dictionary<string, long> { ["chests"] = -5, ["secret"] = 7 }, botKills: 2),
                new ResultInput(Ben, 2, 3, 55, new Dictionary<string, long> { ["chests"] = 4, ["crafts"] = 2 }, botKills: 9),
                new ResultInput(Gone, 7, 0, 0, null),
            };

            // The stat filter list repeats chests, and the end time is a minute before the start.
            var block = AllocatedResults.Build(wire, inputs, new[] { new BotResultInput(Bot, 9) },
                "survival-games", "solo", Start, Start.AddMinutes(-1), new[] { "chests", "crafts", "chests" });

            // The guest the server dropped has no row and is left out; players come in placement order.
            Assert.Equal(new[] { Ben, Ann }, block.Players.Select(p => p.AccountId));
            var ben = block.Players[0];
            var ann = block.Players[1];
            // Ben's team is cleared to 0 because this is not a team match, and his bot kills of 9
            // are cut to his 4 kills.
            Assert.Equal((1, 0, 0, 4, 4), (ben.Placement, ben.Team, ben.TeamPlacement, ben.Kills, ben.BotKills));
            // NaN damage and negative survival both come out as 0.
            Assert.Equal((0d, 0d, 3, 55), (ben.DamageDealt, ben.SurvivalSeconds, ben.Disconnects, ben.AvgRttMs));
            Assert.Equal(new Dictionary<string, long> { ["chests"] = 4, ["crafts"] = 2 }, ben.ModeStats);
            // Ann's negative kills become 0, and so do her bot kills and negative disconnects. Her
            // 40000 ms round trip is capped at 32767.
            Assert.Equal((2, 0, 0, 0, 32767), (ann.Placement, ann.Kills, ann.BotKills, ann.Disconnects, ann.AvgRttMs));
            // Only listed stat keys survive, so "secret" is dropped, and Ann's -5 chests is raised
            // to 0.
            Assert.Equal(new Dictionary<string, long> { ["chests"] = 0 }, ann.ModeStats);

            var bot = Assert.Single(block.Bots);
            // The bot is matched by its client id 9 to the row with placement 3 and one kill.
            Assert.Equal((Bot, 3, 1, 12d, 30d), (bot.BotId, bot.Placement, bot.Kills, bot.DamageDealt, bot.SurvivalSeconds));
            // hasWinner is false on this wire, so there is no winner.
            Assert.Null(block.Winner);
            Assert.Equal(("survival-games", "solo"), (block.Mode, block.Variant));
            // An end time before the start is pulled up to the start.
            Assert.Equal((Start, Start), (block.StartedAt, block.EndedAt));
        }

        // winner: a client id in free-for-all, a team number in team mode.
        [Theory]
        [InlineData(1, 2ul, 0, "account")]
        [InlineData(1, 9ul, 0, "bot")]
        [InlineData(0, 4ul, 0, "none")]
        [InlineData(2, 1ul, 2, "team")]
        [InlineData(2, 1ul, 0, "none")]
        public void TheWinnerFollowsTheMode(int teamSize, ulong winnerClient, int winnerTeam, string expected)
        {
            // Client 2 is Ben and client 9 the bot, so with teamSize 1 winnerClientId picks an
            // account or a bot. Client 4 has no row, so no winner results. In team mode,
            // winnerTeam 2 names a team and winnerTeam 0 names none.
            var wire = new Wire
            {
                hasWinner = true, winnerClientId = winnerClient, teamSize = teamSize, winnerTeam = winnerTeam,
                rows = new[] { Row(1, 2, 0, 1, 2), Row(2, 1, 0, 2, 1), Row(9, 3, 0, 1, 2) },
            };

            var block = Build(wire);

            var winner = block.Winner;
            string actual = winner == null ? "none" : winner.Team == 2 ? "team" : winner.AccountId == Ben ? "account" : winner.BotId == Bot ? "bot" : "other";
            Assert.Equal(expected, actual);
            bool teams = teamSize > 1;
            // Players come in placement order, Ben then Ann. Their team and team placement are
            // kept only when teamSize is above 1, and are zero otherwise, for the bot too.
            Assert.Equal(teams ? new[] { (2, 1), (1, 2) } : new[] { (0, 0), (0, 0) }, block.Players.Select(p => (p.Team, p.TeamPlacement)));
            Assert.Equal(teams ? 1 : 0, block.Bots[0].Team);
        }

        /// <summary>
        /// Pins each MatchEndReason to its snake_case name in the block, so a rename on either side
        /// fails the test below.
        /// </summary>
        static readonly Dictionary<MatchEndReason, string> WireNames = new Dictionary<MatchEndReason, string>
        {
            [MatchEndReason.None] = "none",
            [MatchEndReason.LastPlayerStanding] = "last_player_standing",
            [MatchEndReason.TimeLimit] = "time_limit",
            [MatchEndReason.NoPlayersLeft] = "no_players_left",
            [MatchEndReason.LastTeamStanding] = "last_team_standing",
            [MatchEndReason.NoHumansLeft] = "no_humans_left",
        };

        /// <summary>
        /// Enum.GetValues yields one test case per declared value, read at run time.
        /// </summary>
        public static IEnumerable<object[]> EndReasons => Enum.GetValues<MatchEndReason>().Select(r => new object[] { r });

        // Every reason the server has travels under its own wire name (a new reason fails here until named).
        [Theory]
        [MemberData(nameof(EndReasons))]
        public void EveryEndReasonTravelsUnderItsWireName(MatchEndReason reason)
        {
            Assert.True(WireNames.ContainsKey(reason), $"no wire name pinned for {reason}");
            Assert.Equal(WireNames[reason], Build(new Wire { reason = reason }).EndReason);
        }

        // Team 1 is whole (a human and a bot), team 2 has one of its two: DROP_INCOMPLETE_TEAMS plays
        // team 1, sends team 2's connected member back to the queue, and a failed arena load exits with 1.
        [Fact]
        public void TheRoomDropsIncompleteTeamsStartsWithTheBotsAndExitsOnALoadFailure()
        {
            // Ann is on team 1 with the bot, while Ben and Cy share team 2. Only Ann and Ben have
            // sessions.
            var roster = new[]
            {
                new RosterMember(Ann, "Ann", 1, Guid.Empty, 0),
                new RosterMember(Ben, "Ben", 2, Guid.Empty, 1),
                new RosterMember(Gone, "Cy", 2, Guid.Empty, 2),
            };
            var host = new Host();
            host.Sessions[Ann] = 11;
            host.Sessions[Ben] = 12;
            // The test expects nothing at 10 s and the drop and start at 30 s, matching the 30f
            // argument.
            var room = new StagingRoom(roster, new[] { new StagingRoom.StagingBot(Bot, 90, "Rook", 1) },
                NoShowPolicy.DropIncompleteTeams, 30f, 2, 2, 1, new MatchSettings(), host);

            room.Open();
            room.Update(10);
            Assert.Equal(StagingRoom.RoomState.Open, room.State);
            // Two sessions plus the bot make 3 connected; Cy never connects.
            Assert.Equal(3, room.ConnectedCount);

            room.Update(30);
            // At 30 s the room disconnects Ben with reason "requeued", marks him dropped, and
            // reports the start with Ann playing and Ben dropped. It then asks the host to start
            // Ann with the bot. StartMatch answers LoadFailed, so every client is sent back with
            // "requeued" and the room moves to Exiting.
            Assert.Equal(new[] { "disconnect 12 requeued", "dropped " + Ben, "started " + Ann + " / " + Ben, "start " + Ann + " + " + Bot, "all requeued" }, host.Calls);
            Assert.Equal(StagingRoom.RoomState.Exiting, room.State);

            room.Update(39.9);
            Assert.Null(host.ExitCode);
            // The exit comes at 40 s, ten seconds after the failed start, with code 1; at 39.9 it
            // has not yet happened.
            room.Update(40);
            Assert.Equal(1, host.ExitCode);
        }

        /// <summary>
        /// Host double with a fixed ready time of 0, every client Live, and no stale sessions.
        /// StartMatch always answers LoadFailed.
        /// </summary>
        sealed class Host : IStagingHost
        {
            public readonly Dictionary<Guid, ulong> Sessions = new Dictionary<Guid, ulong>();
            public readonly List<string> Calls = new List<string>();
            public int? ExitCode;

            public double ReadyAt => 0d;
            public bool EventsDelivered => false;
            public void CollectConnected(IDictionary<Guid, ulong> connected)
            {
                // Copies the test's sessions into the room's map, overwriting any same key.
                foreach (var pair in Sessions) connected[pair.Key] = pair.Value;
            }
            public LobbyConnectionHealth Health(ulong clientId) => LobbyConnectionHealth.Live;
            public int DropStaleSessions(out int held)
            {
                held = 0;
                return 0;
            }
            public void Disconnect(ulong clientId, string reason) => Calls.Add($"disconnect {clientId} {reason}");
            public void MarkDropped(Guid accountId) => Calls.Add($"dropped {accountId}");
            public void ReportMatchStarted(IReadOnlyList<Guid> connected, IReadOnlyList<Guid> dropped) =>
                Calls.Add($"started {string.Join(",", connected)} / {string.Join(",", dropped)}");
            public void ReportMatchAborted(string reason, IReadOnlyList<Guid> connected) => Calls.Add($"aborted {reason}");
            public StagingStartResult StartMatch(IReadOnlyList<Guid> playingAccounts, IReadOnlyList<Guid> playingBots)
            {
                Calls.Add($"start {string.Join(",", playingAccounts)} + {string.Join(",", playingBots)}");
                return StagingStartResult.LoadFailed;
            }
            public void DisconnectAll(string reason) => Calls.Add($"all {reason}");
            public void ExitProcess(int code) => ExitCode = code;
        }
    }
}
