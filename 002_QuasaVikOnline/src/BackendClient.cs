using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Networking.Backend;
using QuasaVik.Core;
using GqJson = QuasaVik.Networking.Backend.GqJson;

namespace QuasaVik.Online
{
    /// <summary>
    /// The one place every backend call is assembled, authorised, retried and interpreted.
    /// </summary>
    /// <remarks>
    /// What a route may do, decided here and nowhere else:
    /// <list type="bullet">
    /// <item><description>A send is attempted at most four times — the first and at most three
    /// retries — and retries only network failures, 429 and 5xx.</description></item>
    /// <item><description>429 honours <c>Retry-After</c> up to a fixed 30-second ceiling; a larger value
    /// ends the call rather than sleeping an hour. Other retries use the published jitter.</description></item>
    /// <item><description>Every POST carries an <c>Idempotency-Key</c> unless the caller names one, and
    /// that key is sent on retries of the same logical request.</description></item>
    /// <item><description>Code-shaped error codes are preserved exactly; no branch on text.</description></item>
    /// <item><description>A malformed network, HTTP or JSON response ends the operation with a typed failure
    /// instead of waiting forever or crashing.</description></item>
    /// </list>
    ///
    /// The base URL is fixed at construction.
    /// </remarks>
    public sealed partial class BackendClient
    {
        /// <summary>The category every backend line is written under.</summary>
        public const string LogCategory = "Online";

        /// <summary>A send is attempted at most four times: the first and at most three retries.</summary>
        public const int MaxRetries = 3;

        /// <summary>A larger <c>Retry-After</c> ends the call rather than sleeping an hour.</summary>
        public const int MaxRetryAfterSeconds = 30;

        /// <summary>Client-side code for a 2xx body that did not match its contract.</summary>
        public const string CodeMalformedResponse = "malformed_response";

        /// <summary>Client-side code for any other status the contract does not describe.</summary>
        public const string CodeUnexpectedStatus = "unexpected_status";

        /// <summary>The response code of a successful call, for the diagnostic line only.</summary>
        private const string CodeOk = "ok";

        /// <summary>
        /// Every dependency except m_Tokens is required; a null token source turns authentication
        /// and refresh off.
        /// </summary>
        private readonly IHttpTransport m_Transport;
        private readonly ITokenSource m_Tokens;
        private readonly Func<string> m_ClientHeader;
        private readonly Func<double, Task> m_Delay;
        private readonly Func<double> m_Random;
        /// <summary>
        /// Shared by all callers so concurrent 401s wait on one rotation; RunRefreshAsync resets it
        /// to null when it finishes.
        /// </summary>
        private Task<bool> m_RefreshInFlight;

        /// <summary>Creates a client against a fixed backend origin.</summary>
        /// <param name="baseUrl">The backend origin.</param>
        /// <param name="transport">The request seam.</param>
        /// <param name="tokens">Null only for a caller that attaches tokens itself.</param>
        public BackendClient(Uri baseUrl, IHttpTransport transport, ITokenSource tokens)
            : this(baseUrl, transport, tokens, () => BuildStamp.ClientHeader, DefaultDelay, NewJitterSource())
        {
        }

        internal BackendClient(Uri baseUrl, IHttpTransport transport, ITokenSource tokens,
                               Func<string> clientHeader, Func<double, Task> delay, Func<double> random)
        {
            // The base URL is fixed here; every path is resolved against it in SendAsync.
            BaseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            m_Transport = transport ?? throw new ArgumentNullException(nameof(transport));
            m_Tokens = tokens;
            m_ClientHeader = clientHeader ?? throw new ArgumentNullException(nameof(clientHeader));
            m_Delay = delay ?? throw new ArgumentNullException(nameof(delay));
            m_Random = random ?? throw new ArgumentNullException(nameof(random));
        }

        /// <summary>The fixed backend origin every path is resolved against.</summary>
        public Uri BaseUrl { get; }

        /// <summary>
        /// The token was rejected and no successful refresh changed it. Subscribe the session
        /// owner to clear tokens and return to unauthenticated state; this client never does so.
        /// </summary>
        public event Action<ApiError> SessionRejected;

        /// <summary>
        /// Issues an authenticated GET.
        /// </summary>
        public Task<ApiResult<T>> GetAsync<T>(string path, RetryPolicy retry = RetryPolicy.Default)
        {
            // A GET carries no Idempotency-Key, because repeating a read does not change state.
            return SendAsync<T>("GET", path, null, null, true, retry);
        }

