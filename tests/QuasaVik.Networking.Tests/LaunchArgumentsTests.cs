/*
 * Checks how launch arguments are parsed and bounded. Switches are case-insensitive and the last
 * repeat wins. Bad values fall back to defaults or are clamped. A batch process counts as a
 * dedicated server only in some cases. Anti-cheat and inbound overrides ignore bad values, and the
 * development party list drops repeats and bad entries.
 */
using QuasaVik.Core.Security;

namespace QuasaVik.Networking.Tests
{
    public class LaunchArgumentsTests
    {
        [Fact]
        public void SwitchesTakeTheNextTokenUnlessItIsASwitch()
        {
            // "-bot" is followed by a switch, so it stays a bare flag, while "-5" is taken as the
            // seed. "--name Alice" overrides "-name a". Port 70000 leaves HasPort false, the
            // spaced token becomes null, and 99 bots and 150 percent clamp to their maxima.
            var args = new LaunchArguments(new[] { "player.dll", "-MODE", "server", "-bot", "-seed", "-5", "-name", "a", "--name", "Alice",
                "-port", "70000", "-token", "has space", "-serverBots", "99", "-simDropPercent", "150" }, false);
            Assert.Equal(LaunchMode.Server, args.Mode);
            Assert.True(args.IsDedicatedServer);
            Assert.True(args.IsBot && args.HasKey("bot"));
            Assert.Equal(-5, args.Seed);
            Assert.Equal("Alice", args.PlayerName);
            Assert.False(args.HasPort);
            Assert.Equal(LaunchArguments.DefaultPort, args.Port);
            Assert.Null(args.Token);
            Assert.Equal(LaunchArguments.MaxServerBots, args.ServerBots);
            Assert.Equal(100, args.SimDropPercent);
            Assert.Equal(LaunchArguments.DefaultNetStatsSeconds, args.NetStatsSeconds);
        }

        /// <summary>
        /// Only a batch run with neither -bot nor a mode is dedicated; without batch, even the
        /// empty list is not.
        /// </summary>
        [Theory]
        [InlineData(new string[0], true, true)]
        [InlineData(new[] { "-bot" }, true, false)]
        [InlineData(new[] { "-mode", "host" }, true, false)]
        [InlineData(new string[0], false, false)]
        public void ABatchProcessWithoutAModeIsADedicatedServer(string[] argv, bool batch, bool dedicated)
        {
            Assert.Equal(dedicated, new LaunchArguments(argv, batch).IsDedicatedServer);
        }

        [Fact]
        public void PolicyAndInboundOverridesKeepDefaultsForBadValues()
        {
            // A kick value of 0 turns kicking off and 40 is accepted, but "x", 0.5 and -1 leave
            // their defaults; 32 KB/s becomes 32 × 1024 bytes per second, with a burst four times
            // that.
            var args = new LaunchArguments(new[] { "-acKick", "0", "-acKickScore", "40", "-acFlagScore", "x", "-acHalfLife", "0.5",
                "-acInboundKBps", "32", "-acBlockMinutes", "-1" }, true);
            var policy = args.ApplyPolicyOverrides(null);
            Assert.False(policy.kickEnabled);
            Assert.Equal(40f, policy.kickScore);
            Assert.Equal(ViolationPolicy.DefaultFlagScore, policy.flagScore);
            Assert.Equal(ViolationPolicy.DefaultHalfLifeSeconds, policy.halfLifeSeconds);
            InboundBudgetSettings inbound = args.ApplyInboundOverrides(null);
            Assert.Equal(32f * 1024f, inbound.bytesPerSecond);
            Assert.Equal(4f * 32f * 1024f, inbound.bytesBurst);
            Assert.Equal(LaunchArguments.DefaultAcBlockMinutes, args.AcBlockMinutes);
        }

        [Fact]
        public void DevPartiesDropRepeatsAndBadEntries()
        {
            // Quotes are stripped from "'1+2'", the already taken 2 is dropped from "2+3" leaving
            // [3], "x" and the empty entry are skipped, and 4 stays.
            var args = new LaunchArguments(new[] { "-devParties", "'1+2',2+3,x,,4" }, false);
            Assert.Equal(3, args.DevParties.Count);
            Assert.Equal(new[] { 1, 2 }, args.DevParties[0]);
            Assert.Equal(new[] { 3 }, args.DevParties[1]);
            Assert.Equal(new[] { 4 }, args.DevParties[2]);
        }
    }
}
