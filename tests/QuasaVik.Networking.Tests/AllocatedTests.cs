/*
 * Exercises the allocated-server path. It checks a match manifest against the expected allocation
 * and protocol and maps the manifest's settings onto match settings. It decides at the staging
 * deadline whether to start, start short or abort under the no-show policy, and it signs and
 * verifies reports. Manifest builds a manifest that passes every check, and each test changes only
 * what it needs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Networking.Allocated;

namespace QuasaVik.Networking.Tests
{
    public class AllocatedTests
    {
        private static readonly Guid Allocation = Guid.NewGuid();

        private static MatchManifest Manifest()
        {
            return new MatchManifest
            {
                AllocationId = Allocation,
                MatchId = Guid.NewGuid(),
                Mode = "survival-games",
                Variant = "solo",
                GameModule = "SurvivalGames",
                Scenes = new ManifestScenes { Staging = "Lobby", Match = "Arena" },
                ProtocolVersion = 6,
                TicketKey = Convert.ToBase64String(new byte[32]),
                ReportKey = Convert.ToBase64String(new byte[32]),
                Roster = new List<RosterEntry> { new RosterEntry { AccountId = Guid.NewGuid(), Name = "Alice" } },
            };
        }

        [Theory]
        [InlineData("ok", null)]
        [InlineData("allocation", ManifestValidation.AllocationMismatch)]
        [InlineData("protocol", ManifestValidation.ProtocolMismatch)]
        [InlineData("scene", ManifestValidation.SceneMismatch)]
        [InlineData("key", ManifestValidation.BadKey)]
        [InlineData("roster", ManifestValidation.InvalidRoster)]
        public void ManifestChecksNameTheFirstFailure(string change, string detail)
        {
            MatchManifest manifest = Manifest();
            // Each case spoils one field of the valid manifest, so the detail must name that
            // single failure; the scene case changes only letter case, and the check still refuses
            // it.
            switch (change)
            {
                case "allocation": manifest.AllocationId = Guid.NewGuid(); break;
                case "protocol": manifest.ProtocolVersion = 5; break;
                case "scene": manifest.Scenes.Match = "arena"; break;
                case "key": manifest.ReportKey = Convert.ToBase64String(new byte[31]); break;
                case "roster": manifest.Roster.Clear(); break;
            }
            // The keys in check are set only on success, and on success the one roster entry is
            // carried through.
            bool ok = ManifestValidation.Check(manifest, Allocation, 6, null, out ManifestCheck check);
            Assert.Equal(detail == null, ok);
            Assert.Equal(detail, check.Detail);
            Assert.Equal(ok, check.TicketKey != null && check.ReportKey != null);
            if (ok) Assert.Equal(1, check.Roster.Count);
        }

        [Fact]
        public void ManifestSettingsKeepTheDerivedCapacityAndDropUnknownKeys()
        {
            MatchManifest manifest = Manifest();
            manifest.Bots.Add(new BotEntry { BotId = Guid.NewGuid(), Name = "Rook", Difficulty = "normal" });
            manifest.Bots.Add(new BotEntry { BotId = Guid.NewGuid(), Name = "Wren", Difficulty = "hard" });
            manifest.Settings = new Dictionary<string, string>
            {
                ["maxPlayers"] = "99", ["teamSize"] = "3", ["minPlayers"] = "9", ["matchSeconds"] = "120", ["noShowPolicy"] = "playShort", ["bogus"] = "1",
            };
            // The detail is passed as the assertion message, so a failing check shows its reason.
            Assert.True(ManifestValidation.Check(manifest, Allocation, 6, null, out ManifestCheck check), check.Detail);

            MappedSettings mapped = ManifestSettingsMapper.Map(manifest, check.Mode, new MatchSettings());
            // Capacity comes out as 3, the one roster member plus the two bots, not the requested
            // 99; team size stays 1 despite the requested 3, and minPlayers 9 is held to 3.
            Assert.Equal((3, 1, 3), (mapped.Core.maxPlayers, mapped.Core.teamSize, mapped.MinPlayers));
            Assert.Equal(120f, mapped.Core.matchDurationSeconds);
            Assert.Equal(NoShowPolicy.PlayShort, mapped.Core.noShowPolicy);
            // Keys the mapper does not know are listed in Ignored rather than applied.
            Assert.Equal(new[] { "bogus" }, mapped.Ignored);
        }

        // A roster is written member by member: team digit, h(uman) or b(ot), + connected or - not.
        [Theory]
        [InlineData(NoShowPolicy.FfaMinimum, 1, 2, 0, 5, "0h-,0b+", StagingVerdict.Waiting, 0, null)]
        [InlineData(NoShowPolicy.FfaMinimum, 1, 2, 0, 5, "0h+,0b+", StagingVerdict.AllConnected, 0, null)]
        [InlineData(NoShowPolicy.FfaMinimum, 1, 2, 0, 50, "0h-,0b+,0b+,0b+", StagingVerdict.Abort, 0, "no_quorum")]
        [InlineData(NoShowPolicy.FfaMinimum, 1, 2, 0, 50, "0h+,0h-,0b+", StagingVerdict.Start, 2, null)]
        [InlineData(NoShowPolicy.DropIncompleteTeams, 2, 2, 1, 50, "1h+,1h+,2h+,2h-", StagingVerdict.Start, 2, null)]
        [InlineData(NoShowPolicy.DropIncompleteTeams, 2, 4, 2, 50, "1h+,1h+,2h+,2h-", StagingVerdict.Abort, 0, "no_quorum")]
        [InlineData(NoShowPolicy.PlayShort, 2, 3, 2, 50, "1h+,1h+,2h+,2h-", StagingVerdict.Start, 3, null)]
        public void StagingStartsShortOrAbortsByTheNoShowPolicy(NoShowPolicy policy, int teamSize, int minPlayers, int minTeams, double now,
            string roster, StagingVerdict verdict, int playing, string abortReason)
        {
            // Members are parsed by character position: m[0] minus '0' is the team, 'b' at m[1]
            // marks a bot and '+' at m[2] marks connected. With ReadyAt 0 and a 45 second join
            // deadline, now 5 is inside the deadline and now 50 is past it.
            StagingDecision decision = StagingRules.Evaluate(new StagingInput
            {
                Roster = roster.Split(',').Select(m => new StagingMember(m[0] - '0', m[2] == '+', m[1] == 'b')).ToList(),
                Now = now, ReadyAt = 0, JoinDeadlineSeconds = 45, MinPlayers = minPlayers, TeamSize = teamSize, MinTeams = minTeams, Policy = policy,
            });
            // Past the deadline, three connected bots with the only human absent still abort. One
            // connected human and a bot start with 2. Dropping team 2, which lacks a member,
            // leaves 2 players when one team is enough but aborts when two teams are needed.
            // PlayShort keeps team 2 short-handed and starts with all 3 connected members.
            Assert.Equal(verdict, decision.Verdict);
            Assert.Equal(playing, decision.Playing.Count);
            Assert.Equal(abortReason, decision.AbortReason);
        }

        [Fact]
        public void ReportsAreSignedInSequenceAndVerify()
        {
            var key = new byte[32];
            key[3] = 9;
            var signing = new ReportSigning(key, Allocation, Guid.NewGuid());
            byte[] payload = Encoding.UTF8.GetBytes("{\"players\":[]}");

            // Sequence numbers start at 1 and rise with each report signed, whatever its kind.
            SignedReport first = signing.Sign(ReportKinds.Integrity, payload);
            SignedReport second = signing.Sign(ReportKinds.Results, payload);
            Assert.Equal(1, first.Seq);
            Assert.Equal(2, second.Seq);
            Assert.Equal(ReportVerdict.Valid, ReportSigner.Verify(first, key, out byte[] verified));
            Assert.Equal(payload, verified);

            // An unknown kind is refused, and signing after Dispose is refused too; NextSeq of 3
            // shows that neither refusal took a sequence number.
            Assert.Null(signing.Sign("chat", payload));
            signing.Dispose();
            Assert.Null(signing.Sign(ReportKinds.Results, payload));
            Assert.Equal(3, signing.NextSeq);
        }
    }
}
