/*
 * Checks the match rules in memory: ranking standings into placements and a winner for
 * free-for-all and team play, applying string overrides onto MatchSettings, and resolving a mode
 * and variant from a catalog. Each test builds its own inputs and asserts on the returned values.
 * The two resolution tests share the Catalog helper, which creates fresh assets on every call, so
 * nothing carries over between cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Teams;
using UnityEngine;

namespace QuasaVik.Core.Tests
{
    public class MatchTests
    {
        [Fact]
        public void PlacementsPutSurvivorsFirstThenLatestDeaths()
        {
            // Survivors rank first by the third argument, higher first, and kills break the tie at
            // 80, which puts 6 above 3. The dead follow by latest death time. At the shared time
            // 50 the larger last argument puts 4 (3) before 5 (2). Client 1's five kills do not
            // lift it above later deaths.
            var standings = new List<PlayerStanding>
            {
                new PlayerStanding(1, "first-out", 0f, 5, false, 10.0, 1),
                new PlayerStanding(2, "weak", 20f, 0, true),
                new PlayerStanding(3, "strong", 80f, 0, true),
                new PlayerStanding(4, "last-out", 0f, 0, false, 50.0, 3),
                new PlayerStanding(5, "same-time", 0f, 0, false, 50.0, 2),
                new PlayerStanding(6, "tie-kills", 80f, 2, true),
            };

            List<PlayerStanding> ranked = WinnerResolver.RankPlacements(standings);
            Assert.Equal(new ulong[] { 6, 3, 2, 4, 5, 1 }, ranked.Select(p => p.ClientId).ToArray());
            // Resolve returns the top of the same ranking, here client 6. With no standings at all
            // it returns null rather than throwing.
            Assert.Equal(6ul, WinnerResolver.Resolve(standings).Value.ClientId);
            Assert.Null(WinnerResolver.Resolve(new PlayerStanding[0]));
        }

        [Fact]
        public void TeamWithASurvivorWinsAndMembersFollowTeamOrder()
        {
            // Team 2 wins because b1 is still alive, though team 1 has more kills. Inside a team
            // the living member comes before the dead, and the dead follow latest death first (a1
            // at 30 before a2 at 10). The loner, given no team argument, is alive yet is expected
            // after every team member.
            var players = new[]
            {
                new PlayerStanding(1, "a1", 0f, 4, false, 30.0, 2, team: 1),
                new PlayerStanding(2, "a2", 0f, 1, false, 10.0, 1, team: 1),
                new PlayerStanding(3, "b1", 5f, 0, true, team: 2),
                new PlayerStanding(4, "b2", 0f, 0, false, 40.0, 3, team: 2),
                new PlayerStanding(5, "loner", 50f, 0, true),
            };

            TeamRanking ranking = TeamWinnerResolver.Rank(players);
            Assert.Equal(2, ranking.WinnerTeam);
            // Team 1 is second of the two teams.
            Assert.Equal(2, ranking.TeamPlacementOf(1));
            Assert.Equal(new ulong[] { 3, 4, 1, 2, 5 }, ranking.Players.Select(p => p.ClientId).ToArray());
        }

        [Fact]
        public void OverridesApplyParsedKeysAndRevalidate()
        {
            var settings = new MatchSettings();
            // Four keys are expected to land: maxPlayers, teamSize, friendlyFire and noShowPolicy.
            // The NaN duration and the unknown key are not counted.
            var values = new Dictionary<string, string>
            {
                { "MAXPLAYERS", "7" },          // key names match case-insensitively
                { "teamSize", "2" },
                { "matchSeconds", "NaN" },      // refused: the default stays
                { "friendlyFire", "on" },
                { "noShowPolicy", "playShort" },
                { "somethingElse", "1" },
            };

            // Apply returns how many values it wrote, and the settings are then revalidated, which
            // is why maxPlayers and minPlayersToStart below differ from the raw input.
            int applied = MatchSettingsOverrides.Apply(values, settings);

            Assert.Equal(4, applied);
            Assert.Equal(6, settings.maxPlayers);          // rounded down to whole teams of 2
            Assert.Equal(3, settings.minPlayersToStart);   // more than one team
            Assert.Equal(900f, settings.matchDurationSeconds);
            Assert.True(settings.friendlyFire);
            Assert.Equal(NoShowPolicy.PlayShort, settings.noShowPolicy);
            var unknown = new List<string>();
            // CollectUnknown reports only names that no key in CoreSettingKeys.All matches, in the
            // caller's spelling. "MAXPLAYERS" is absent from the result because matching ignores
            // case.
            SettingsOverrides.CollectUnknown(values, CoreSettingKeys.All, unknown);
            Assert.Equal(new[] { "somethingElse" }, unknown);
        }

        [Fact]
        public void SettingKeyRefusesAForeignTargetByName()
        {
            // Find matches "teamsize" whatever its case, yet the error quotes the key's own name,
            // teamSize. Given a plain object instead of a MatchSettings, TryApply throws an
            // ArgumentException naming the key and the type it writes to.
            SettingKey key = SettingsOverrides.Find(CoreSettingKeys.All, "teamsize");
            var error = Assert.Throws<ArgumentException>(() => key.TryApply(new object(), "2", SettingSource.Manifest));
            Assert.StartsWith("Setting key 'teamSize' writes to MatchSettings", error.Message);
        }

        /// <summary>
        /// Builds a catalog of two modes. survival-games has four variants: solo as the default,
        /// duos as fixed teams of two, trios switched off, and test with no match scene. sky-wars
        /// is marked ComingSoon and has no variants.
        /// </summary>
        static GameModeCatalog Catalog()
        {
            var solo = new GameModeVariant { variantId = "solo", matchScene = "Arena" };
            var duos = new GameModeVariant { variantId = "duos", matchScene = "Arena", formation = TeamFormation.FixedTeams, teamSize = 2 };
            var off = new GameModeVariant { variantId = "trios", matchScene = "Arena", enabled = false };
            var sceneless = new GameModeVariant { variantId = "test" };
            var sg = ScriptableObject.CreateInstance<GameModeDefinition>();
            sg.modeId = "survival-games";
            sg.gameModule = "SurvivalGames";
            sg.defaultVariantId = "solo";
            sg.variants = new[] { solo, duos, off, sceneless };
            var sky = ScriptableObject.CreateInstance<GameModeDefinition>();
            sky.modeId = "sky-wars";
            sky.gameModule = "SkyWars";
            sky.state = ModeState.ComingSoon;
            var catalog = ScriptableObject.CreateInstance<GameModeCatalog>();
            catalog.modes = new[] { sg, sky };
            return catalog;
        }

        /// <summary>
        /// With no mode or variant, the default mode's default variant is picked, giving the queue
        /// id "mode/variant". "Survival" is refused as InvalidId while "capture" is UnknownMode,
        /// and sky-wars exists but is not enabled. A SkyWars module against the default mode, whose
        /// module is SurvivalGames, is a ModuleMismatch. The scene-less test variant fails with
        /// NoMatchScene.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, null, "survival-games/solo")]
        [InlineData("survival-games", "duos", "SurvivalGames", null, "survival-games/duos")]
        [InlineData("Survival", null, null, GameModeResolver.InvalidId, null)]
        [InlineData("capture", null, null, GameModeResolver.UnknownMode, null)]
        [InlineData("sky-wars", null, null, GameModeResolver.ModeNotEnabled, null)]
        [InlineData(null, "squads", null, GameModeResolver.UnknownVariant, null)]
        [InlineData(null, "trios", null, GameModeResolver.VariantDisabled, null)]
        [InlineData(null, null, "SkyWars", GameModeResolver.ModuleMismatch, null)]
        [InlineData(null, "test", null, GameModeResolver.NoMatchScene, null)]
        public void ModeResolutionDefaultsOrNamesTheFault(string modeId, string variantId, string module, string error, string queueId)
        {
            bool ok = GameModeResolver.TryResolve(Catalog(), modeId, variantId, module, out ActiveGameMode mode, out string actual);
            Assert.Equal(error == null, ok);
            Assert.Equal(error, actual);
            // A failed resolution still sets mode, and the test expects it to carry the QueueId of
            // ActiveGameMode.Fallback.
            Assert.Equal(queueId ?? ActiveGameMode.Fallback.QueueId, mode.QueueId);
        }

        [Fact]
        public void TeamVariantResolvesItsTeamSize()
        {
            // The duos variant has formation FixedTeams and teamSize 2, which the resolved mode
            // reports. Catalog sets no staging scene on any variant, so "Lobby" is supplied during
            // resolution.
            Assert.True(GameModeResolver.TryResolve(Catalog(), null, "duos", null, out ActiveGameMode mode, out _));
            Assert.True(mode.IsTeamMode);
            Assert.Equal(2, mode.TeamSize);
            Assert.Equal("Lobby", mode.StagingScene);
        }
    }
}