        /// <summary>
        /// Issues a POST with an <c>Idempotency-Key</c> that survives every retry of the
        /// call.
        /// </summary>
        /// <param name="idempotencyKey">A lowercase canonical UUID; generated when null.</param>
        public async Task<ApiResult<T>> PostAsync<TBody, T>(
            string path, TBody body, string idempotencyKey, RetryPolicy retry = RetryPolicy.Default)
        {
            // Serialised once before the loop, so every retry sends the same bytes, and the
            // finally block wipes them afterwards.
            var json = body is null ? null : GqJson.Serialize(body);
            try
            {
                // The key is created once here, outside the retry loop, so the server sees one key
                // for every attempt.
                return await SendAsync<T>("POST", path, json,
                    idempotencyKey ?? NewIdempotencyKey(), true, retry);
            }
            finally
            {
                if (json != null)
                {
                    // Clears the serialised body, which may contain a password, once the whole
                    // call has finished.
                    Array.Clear(json, 0, json.Length);
                }
            }
        }

        /// <summary>
        /// Issues an authenticated PUT with no idempotency key. The route is already a
        /// named resource, and repeating the same body produces the same resource state.
        /// </summary>
        public async Task<ApiResult> PutAsync<TBody>(string path, TBody body)
        {
            var json = body is null ? null : GqJson.Serialize(body);
            try
            {
                // The typed value is dropped; only the status and error are returned.
                var result = await SendAsync<NoBody>("PUT", path, json, null, true, RetryPolicy.Default);
                return new ApiResult(result.Status, result.Error);
            }
            finally
            {
                if (json != null)
                {
                    Array.Clear(json, 0, json.Length);
                }
            }
        }

        /// <summary>
        /// Issues an authenticated partial update. Update commands already provide their
        /// own conflict or ownership safeguards, so no extra idempotency header is
        /// fabricated here.
        /// </summary>
        public async Task<ApiResult<T>> PatchAsync<TBody, T>(string path, TBody body)
        {
            var json = body is null ? null : GqJson.Serialize(body);
            try
            {
                // No idempotency key, and always the default policy, so 429, 5xx and network
                // failures are retried.
                return await SendAsync<T>("PATCH", path, json, null, true, RetryPolicy.Default);
            }
            finally
            {
                if (json != null)
                {
                    Array.Clear(json, 0, json.Length);
                }
            }
        }

        /// <summary>
        /// Issues an authenticated DELETE with no request body and a fresh
        /// <c>Idempotency-Key</c> that is reused on its retries.
        /// </summary>
        public async Task<ApiResult> DeleteAsync(string path)
        {
            // The key is generated before SendAsync, so all retries share it.
            var result = await SendAsync<NoBody>(
                "DELETE", path, null, NewIdempotencyKey(), true, RetryPolicy.Default);
            return new ApiResult(result.Status, result.Error);
        }

        /// <summary>
        /// DELETE with a typed body and response; the caller chooses the retry policy.
        /// </summary>
        public async Task<ApiResult<T>> DeleteAsync<TBody, T>(string path, TBody body, RetryPolicy retry = RetryPolicy.Default)
        {
            var json = body is null ? null : GqJson.Serialize(body);
            try
            {
                // No idempotency key is sent here, unlike the body-less DeleteAsync overload.
                return await SendAsync<T>("DELETE", path, json, null, true, retry);
            }
            finally
            {
                if (json != null)
                {
                    Array.Clear(json, 0, json.Length);
                }
            }
        }

        /// <summary>
        /// Issues an UNAUTHENTICATED POST. Bootstrap needs this before a token exists.
        /// Unlike the authenticated <see cref="PostAsync{TBody,T}"/>, NO cached token is
        /// attached, so a 401 is NEVER answered with a refresh, a replay or
        /// <see cref="SessionRejected"/>.
        /// </summary>
        internal async Task<ApiResult<T>> PostAnonymousAsync<TBody, T>(string path, TBody body)
        {
            var json = body is null ? null : GqJson.Serialize(body);
            try
            {
                // authenticated false means no bearer token is sent, so the 401 refresh and reject
                // branches in SendAsync never apply.
                return await SendAsync<T>("POST", path, json, NewIdempotencyKey(), false,
                    RetryPolicy.Default);
            }
            finally
            {
                if (json != null)
                {
                    Array.Clear(json, 0, json.Length);
                }
            }
        }

