/*
 * Checks the online client's rules without a server. It covers BackendClient refresh-and-replay,
 * retries and back-off through a scripted transport and a recording delay, and TokenSet refresh
 * outcomes. It also covers the proof-of-work solver, QoS median and reachability, the match
 * joiner's ticket retries through a fake join host, the play-again plan's timing, and sign-out
 * reason mapping. Waiting and clocks are injected, so delays are recorded instead of slept and
 * times are passed as plain numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Networking.Backend;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Online.Tests
{
    public class OnlineRulesTests
    {
        /// <summary>Answers each request with the next scripted (status, JSON) and records what was sent.</summary>
        sealed class ScriptedTransport : IHttpTransport
        {
            /// <summary>
            /// Answers in script order; each request consumes one.
            /// </summary>
            readonly Queue<(int Status, object Body)> m_Answers;

            public ScriptedTransport(params (int, object)[] answers) => m_Answers = new Queue<(int, object)>(answers);

            public List<HttpRequest> Sent { get; } = new List<HttpRequest>();

            /// <summary>
            /// The request is recorded first. Dequeue throws on an empty queue, so an unscripted
            /// request fails the test. Status 0 yields a network failure, and a null body gives a
            /// result with no body text.
            /// </summary>
            public Task<HttpResult> SendAsync(HttpRequest request)
            {
                Sent.Add(request);
                var (status, body) = m_Answers.Dequeue();
                return Task.FromResult(status == 0 ? HttpResult.Failure("network_error")
                    : new HttpResult(status, body == null ? null : GqJson.Serialize(body)));
            }
        }

        /// <summary>
        /// Builds the backend's error body with a code, a placeholder message and an optional
        /// Retry-After in seconds.
        /// </summary>
        static ErrorResponse Error(string code, int retryAfter = 0)
            => new ErrorResponse { Error = new Contracts.Api.ApiError { Code = code, Message = "-", RetryAfterSeconds = retryAfter } };

        /// <summary>
        /// The base address is never contacted because the scripted transport answers everything.
        /// The delay function records each requested wait and returns at once. The tokens start
        /// with an access token valid for five more minutes, so the first call goes out authorized
        /// without a refresh.
        /// </summary>
        static (BackendClient Client, TokenSet Tokens, List<double> Delays) Client(ScriptedTransport transport)
        {
            var tokens = new TokenSet(SessionKind.Client);
            var delays = new List<double>();
            var client = new BackendClient(new Uri("http://127.0.0.1:1"), transport, tokens, () => null,
                seconds => { delays.Add(seconds); return Task.CompletedTask; }, () => 0.5);
            tokens.Refresher = refresh => client.PostAnonymousAsync<RefreshRequest, RefreshResponse>("/v1/auth/refresh", new RefreshRequest { RefreshToken = refresh });
            tokens.Adopt(new TokenPair { AccessToken = "old", RefreshToken = "refresh-1", AccessExpiresAt = DateTime.UtcNow.AddMinutes(5) });
            return (client, tokens, delays);
        }

        [Fact]
        public void A401TokenExpiredRefreshesOnceAndReplaysWithTheNewToken()
        {
            // Script: the first call fails with token_expired, the refresh succeeds with rotated
            // tokens, and the replay succeeds.
            var transport = new ScriptedTransport(
                (401, Error("token_expired")),
                (200, new RefreshResponse { Tokens = new TokenPair { AccessToken = "new", RefreshToken = "refresh-2" } }),
                (200, new MeResponse { Username = "alice" }));
            var (client, tokens, _) = Client(transport);
            string rotated = null;
            tokens.RefreshTokenRotated += token => rotated = token;

            var result = client.GetAsync<MeResponse>("/v1/me").Result;

            Assert.Equal("alice", result.Value.Username);
            // Exactly one refresh sits between the original call and its replay, and the replay
            // carries the new bearer token.
            Assert.Equal(new[] { "/v1/me", "/v1/auth/refresh", "/v1/me" }, transport.Sent.Select(r => r.LogPath));
            Assert.Contains(transport.Sent[2].Headers, h => h.Key == "Authorization" && h.Value == "Bearer new");
            Assert.Equal("refresh-2", rotated);
        }

        [Fact]
        public void ARefusedRefreshClearsTheTokensAndRejectsTheSession()
        {
            var transport = new ScriptedTransport((401, Error("token_expired")), (401, Error("session_revoked")));
            var (client, tokens, _) = Client(transport);
            ApiError rejected = null;
            client.SessionRejected += error => rejected = error;

            var result = client.GetAsync<MeResponse>("/v1/me").Result;

            // The caller gets the original 401, SessionRejected carries the first call's
            // token_expired rather than the refresh's error, and both tokens are gone.
            Assert.Equal(401, result.Status);
            Assert.Equal("token_expired", rejected.Code);
            Assert.Null(tokens.AccessToken);
            Assert.False(tokens.HasRefreshToken);
        }

        [Theory]
        [InlineData(503, true)]
        [InlineData(429, true)]
        [InlineData(0, true)]
        [InlineData(400, false)]
        [InlineData(404, false)]
        public void OnlyNetworkFailures429And5xxAreRetried(int status, bool retried)
        {
            // One scripted failure and then a success: a retried call succeeds on its second send
            // after a single 1 s delay.
            var transport = new ScriptedTransport((status, Error("x")), (200, new MeResponse()));
            var (client, _, delays) = Client(transport);

            var result = client.GetAsync<MeResponse>("/v1/me").Result;

            Assert.Equal(retried, result.Ok);
            Assert.Equal(retried ? 2 : 1, transport.Sent.Count);
            Assert.Equal(retried ? new[] { 1.0 } : Array.Empty<double>(), delays);
        }

        [Fact]
        public void RetriesStopAfterThreeAndAnOverlongRetryAfterEndsTheCall()
        {
            // Four 503s: the first send plus three retries that waited 1, 2 and 4 s, after which
            // the last 503 is returned.
            var failing = new ScriptedTransport((503, Error("x")), (503, Error("x")), (503, Error("x")), (503, Error("x")));
            var (client, _, delays) = Client(failing);
            Assert.Equal(503, client.GetAsync<MeResponse>("/v1/me").Result.Status);
            Assert.Equal(new[] { 1.0, 2.0, 4.0 }, delays);

            // A Retry-After of 31 s ends the call after one send, with no delay recorded.
            var throttled = new ScriptedTransport((429, Error("rate_limited", 31)));
            Assert.Equal(429, Client(throttled).Client.GetAsync<MeResponse>("/v1/me").Result.Status);
            Assert.Single(throttled.Sent);
        }

        [Theory]
        [InlineData(401, true)]
        [InlineData(403, true)]
        [InlineData(429, false)]
        [InlineData(503, false)]
        [InlineData(0, false)]
        public void ARefreshKeepsTheTokensOnlyOnATransientFailure(int status, bool cleared)
        {
            var tokens = new TokenSet(SessionKind.Client);
            tokens.Adopt(new TokenPair { AccessToken = "a", RefreshToken = "r" });
            // Every refresh attempt fails with the scripted status.
            tokens.Refresher = _ => Task.FromResult(new ApiResult<RefreshResponse>(status, null, new ApiError(status, "x", 0, null)));

            // RefreshAsync fails in every case; only 401 and 403 drop the refresh token, while
            // 429, 503 and a network failure keep it for a later try.
            Assert.False(tokens.RefreshAsync().Result);
            Assert.Equal(!cleared, tokens.HasRefreshToken);
        }

        [Fact]
        public void ThePowSolverFindsTheFirstNonceWithEnoughLeadingZeroBits()
        {
            var challenge = new PowChallenge { ChallengeId = "c", Prefix = "quasavik:", Difficulty = 10 };

            var solution = PowSolver.Solve(challenge, CancellationToken.None);

            Assert.Equal("c", solution.ChallengeId);
            // The nonce is a decimal number appended to the prefix before hashing with SHA-256.
            var nonce = long.Parse(solution.Nonce);
            int Bits(long n) => PowSolver.LeadingZeroBits(SHA256.HashData(Encoding.ASCII.GetBytes(challenge.Prefix + n)));
            Assert.True(Bits(nonce) >= 10);
            // Every nonce below the answer has fewer than 10 leading zero bits, so the solver
            // returns the first hit counting up from 0.
            Assert.All(Enumerable.Range(0, (int)nonce), n => Assert.True(Bits(n) < 10));
            // A difficulty of 33 is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => PowSolver.Solve(new PowChallenge { Prefix = "p", Difficulty = 33 }, CancellationToken.None));
        }

        /// <summary>
        /// Even counts average the middle two after sorting (20 and 30 give 25), odd counts take
        /// the middle value (5), and no replies give 0.
        /// </summary>
        [Theory]
        [InlineData(new double[] { 30, 10, 20, 40 }, 25)]
        [InlineData(new double[] { 7, 3, 5 }, 5)]
        [InlineData(new double[0], 0)]
        public void TheRoundTripIsTheMedianOfTheReplies(double[] rtts, double median)
        {
            Assert.Equal(median, QosProber.Median(rtts));
        }

        /// <summary>
        /// Loss is (sent − received) / sent: 10/8 loses 20% and passes, 10/7 loses 30% and fails,
        /// 3/3 passes, 2/2 loses nothing but has too few replies, and 0 sent counts as 100% loss. A
        /// passing region reports its replies' 12 ms, and a failing one reports UnreachableRttMs.
        /// </summary>
        [Theory]
        [InlineData(10, 8, true, 20)]
        [InlineData(10, 7, false, 30)]
        [InlineData(3, 3, true, 0)]
        [InlineData(2, 2, false, 0)]
        [InlineData(0, 0, false, 100)]
        public void ARegionNeedsThreeRepliesAndAtMostAFifthLost(int sent, int received, bool reachable, int lossPct)
        {
            // Each received reply has a 12 ms round trip.
            var pass = new QosEndpointResult("local", sent, Enumerable.Repeat(12.0, received).ToList());

            var sample = QosProber.Summarize("local", new[] { pass });

            Assert.Equal(reachable, QosProber.IsReachable(pass));
            Assert.Equal(lossPct, sample.LossPct);
            Assert.Equal(reachable ? 12 : QosProber.UnreachableRttMs, sample.RttMs);
        }

        /// <summary>Hands out a live ticket per request and accepts every connect.</summary>
        sealed class TicketHost : IMatchJoinHost
        {
            /// <summary>
            /// Counts issued tickets; each ticket is named "t" plus that count and expires a minute
            /// after issue.
            /// </summary>
            public int Tickets;
            public string Returned;
            public DateTime UtcNow => DateTime.UtcNow;
            public Task<ApiResult<JoinTicketResponse>> RequestTicketAsync(Guid matchId)
            {
                Tickets++;
                var ticket = new JoinTicketResponse { MatchId = matchId, Address = "127.0.0.1", Port = 7777, Ticket = "t" + Tickets, ExpiresAt = UtcNow.AddMinutes(1) };
                return Task.FromResult(new ApiResult<JoinTicketResponse>(200, ticket, null));
            }
            public bool Connect(JoinTicketResponse ticket) => true;
            public Task<ApiResult<MeState>> PollStateAsync() => Task.FromResult<ApiResult<MeState>>(null);
            public Task DelayAsync(double seconds) => Task.CompletedTask;
            public void OnJoining(Guid matchId) { }
            public void OnConnected(Guid matchId) { }
            public void OnWaiting(Guid matchId) { }
            public void OnReturned(Guid matchId, string reason) => Returned = reason;
        }

        [Fact]
        public void TransientRefusalsRetryTheSameTicketThriceThenFetchOneFreshTicket()
        {
            var host = new TicketHost();
            var joiner = new MatchJoiner(host);
            joiner.Join(Guid.NewGuid());

            // One more refusal than MaxTransientRetries: the first ticket is retried up to the
            // limit, then a second ticket is fetched, and the joiner is still connecting.
            for (int i = 0; i <= MatchJoiner.MaxTransientRetries; i++)
                joiner.OnClientDisconnected("This player is already connected.");
            Assert.Equal(2, host.Tickets);
            Assert.Equal(JoinPhase.Connecting, joiner.Phase);

            // A further refusal after the fresh ticket gives up and returns with
            // already_connected.
            joiner.OnClientDisconnected("This player is already connected.");
            Assert.Equal("already_connected", host.Returned);
        }

        [Fact]
        public void PlayAgainRetriesAnInMatchRefusalOnceThenFails()
        {
            var plan = new PlayAgainPlan();
            Assert.True(plan.Arm(new QueueRequest { Mode = "skywars", Variant = "solo", Region = "auto" }, 0f));

            // At 0 s, with the first flag false, nothing happens; at 1 s the plan queues.
            Assert.Equal(PlayAgainStep.None, plan.Tick(0f, false, true, false));
            Assert.Equal(PlayAgainStep.Queue, plan.Tick(1f, true, true, false));
            // An in_match refusal at 1 s is not final: the plan is still idle at 3.5 s and queues
            // again at 4 s, 3 s after the refusal.
            Assert.Equal(PlayAgainStep.None, plan.OnAnswer(false, "member_not_ready", "in_match", 1f));
            Assert.Equal(PlayAgainStep.None, plan.Tick(3.5f, true, true, false));
            Assert.Equal(PlayAgainStep.Queue, plan.Tick(4f, true, true, false));
            // A second refusal fails the plan, which keeps the code and disarms itself.
            Assert.Equal(PlayAgainStep.Failed, plan.OnAnswer(false, "member_not_ready", "in_match", 4f));

            Assert.Equal("member_not_ready", plan.FailureCode);
            Assert.False(plan.IsArmed);
        }

        [Fact]
        public void AnArmedPlayAgainExpiresAfterThirtySeconds()
        {
            var plan = new PlayAgainPlan();
            plan.Arm(new QueueRequest { Mode = "skywars", Variant = "solo" }, 10f);

            Assert.Equal(PlayAgainStep.None, plan.Tick(39f, false, false, false));
            // Armed at 10 s, the plan expires at 40 s, 30 s later, and drops its request.
            Assert.Equal(PlayAgainStep.Expired, plan.Tick(40f, true, true, false));
            Assert.Null(plan.Request);
        }

        [Theory]
        [InlineData("skywars", "solo", "skywars/solo", true, true)]
        [InlineData("skywars", "solo", "skywars/teams", true, false)]
        [InlineData("skywars", "solo", "skywars/solo", false, false)]
        public void PlayAgainIsOfferedOnlyForTheQueueJustPlayedByItsLeader(string mode, string variant, string played, bool leader, bool offered)
        {
            // The request must match the "mode/variant" just played, and the caller must be the
            // leader.
            Assert.Equal(offered, PlayAgainPlan.CanOffer(new QueueRequest { Mode = mode, Variant = variant }, played, leader));
        }

        [Theory]
        [InlineData("password_changed", "password_changed", true, false)]
        [InlineData("refresh_reuse", "refresh_reuse", true, true)]
        [InlineData("account_deleted", "account_deleted", false, true)]
        [InlineData("superseded", "session_revoked", false, false)]
        [InlineData(null, "session_revoked", false, false)]
        public void RevocationReasonsMapToTheSignOutReport(string wire, string reason, bool warning, bool forgetsDevice)
        {
            // No revocation reason counts as voluntary; "superseded" and a missing reason both map
            // to session_revoked.
            Assert.False(SignOutReasons.IsVoluntary(wire));
            Assert.Equal(reason, SignOutReasons.FromWire(wire));
            Assert.Equal(warning, SignOutReasons.IsWarning(reason));
            Assert.Equal(forgetsDevice, SignOutReasons.ForgetsDeviceToken(reason));
        }

        [Fact]
        public void OnlyALateBanEndIsAddedToABanReport()
        {
            var until = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var banned = new SignOutInfo("banned", null, null);
            var revoked = new SignOutInfo("session_revoked", null, null);

            // "logout" is voluntary, unlike every revocation reason in the theory above.
            Assert.True(SignOutReasons.IsVoluntary("logout"));
            // A ban end is added only when the report is a ban and the late reason is also banned;
            // otherwise the same instance comes back unchanged.
            Assert.Equal(until, OnlineSession.WithLateBanEnd(banned, "banned", until).BannedUntil);
            Assert.Same(revoked, OnlineSession.WithLateBanEnd(revoked, "banned", until));
            Assert.Same(banned, OnlineSession.WithLateBanEnd(banned, "session_revoked", until));
        }
    }
}
