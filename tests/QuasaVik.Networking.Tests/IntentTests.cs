/*
 * Drives an intent guard with a hand-moved clock and a real session registry. The tests check
 * scoring, kicking and time-limited blocking. They check that reports for clients without a
 * session, and dropped flood traffic, never kick. They also check that a violation most clients
 * share in one window is not recorded, and that the static router stops over-burst and short
 * messages before their handler. The guard reads time from the m_Now field, so a test moves time
 * by adding to it; xUnit builds a new instance per test, so each test starts at 100.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Security;
using Unity.Netcode;

namespace QuasaVik.Networking.Tests
{
    /// <summary>IntentGuard and IntentRouter share static state, so their tests run in one class.</summary>
    public class IntentTests
    {
        private double m_Now = 100d;

        /// <summary>
        /// Sessions are resolved through the registry, giving null for a client id with no session;
        /// the last argument is the same 30 the routing test passes to IntentChannels.Spec when it
        /// reads the channel's burst.
        /// </summary>
        private IntentGuard NewGuard(PlayerSessionRegistry registry, ViolationPolicy policy, out ViolationStore store)
        {
            store = new ViolationStore(policy, 16);
            return new IntentGuard(id => registry.TryGetByClient(id, out PlayerSession s) ? s : null, store, policy,
                new SystemicFilter(3, 0.25f), () => m_Now, 30);
        }

        [Fact]
        public void RepeatedViolationsKickAndBlockTheSessionToken()
        {
            var registry = new PlayerSessionRegistry();
            PlayerSession cheat = registry.Register("tok-cheat", 4, "Mallory");
            IntentGuard guard = NewGuard(registry, ViolationPolicy.CreateDefault(), out ViolationStore store);
            var kicks = new List<ulong>();
            guard.KickRequested += (id, entry, top) => kicks.Add(id);

            // Three Malformed reports reach a score of at least 15 without a kick; the fourth one
            // crosses the kick line.
            for (int i = 0; i < 3; i++) guard.Report(4, ViolationKind.Malformed);
            Assert.Empty(kicks);
            Assert.True(guard.Summarize(cheat).Total >= 15f);
            guard.Report(4, ViolationKind.Malformed);

            // The kick names client 4 once, and afterwards the session's token is blocked, its
            // client denied and further intents refused, while the count still shows all four
            // reports.
            Assert.Equal(new ulong[] { 4 }, kicks);
            Assert.True(guard.IsBlocked(cheat));
            Assert.True(guard.IsDenied(4));
            Assert.False(guard.Admit(4, IntentChannel.Select));
            Assert.Equal(4, guard.Summarize(cheat).Counts[(int)ViolationKind.Malformed]);

            // Moving the clock one second past DefaultBlockSeconds lifts the block.
            m_Now += IntentGuard.DefaultBlockSeconds + 1d;
            Assert.False(guard.IsBlocked(cheat));
        }

        [Fact]
        public void LagProneDropsAndSessionlessClientsNeverKick()
        {
            var registry = new PlayerSessionRegistry();
            registry.Register("tok-a", 4, "Alice");
            IntentGuard guard = NewGuard(registry, ViolationPolicy.CreateDefault(), out _);
            var kicks = new List<ulong>();
            guard.KickRequested += (id, entry, top) => kicks.Add(id);

            // Client 9 has no registered session, so its 50 reports never lead to a kick.
            for (int i = 0; i < 50; i++) guard.Report(9, ViolationKind.ForeignSender);
            // Forty rounds of 200 motor intents each, with the clock moved 1.01 s before each
            // Tick; some intents are dropped, yet dropping alone never kicks.
            for (int second = 0; second < 40; second++)
            {
                for (int i = 0; i < 200; i++) guard.Admit(4, IntentChannel.MotorInput);
                m_Now += 1.01d;
                guard.Tick();
            }
            Assert.Empty(kicks);
            Assert.True(guard.DroppedTotal(IntentChannel.MotorInput) > 0);
        }

        [Fact]
        public void AViolationMostClientsShareInOneWindowIsSuppressed()
        {
            var registry = new PlayerSessionRegistry();
            var sessions = new List<PlayerSession>();
            for (ulong id = 1; id <= 4; id++) sessions.Add(registry.Register("tok-" + id, id, "P" + id));
            IntentGuard guard = NewGuard(registry, ViolationPolicy.CreateDefault(), out _);

            // Three of the four clients report InputStarved in the same window and only client 4
            // reports Cooldown; flushing client 4's window keeps its Cooldown but records no
            // InputStarved for session 1.
            for (ulong id = 1; id <= 3; id++) guard.ReportWindow(id, ViolationKind.InputStarved);
            guard.ReportWindow(4, ViolationKind.Cooldown);
            guard.FlushWindow(4);

            Assert.Equal(0, guard.Summarize(sessions[0]).Counts[(int)ViolationKind.InputStarved]);
            Assert.Equal(1, guard.Summarize(sessions[3]).Counts[(int)ViolationKind.Cooldown]);
        }

        [Fact]
        public void RoutingDropsFloodsAndShortPayloads()
        {
            var registry = new PlayerSessionRegistry();
            PlayerSession alice = registry.Register("tok-a", 4, "Alice");
            IntentGuard guard = NewGuard(registry, ViolationPolicy.CreateDefault(), out _);
            // The router reads the guard through the static Instance, which the finally block
            // resets so other tests do not see it.
            IntentGuard.Instance = guard;
            int handled = 0;
            IntentHandler handler = (sender, reader) => handled++;
            try
            {
                IntentRouter.Register(IntentChannel.Leave, handler);
                IntentChannelSpec spec = IntentChannels.Spec(IntentChannel.Leave, 30);
                // Burst + 5 messages with an empty reader: the first Burst pass the rate check but
                // are too short, so each counts as Malformed and none reaches the handler; the
                // last 5 are dropped.
                for (int i = 0; i < spec.Burst + 5; i++)
                    IntentRouter.Dispatch(IntentChannel.Leave, 4, default(FastBufferReader), isServer: true);

                Assert.Equal(5, guard.DroppedTotal(IntentChannel.Leave));
                Assert.Equal((int)spec.Burst, guard.Summarize(alice).Counts[(int)ViolationKind.Malformed]);
                Assert.Equal(0, handled);
                // The server's own messages pass the guard; a client's are ignored off the server.
                IntentRouter.Dispatch(IntentChannel.Leave, NetworkManager.ServerClientId, default(FastBufferReader), isServer: true);
                Assert.Equal(5, guard.DroppedTotal(IntentChannel.Leave));
            }
            finally
            {
                // Router registrations are static and would outlive this test, so the handler is
                // removed before the guard is cleared.
                IntentRouter.Unregister(IntentChannel.Leave, handler);
                IntentGuard.Instance = null;
            }
        }
    }
}