        /// <summary>
        /// Drives the refresh, coalescing concurrent requests behind
        /// one rotation so a rotating credential is spent once per expiry, not once per
        /// request that happened to be in flight.
        ///
        /// Returns <b>true</b> once the caller holds a credential it may retry with — either the
        /// rotation succeeded, or the current token already differs from
        /// <paramref name="failedToken"/>. Returns <b>false</b> when the refresh failed or no
        /// token source is present.
        /// </summary>
        public Task<bool> RefreshAsync(string failedToken = null)
        {
            // Without a token source there is nothing to rotate, so the caller gets a rejection.
            if (m_Tokens is null)
            {
                return Task.FromResult(false);
            }

            // Returning the pending task makes concurrent callers share one rotation instead of
            // each spending the refresh token.
            var inFlight = m_RefreshInFlight;
            if (inFlight != null)
            {
                return inFlight;
            }

            // A request whose token was already replaced by a concurrent caller's
            // rotation retries with the replacement instead of starting a second rotation.
            var current = m_Tokens.AccessToken;
            // A token that differs from the failed one means another caller's rotation already
            // finished, so the request retries without rotating.
            if (failedToken != null && current != null && !string.Equals(current, failedToken, StringComparison.Ordinal))
            {
                return Task.FromResult(true);
            }

            // A rotation that finished synchronously is not stored, because its finally block
            // already cleared the field and storing it would leave a stale task there.
            var rotation = RunRefreshAsync();
            if (!rotation.IsCompleted)
            {
                m_RefreshInFlight = rotation;
            }

            return rotation;
        }

