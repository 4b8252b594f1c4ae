/*
 * Drives the online session end to end. Each test starts a BackendHost, connects a GamePlayer to
 * its Url and signs up. It then waits with Run or Until for the session state to reach the
 * expected value. RawPlayer is a second account that calls the HTTP API directly, so friend
 * requests and party invites can be accepted from the other side. Some tests read the backend's
 * own objects through backend.Get, such as the session store or a match's ticket key.
 */
using System;
using System.IO;
using System.Linq;
using QuasaVik.Backend.Online;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Tickets;

namespace QuasaVik.Online.Tests
{
    /// <summary>Each job of the online session, run by OnlineSession against the backend stand-in.</summary>
    public class SessionJobsTests
    {
        [Fact]
        public void SignUpSolvesTheProofOfWorkAndLandsInTheHub()
        {
            // Declared before the player so that the player is disposed first, because using
            // declarations are disposed in reverse order.
            using var backend = new BackendHost();
            using var player = new GamePlayer(backend.Url);

            player.SignUp("alice");

            Assert.Equal(OnlineSessionState.Hub, player.Session.Status);
            Assert.Equal("alice", player.Session.State.Account.Username);
        }

        [Fact]
        public void SignInAfterSignOutStartsOneCurrentSession()
        {
            using var backend = new BackendHost();
            using var player = new GamePlayer(backend.Url);
            player.SignUp("alice");
            // ContinueWith turns the logout into a task that completes with true whatever the
            // logout's outcome, so only the resulting Status is asserted.
            player.Run(player.Session.LogoutAsync().ContinueWith(_ => true));
            Assert.Equal(OnlineSessionState.SignedOut, player.Session.Status);

            Assert.True(player.Run(player.Session.LoginAsync("alice", "correct horse battery")).Ok);
            // After a fresh login the session list must hold exactly one entry, marked as current;
            // any second entry fails Assert.Single.
            Assert.True(player.Run(player.Session.LoadSessionsAsync()).Ok);

            Assert.Equal(OnlineSessionState.Hub, player.Session.Status);
            Assert.True(Assert.Single(player.Session.State.Sessions).Current);
        }

