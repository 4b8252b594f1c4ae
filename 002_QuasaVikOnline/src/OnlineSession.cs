/*
 * Runs the game client's account session as one Unity component. Activate builds the backend,
 * token, realtime, matchmaking, account and QoS clients, and Update then pumps the socket and
 * drives token refresh, fallback state polling, hub polling, penalty expiry, left-match detection,
 * Play Again and QoS each frame. Every sign-in path starts with BeginSignIn, which raises the
 * m_SignIn generation counter; most awaited calls capture that counter first and drop their result
 * if a sign-out or newer sign-in raised it meanwhile. Realtime hints and successful actions become
 * StateRefresh flags, which RefreshAsync turns into backend reads applied to the shared
 * OnlineState. Match joins run through MatchJoiner, which calls back through the nested JoinHost
 * to request tickets, start the network client and move the status between Hub, Joining and
 * InMatch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Rules;
using QuasaVik.Core;
using QuasaVik.Networking;
using QuasaVik.Networking.Backend;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuasaVik.Online
{
    // The whole account session: sign in (login, register, or the dev bot token), the token pair with silent refresh, the
    // party and matchmaking clients, the realtime socket that hints state changes, QoS probing, and the network join through
    // a one-shot ticket. One instance per process.
    //
    // It must not become active inside a dedicated server.
    [DisallowMultipleComponent]
    public sealed partial class OnlineSession : MonoBehaviour
    {
        /// <summary>
        /// Return reason that UpdateLeftMatch passes to ReturnToHub when the network client has
        /// stayed stopped for LeftGraceSeconds while both the status and the joiner still say
        /// InMatch.
        /// </summary>
        public const string ReasonLeft = "left";
        /// <summary>
        /// Serves as a realtime event type, a sign-out reason and a disconnect or error code. Each
        /// of these paths ends in ForceSignOut with the ban end when one is known.
        /// </summary>
        public const string SignOutBanned = "banned";
        /// <summary>
        /// Used as a realtime event type, and as the sign-out reason when a rejected session or
        /// refresh leaves the token set without a usable token.
        /// </summary>
        public const string SignOutRevoked = "session_revoked";
        /// <summary>
        /// Returned by RevokeSessionAsync, without calling the backend, when the id names the
        /// session this client is using.
        /// </summary>
        public const string ErrorCurrentSession = "current_session";
        /// <summary>
        /// Raised through PlayAgainFinished when the armed plan reports Expired on a tick.
        /// </summary>
        public const string ErrorPlayAgainExpired = "play_again_expired";
        const string LogCategory = "Online";
        /// <summary>
        /// Local failure codes built by Failure with status 0. online_inactive means Activate has
        /// not run. signed_out means no sign-in, or one that ended while a request was awaited.
        /// busy means a sign-in is already running or done.
        /// </summary>
        const string ErrorInactive = "online_inactive";
        const string ErrorSignedOut = "signed_out";
        const string ErrorBusy = "busy";
        const string ErrorDevOnly = "dev_only";
        const string ErrorPowFailed = "pow_failed";
        /// <summary>
        /// Logged when a match join cancels an armed Play Again whose queue post has not started.
        /// </summary>
        const string PlayAgainCancelledByJoin = "cancelled_by_join";
        /// <summary>
        /// Logged when EndSession cancels a Play Again that is still armed.
        /// </summary>
        const string PlayAgainCancelledBySessionEnd = "cancelled_by_session_end";
        /// <summary>
        /// Grace time in unscaled seconds for UpdateLeftMatch. If the client is first seen stopped
        /// at t=100.0, that frame only stamps the time, a frame at 101.9 still waits, and the first
        /// frame at or after 102.0 resets the joiner and returns to the hub.
        /// </summary>
        const float LeftGraceSeconds = 2.0f;
        /// <summary>
        /// UpdateTokenRefresh starts a refresh once the access token has 60 seconds or less left. A
        /// token expiring 300 seconds from now is first refreshed 240 seconds from now, or on the
        /// first frame after that.
        /// </summary>
        const double TokenRefreshLeadSeconds = 60.0;
        /// <summary>
        /// After a refresh starts, the next may not start for 10 unscaled seconds. A refresh that
        /// keeps failing is therefore retried at that pace rather than every frame.
        /// </summary>
        const float TokenRefreshRetrySeconds = 10.0f;
        /// <summary>
        /// Gap between fallback state polls while the realtime socket is not connected.
        /// </summary>
        const float StatePollSeconds = 2.0f;
        /// <summary>
        /// Set in Awake by the first instance outside a dedicated server. Later instances destroy
        /// their GameObject, and OnDestroy clears the field only for the registered instance.
        /// </summary>
        static OnlineSession s_Instance;
        /// <summary>
        /// Client-side model that backend reads and realtime hints are applied to. It is read by
        /// properties such as CanPlayAgain and reset by EndSession.
        /// </summary>
        readonly OnlineState m_State = new OnlineState();
        [SerializeField]
        [Tooltip("Backend URLs (generated Config/BackendSettings.asset).")]
        BackendSettings backendSettings;
        /// <summary>
        /// Built in Awake with a JoinHost, so it exists even before Activate;
        /// ShouldKeepClientRunning and LeaveMatch still check it for null.
        /// </summary>
        MatchJoiner m_Joiner;
        LaunchArguments m_Args;
        /// <summary>
        /// Set once by Activate; most public calls check it first and answer online_inactive while
        /// it is false.
        /// </summary>
        bool m_Active;
        OnlineSessionState m_Status;
        /// <summary>
        /// Client or Bot. Set by AdoptAsync and ResumeStoredSessionAsync. It decides whether the
        /// stored sign-in is saved or cleared and whether the joiner treats an active match as a
        /// bot's.
        /// </summary>
        SessionKind m_Kind = SessionKind.Client;
        Uri m_BackendUrl;
        /// <summary>
        /// Token pair shared with BackendClient. Activate wires its refresher and its rotation and
        /// rejection events; EndSession clears it, and ForceSignOut also marks it final.
        /// </summary>
        TokenSet m_Tokens;
        BackendClient m_Client;
        RealtimeClient m_Realtime;
        MatchmakingClient m_Matchmaking;
        AccountClient m_Account;
        QosProber m_Qos;
        /// <summary>
        /// Stored sign-in for this backend, opened lazily by EnsureAuthStore under a lock. Saving
        /// and clearing go through it only while it exists.
        /// </summary>
        AuthStore m_AuthStore;
        /// <summary>
        /// Set when another instance held the store lock, so EnsureAuthStore does not try to
        /// acquire it again.
        /// </summary>
        bool m_AuthStoreRefused;
        /// <summary>
        /// Kept from a client sign-in response or the stored record. It is sent with the next
        /// password login and saved with each rotated refresh token. Sign-out reasons that forget
        /// it clear it, and so does Shutdown.
        /// </summary>
        string m_DeviceToken;
        string m_DeviceName;
        string m_Platform;
        /// <summary>
        /// Reason given to the last ReturnToHub, such as match_over, requeued or left.
        /// </summary>
        string m_LastReturnReason;
        /// <summary>
        /// Notice describing the last forced sign-out; null after a quiet sign-out or a new
        /// sign-in.
        /// </summary>
        SignOutInfo m_SignedOutInfo;
        /// <summary>
        /// Generation counter raised by BeginSignIn and EndSession. Async work captures it before
        /// awaiting and applies results only if it is unchanged, so a reply from an ended sign-in
        /// cannot touch the current one.
        /// </summary>
        int m_SignIn;
        /// <summary>
        /// Per-view request counters. Each load increments its counter, and a reply is applied only
        /// while its number is still the latest. Closing a view also increments the counter, which
        /// discards replies still in flight.
        /// </summary>
        int m_SessionsRequest;
        int m_NewsArticleRequest;
        int m_PlayerProfileRequest;
        int m_OwnProfileRequest;
        /// <summary>
        /// Filter of the last own-profile request; a Profile refresh reloads with the same mode and
        /// variant.
        /// </summary>
        string m_OwnProfileMode;
        string m_OwnProfileVariant;
        /// <summary>
        /// True once a client config has been applied. It is passed to
        /// ClientAutoUpdater.MayStartAtBoot together with the status, the join phase and the queue.
        /// </summary>
        bool m_CatalogApplied;
        /// <summary>
        /// Makes "Hub ready" log once per sign-in; reset on sign-in, resume and session end.
        /// </summary>
        bool m_HubReadyLogged;
        /// <summary>
        /// Bootstrap whose connect and disconnect events are subscribed; EnsureBootstrapSubscribed
        /// moves the handlers when the instance changes.
        /// </summary>
        GameNetworkBootstrap m_Bootstrap;
        /// <summary>
        /// Fallback poll schedule in unscaled seconds, plus a flag so at most one poll runs at a
        /// time.
        /// </summary>
        float m_NextStatePollAt;
        bool m_StatePollInFlight;
        /// <summary>
        /// Real time at BeginSignIn, used by SetStatus to log how long it took to reach the hub.
        /// </summary>
        double m_SignInStartedAt;
        /// <summary>
        /// Unscaled time before which UpdateTokenRefresh will not start another refresh.
        /// </summary>
        float m_NextTokenRefreshAt;
        /// <summary>
        /// Probe in flight. Concurrent ProbeLatencyAsync calls get this same task, and
        /// ClearQosTaskAsync drops it once it finishes.
        /// </summary>
        Task<ApiResult> m_QosProbeTask;
        /// <summary>
        /// UTC time of the last successful latency upload. The default value means none yet and
        /// makes the next queue probe first.
        /// </summary>
        DateTime m_LastLatencyAt;
        /// <summary>
        /// UTC time the region list was last loaded; RunQosProbeAsync reloads regions once it is
        /// MenuProbeInterval old.
        /// </summary>
        DateTime m_RegionsLoadedAt;
        float m_NextMenuProbeAt;
        /// <summary>
        /// Last queue request the backend accepted within the current sign-in; Play Again requeues
        /// with it, and EndSession clears it.
        /// </summary>
        QueueRequest m_LastQueue;
        /// <summary>
        /// True while PostPlayAgainAsync is posting, so UpdatePlayAgain and CancelPlayAgainForJoin
        /// leave that post alone.
        /// </summary>
        bool m_PlayAgainInFlight;
        /// <summary>
        /// Makes the background-run request log once per stretch of queueing or holding a match
        /// offer.
        /// </summary>
        bool m_BackgroundRunLogged;
        /// <summary>
        /// A match_found that a later state read showed has no active match or queue.
        /// HasLiveMatchFound ignores it while it stays in the state.
        /// </summary>
        MatchFoundEvent m_StaleMatchFound;
        /// <summary>
        /// Unscaled time the network client was first seen stopped during a match, or -1 while it
        /// runs or no match is on.
        /// </summary>
        float m_ClientStoppedSince = -1;
        /// <summary>
        /// Cancelled by Shutdown; proof-of-work solving and QoS probing observe its token.
        /// </summary>
        CancellationTokenSource m_Lifetime = new CancellationTokenSource();
        /// <summary>
        /// Schedules hub summary reads: requests from realtime hints, hub entry, completions with
        /// status and retry-after, and a reset on each new generation.
        /// </summary>
        readonly HubSummaryPoll m_HubPoll = new HubSummaryPoll();
        /// <summary>
        /// Play Again state: the armed request, its timing, and the steps returned by Tick and
        /// OnAnswer.
        /// </summary>
        readonly PlayAgainPlan m_PlayAgain = new PlayAgainPlan();

        // A queue request probes latency first unless the last upload is younger than this.
        static readonly TimeSpan QueueProbeMaxAge = TimeSpan.FromMinutes(2);
        /// <summary>
        /// A non-forced latency probe is skipped if an upload happened within four minutes. The
        /// region list is reloaded before probing once it is four minutes old.
        /// </summary>
        static readonly TimeSpan MenuProbeInterval = TimeSpan.FromMinutes(4);

        public static OnlineSession Instance => s_Instance;
        public bool IsActive => m_Active;
        public OnlineSessionState Status => m_Status;
        public SessionKind Kind => m_Kind;
        public OnlineState State => m_State;
        public MatchJoiner Joiner => m_Joiner;
        public Uri BackendUrl => m_BackendUrl;
        public string LastReturnReason => m_LastReturnReason;
        public string SignedOutReason => m_SignedOutInfo?.Reason;
        public SignOutInfo SignedOutInfo => m_SignedOutInfo;
        public event Action<OnlineSessionState> StatusChanged;
        public event Action<string> ReturnedToHub;
        public event Action<string> SignedOut;
        public static event Action<MatchFoundEvent> MatchFoundReceived;
        /// <summary>
        /// Needs an active, signed-in session and a player who leads the party or has none.
        /// PlayAgainPlan decides from the remembered queue and the queue of the last match.
        /// </summary>
        public bool CanPlayAgain => m_Active && IsSignedIn
            && PlayAgainPlan.CanOffer(m_LastQueue, m_State.LastMatchQueueId, IsLeaderOrSolo());
        public bool IsPlayAgainPending => m_PlayAgain.IsArmed;
        public event Action<ApiResult> PlayAgainFinished;

        /// <summary>Offer Play Again. True once a queue answer is pending, including the tick that sends it.</summary>
        public bool RequestPlayAgain()
        {
            // Already armed counts as success, so repeated presses neither rearm the plan nor
            // restart its timing.
            if (m_PlayAgain.IsArmed) return true;
            // Arm takes the unscaled time, the same clock UpdatePlayAgain ticks the plan with. A
            // refused arm returns false without logging.
            if (!CanPlayAgain || !m_PlayAgain.Arm(m_LastQueue, UnityEngine.Time.unscaledTime)) return false;
            var request = m_PlayAgain.Request;
            // Logs the plan's request; a null bot count and an empty difficulty print as default.
            GqLog.Info(LogCategory, "Play again armed queue=" + request.Mode + "/" + request.Variant + " region=" + request.Region
                + " bots=" + (request.BotCount?.ToString(CultureInfo.InvariantCulture) ?? "default")
                + " difficulty=" + (string.IsNullOrEmpty(request.BotDifficulty) ? "default" : request.BotDifficulty));
            return true;
        }

        /// <summary>
        /// True only for an active session with a reason to stay connected. Active with only queued
        /// set gives true; inactive gives false whatever else is set.
        /// </summary>
        public static bool KeepsClientRunning(bool active, bool joinFlow, bool queued, bool matchFound, bool playAgainArmed = false)
            => active && (joinFlow || queued || matchFound || playAgainArmed);

        /// <summary>
        /// Clears the static event at subsystem registration, so subscribers from an earlier run in
        /// the same domain are dropped before any scene loads.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => MatchFoundReceived = null;

        static void RaiseMatchFoundReceived(MatchFoundEvent found) => MatchFoundReceived?.Invoke(found);

        void RaisePlayAgainFinished(ApiResult result) => PlayAgainFinished?.Invoke(result);

        /// <summary>
        /// Hub, Joining and InMatch count as signed in; SigningIn and SignedOut do not.
        /// </summary>
        bool IsSignedIn => m_Status == OnlineSessionState.Hub || m_Status == OnlineSessionState.Joining || m_Status == OnlineSessionState.InMatch;

        private void Awake()
        {
            // A second instance destroys its whole GameObject and leaves the registered one in
            // place.
            if (s_Instance != null && s_Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            // In a dedicated server the component disables itself before registering, so Update
            // does not run there.
            if (IsDedicatedServerProcess()) { enabled = false; return; }
            s_Instance = this;
            // DontDestroyOnLoad acts only on root GameObjects, so it is applied only when there is
            // no parent.
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            m_Args = LaunchArguments.Current;
            // The joiner talks back to this session only through JoinHost.
            m_Joiner = new MatchJoiner(new JoinHost(this));
            // Installs the delegate the bootstrap reads; OnDestroy removes it only if it is still
            // this one.
            GameNetworkBootstrap.KeepClientRunning = ShouldKeepClientRunning;
        }

        private void Start()
        {
            // Only the registered instance may activate.
            if (s_Instance != this) return;
            TaskbarIdentity.Apply();
            // Activation is decided from the launch arguments and whether this is a development
            // process.
            if (ShouldActivate(m_Args, NetworkSimulatorSetup.IsDevelopmentProcess)) Activate();
        }

        private void Update()
        {
            // Nothing below runs before Activate has built the clients these steps use.
            if (!m_Active) return;
            // Checked every frame so the connect and disconnect handlers follow whichever
            // bootstrap instance is current.
            EnsureBootstrapSubscribed();
            m_Realtime.Pump();
            UpdateTokenRefresh();
            UpdateStatePoll();
            UpdateHubPoll();
            UpdatePenaltyExpiry();
            UpdateLeftMatch();
            UpdatePlayAgain();
            UpdateQos();
        }

        private void OnDestroy()
        {
            if (s_Instance != this) return;
            // Shutdown cancels in-flight work and drops the bootstrap handlers before the delegate
            // and the instance are released.
            Shutdown();
            // The cast turns the method group into a Func<bool>, so this is delegate equality; a
            // delegate installed by anyone else is left in place.
            if (GameNetworkBootstrap.KeepClientRunning == (Func<bool>) ShouldKeepClientRunning)
                GameNetworkBootstrap.KeepClientRunning = null;
            s_Instance = null;
        }

        // Read by the bootstrap through its KeepClientRunning delegate.
        bool ShouldKeepClientRunning()
        {
            // Queued, holding a live match offer, a join that is not idle, or an armed Play Again
            // keep the client running.
            bool queued = m_State.Queue != null;
            bool offered = HasLiveMatchFound;
            bool keep = KeepsClientRunning(m_Active, m_Joiner != null && m_Joiner.Phase != JoinPhase.Idle, queued, offered,
                m_PlayAgain.IsArmed);
            // Gathering, meaning queued or offered, logs once. The flag clears as soon as neither
            // holds, so the next stretch logs again.
            bool gathering = m_Active && (queued || offered);
            if (gathering && !m_BackgroundRunLogged)
            {
                m_BackgroundRunLogged = true;
                GqLog.Info(LogCategory, queued ? "Background run requested reason=queued" : "Background run requested reason=match_found");
            }
            else if (!gathering) m_BackgroundRunLogged = false;
            return keep;
        }

        /// <summary>
        /// Stale means the very object held before a state read began, where the read found neither
        /// an active match nor a queue. With the same offer, no active match and no queue, the
        /// result is true; an offer received during the read is a different object and stays live.
        /// </summary>
        internal static bool IsMatchFoundStale(MatchFoundEvent found, MatchFoundEvent foundAtStart, bool hasActiveMatch, bool queued)
            => found != null && ReferenceEquals(found, foundAtStart) && !hasActiveMatch && !queued;

        /// <summary>
        /// Live means an offer exists and is not the one marked stale.
        /// </summary>
        bool HasLiveMatchFound => m_State.MatchFound != null && !ReferenceEquals(m_State.MatchFound, m_StaleMatchFound);

        bool IsLeaderOrSolo()
        {
            PartyView party = m_State.Party;
            // No party, or a party without an id, counts as solo. Otherwise the account id must
            // equal the leader id, and an unloaded account gives false.
            return party == null || party.PartyId == null || (m_State.Account != null && party.LeaderId == m_State.Account.Id);
        }

        // Activate when the launcher handed over an identity (online mode, or an explicit backend), or on a shipping client that is
        // not a bot. A dedicated server never activates.
        public static bool ShouldActivate(LaunchArguments args, bool developmentProcess)
        {
            // A development process with no online flag and no backend key stays offline. A
            // non-development client process that is not a bot activates.
            if (args == null || args.IsDedicatedServer) return false;
            if (args.IsOnline || args.HasKey("backend")) return true;
            return !developmentProcess && args.Mode == LaunchMode.Client && !args.IsBot;
        }

        // Turns the online session on after launch, never inside a dedicated server.
        public void ActivateDevOnline()
        {
            // Can run at any point after launch; a second call while active does nothing.
            if (!m_Active && !IsDedicatedServerProcess()) Activate();
        }

        public async Task<ApiResult> LoginAsync(string login, string password)
        {
            // Returns the gate's failure before touching the store, so a busy or inactive session
            // never starts a request.
            ApiResult gate = CheckCanSignIn();
            if (gate != null) return gate;
            // Opens the stored sign-in first so the rotated refresh token can be saved. When
            // another instance holds it, the login still goes ahead without saving.
            EnsureAuthStore();
            // Sends the remembered device token along with the credentials.
            var request = new LoginRequest { Login = login, Password = password, DeviceName = m_DeviceName, Platform = m_Platform, SessionKind = "client", DeviceToken = m_DeviceToken };
            // The callbacks let SignInAsync attach a proof-of-work solution. They then clear the
            // password and device token from the request whatever the outcome.
            return await SignInAsync(SessionKind.Client, "/v1/auth/login", request,
                (r, pow) => r.Pow = pow,
                r => { r.Password = null; r.DeviceToken = null; });
        }

        public async Task<ApiResult> RegisterAsync(string username, string email, string password)
        {
            ApiResult gate = CheckCanSignIn();
            if (gate != null) return gate;
            EnsureAuthStore();
            // Registration sends no device token; the response may still carry one, which
            // AdoptAsync keeps.
            var request = new RegisterRequest { Username = username, Email = email, Password = password, DeviceName = m_DeviceName, Platform = m_Platform, SessionKind = "client" };
            return await SignInAsync(SessionKind.Client, "/v1/auth/register", request,
                (r, pow) => r.Pow = pow,
                r => r.Password = null);
        }

        public async Task<ApiResult> ForgotAsync(string email)
        {
            // Forgot and reset are anonymous, so they need an active session but no sign-in.
            if (!m_Active) return Failure(ErrorInactive);
            return Plain(await m_Client.PostAnonymousAsync<ForgotPasswordRequest, BackendClient.NoBody>("/v1/auth/password/forgot", new ForgotPasswordRequest { Email = email }));
        }

        public async Task<ApiResult> ResetAsync(string email, string code, string newPassword)
        {
            if (!m_Active) return Failure(ErrorInactive);
            var request = new ResetPasswordRequest { Email = email, Code = code, NewPassword = newPassword };
            // The code and new password are cleared from the request object once the call returns.
            ApiResult<BackendClient.NoBody> result = await m_Client.PostAnonymousAsync<ResetPasswordRequest, BackendClient.NoBody>("/v1/auth/password/reset", request);
            request.NewPassword = null;
            request.Code = null;
            return Plain(result);
        }

        public async Task<ApiResult> VerifyEmailAsync(string code)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            // The pending email change is cleared and the state read again only if the sign-in
            // that confirmed the code is still current.
            int signIn = m_SignIn;
            ApiResult result = LogAccount("confirm_code", await m_Account.ConfirmCodeAsync(code));
            if (result.Ok && signIn == m_SignIn)
            {
                m_State.ClearPendingEmailChange();
                await RefreshAsync(StateRefresh.State);
            }
            return result;
        }

        public async Task<ApiResult> LoginAsBotAsync(string username)
        {
            // Bot sign-ins exist only in development processes.
            if (!NetworkSimulatorSetup.IsDevelopmentProcess) return Failure(ErrorDevOnly);
            ApiResult gate = CheckCanSignIn();
            if (gate != null) return gate;
            int signIn = BeginSignIn();
            // The dev bot token endpoint has no proof-of-work retry and does not touch the stored
            // sign-in.
            ApiResult<AuthResponse> result = await m_Client.PostAnonymousAsync<DevBotTokenRequest, AuthResponse>("/dev/v1/bots/token",
                new DevBotTokenRequest { Username = username, DeviceName = "bot" });
            return await FinishSignInAsync(signIn, result, SessionKind.Bot);
        }

        public async Task<ApiResult> LoginAsBotWithPasswordAsync(string username, string passwordFromEnv)
        {
            if (!NetworkSimulatorSetup.IsDevelopmentProcess) return Failure(ErrorDevOnly);
            ApiResult gate = CheckCanSignIn();
            if (gate != null) return gate;
            // Signs in as kind Bot with device name bot, so the stored sign-in is neither opened
            // nor saved.
            var request = new LoginRequest { Login = username, Password = passwordFromEnv, DeviceName = "bot", Platform = m_Platform, SessionKind = "client" };
            return await SignInAsync(SessionKind.Bot, "/v1/auth/login", request,
                (r, pow) => r.Pow = pow,
                r => r.Password = null);
        }

        public async Task LogoutAsync()
        {
            // The backend logout is awaited first, while the refresh token still exists to send;
            // the local sign-out follows whatever the answer.
            if (!m_Active) return;
            await LogoutCoreAsync();
            SignOutLocally();
        }

        /// <summary>
        /// Party and friend actions share ActAsync: a signed-in check, the call, and the given
        /// reread only on success.
        /// </summary>
        public Task<ApiResult> InviteToPartyAsync(Guid accountId) => ActAsync(() => Post("/v1/party/invites", new PartyTargetRequest { AccountId = accountId }), StateRefresh.Party);

        // Accepting applies the party from the response when it carries one; otherwise the party is read again.
        public async Task<ApiResult> AcceptPartyInviteAsync(Guid inviteId)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            // Posted with no body; the response may carry the party that was joined.
            ApiResult<PartyAcceptResponse> result = await m_Client.PostAsync<object, PartyAcceptResponse>(
                "/v1/party/invites/" + inviteId.ToString("D") + "/accept", null, null, RetryPolicy.Default);
            if (result.Ok)
            {
                m_State.RemoveInvite(inviteId);
                // The response's party is applied directly when present; otherwise the party is
                // read again.
                if (result.Value is { Party: not null }) m_State.ApplyParty(result.Value.Party);
                else await RefreshAsync(StateRefresh.Party);
            }
            return Plain(result);
        }

        public async Task<ApiResult> DeclinePartyInviteAsync(Guid inviteId)
        {
            // A declined invite is removed locally with no reread.
            ApiResult outcome = await ActAsync(() => Post("/v1/party/invites/" + inviteId.ToString("D") + "/decline", (object) null), StateRefresh.None);
            if (outcome.Ok) m_State.RemoveInvite(inviteId);
            return outcome;
        }

        public bool LeaveMatch()
        {
            if (!m_Active || m_Joiner == null) return false;
            Guid? matchId = m_Joiner.CurrentMatchId;
            // SuppressRejoin is called for the current match before the client shuts down, so the
            // joiner has that mark when the resulting disconnect arrives.
            if (matchId != null) m_Joiner.SuppressRejoin(matchId.Value);
            GqLog.Info(LogCategory, "Leaving match=" + (matchId != null ? MatchJoiner.MatchLogId(matchId.Value) : "-") + " on purpose");
            // Falls back to the global bootstrap when none is subscribed yet. Returns true even
            // when no bootstrap exists to shut down.
            GameNetworkBootstrap bootstrap = m_Bootstrap != null ? m_Bootstrap : GameNetworkBootstrap.Instance;
            if (bootstrap != null) bootstrap.Shutdown();
            return true;
        }

        public Task<ApiResult> LeavePartyAsync() => ActAsync(() => Post<object>("/v1/party/leave", null), StateRefresh.Party);

        public Task<ApiResult> KickFromPartyAsync(Guid accountId) => ActAsync(() => Post("/v1/party/kick", new PartyTargetRequest { AccountId = accountId }), StateRefresh.Party);

        public Task<ApiResult> PromotePartyLeaderAsync(Guid accountId) => ActAsync(() => Post("/v1/party/leader", new PartyTargetRequest { AccountId = accountId }), StateRefresh.Party);

        public Task<ApiResult> AddPartyBotAsync(string difficulty) => ActAsync(() => Post("/v1/party/bots", new PartyBotRequest { Difficulty = difficulty }), StateRefresh.Party);

        public Task<ApiResult> RemovePartyBotAsync(Guid botId) => ActAsync(() => m_Client.DeleteAsync("/v1/party/bots/" + botId.ToString("D")), StateRefresh.Party);

        public Task<ApiResult> CancelPartyInviteAsync(Guid inviteId)
            => ActAsync(() => m_Client.DeleteAsync("/v1/party/invites/" + inviteId.ToString("D")), StateRefresh.Party);

        public Task<ApiResult> QueueAsync(string mode, string variant, string region, int? botCount = null, string botDifficulty = null)
        {
            // A manual queue cancels any armed Play Again first; PostPlayAgainAsync calls
            // QueueCoreAsync directly so it does not cancel its own plan.
            m_PlayAgain.Cancel();
            return QueueCoreAsync(mode, variant, region, botCount, botDifficulty);
        }

        async Task<ApiResult> QueueCoreAsync(string mode, string variant, string region, int? botCount, string botDifficulty)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            // Probes and uploads latency first when the last upload is two minutes old or more. A
            // default m_LastLatencyAt, as after EndSession, is always old enough.
            if (DateTime.UtcNow - m_LastLatencyAt >= QueueProbeMaxAge) await ProbeLatencyAsync(true);
            var request = new QueueRequest
            {
                Mode = mode, Variant = variant,
                Region = string.IsNullOrEmpty(region) ? "auto" : region,
                BotCount = botCount,
                BotDifficulty = string.IsNullOrEmpty(botDifficulty) ? null : botDifficulty
            };
            // The generation is captured only after the probe, so the remembered queue belongs to
            // the sign-in that sent it.
            int signIn = m_SignIn;
            // The matchmaking client gets a callback that forces a fresh latency probe and awaits
            // it.
            ApiResult<QueueTicketCreated> result = await m_Matchmaking.QueueAsync(request, async _ => await ProbeLatencyAsync(true));
            // After an accepted enqueue the status is read back. A missing queue id is filled from
            // the ticket, and a failed read is replaced by a status built from the ticket with
            // hint none. A queue_cooldown or queue_restricted answer rereads the state.
            if (result.Ok && result.Value != null)
            {
                if (signIn == m_SignIn) m_LastQueue = request;
                ApiResult<QueueStatus> status = await m_Matchmaking.GetQueueAsync();
                if (status.Ok && status.Value != null)
                {
                    if (string.IsNullOrEmpty(status.Value.QueueId)) status.Value.QueueId = result.Value.QueueId;
                    m_State.ApplyQueue(status.Value);
                }
                else m_State.ApplyQueue(new QueueStatus { TicketId = result.Value.TicketId, QueueId = result.Value.QueueId, State = result.Value.State, Hint = "none" });
            }
            else if (result.Error != null && result.Error.Code is "queue_cooldown" or "queue_restricted")
                RefreshAsync(StateRefresh.State);

            return Plain(result);
        }

        public async Task<ApiResult> CancelQueueAsync()
        {
            // Any armed Play Again is cancelled even when the cancel itself is refused as signed
            // out.
            m_PlayAgain.Cancel();
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            ApiResult result = await m_Matchmaking.CancelQueueAsync();
            // The queue is cleared locally only when the backend accepted the cancel.
            if (result.Ok) m_State.ApplyQueue(null);
            return result;
        }

        public async Task<ApiResult> GetRegionsAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult<RegionsResponse> result = await m_Matchmaking.GetRegionsAsync();
            // The load time is stamped only for a fresh result in the current sign-in;
            // RunQosProbeAsync uses it to decide when to reload.
            if (result.Ok && result.Value != null && signIn == m_SignIn)
            {
                m_RegionsLoadedAt = DateTime.UtcNow;
                m_State.ApplyRegions(result.Value);
            }
            return Plain(result);
        }

        public Task<ApiResult> AddFriendAsync(string username) => ActAsync(() => Post("/v1/friends/requests", new FriendRequestCreate { Username = username }), StateRefresh.Friends);

        public Task<ApiResult> AcceptFriendRequestAsync(Guid requestId) => ActAsync(() => Post<object>("/v1/friends/requests/" + requestId.ToString("D") + "/accept", null), StateRefresh.Friends);

        public Task<ApiResult> DeclineFriendRequestAsync(Guid requestId) => ActAsync(() => Post<object>("/v1/friends/requests/" + requestId.ToString("D") + "/decline", null), StateRefresh.Friends);

        /// <summary>
        /// CancelOutcome turns a 404 not_found into a 204 with no error, so a request that already
        /// moved still counts as cancelled and the friends list is reread. A 404 with any other
        /// code, or any other status, passes through.
        /// </summary>
        public Task<ApiResult> CancelFriendRequestAsync(Guid requestId) => ActAsync(async () => CancelOutcome(await m_Client.DeleteAsync("/v1/friends/requests/" + requestId.ToString("D"))), StateRefresh.Friends);

        // A request that already moved (404 not_found) counts as cancelled.
        internal static ApiResult CancelOutcome(ApiResult result)
            => result != null && result.Status == 404 && result.Error is { Code: "not_found" } ? new ApiResult(204, null) : result;

        public Task<ApiResult> RemoveFriendAsync(Guid accountId) => ActAsync(() => m_Client.DeleteAsync("/v1/friends/" + accountId.ToString("D")), StateRefresh.Friends);

        /// <summary>
        /// Blocking rereads both party and friends, since the blocked player can appear in either.
        /// </summary>
        public Task<ApiResult> BlockAsync(Guid accountId) => ActAsync(() => Post("/v1/blocks", new BlockRequest { AccountId = accountId }), StateRefresh.Party | StateRefresh.Friends);

        public async Task<ApiResult> LoadRecentPlayersAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult<RecentPlayersResponse> result = await m_Client.GetAsync<RecentPlayersResponse>("/v1/players/recent", RetryPolicy.Default);
            // The recent players list is what FetchPlayerProfileAsync searches for a last shared
            // match.
            if (result.Ok && signIn == m_SignIn) m_State.ApplyRecent(result.Value);
            return Plain(result);
        }

        public async Task<ApiResult> LoadOwnProfileAsync(string mode = null, string variant = null)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            return await FetchOwnProfileAsync(mode, variant);
        }

        async Task<ApiResult> FetchOwnProfileAsync(string mode, string variant)
        {
            int signIn = m_SignIn;
            // Mode and variant are remembered before the reads, so a later Profile refresh reloads
            // the same filter even if this request is superseded.
            int request = ++m_OwnProfileRequest;
            m_OwnProfileMode = mode;
            m_OwnProfileVariant = variant;
            ApiResult<StatsResponse> stats = await m_Client.GetAsync<StatsResponse>("/v1/me/stats", RetryPolicy.Default);
            string historyPath = "/v1/me/matches?limit=20";
            // With mode duel and variant ranked the path becomes
            // /v1/me/matches?limit=20&mode=duel&variant=ranked; both values are URL-escaped.
            if (!string.IsNullOrEmpty(mode)) historyPath += "&mode=" + Uri.EscapeDataString(mode);
            if (!string.IsNullOrEmpty(variant)) historyPath += "&variant=" + Uri.EscapeDataString(variant);
            ApiResult<MatchHistoryResponse> history = await m_Client.GetAsync<MatchHistoryResponse>(historyPath, RetryPolicy.Default);
            // Applied even when one read failed, passing null for that part, as long as the
            // sign-in and request counter are unchanged.
            if (signIn == m_SignIn && request == m_OwnProfileRequest)
                m_State.ApplyOwnProfile(stats.Ok ? stats.Value : null, history.Ok ? history.Value : null, mode, variant);
            // The stats error is reported first; otherwise the history result is returned.
            return !stats.Ok ? Plain(stats) : Plain(history);
        }

        public async Task<ApiResult> OpenNewsArticleAsync(string slug)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            // The slug goes into the path unescaped, so only slugs passing IsNewsSlug are
            // requested.
            if (!IsNewsSlug(slug)) return Failure("validation_failed");
            int signIn = m_SignIn;
            int request = ++m_NewsArticleRequest;
            ApiResult<NewsArticle> result = await m_Client.GetAsync<NewsArticle>("/v1/news/" + slug + "?surface=hub", RetryPolicy.Default);
            if (result.Ok && result.Value != null && signIn == m_SignIn && request == m_NewsArticleRequest)
                m_State.SetNewsArticle(result.Value);
            return Plain(result);
        }

        public void CloseNewsArticle()
        {
            // Incrementing the counter discards any article reply still in flight before the view
            // is cleared.
            m_NewsArticleRequest++;
            m_State.SetNewsArticle(null);
        }

        public async Task<ApiResult> OpenPlayerProfileByNameAsync(string username)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            if (string.IsNullOrWhiteSpace(username)) return Failure("validation_failed");
            int signIn = m_SignIn;
            int request = ++m_PlayerProfileRequest;
            // The name is trimmed and escaped before the lookup.
            ApiResult<PlayerRef> search = await m_Client.GetAsync<PlayerRef>("/v1/players/by-name/" + Uri.EscapeDataString(username.Trim()), RetryPolicy.Default);
            if (!search.Ok || search.Value == null) return Plain(search);
            // The profile fetch reuses the counter taken before the name lookup, so an open that
            // starts during the lookup supersedes this one.
            return await FetchPlayerProfileAsync(search.Value.AccountId, signIn, request);
        }

        public Task<ApiResult> OpenPlayerProfileAsync(Guid accountId)
        {
            if (!IsSignedIn) return Task.FromResult(Failure(m_Active ? ErrorSignedOut : ErrorInactive));
            int signIn = m_SignIn;
            int request = ++m_PlayerProfileRequest;
            return FetchPlayerProfileAsync(accountId, signIn, request);
        }

        async Task<ApiResult> FetchPlayerProfileAsync(Guid accountId, int signIn, int request)
        {
            ApiResult<PlayerProfile> result = await m_Client.GetAsync<PlayerProfile>("/v1/players/" + accountId.ToString("D") + "/profile", RetryPolicy.Default);
            if (result.Ok && result.Value != null && signIn == m_SignIn && request == m_PlayerProfileRequest)
            {
                Guid? lastMatch = null;
                // The last shared match comes from the first recent-players entry with this
                // account, or stays null when the player is not listed.
                foreach (RecentPlayer recent in m_State.Recent) { if (recent != null && recent.AccountId == accountId) { lastMatch = recent.MatchId; break; } }
                m_State.SetPlayerProfile(result.Value, lastMatch);
            }
            return Plain(result);
        }

        public void ClosePlayerProfile()
        {
            m_PlayerProfileRequest++;
            m_State.SetPlayerProfile(null, null);
        }

        /// <summary>
        /// Blank details are sent as null and others are trimmed; nothing is reread afterwards.
        /// </summary>
        public Task<ApiResult> ReportPlayerAsync(Guid accountId, Guid? matchId, string reason, string details)
            => ActAsync(() => Post("/v1/reports", new PlayerReportRequest
            {
                AccountId = accountId,
                MatchId = matchId,
                Reason = reason,
                Details = string.IsNullOrWhiteSpace(details) ? null : details.Trim()
            }), StateRefresh.None);

        public async Task<ApiResult> LoadPresenceSettingsAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult<PresenceSettings> result = await m_Client.GetAsync<PresenceSettings>("/v1/me/presence-settings", RetryPolicy.Default);
            // Settings are applied only for a fresh result in the current sign-in.
            if (result.Ok && result.Value != null && signIn == m_SignIn) m_State.ApplyPresenceSettings(result.Value);
            return Plain(result);
        }

        public async Task<ApiResult> UpdatePresenceSettingsAsync(PresenceSettings settings)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            // The settings that were sent are applied locally only after the PUT succeeds; no
            // reread follows.
            ApiResult outcome = await ActAsync(() => m_Client.PutAsync("/v1/me/presence-settings", settings), StateRefresh.None);
            if (outcome.Ok) m_State.ApplyPresenceSettings(settings);
            return outcome;
        }

        public async Task<ApiResult> LoadAccountAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult<MeResponse> result = await m_Account.GetMeAsync();
            if (result.Ok && result.Value != null && signIn == m_SignIn) m_State.ApplyAccount(result.Value);
            return LogAccount("load_account", Plain(result));
        }

        public async Task<ApiResult> LoadSessionsAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            int request = ++m_SessionsRequest;
            ApiResult<SessionList> result = await m_Account.ListSessionsAsync();
            // Both the generation and the request counter must still match, since revoke and
            // password change also reload this list.
            if (result.Ok && result.Value != null && signIn == m_SignIn && request == m_SessionsRequest) m_State.ApplySessions(result.Value);
            return LogAccount("load_sessions", Plain(result));
        }

        public async Task<ApiResult> RevokeSessionAsync(Guid sessionId)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            // The session in use is refused locally, without calling the backend.
            if (IsCurrentSession(sessionId)) return LogAccount("revoke_session", Failure(ErrorCurrentSession));
            int signIn = m_SignIn;
            ApiResult result = LogAccount("revoke_session", await m_Account.RevokeSessionAsync(sessionId));
            // A 404 means the session is already gone, so the list is reloaded as after a success.
            if ((result.Ok || result.Status == 404) && signIn == m_SignIn)
                await LoadSessionsAsync();
            return result;
        }

        public async Task<ApiResult> SignOutEverywhereAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult result = LogAccount("sign_out_everywhere", await m_Account.LogoutAllAsync());
            // Ending every session includes this one, so it is signed out with reason logout_all.
            if (result.Ok && signIn == m_SignIn) ForceSignOut("logout_all");
            return result;
        }

        public async Task<ApiResult> ChangePasswordAsync(string currentPassword, string newPassword)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult result = LogAccount("change_password", await m_Account.ChangePasswordAsync(currentPassword, newPassword));
            // Sessions are reloaded because the list can change after a password change.
            if (result.Ok && signIn == m_SignIn) await LoadSessionsAsync();
            return result;
        }

        public async Task<ApiResult> ChangeEmailAsync(string newEmail, string password)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult result = LogAccount("change_email", await m_Account.RequestEmailChangeAsync(newEmail, password));
            // The trimmed new address is held as pending until VerifyEmailAsync confirms it.
            if (result.Ok && signIn == m_SignIn) m_State.SetPendingEmailChange(newEmail?.Trim());
            return result;
        }

        public async Task<ApiResult> SendVerifyCodeAsync()
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            return LogAccount("send_verify_code", await m_Account.SendVerifyCodeAsync());
        }

        public async Task<ApiResult> RenameAsync(string username)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            int signIn = m_SignIn;
            ApiResult<ChangeUsernameResponse> result = await m_Account.RenameAsync(username);
            LogAccount("rename", result);
            if (result.Ok && signIn == m_SignIn)
            {
                // The rename response is applied first; state, party and profile are then reread
                // so every view shows the new name.
                if (result.Value != null) m_State.ApplyRename(result.Value);
                await RefreshAsync(StateRefresh.State | StateRefresh.Party | StateRefresh.Profile);
            }
            return Plain(result);
        }

        public async Task<ApiResult<DeleteAccountResponse>> DeleteAccountAsync(string password)
        {
            // Typed result, so the failure is built directly instead of through Failure.
            if (!IsSignedIn)
                return new ApiResult<DeleteAccountResponse>(0, null, new ApiError(0, m_Active ? ErrorSignedOut : ErrorInactive, 0, null));
            int signIn = m_SignIn;
            ApiResult<DeleteAccountResponse> result = await m_Account.DeleteAccountAsync(password);
            LogAccount("delete_account", result);
            // The deletion is recorded on success with the generation captured before the call.
            if (result.Ok) RecordDeletion(signIn, result.Value?.EffectiveAt);
            return result;
        }

        // Signs out when the deletion belongs to the current sign-in, then stamps the effective date on the deletion notice.
        void RecordDeletion(int signIn, DateTime? effectiveAt)
        {
            // Only a deletion made by the current, signed-in generation signs out, with reason
            // account_deleted.
            if (DeletionSignsOut(signIn, m_SignIn, IsSignedIn))
                ForceSignOut("account_deleted");
            // The effective date is added only to the account_deleted notice, including one left
            // by an earlier sign-out for this deletion.
            if (effectiveAt.HasValue && m_Status == OnlineSessionState.SignedOut && m_SignedOutInfo?.Reason == "account_deleted")
                m_SignedOutInfo = m_SignedOutInfo.WithDeletion(effectiveAt.Value);
        }

        /// <summary>
        /// Asked during generation 4 while generation 4 is still signed in gives true; a later
        /// sign-in or a sign-out gives false.
        /// </summary>
        internal static bool DeletionSignsOut(int askedSignIn, int currentSignIn, bool signedIn) => signedIn && askedSignIn == currentSignIn;

        bool IsCurrentSession(Guid sessionId)
        {
            // The token's own session id is checked first, with an empty id never matched; then
            // the loaded list is searched for an entry flagged current.
            if (m_Tokens != null && m_Tokens.SessionId != Guid.Empty && m_Tokens.SessionId == sessionId) return true;
            IReadOnlyList<SessionInfo> sessions = m_State.Sessions;
            for (int i = 0; i < sessions.Count; i++) if (sessions[i].Id == sessionId && sessions[i].Current) return true;
            return false;
        }

        static ApiResult LogAccount(string op, ApiResult result)
        {
            // Logs the operation and the error code only; a failed result is expected to carry an
            // error.
            GqLog.Info(LogCategory, "Account action=" + op + " result=" + (result.Ok ? "ok" : result.Error.Code));
            return result;
        }

        // -- Connection ---------------------------------------------------------------

        private void Activate()
        {
            if (m_Active) return;
            bool developmentProcess = NetworkSimulatorSetup.IsDevelopmentProcess;
            // Without a serialized settings asset, a fresh default BackendSettings instance
            // resolves the URL.
            BackendSettings settings = backendSettings != null ? backendSettings : ScriptableObject.CreateInstance<BackendSettings>();
            m_BackendUrl = settings.Resolve(m_Args, developmentProcess);
            m_DeviceName = DeviceName();
            m_Platform = PlatformName();
            // The token set starts as Client and is reset to the real kind on each sign-in.
            m_Tokens = new TokenSet(SessionKind.Client);
            m_Client = new BackendClient(m_BackendUrl, new UnityWebRequestTransport(), m_Tokens);
            m_Client.SessionRejected += OnSessionRejected;
            // Refreshing posts anonymously to the refresh endpoint through the same client that
            // uses the tokens.
            m_Tokens.Refresher = refreshToken => m_Client.PostAnonymousAsync<RefreshRequest, RefreshResponse>("/v1/auth/refresh", new RefreshRequest { RefreshToken = refreshToken });
            m_Tokens.RefreshTokenRotated += OnRefreshTokenRotated;
            m_Tokens.RefreshRejected += OnRefreshRejected;
            // The socket reads the current access token through a delegate each time it needs one.
            m_Realtime = new RealtimeClient(m_BackendUrl, () => m_Tokens.AccessToken);
            m_Realtime.StateChanged += m_State.SetConnectionState;
            m_Realtime.NeedsStateRefresh += OnRealtimeNeedsRefresh;
            m_Realtime.EventReceived += OnRealtimeEvent;
            m_Realtime.SessionRevoked += OnRealtimeRevoked;
            // Matchmaking waits through DelaySeconds, which clamps negative delays to zero.
            m_Matchmaking = new MatchmakingClient(m_Client, DelaySeconds);
            m_Account = new AccountClient(m_Client);
            m_Qos = new QosProber();
            // Marked active only after every client exists, because Update and the public calls
            // rely on them.
            m_Active = true;
            GqLog.Info(LogCategory, "Online session active backend=" + BackendSettings.NormalizeOrigin(m_BackendUrl));
            // The status is set before the catalog load and stored-session resume start. Both run
            // without being awaited, and bots never resume a stored sign-in.
            SetStatus(OnlineSessionState.SignedOut);
            EnsureBootstrapSubscribed();
            _ = LoadCatalogAsync();
            if (!m_Args.IsBot) _ = ResumeStoredSessionAsync();
        }

        private void Shutdown()
        {
            // Cancels m_Lifetime first so a running proof-of-work or QoS probe stops. The
            // bootstrap handlers are dropped even if the session never activated.
            m_Lifetime.Cancel();
            if (m_Bootstrap != null)
            {
                m_Bootstrap.ClientConnected -= OnClientConnected;
                m_Bootstrap.ClientDisconnectedWithReason -= OnClientDisconnected;
                m_Bootstrap = null;
            }
            if (!m_Active) return;
            // Stops the socket, releases the stored sign-in and drops the device token held in
            // memory.
            m_Realtime.Stop();
            m_AuthStore?.Dispose();
            m_AuthStore = null;
            m_DeviceToken = null;
        }

        private void EnsureBootstrapSubscribed()
        {
            GameNetworkBootstrap current = GameNetworkBootstrap.Instance;
            // Nothing changes while the same bootstrap, or none, is current.
            if (current == m_Bootstrap) return;
            if (m_Bootstrap != null)
            {
                m_Bootstrap.ClientConnected -= OnClientConnected;
                m_Bootstrap.ClientDisconnectedWithReason -= OnClientDisconnected;
            }
            m_Bootstrap = current;
            if (m_Bootstrap != null)
            {
                m_Bootstrap.ClientConnected += OnClientConnected;
                m_Bootstrap.ClientDisconnectedWithReason += OnClientDisconnected;
            }
        }

        private static bool IsDedicatedServerProcess()
        {
            // The live bootstrap is checked first, then the launch arguments.
            GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
            if (bootstrap != null && bootstrap.IsDedicatedServer) return true;
            return LaunchArguments.Current.IsDedicatedServer;
        }

        private ApiResult CheckCanSignIn()
        {
            // Null means a sign-in may start; a sign-in in progress or an existing sign-in is
            // busy.
            if (!m_Active) return Failure(ErrorInactive);
            if (m_Status == OnlineSessionState.SigningIn || IsSignedIn) return Failure(ErrorBusy);
            return null;
        }

        private int BeginSignIn()
        {
            // The new generation invalidates replies of earlier work and restarts hub polling for
            // it.
            m_SignIn++;
            m_HubPoll.Reset(m_SignIn);
            m_SignInStartedAt = Now;
            SetStatus(OnlineSessionState.SigningIn);
            return m_SignIn;
        }

        // A 428 pow_required challenge is solved and the request repeated once; a proof that cannot be solved finishes the
        // sign-in as pow_failed.
        private async Task<ApiResult> SignInAsync<TRequest>(SessionKind kind, string path, TRequest request, Action<TRequest, PowSolution> setPow, Action<TRequest> wipe) where TRequest : class
        {
            // A login answered 428 with pow_required and a challenge is solved and posted again
            // with the solution. A second 428 is not retried and finishes as a failure.
            int signIn = BeginSignIn();
            try
            {
                var result = await m_Client.PostAnonymousAsync<TRequest, AuthResponse>(path, request);
                // The challenge is solved only while this sign-in is still current.
                if (result.Status == 428 && result.Error?.Code == "pow_required" && result.Error.Details?.Challenge != null
                    && signIn == m_SignIn)
                {
                    PowSolution solution;
                    try
                    {
                        solution = await PowSolver.SolveAsync(result.Error.Details.Challenge, m_Lifetime.Token);
                    }
                    catch (Exception)
                    {
                        // Any solver exception, including cancellation by Shutdown, finishes the
                        // sign-in as pow_failed.
                        return await FinishSignInAsync(signIn, new ApiResult<AuthResponse>(0, null, new ApiError(0, ErrorPowFailed, 0, null)), kind);
                    }
                    setPow(request, solution);
                    result = await m_Client.PostAnonymousAsync<TRequest, AuthResponse>(path, request);
                }
                return await FinishSignInAsync(signIn, result, kind);
            }
            finally
            {
                // The wipe runs in finally, so the request is cleared on success, failure or
                // exception.
                wipe(request);
            }
        }

        private async Task<ApiResult> FinishSignInAsync(int signIn, ApiResult<AuthResponse> result, SessionKind kind)
        {
            // A sign-in overtaken by another sign-in or a sign-out reports signed_out and leaves
            // the status alone.
            if (signIn != m_SignIn) return Failure(ErrorSignedOut);
            // A failure, or a success without an access token, returns the status to SignedOut;
            // the latter reports malformed_response.
            if (!result.Ok || result.Value?.Tokens == null || string.IsNullOrEmpty(result.Value.Tokens.AccessToken))
            {
                SetStatus(OnlineSessionState.SignedOut);
                return result.Ok ? Failure("malformed_response") : Plain(result);
            }
            await AdoptAsync(signIn, result.Value, kind);
            // Returns only the status, since the tokens are now held by the token set.
            return new ApiResult(result.Status, null);
        }

        private async Task AdoptAsync(int signIn, AuthResponse auth, SessionKind kind)
        {
            // Clears the previous notice and resets the token set for the new kind. It keeps a
            // device token only for client sessions, then adopts the tokens before OnSignedInAsync
            // runs with the username.
            m_Kind = kind;
            m_SignedOutInfo = null;
            m_HubReadyLogged = false;
            m_Tokens.Reset(kind);
            if (kind == SessionKind.Client && !string.IsNullOrEmpty(auth.DeviceToken)) m_DeviceToken = auth.DeviceToken;
            m_Tokens.Adopt(auth.Tokens);
            await OnSignedInAsync(signIn, kind, auth.Account == null ? null : auth.Account.Username);
        }

        private async Task ResumeStoredSessionAsync()
        {
            // Needs the store lock and a saved record, and gives up if a sign-in started before
            // the record was read.
            if (!EnsureAuthStore()) return;
            AuthRecord record = m_AuthStore.Load();
            if (record == null || m_Status != OnlineSessionState.SignedOut) return;

            int signIn = BeginSignIn();
            m_Kind = SessionKind.Client;
            // Only the stored refresh token is adopted; the refresh call obtains the access token.
            m_DeviceToken = record.DeviceToken;
            m_Tokens.Reset(SessionKind.Client);
            m_Tokens.AdoptStoredRefreshToken(record.RefreshToken);
            bool refreshed = await m_Client.RefreshAsync(null);
            // A sign-out or new sign-in during the refresh leaves everything to that newer
            // generation.
            if (signIn != m_SignIn) return;
            if (!refreshed)
            {
                // A failed refresh clears the tokens and stays signed out without a notice.
                m_Tokens.Clear();
                SetStatus(OnlineSessionState.SignedOut);
                return;
            }
            m_SignedOutInfo = null;
            m_HubReadyLogged = false;
            // The username is not known here, so null is passed on.
            await OnSignedInAsync(signIn, SessionKind.Client, null);
        }

        bool EnsureAuthStore()
        {
            // An open store answers with whether it still holds its lock.
            if (m_AuthStore != null) return m_AuthStore.HoldsLock;
            if (m_AuthStoreRefused) return false;
            var store = new AuthStore(m_BackendUrl);
            // The refusal is remembered, so later sign-ins skip the store without retrying the
            // lock.
            if (!store.TryAcquire())
            {
                m_AuthStoreRefused = true;
                GqLog.Info(LogCategory, "Another game instance uses the stored sign-in for this backend; this one signs in fresh");
                return false;
            }
            m_AuthStore = store;
            return true;
        }

        private async Task LogoutCoreAsync()
        {
            string refreshToken = m_Tokens != null ? m_Tokens.RefreshToken : null;
            // Nothing is posted unless both tokens are present.
            if (refreshToken == null || m_Tokens.AccessToken == null) return;
            await m_Client.PostAsync<RefreshRequest, BackendClient.NoBody>("/v1/auth/logout",
                new RefreshRequest { RefreshToken = refreshToken }, null, RetryPolicy.Default);
        }

        private void SignOutLocally()
        {
            // Quiet sign-out: the session ends and the stored sign-in of a client is cleared, but
            // no notice is kept and SignedOut is not raised.
            EndSession();
            if (m_Kind == SessionKind.Client) m_AuthStore?.Clear();
            m_SignedOutInfo = null;
            SetStatus(OnlineSessionState.SignedOut);
        }

        void ForceSignOut(string reason, DateTime? bannedUntil = null)
        {
            if (!m_Active) return;
            // Already signed out with a notice: only a late ban end may be added, and nothing is
            // raised again.
            if (m_Status == OnlineSessionState.SignedOut && m_SignedOutInfo != null)
            {
                m_SignedOutInfo = WithLateBanEnd(m_SignedOutInfo, reason, bannedUntil);
                return;
            }
            // Already signed out and holding no tokens, so there is no session to end.
            if (m_Status == OnlineSessionState.SignedOut && m_Tokens.AccessToken == null && !m_Tokens.HasRefreshToken) return;
            EndSession();
            // EndSession has cleared the tokens; MarkFinal follows that.
            m_Tokens.MarkFinal();
            if (m_Kind == SessionKind.Client) m_AuthStore?.Clear();
            // Reasons that forget the device token make the next password login send none.
            if (SignOutReasons.ForgetsDeviceToken(reason)) m_DeviceToken = null;
            // The ban end is kept only when the reason is banned.
            m_SignedOutInfo = new SignOutInfo(reason, reason == SignOutBanned ? bannedUntil : null, null);
            GqLog.Info(LogCategory, "Signed out reason=" + reason);
            SetStatus(OnlineSessionState.SignedOut);
            // Listeners are told after the status has already become SignedOut.
            SignedOut?.Invoke(reason);
        }

        /// <summary>
        /// A banned notice with no end, followed by a banned report carrying an end, gains that
        /// end. A notice that already has an end, or any other reason, is returned unchanged.
        /// </summary>
        internal static SignOutInfo WithLateBanEnd(SignOutInfo info, string reason, DateTime? bannedUntil) =>
            info != null && reason == SignOutBanned && bannedUntil != null && info.Reason == SignOutBanned && info.BannedUntil == null
                ? info.WithBanEnd(bannedUntil.Value) : info;

        void EndSession()
        {
            // The new generation makes every reply still in flight drop itself.
            m_SignIn++;
            m_HubPoll.Reset(m_SignIn);
            m_Tokens.Clear();
            m_Realtime.Stop();
            m_Joiner.Reset();
            m_State.Reset();
            m_OwnProfileMode = null;
            m_OwnProfileVariant = null;
            // Reset so the next sign-in probes latency and reloads regions before its first queue.
            m_LastLatencyAt = default;
            m_RegionsLoadedAt = default;
            m_QosProbeTask = null;
            m_HubReadyLogged = false;
            // An armed Play Again is logged as failed and cancelled; the in-flight flag and
            // remembered queue are cleared with it.
            if (m_PlayAgain.IsArmed) { GqLog.Info(LogCategory, "Play again failed code=" + PlayAgainCancelledBySessionEnd); m_PlayAgain.Cancel(); }
            m_PlayAgainInFlight = false;
            m_LastQueue = null;
            m_StaleMatchFound = null;
        }

        void OnSessionRejected(ApiError error)
        {
            // A ban signs out at once with the end date from the error details.
            if (error != null && error.Code == SignOutBanned) { ForceSignOut(SignOutBanned, error.Details?.Until); return; }
            // Other rejections sign out only once the token set holds neither an access token nor
            // a refresh token.
            if (IsSignedIn && m_Tokens.AccessToken == null && !m_Tokens.HasRefreshToken) ForceSignOut(SignOutRevoked);
        }

        void OnRefreshRejected(ApiError error)
        {
            // A client's stored sign-in is cleared even when not signed in, such as while
            // SigningIn.
            if (m_Kind == SessionKind.Client) m_AuthStore?.Clear();
            if (!IsSignedIn) return;
            if (error?.Code == SignOutBanned) ForceSignOut(SignOutBanned, error.Details?.Until);
            else ForceSignOut(SignOutRevoked);
        }

        void OnRefreshTokenRotated(string refreshToken)
        {
            // The rotated token is saved with the current device token only by the instance
            // holding the store lock.
            if (m_Kind == SessionKind.Client && m_AuthStore != null && m_AuthStore.HoldsLock) m_AuthStore.Save(refreshToken, m_DeviceToken);
        }

        /// <summary>
        /// A socket that needs a refresh gets state and friends reread.
        /// </summary>
        void OnRealtimeNeedsRefresh() => RefreshAsync(StateRefresh.State | StateRefresh.Friends);

        void OnRealtimeRevoked(string reason) => SignOutForRevocation(reason);

        // A voluntary sign-out ends the session quietly; any other revocation is final and reported.
        void SignOutForRevocation(string wireReason)
        {
            // A voluntary revocation ends a signed-in or signing-in session quietly; other reasons
            // are mapped from the wire and signed out with a notice.
            if (SignOutReasons.IsVoluntary(wireReason))
            {
                if (IsSignedIn || m_Status == OnlineSessionState.SigningIn) SignOutLocally();
                return;
            }
            ForceSignOut(SignOutReasons.FromWire(wireReason));
        }

        private void OnRealtimeEvent(string type, object data)
        {
            // Signed-out sessions ignore events; SigningIn still receives them so a ban or
            // revocation can end a sign-in in progress.
            if (!IsSignedIn && m_Status != OnlineSessionState.SigningIn) return;
            switch (type)
            {
                case SignOutBanned:
                    ForceSignOut(SignOutBanned, (data as BannedEvent)?.Until);
                    return;
                case SignOutRevoked:
                    SignOutForRevocation((data as ReasonEvent)?.Reason);
                    return;
                case "match_ready":
                    // The hint is applied and the joiner told before the refresh starts, so the
                    // joiner acts on the match before the reread arrives.
                    MatchRefEvent ready = data as MatchRefEvent;
                    if (ready != null)
                    {
                        GqLog.Info(LogCategory, "Match ready match=" + MatchJoiner.MatchLogId(ready.MatchId));
                        StateRefresh readyWork = m_State.ApplyHint(type, data);
                        m_Joiner.OnMatchReady(ready.MatchId);
                        RefreshAsync(readyWork);
                    }
                    return;
                case "match_failed":
                {
                    // The hint is applied even when the payload is not a MatchFailedEvent; the
                    // joiner is told only when it is.
                    StateRefresh failedWork = m_State.ApplyHint(type, data);
                    MatchFailedEvent failed = data as MatchFailedEvent;
                    if (failed != null) m_Joiner.OnMatchFailed(failed.MatchId);
                    RefreshAsync(failedWork);
                    return;
                }
                case "latency_requested":
                    m_State.ApplyHint(type, data);
                    // The server asked for latency, so a forced probe starts without waiting for
                    // the interval.
                    _ = ProbeLatencyAsync(true);
                    return;
            }
            // Any other type goes through ApplyHint. Its Hub flag becomes a hub poll request,
            // tagged Hello for hello, and is removed before RefreshAsync.
            StateRefresh refresh = m_State.ApplyHint(type, data);
            if (type == "match_found") OnMatchFoundApplied(data as MatchFoundEvent);
            if ((refresh & StateRefresh.Hub) != 0)
            {
                m_HubPoll.Request(Now, type == "hello" ? HubReadReason.Hello : HubReadReason.ContentChanged);
                refresh &= ~StateRefresh.Hub;
            }
            RefreshAsync(refresh);
        }

        static void OnMatchFoundApplied(MatchFoundEvent found)
        {
            // Offers without a match id are neither logged nor raised.
            if (found == null || found.MatchId == Guid.Empty) return;
            GqLog.Info(LogCategory, "Match found match=" + MatchJoiner.MatchLogId(found.MatchId) + " queue=" + found.Mode + "/" + found.Variant);
            RaiseMatchFoundReceived(found);
        }

        async Task RefreshAsync(StateRefresh what)
        {
            // Without an access token only the Catalog flag survives, so State|Friends|Catalog
            // becomes Catalog.
            if (what == StateRefresh.None || m_Client == null) return;
            int signIn = m_SignIn;
            if (m_Tokens.AccessToken == null) what &= StateRefresh.Catalog;
            // A State request replaces the separate party read; Party is fetched alone only when
            // State is not asked for.
            if ((what & StateRefresh.State) != 0)
            {
                await FetchStateAsync();
            }
            else if ((what & StateRefresh.Party) != 0)
            {
                ApiResult<PartyView> party = await m_Client.GetAsync<PartyView>("/v1/party", RetryPolicy.Default);
                if (party.Ok && signIn == m_SignIn) m_State.ApplyParty(party.Value);
            }
            // Each later step checks the generation and token again, since earlier awaits may span
            // a sign-out.
            if ((what & StateRefresh.Friends) != 0 && signIn == m_SignIn && m_Tokens.AccessToken != null)
            {
                ApiResult<FriendsResponse> friends = await m_Client.GetAsync<FriendsResponse>("/v1/friends", RetryPolicy.Default);
                if (friends.Ok && signIn == m_SignIn) m_State.ApplyFriends(friends.Value);
            }
            if ((what & StateRefresh.Catalog) != 0 && signIn == m_SignIn)
                await LoadCatalogAsync();
            if ((what & StateRefresh.Hub) != 0 && signIn == m_SignIn && m_Tokens.AccessToken != null)
                m_HubPoll.Request(Now, HubReadReason.ContentChanged);
            if ((what & StateRefresh.Profile) != 0 && signIn == m_SignIn && m_Tokens.AccessToken != null)
                await FetchOwnProfileAsync(m_OwnProfileMode, m_OwnProfileVariant);
        }

        async Task<ApiResult<HubSummary>> FetchHubSummaryAsync()
        {
            int signIn = m_SignIn;
            // No retry policy here; PollHubOnceAsync hands the status and retry-after to the hub
            // poll, which schedules the next read.
            ApiResult<HubSummary> result = await m_Client.GetAsync<HubSummary>("/v1/hub/summary", RetryPolicy.None);
            if (result.Ok && result.Value != null && signIn == m_SignIn) m_State.ApplyHubSummary(result.Value);
            return result;
        }

        async Task<ApiResult<MeState>> FetchStateAsync()
        {
            int signIn = m_SignIn;
            if (m_Tokens.AccessToken == null) return new ApiResult<MeState>(0, null, new ApiError(0, ErrorSignedOut, 0, null));
            // The offer held before the read is captured, so a stale offer can be told apart from
            // one that arrived during it.
            MatchFoundEvent foundAtStart = m_State.MatchFound;
            ApiResult<MeState> state = await m_Client.GetAsync<MeState>("/v1/me/state", RetryPolicy.Default);
            if (!state.Ok || state.Value == null || signIn != m_SignIn) return state;
            m_State.ApplyMeState(state.Value);
            MarkStaleMatchFound(foundAtStart);
            // Logs once per sign-in after the first applied state, including during SigningIn.
            if (!m_HubReadyLogged && (m_Status == OnlineSessionState.SigningIn || IsSignedIn)) { m_HubReadyLogged = true; GqLog.Info(LogCategory, "Hub ready"); }
            // The joiner weighs the active match only at the hub, told whether this is a bot
            // session.
            if (m_Status == OnlineSessionState.Hub)
                m_Joiner.ConsiderActiveMatch(m_State.ActiveMatch, m_Kind == SessionKind.Bot);
            return state;
        }

        void MarkStaleMatchFound(MatchFoundEvent foundAtStart)
        {
            MatchFoundEvent found = m_State.MatchFound;
            // An offer already marked is not marked or logged again.
            if (ReferenceEquals(found, m_StaleMatchFound) || !IsMatchFoundStale(found, foundAtStart, m_State.ActiveMatch != null, m_State.Queue != null)) return;
            m_StaleMatchFound = found;
            GqLog.Info(LogCategory, "Match found stale: the state has no active match");
        }

        async Task LoadCatalogAsync()
        {
            // mayStartUpdate is worked out from the current status, join phase and queue, so an
            // update never starts mid-join or while queued.
            ApiResult<ClientConfig> config = await m_Client.GetAsync<ClientConfig>("/v1/meta/client-config", RetryPolicy.Default);
            bool mayStartUpdate = ClientAutoUpdater.MayStartAtBoot(
                m_CatalogApplied, m_Status, m_Joiner == null || m_Joiner.Phase == JoinPhase.Idle, m_State.Queue != null);
            if (!config.Ok || config.Value == null)
            {
                // A 426 answer starts the required update when allowed; any other failure leaves
                // the catalog unchanged.
                if (config.Status == 426 && mayStartUpdate) ClientAutoUpdater.TryStartRequired();
                return;
            }
            bool updateAvailable = ClientAutoUpdater.IsUpdateAvailable(config.Value.LatestBuildId, BuildStamp.BuildId);
            m_CatalogApplied = true;
            // A started update skips applying the catalog; otherwise it is applied with the update
            // flag.
            if (updateAvailable && mayStartUpdate && ClientAutoUpdater.TryStart(config.Value)) return;
            m_State.ApplyCatalog(config.Value, updateAvailable);
        }

        private void OnClientConnected()
        {
            m_Joiner.OnClientConnected();
        }

        private void OnClientDisconnected(string reason)
        {
            JoinPhase phase = m_Joiner.Phase;
            // Only disconnects while connecting or in a match are handled; others are ignored.
            if (!m_Active || phase != JoinPhase.Connecting && phase != JoinPhase.InMatch) return;
            // match_over and requeued return to the hub; only match_over clears the active match,
            // by the id the joiner held.
            if (reason == "match_over" || reason == "requeued")
            {
                Guid matchId = m_Joiner.CurrentMatchId ?? Guid.Empty;
                m_Joiner.Reset();
                if (reason == "match_over") m_State.ClearActiveMatch(matchId);
                ReturnToHub(reason);
                return;
            }
            // A banned disconnect resets the joiner before signing out, without a ban end date.
            if (reason == SignOutBanned)
            {
                m_Joiner.Reset();
                ForceSignOut(SignOutBanned);
                return;
            }
            // Any other reason is left to the joiner.
            m_Joiner.OnClientDisconnected(reason);
        }

        private void ReturnToHub(string reason)
        {
            m_LastReturnReason = reason;
            // The left-match timer is reset so an older stop is not counted again.
            m_ClientStoppedSince = -1;
            GqLog.Info(LogCategory, "Returned to Hub reason=" + reason);
            // The status moves to Hub only while signed in, but listeners and the state reread run
            // either way.
            if (IsSignedIn) SetStatus(OnlineSessionState.Hub);
            ReturnedToHub?.Invoke(reason);
            RefreshAsync(StateRefresh.State);
        }

        private void UpdateLeftMatch()
        {
            // Timing runs only while both the status and the joiner say InMatch.
            if (m_Status != OnlineSessionState.InMatch || m_Joiner.Phase != JoinPhase.InMatch)
            {
                m_ClientStoppedSince = -1;
                return;
            }
            NetworkManager manager = m_Bootstrap != null ? m_Bootstrap.NetworkManager : null;
            // A running client or a shutdown in progress resets the timer.
            if (manager != null && (manager.IsClient || manager.ShutdownInProgress))
            {
                m_ClientStoppedSince = -1;
                return;
            }
            // The first stopped frame only stamps the time; LeftGraceSeconds must pass before the
            // hub return.
            if (m_ClientStoppedSince < 0)
            {
                m_ClientStoppedSince = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - m_ClientStoppedSince >= LeftGraceSeconds)
            {
                m_Joiner.Reset();
                ReturnToHub(ReasonLeft);
            }
        }

        void UpdatePlayAgain()
        {
            if (!m_PlayAgain.IsArmed) return;
            bool atHub = m_Status == OnlineSessionState.Hub;
            // Settled means no active match, no queue, no live offer and an idle joiner; the plan
            // may send only when also at the hub.
            bool settled = m_State.ActiveMatch == null && m_State.Queue == null && !HasLiveMatchFound && m_Joiner.Phase == JoinPhase.Idle;
            switch (m_PlayAgain.Tick(UnityEngine.Time.unscaledTime, atHub, settled, m_PlayAgainInFlight))
            {
                // The post is started but not awaited; m_PlayAgainInFlight keeps later ticks from
                // sending it again.
                case PlayAgainStep.Queue: PostPlayAgainAsync(m_PlayAgain.Request); return;
                case PlayAgainStep.Expired:
                {
                    GqLog.Info(LogCategory, "Play again expired");
                    RaisePlayAgainFinished(Failure(ErrorPlayAgainExpired));
                    return;
                }
            }
        }

        async Task PostPlayAgainAsync(QueueRequest request)
        {
            int signIn = m_SignIn;
            // The in-flight flag is cleared only in the same generation; EndSession clears it
            // otherwise.
            m_PlayAgainInFlight = true;
            ApiResult result;
            // A thrown post becomes a busy failure, so the plan still receives an answer.
            try { result = await QueueCoreAsync(request.Mode, request.Variant, request.Region, request.BotCount, request.BotDifficulty); }
            catch (Exception error) { GqLog.Warn(LogCategory, "Play again post threw " + error.GetType().Name); result = Failure(ErrorBusy); }
            finally { if (signIn == m_SignIn) m_PlayAgainInFlight = false; }
            // An answer that arrives after the sign-in ended is dropped.
            if (signIn != m_SignIn) return;
            ApiError err = result.Error;
            // The plan decides from success, the error code and its detail reason; Done and Failed
            // both raise PlayAgainFinished.
            switch (m_PlayAgain.OnAnswer(result.Ok, err?.Code, err?.Details?.Reason, UnityEngine.Time.unscaledTime))
            {
                case PlayAgainStep.Done:
                    GqLog.Info(LogCategory, "Play again queued");
                    RaisePlayAgainFinished(result);
                    break;
                case PlayAgainStep.Failed:
                    GqLog.Info(LogCategory, "Play again failed code=" + m_PlayAgain.FailureCode);
                    RaisePlayAgainFinished(result);
                    break;
            }
        }

        void CancelPlayAgainForJoin()
        {
            // A plan whose post is already in flight is left alone; its answer still comes through
            // PostPlayAgainAsync.
            if (m_PlayAgain.IsArmed && !m_PlayAgainInFlight)
            {
                GqLog.Info(LogCategory, "Play again failed code=" + PlayAgainCancelledByJoin);
                m_PlayAgain.Cancel();
            }
        }

        // Refresh slightly ahead of expiry, retrying no more often than TokenRefreshRetrySeconds.
        void UpdateTokenRefresh()
        {
            // Only a signed-in session with an access token, past the retry wait, checks expiry.
            if (!IsSignedIn || m_Tokens.AccessToken == null || Time.unscaledTime < m_NextTokenRefreshAt) return;
            DateTime now = DateTime.UtcNow;
            // More than 60 seconds left means nothing to do yet.
            if ((m_Tokens.AccessExpiresAt - now).TotalSeconds > TokenRefreshLeadSeconds) return;
            m_NextTokenRefreshAt = Time.unscaledTime + TokenRefreshRetrySeconds;
            // The refresh is started without awaiting; rotation or rejection arrives through the
            // token set's events.
            m_Client.RefreshAsync(m_Tokens.AccessToken);
        }

        // The realtime hints are the fast path; this bounded poll covers a dropped socket while a match is found, being joined,
        // or active outside the match. It stops while the socket is healthy.
        void UpdateStatePoll()
        {
            // Skipped while the socket is connected, a poll is running, the joiner polls by
            // itself, or the interval has not passed.
            if (!IsSignedIn || m_State.ConnectionState == OnlineConnectionState.Connected || m_StatePollInFlight || m_Joiner.Phase == JoinPhase.Polling || Time.unscaledTime < m_NextStatePollAt) return;
            // Polls only with a live offer, a join in progress, or an active match the client is
            // not in.
            if (!(HasLiveMatchFound || m_Joiner.IsJoining || (m_State.ActiveMatch != null && m_Status != OnlineSessionState.InMatch))) return;
            m_NextStatePollAt = Time.unscaledTime + StatePollSeconds;
            PollStateOnceAsync();
        }

        async Task PollStateOnceAsync()
        {
            // The flag is cleared in finally, so a throwing read does not block later polls.
            m_StatePollInFlight = true;
            try
            {
                await FetchStateAsync();
            }
            finally
            {
                m_StatePollInFlight = false;
            }
        }

        void UpdatePenaltyExpiry()
        {
            // When a penalty's refresh is due at the hub, the state is reread.
            if (m_Status == OnlineSessionState.Hub && m_State.PenaltyRefreshDue(DateTime.UtcNow))
                RefreshAsync(StateRefresh.State);
        }

        /// <summary>
        /// Real time since startup, unaffected by time scale, used for sign-in timing and the hub
        /// poll.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        void UpdateHubPoll()
        {
            int ticket;
            // Standby means at the hub with no active match.
            bool standby = m_Status == OnlineSessionState.Hub && m_State.ActiveMatch == null;
            // The hub poll hands out a ticket that must come back through Complete.
            if (m_HubPoll.TryBegin(Now, standby, out ticket)) PollHubOnceAsync(ticket);
        }

        async Task PollHubOnceAsync(int ticket)
        {
            // Status 0 stands for a thrown read; the finally still completes the ticket.
            int status = 0;
            int retryAfterSeconds = 0;
            try
            {
                ApiResult<HubSummary> result = await FetchHubSummaryAsync();
                bool inspectable = result.Ok && result.Value != null;
                bool successStatus = result.Status is >= 200 and < 300;
                // A success status without a usable summary is reported as status 0.
                status = inspectable ? result.Status : successStatus ? 0 : result.Status;
                // The backend's retry-after, or 0, goes to the hub poll.
                retryAfterSeconds = result.Error?.RetryAfterSeconds ?? 0;
            }
            finally
            {
                m_HubPoll.Complete(ticket, Now, status, retryAfterSeconds);
            }
        }

        Task<ApiResult> ProbeLatencyAsync(bool force)
        {
            if (!IsSignedIn) return Task.FromResult(Failure(m_Active ? ErrorSignedOut : ErrorInactive));
            // Without force, a recent upload answers 204 with no probe.
            if (!force && m_LastLatencyAt != default && DateTime.UtcNow - m_LastLatencyAt < MenuProbeInterval) return Task.FromResult(new ApiResult(204, null));
            // A probe in flight is shared instead of starting a second one.
            if (m_QosProbeTask != null) return m_QosProbeTask;
            Task<ApiResult> task = RunQosProbeAsync(m_SignIn);
            m_QosProbeTask = task;
            // Clears the shared task when it ends, and only if it is still the current one.
            ClearQosTaskAsync(task);
            return task;
        }

        async Task<ApiResult> RunQosProbeAsync(int signIn)
        {
            var regions = m_State.Regions;
            // Regions are loaded when missing or four minutes old; a failed load or a changed
            // generation stops the probe.
            if (regions == null || DateTime.UtcNow - m_RegionsLoadedAt >= MenuProbeInterval)
            {
                ApiResult regionResult = await GetRegionsAsync();
                if (!regionResult.Ok || signIn != m_SignIn) return regionResult;
                regions = m_State.Regions;
            }
            LatencyReport report;
            // Cancellation by Shutdown reports signed_out; any other exception reports
            // network_error.
            try { report = await m_Qos.ProbeAsync(regions, m_Lifetime.Token); }
            catch (OperationCanceledException) { return Failure(ErrorSignedOut); }
            catch (Exception error) { GqLog.Warn(LogCategory, "QoS probe failed (" + error.GetType().Name + ")."); return new ApiResult(0, new ApiError(0, "network_error", 0, null)); }
            // Stops before uploading if the session ended during the probe.
            if (signIn != m_SignIn || !IsSignedIn) return Failure(ErrorSignedOut);
            ApiResult result = await m_Matchmaking.UploadLatencyAsync(report);
            if (result.Ok && signIn == m_SignIn)
            {
                // The time stamp and report are kept only after a successful upload in the same
                // generation.
                m_LastLatencyAt = DateTime.UtcNow;
                m_State.ApplyLatency(report);
            }
            return result;
        }

        async Task ClearQosTaskAsync(Task<ApiResult> task)
        {
            // The task is awaited only to learn when it ends.
            try { await task; }
            finally { if (ReferenceEquals(m_QosProbeTask, task)) m_QosProbeTask = null; }
        }

        async Task<ApiResult> ActAsync(Func<Task<ApiResult>> action, StateRefresh refreshOnSuccess)
        {
            if (!IsSignedIn) return Failure(m_Active ? ErrorSignedOut : ErrorInactive);
            ApiResult result = await action();
            // The given reread runs only on success, and the action's result is returned as it
            // was.
            if (result.Ok) await RefreshAsync(refreshOnSuccess);
            return result;
        }

        private async Task<ApiResult> Post<TBody>(string path, TBody body) where TBody : class
        {
            // The body is discarded; only status and error are returned.
            return Plain(await m_Client.PostAsync<TBody, BackendClient.NoBody>(path, body, null, RetryPolicy.Default));
        }

        private void SetStatus(OnlineSessionState status)
        {
            // An unchanged status raises nothing.
            if (m_Status == status) return;
            OnlineSessionState previous = m_Status;
            m_Status = status;
            if (status == OnlineSessionState.Hub)
            {
                // Entering the hub tells the hub poll whether a summary is already held; the
                // sign-in time is logged only when coming from SigningIn.
                m_HubPoll.OnEnterHub(Now, m_State.HubSummary != null);
                if (previous == OnlineSessionState.SigningIn) GqLog.Info(LogCategory, "Hub status after=" + (Now - m_SignInStartedAt).ToString("0.00", CultureInfo.InvariantCulture) + "s");
            }
            StatusChanged?.Invoke(status);
        }

        private static ApiResult Plain(ApiResult result)
        {
            // Copies only status and error, dropping any value.
            return new ApiResult(result.Status, result.Error);
        }

        private static ApiResult Failure(string code)
        {
            // Local failures use status 0 and the given code.
            return new ApiResult(0, new ApiError(0, code, 0, null));
        }

        // Lowercase letters, digits and hyphens, 3 to 80 characters.
        public static bool IsNewsSlug(string value)
        {
            // news-2024 passes; ab is too short, and News or a_b fail the character check.
            if (string.IsNullOrEmpty(value) || value.Length is < 3 or > 80) return false;
            foreach (char c in value)
                if (c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')) return false;
            return true;
        }

        private static Task DelaySeconds(double seconds)
        {
            // Negative delays are clamped to zero.
            return Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)));
        }

        private static string KindName(SessionKind kind)
        {
            return kind == SessionKind.Bot ? "bot" : "client";
        }

        private static string SafeBuildId()
        {
            // Falls back to unknown when reading the build id throws.
            try { return BuildStamp.BuildId; }
            catch (Exception) { return "unknown"; }
        }

        private static string DeviceName()
        {
            string name = SystemInfo.deviceName;
            // A blank name or n/a becomes QuasaVik. Otherwise the name is trimmed and cut to
            // Limits.MaxDeviceNameChars characters.
            if (string.IsNullOrWhiteSpace(name) || name == "n/a") return "QuasaVik";
            name = name.Trim();
            return name.Length <= Limits.MaxDeviceNameChars ? name : name.Substring(0, Limits.MaxDeviceNameChars);
        }

        private static string PlatformName()
        {
            // Only Windows, macOS and Linux get their own names; every other family is other.
            switch (SystemInfo.operatingSystemFamily)
            {
                case OperatingSystemFamily.Windows: return "windows";
                case OperatingSystemFamily.MacOSX: return "macos";
                case OperatingSystemFamily.Linux: return "linux";
                default: return "other";
            }
        }

        // The match joiner's view of the session: ticket requests, the network connect, state polls and status changes.
        sealed class JoinHost : IMatchJoinHost
        {
            readonly OnlineSession m_Session;

            public JoinHost(OnlineSession session)
            {
                m_Session = session;
            }

            public DateTime UtcNow => DateTime.UtcNow;

            public Task<ApiResult<JoinTicketResponse>> RequestTicketAsync(Guid matchId)
            {
                // Before Activate there is no client, so the ticket request fails as
                // online_inactive.
                if (m_Session.m_Client == null)
                    return Task.FromResult(new ApiResult<JoinTicketResponse>(0, null, new ApiError(0, ErrorInactive, 0, null)));
                return m_Session.m_Client.PostAsync<object, JoinTicketResponse>(
                    "/v1/matches/" + matchId.ToString("D") + "/join-ticket", null, null, RetryPolicy.Default);
            }

            public bool Connect(JoinTicketResponse ticket)
            {
                GameNetworkBootstrap bootstrap = GameNetworkBootstrap.Instance;
                // Returns false without a bootstrap or ticket; the port is cast to ushort for
                // StartClient.
                return bootstrap != null && ticket != null && bootstrap.StartClient(ticket.Address, (ushort) ticket.Port, ticket);
            }

            public Task<ApiResult<MeState>> PollStateAsync() => m_Session.FetchStateAsync();

            /// <summary>
            /// Negative delays are clamped to zero.
            /// </summary>
            public Task DelayAsync(double seconds) => Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)));

            public void OnJoining(Guid matchId)
            {
                // A join cancels an armed Play Again that has not posted yet; the status moves
                // only while signed in.
                m_Session.CancelPlayAgainForJoin();
                if (m_Session.IsSignedIn) m_Session.SetStatus(OnlineSessionState.Joining);
            }

            public void OnConnected(Guid matchId)
            {
                // The status moves only while signed in, so a join finishing after a sign-out
                // cannot revive it.
                if (m_Session.IsSignedIn) m_Session.SetStatus(OnlineSessionState.InMatch);
            }

            public void OnWaiting(Guid matchId)
            {
                if (m_Session.IsSignedIn) m_Session.SetStatus(OnlineSessionState.Hub);
            }

            public void OnReturned(Guid matchId, string reason)
            {
                // A return from the joiner goes through the same hub return as a match end.
                m_Session.ReturnToHub(reason);
            }
        }
    }
}