        /// <summary>
        /// A fresh lowercase canonical 36-character UUID. Each key is used at
        /// most once for a user operation and reused only on transport retries of
        /// that same operation.
        /// </summary>
        public static string NewIdempotencyKey()
        {
            // "D" gives the lowercase hyphenated 36-character form, for example 8-4-4-4-12 hex
            // digits.
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// The wait before retry <c>retryIndex + 1</c>: the larger of the response's
        /// <c>Retry-After</c> and the published jitter <c>(0.5 + random) * 2^retryIndex</c>.
        /// </summary>
        /// <returns>A negative value when <c>Retry-After</c> exceeds the 30-second
        /// ceiling, which says the request must end rather than sleep.</returns>
        public static double RetryDelaySeconds(int retryIndex, int retryAfterSeconds, double unit)
        {
            // Above 30 seconds the call ends; exactly 30 still waits.
            if (retryAfterSeconds > MaxRetryAfterSeconds)
            {
                return -1d;
            }

            // The unit is clamped to [0, 0.999999], so the factor is in [0.5, 1.5); retryIndex 2
            // gives 2 to just under 6 seconds.
            var jitter = (0.5d + Math.Max(0d, Math.Min(unit, 0.999999d))) * Math.Pow(2d, Math.Max(0, retryIndex));
            // Retry-After acts as a floor: with Retry-After 10 and a jitter of 3, the wait is 10
            // seconds.
            return Math.Max(retryAfterSeconds, jitter);
        }

        /// <summary>True for network or timeout failures, 429 and every 5xx. Nothing else retries.</summary>
        public static bool IsRetryableStatus(int status)
        {
            // Status 0 is a transport failure with no HTTP response.
            return status == 0 || status == 429 || (status >= 500 && status <= 599);
        }

        private async Task<bool> RunRefreshAsync()
        {
            try
            {
                // The token source does the rotation; an exception from it reaches every caller
                // awaiting the shared task.
                return await m_Tokens.RefreshAsync();
            }
            finally
            {
                // Cleared on success, failure or exception, so a later expiry starts a new
                // rotation.
                m_RefreshInFlight = null;
            }
        }

        /// <summary>
        /// True for every rejection that means the stored credential is no longer
        /// acceptable — including a code this build does not know about, since an unknown
        /// authentication code still means the token was refused.
        /// </summary>
        internal static bool IsSessionFailure(ApiError error)
        {
            // Only "invalid_credentials" keeps the session; every other code, unknown ones
            // included, and a null error count as session failures.
            return error is null || error.Code != "invalid_credentials";
        }

        private async Task<ApiResult<T>> SendAsync<T>(
            string method, string path, byte[] body, string idempotencyKey, bool authenticated, RetryPolicy retry)
        {
            // A path must be relative to the origin; the Uri resolution below would otherwise
            // replace BaseUrl's path.
            if (string.IsNullOrEmpty(path) || path[0] != '/')
            {
                throw new ArgumentException("A backend path starts with '/'.", nameof(path));
            }

            var url = new Uri(BaseUrl, path);
            // Query strings are removed before logging, so their values never reach the log.
            var logPath = StripQuery(path);
            var retries = 0;
            var replayed = false;

            while (true)
            {
                // The token is read fresh on each pass, so a replay after refresh sends the
                // rotated token.
                var token = authenticated ? m_Tokens?.AccessToken : null;
                var request = new HttpRequest(method, url, logPath, body, BuildHeaders(token, idempotencyKey));

                // SendSafeAsync never throws, so every path out of the loop returns a typed
                // result.
                var http = await SendSafeAsync(request);
                var result = Interpret<T>(http);
                Log(method, logPath, result, http);

                // An expired access credential is not a dead session: refresh once, then replay
                // the same request. Refresh owns this retry and is exempt from RetryPolicy.None.
                if (token != null && result.Status == 401 && !replayed && IsRefreshCode(result.Error))
                {
                    // Set before the await, so the replayed request can never trigger a second
                    // refresh.
                    replayed = true;
                    if (await RefreshAsync(failedToken: token))
                    {
                        continue;
                    }

                    // A failed refresh ends the call as rejected, without any ordinary retry.
                    RaiseRejected(result.Error);
                    return result;
                }

                if (token != null)
                {
                    // A 401 that the refresh policy did NOT consume and a 403 banned both
                    // mean the credential the server just refused is the one this backend
                    // holds. Clearance is a notification rather than something this client performs.
                    if ((result.Status == 401 && IsSessionFailure(result.Error)) || IsBanned(result))
                    {
                        RaiseRejected(result.Error);
                        return result;
                    }
                }

                // Any policy other than Default, a non-retryable status, or four attempts already
                // made ends the loop here.
                if (result.Ok || retry != RetryPolicy.Default || !IsRetryableStatus(result.Status) || retries >= MaxRetries)
                {
                    return result;
                }

                // Error is non-null here because result.Ok was false in the check above.
                var wait = RetryDelaySeconds(retries, result.Error.RetryAfterSeconds, m_Random());
                if (wait < 0)
                {
                    // Retry-After above the ceiling: end the call, do not sleep an hour.
                    return result;
                }

                // Counted before the wait, so MaxRetries limits sleeps as well as sends.
                retries += 1;
                await m_Delay(wait);
            }
        }

        private async Task<HttpResult> SendSafeAsync(HttpRequest request)
        {
            try
            {
                // A transport that returns null counts as a network failure, the same as a thrown
                // exception.
                return await m_Transport.SendAsync(request) ?? HttpResult.Failure("network_error");
            }
            catch (Exception)
            {
                // A faulty transport must not be able to leave this task faulted.
                return HttpResult.Failure("network_error");
            }
        }

        private List<KeyValuePair<string, string>> BuildHeaders(string token, string idempotencyKey)
        {
            // Capacity 4 fits Accept plus the three optional headers.
            var headers = new List<KeyValuePair<string, string>>(4) { new("Accept", "application/json") };

            // The client header is a diagnostic only, attached when present.
            var clientHeader = SafeClientHeader();
            if (clientHeader != null)
            {
                headers.Add(new KeyValuePair<string, string>("X-GQ-Client", clientHeader));
            }

            if (token != null)
            {
                // The token is sent only in this header, never in the URL or the logged path.
                headers.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + token));
            }

            if (idempotencyKey != null)
            {
                headers.Add(new KeyValuePair<string, string>("Idempotency-Key", idempotencyKey));
            }

            return headers;
        }

