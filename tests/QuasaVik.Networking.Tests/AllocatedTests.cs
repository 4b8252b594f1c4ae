using System;
using System.Collections.Generic;
using System.Text;
using QuasaVik.Contracts.Fleet;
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
            switch (change)
            {
                case "allocation": manifest.AllocationId = Guid.NewGuid(); break;
                case "protocol": manifest.ProtocolVersion = 5; break;
                case "scene": manifest.Scenes.Match = "arena"; break;
                case "key": manifest.ReportKey = Convert.ToBase64String(new byte[31]); break;
                case "roster": manifest.Roster.Clear(); break;
            }
            bool ok = ManifestValidation.Check(manifest, Allocation, 6, null, out ManifestCheck check);
            Assert.Equal(detail == null, ok);
            Assert.Equal(detail, check.Detail);
            Assert.Equal(ok, check.TicketKey != null && check.ReportKey != null);
            if (ok) Assert.Equal(1, check.Roster.Count);
        }

        [Fact]
        public void ReportsAreSignedInSequenceAndVerify()
        {
            var key = new byte[32];
            key[3] = 9;
            var signing = new ReportSigning(key, Allocation, Guid.NewGuid());
            byte[] payload = Encoding.UTF8.GetBytes("{\"players\":[]}");

            SignedReport first = signing.Sign(ReportKinds.Integrity, payload);
            SignedReport second = signing.Sign(ReportKinds.Results, payload);
            Assert.Equal(1, first.Seq);
            Assert.Equal(2, second.Seq);
            Assert.Equal(ReportVerdict.Valid, ReportSigner.Verify(first, key, out byte[] verified));
            Assert.Equal(payload, verified);
            first.Seq = 3;
            Assert.Equal(ReportVerdict.BadSignature, ReportSigner.Verify(first, key, out _));

            Assert.Null(signing.Sign("chat", payload));
            signing.Dispose();
            Assert.Null(signing.Sign(ReportKinds.Results, payload));
            Assert.Equal(3, signing.NextSeq);
        }
    }
}