        [Fact]
        public void AStoredSignInResumesOnTheNextStartAndAChangedFileIsRefused()
        {
            using var backend = new BackendHost();
            string folder = Directory.CreateTempSubdirectory("quasavik-online-").FullName;
            // The first player is disposed before the folder is searched, and exactly one
            // auth-*.bin file, at any depth, must exist after its sign-up.
            using (var player = new GamePlayer(backend.Url, folder)) player.SignUp("alice");
            string file = Assert.Single(Directory.GetFiles(folder, "auth-*.bin", SearchOption.AllDirectories));

            using (var player = new GamePlayer(backend.Url, folder))
            {
                // No sign-in call is made here, so the second player can only reach Hub with an
                // account by resuming from the stored file.
                player.Until(() => player.Session.Status == OnlineSessionState.Hub && player.Session.State.Account != null);
                Assert.Equal("alice", player.Session.State.Account.Username);
            }

            byte[] stored = File.ReadAllBytes(file);
            // Flips the lowest bit of the last byte, so the file differs from what was stored by a
            // single bit.
            stored[^1] ^= 1;
            File.WriteAllBytes(file, stored);
            using (var player = new GamePlayer(backend.Url, folder))
            {
                // Waiting for the file's removal shows the changed file was read and refused;
                // SignedOut alone would also hold for a player that never found it.
                player.Until(() => !File.Exists(file));
                Assert.Equal(OnlineSessionState.SignedOut, player.Session.Status);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TheTokenPairIsRefreshedAMinuteBeforeItExpires()
        {
            // Access tokens last 61 seconds, so a refresh one minute before expiry falls about 61
            // - 60 = 1 second after sign-up.
            using var backend = new BackendHost("--access-token-seconds", "61");
            using var player = new GamePlayer(backend.Url);
            player.SignUp("alice");
            var store = backend.Get<OnlineStore>();
            // Counts the spent refresh hashes of the single server-side session under store.Gate;
            // each rotation adds one, and Single throws if more than one session exists.
            int Rotations() { lock (store.Gate) return store.Sessions.Values.Single().SpentRefreshHashes.Count; }
            Assert.Equal(0, Rotations());

            player.Until(() => Rotations() == 1);

            // After the rotation the session must still succeed on an API call, which shows the
            // new token pair is in use.
            Assert.True(player.Run(player.Session.LoadAccountAsync()).Ok);
        }

        [Fact]
        public void AnAcceptedFriendRequestShowsInTheFriendsList()
        {
            using var backend = new BackendHost();
            using var player = new GamePlayer(backend.Url);
            player.SignUp("alice");
            // bob is created through the raw HTTP client rather than a second GamePlayer, and
            // accepts alice's request directly on the API.
            var bob = RawPlayer.SignUp(backend.Url, "bob");

            Assert.True(player.Run(player.Session.AddFriendAsync("bob")).Ok);
            var request = bob.Get<FriendsResponse>("/v1/friends").Incoming.Single();
            Assert.True(bob.Post("/v1/friends/requests/" + request.RequestId + "/accept").Ok);

            // The null-conditional with == true keeps the wait false until Friends has loaded.
            player.Until(() => player.Session.State.Friends?.Friends.Any(f => f.AccountId == bob.Id) == true);
        }

        [Fact]
        public void AnInvitedFriendJoinsTheParty()
        {
            using var backend = new BackendHost();
            using var player = new GamePlayer(backend.Url);
            player.SignUp("alice");
            var bob = RawPlayer.SignUp(backend.Url, "bob");
            player.Run(player.Session.AddFriendAsync("bob"));
            // The two players become friends with the same steps as the previous test before alice
            // invites bob's account id.
            bob.Post("/v1/friends/requests/" + bob.Get<FriendsResponse>("/v1/friends").Incoming.Single().RequestId + "/accept");

            Assert.True(player.Run(player.Session.InviteToPartyAsync(bob.Id)).Ok);
            var invite = bob.Get<MeState>("/v1/me/state").InvitesIncoming.Single();
            Assert.True(bob.Post("/v1/party/invites/" + invite.InviteId + "/accept").Ok);

            player.Until(() => player.Session.State.Party?.Members.Count == 2);
            // alice sent the invite, and she must lead the two-member party.
            Assert.Equal(player.Session.State.Account.Id, player.Session.State.Party.LeaderId);
        }

        [Fact]
        public void TheHubProbesTheRegionsAndUploadsTheLatency()
        {
            using var backend = new BackendHost();
            using var player = new GamePlayer(backend.Url);
            player.SignUp("alice");

            // Probing and upload happen with no call from the test, only because the player
            // reached the hub.
            player.Until(() => player.Session.State.Latency != null);

            var sample = Assert.Single(player.Session.State.Latency.Samples);
            Assert.Equal(QosResponder.RegionId, sample.RegionId);
            // A reachable region must give an RTT of at least 1 and below UnreachableRttMs.
            Assert.InRange(sample.RttMs, 1, QosProber.UnreachableRttMs - 1);
            Assert.Equal(0, sample.LossPct);
        }

        [Fact]
        public void AQueuedMatchBecomesReadyWithATicketTheServerAccepts()
        {
            using var backend = new BackendHost();
            using var player = new GamePlayer(backend.Url);
            player.SignUp("alice");
            MatchFoundEvent found = null;
            Action<MatchFoundEvent> onFound = e => found = e;
            // MatchFoundReceived is static, so the handler is removed in finally to keep it from
            // firing in other tests.
            OnlineSession.MatchFoundReceived += onFound;
            try
            {
                // The final argument 3 appears later as the match's bot count.
                Assert.True(player.Run(player.Session.QueueAsync("survival-games", "solo", "auto", 3)).Ok);
                // Waits until the event has arrived and the Joiner has taken up the same match id.
                player.Until(() => found != null && player.Session.Joiner.CurrentMatchId == found.MatchId);
            }
            finally
            {
                OnlineSession.MatchFoundReceived -= onFound;
            }

            var ticket = player.Run(player.Session.Joiner.FetchTicketAsync(found.MatchId));
            var match = backend.Get<Matchmaker>().Matches[found.MatchId];
            // The ticket is checked with the server's own ticket key, match id, allocation id and
            // the current Unix time. Verify must return Valid and fill joined with alice's account
            // id.
            var verdict = JoinTicketCodec.Verify(ticket.Value.Ticket, match.TicketKey, match.Id, match.AllocationId,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out JoinTicket joined);
            Assert.Equal(JoinTicketVerdict.Valid, verdict);
            Assert.Equal(player.Session.State.Account.Id, joined.AccountId);
            Assert.Equal(3, match.Bots.Count);
        }
    }
}