        /// <summary>
        /// The embedded client-build diagnostic, present-only: a null value or a failure
        /// yields null and omits the header. Never throws, so a missing
        /// build identity can never block sign-in or gameplay.
        /// </summary>
        private string SafeClientHeader()
        {
            try
            {
                // The factory is called once per attempt, so a value that changes between attempts
                // is picked up.
                return m_ClientHeader();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a raw exchange into the typed call result, including the two errors that are
        /// about the response rather than the server: a 2xx body that does not deserialise to
        /// <typeparamref name="T"/>, and any other status that is not the contract's error shape.
        /// </summary>
        internal static ApiResult<T> Interpret<T>(HttpResult http)
        {
            // Status 0 keeps the transport's own error code when there is one, otherwise
            // "network_error".
            if (http.Status == 0)
            {
                return new ApiResult<T>(0, default, new ApiError(0, http.TransportError ?? "network_error", 0, null));
            }

            if (http.Status >= 200 && http.Status <= 299)
            {
                // A 2xx with no body succeeds with default(T), even when T expects a body.
                if (typeof(T) == typeof(NoBody) || http.Body == null || http.Body.Length == 0)
                {
                    return new ApiResult<T>(http.Status, default, null);
                }

                // A JSON null that parses but yields null counts as malformed, never as a success
                // with a null value.
                if (GqJson.TryDeserialize<T>(http.Body, out var value) && value != null)
                {
                    return new ApiResult<T>(http.Status, value, null);
                }

                // The exchange completed, but its content cannot stand in for an application
                // object; report it rather than surfacing a half-built one.
                return new ApiResult<T>(http.Status, default, new ApiError(http.Status, CodeMalformedResponse, 0, null));
            }

            // Only a well-formed error envelope with a code-shaped code keeps the server's code;
            // anything else becomes unexpected_status.
            if (http.Body != null && http.Body.Length > 0
                && GqJson.TryDeserialize<ErrorResponse>(http.Body, out var error)
                && error?.Error != null && IsCodeShaped(error.Error.Code))
            {
                var code = error.Error.Code;
                // A negative Retry-After from the server is clamped to 0, meaning no requested
                // wait.
                var retryAfter = Math.Max(0, error.Error.RetryAfterSeconds);
                return new ApiResult<T>(http.Status, default, new ApiError(http.Status, code, retryAfter, error.Error.Details));
            }

            return new ApiResult<T>(http.Status, default, new ApiError(http.Status, CodeUnexpectedStatus, 0, null));
        }

        private void RaiseRejected(ApiError error)
        {
            SessionRejected?.Invoke(error);
        }

        private static bool IsRefreshCode(ApiError error)
        {
            // Only these two codes start a refresh; any other 401 goes straight to the
            // session-failure check.
            return error != null && (error.Code == "token_expired" || error.Code == "unauthorized");
        }

        private static bool IsBanned(ApiResult result)
        {
            return result.Status == 403 && result.Error != null && result.Error.Code == "banned";
        }

        /// <summary>Lowercase letters, digits and underscores only, at most 64 characters.</summary>
        private static bool IsCodeShaped(string code)
        {
            // Longer than 64 characters is rejected, which keeps odd server text out of Code and
            // the logs.
            if (string.IsNullOrEmpty(code) || code.Length > 64)
            {
                return false;
            }

            for (var i = 0; i < code.Length; i++)
            {
                var ch = code[i];
                // Uppercase letters, hyphens and spaces all fail, so the code cannot carry
                // free-form text.
                if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '_')
                {
                    return false;
                }
            }

            return true;
        }

        private static void Log(string method, string path, ApiResult result, HttpResult http)
        {
            // Only the method, the path without its query, the status and the code are logged;
            // bodies and headers never are.
            var code = result.Ok ? CodeOk : result.Error.Code;
            var line = method + " " + path + " -> " + result.Status.ToString(CultureInfo.InvariantCulture) + " " + code;

            // Transport failures and server errors are warning-level.
            if (http.Status == 0 || http.Status >= 500)
            {
                GqLog.Warn(LogCategory, line);
                return;
            }

            GqLog.Info(LogCategory, line);
        }

        private static string StripQuery(string path)
        {
            var query = path.IndexOf('?');
            return query < 0 ? path : path.Substring(0, query);
        }

        private static Task DefaultDelay(double seconds)
        {
            // Negative waits are clamped to zero because Task.Delay throws for negative spans
            // other than -1 ms.
            return Task.Delay(TimeSpan.FromSeconds(Math.Max(0d, seconds)));
        }

        /// <summary>A request with nothing to send, for endpoints whose only outcome is the status.</summary>
        internal sealed class NoBody
        {
        }
    }
}
