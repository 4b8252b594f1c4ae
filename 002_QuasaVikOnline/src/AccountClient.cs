using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Online
{
    /// <summary>The signed-in player's own account: profile, sessions, email, password.</summary>
    /// <remarks>
    /// Each method names exactly one route.
    ///
    /// Current password, new password and verification code are secret.
    /// They are sent once, cleared on the request object before the task returns, and
    /// never interpolated into a log line, an exception, a UI label or an analytics value.
    /// </remarks>
    internal sealed class AccountClient
    {
        /// <summary>The profile and roles, returned by the same call that starts signed-in state.</summary>
        public const string MePath = "/v1/me";

        /// <summary>The signed-in session's own device sessions.</summary>
        public const string SessionsPath = "/v1/auth/sessions";

        /// <summary>Sign this device out of every session, including this one.</summary>
        public const string LogoutAllPath = "/v1/auth/logout-all";

        /// <summary>
        /// Ask for a short-lived step-up authorisation before a sensitive action.
        /// </summary>
        public const string StepUpPath = "/v1/auth/step-up";

        /// <summary>
        /// Each path below names exactly one route; the account's own profile routes sit under
        /// MePath, and the code-and-verify routes under the auth prefix.
        /// </summary>
        public const string ChangeEmailPath = "/v1/me/email";
        public const string SendCodePath = "/v1/auth/email/send-code";
        public const string VerifyEmailPath = "/v1/auth/email/verify";
        public const string ChangePasswordPath = "/v1/me/password";
        public const string UsernamePath = "/v1/me/username";

        /// <summary>
        /// JSON field names reported in a validation failure's details, so a form can highlight the
        /// exact inputs that were rejected.
        /// </summary>
        private const string FieldPassword = "password";
        private const string FieldCurrentPassword = "currentPassword";
        private const string FieldNewPassword = "newPassword";
        private const string FieldNewEmail = "newEmail";
        private const string FieldCode = "code";
        private const string FieldUsername = "username";

        private readonly BackendClient m_Client;

        public AccountClient(BackendClient client)
        {
            // A null client fails here at construction rather than on the first call.
            m_Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Observer called, synchronously and after the secret fields were cleared,
        /// with every request object that carried a secret. Never touches the wire,
        /// the logs or any error.
        /// </summary>
        internal Action<object> SecretsCleared { get; set; }

        /// <summary>The signed-in profile with its role state, for display and route gating.</summary>
        public Task<ApiResult<MeResponse>> GetMeAsync()
        {
            return m_Client.GetAsync<MeResponse>(MePath);
        }

        /// <summary>The player's own sessions for review.</summary>
        public Task<ApiResult<SessionList>> ListSessionsAsync()
        {
            return m_Client.GetAsync<SessionList>(SessionsPath);
        }

        /// <summary>
        /// Revokes one of the signed-in player's own sessions.
        /// </summary>
        public async Task<ApiResult> RevokeSessionAsync(Guid sessionId)
        {
            // The session id is formatted as "D" (lowercase, hyphenated, no braces), so the path
            // is always SessionsPath + "/" + a 36-character id.
            var result = await m_Client
                .DeleteAsync<object, BackendClient.NoBody>(SessionsPath + "/" + sessionId.ToString("D"), null, RetryPolicy.Default);
            return Plain(result);
        }

        /// <summary>
        /// Signs out every session of this account, including this one. The caller clears
        /// the local refresh credential on success, so this client does not.
        /// </summary>
        public async Task<ApiResult> LogoutAllAsync()
        {
            // A null body sends no JSON, and a null key makes PostAsync generate a fresh
            // Idempotency-Key that is reused on this call's retries.
            var result = await m_Client
                .PostAsync<object, BackendClient.NoBody>(LogoutAllPath, null, null);
            return Plain(result);
        }

        /// <summary>
        /// Requests a step-up authorisation with the current password. NOT retried:
        /// a retry after a lost response could authorise twice.
        /// </summary>
        public async Task<ApiResult> StepUpAsync(string password)
        {
            // Empty input is rejected locally with status 0, so no request goes out and nothing
            // secret reaches the wire.
            if (string.IsNullOrEmpty(password))
            {
                return Invalid(FieldPassword);
            }

            // The password lives only on this request object, which the finally block clears
            // whether the send succeeds, fails or throws.
            var body = new StepUpRequest { Password = password };
            try
            {
                // RetryPolicy.None stops the retry loop, but a 401 refresh replay in SendAsync
                // still sends this request one more time.
                var result = await m_Client
                    .PostAsync<StepUpRequest, BackendClient.NoBody>(StepUpPath, body, null, RetryPolicy.None);
                return Plain(result);
            }
            finally
            {
                // Cleared before the observer runs, so SecretsCleared only ever sees the object
                // with its secret already removed.
                body.Password = null;
                SecretsCleared?.Invoke(body);
            }
        }

        /// <summary>
        /// Confirms the password with a step-up, then asks the server to move the account
        /// to a new address.
        /// </summary>
        public async Task<ApiResult> RequestEmailChangeAsync(string newEmail, string password)
        {
            // The address is trimmed but the password is not, because spaces at either end can
            // belong to a password.
            var address = newEmail?.Trim();
            var badAddress = string.IsNullOrEmpty(address);
            var badPassword = string.IsNullOrEmpty(password);
            if (badAddress || badPassword)
            {
                // Both bad fields are listed together so one round trip reports everything;
                // otherwise exactly the single bad field is named.
                return badAddress && badPassword
                    ? Invalid(FieldNewEmail, FieldPassword)
                    : Invalid(badAddress ? FieldNewEmail : FieldPassword);
            }

            // The step-up must succeed first; its failure is returned unchanged, and the email
            // change is never sent without it.
            var stepUp = await StepUpAsync(password);
            if (!stepUp.Ok)
            {
                return stepUp;
            }

            // The new address is not secret, so this body is not cleared, and the POST keeps the
            // default retry policy.
            var body = new ChangeEmailRequest { NewEmail = address };
            var result = await m_Client
                .PostAsync<ChangeEmailRequest, BackendClient.NoBody>(ChangeEmailPath, body, null);
            return Plain(result);
        }

        /// <summary>
        /// Sends a fresh verification code to the signed-in address.
        /// </summary>
        public async Task<ApiResult> SendVerifyCodeAsync()
        {
            // The purpose value is fixed; the server decides which address receives the code.
            var body = new SendCodeRequest { Purpose = "verify" };
            var result = await m_Client
                .PostAsync<SendCodeRequest, BackendClient.NoBody>(SendCodePath, body, null);
            return Plain(result);
        }

        /// <summary>
        /// Submits the verification code under the default retry policy.
        /// </summary>
        public async Task<ApiResult> ConfirmCodeAsync(string code)
        {
            // The code is trimmed before the empty check, so a code made only of spaces is
            // rejected locally.
            var trimmed = code?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return Invalid(FieldCode);
            }

            var body = new VerifyEmailRequest { Code = trimmed };
            try
            {
                // Unlike the password routes, this uses the default retry policy; the generated
                // Idempotency-Key is reused on each retry.
                var result = await m_Client
                    .PostAsync<VerifyEmailRequest, BackendClient.NoBody>(VerifyEmailPath, body, null);
                return Plain(result);
            }
            finally
            {
                // The finally block clears the code even when the send throws; the caller's own
                // string is not touched.
                body.Code = null;
                SecretsCleared?.Invoke(body);
            }
        }

        /// <summary>
        /// Sends the current and the new password. Not retried: both passwords are secret.
        /// </summary>
        public async Task<ApiResult> ChangePasswordAsync(string currentPassword, string newPassword)
        {
            // Passwords are checked only for being empty, never trimmed, so what the player typed
            // is sent as it is.
            var badCurrent = string.IsNullOrEmpty(currentPassword);
            var badNew = string.IsNullOrEmpty(newPassword);
            if (badCurrent || badNew)
            {
                return badCurrent && badNew
                    ? Invalid(FieldCurrentPassword, FieldNewPassword)
                    : Invalid(badCurrent ? FieldCurrentPassword : FieldNewPassword);
            }

            // Both secrets sit on one body so a single finally block clears them together.
            var body = new ChangePasswordRequest
            {
                CurrentPassword = currentPassword,
                NewPassword = newPassword,
            };
            try
            {
                var result = await m_Client
                    .PostAsync<ChangePasswordRequest, BackendClient.NoBody>(
                        ChangePasswordPath, body, null, RetryPolicy.None);
                return Plain(result);
            }
            finally
            {
                // Each field is cleared separately before the observer sees the object.
                body.CurrentPassword = null;
                body.NewPassword = null;
                SecretsCleared?.Invoke(body);
            }
        }

        /// <summary>
        /// Updates the trimmed display name. Repeated with the same value produces the same
        /// profile, so the default retry reasoning holds, but an ambiguous
        /// <c>username_taken</c> outcome is reported rather than turned into a retry.
        /// </summary>
        public Task<ApiResult<ChangeUsernameResponse>> RenameAsync(string username)
        {
            // The trimmed value is both what is checked and what is sent, so surrounding spaces
            // never reach the profile.
            var trimmed = username?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                // A local validation failure uses status 0 and a null value, the same shape as the
                // other Invalid results.
                return Task.FromResult(new ApiResult<ChangeUsernameResponse>(
                    0, null, InvalidError(FieldUsername)));
            }

            // PatchAsync sends no Idempotency-Key and always uses the default retry policy.
            return m_Client.PatchAsync<ChangeUsernameRequest, ChangeUsernameResponse>(
                UsernamePath, new ChangeUsernameRequest { Username = trimmed });
        }

        /// <summary>
        /// Sends the current password and reports the server's final disposition.
        /// Not retried: the password is secret and a repeat could contradict an outcome
        /// the player has already seen.
        /// </summary>
        public async Task<ApiResult<DeleteAccountResponse>> DeleteAccountAsync(string password)
        {
            // An empty password returns a typed failure with status 0 without touching the
            // network.
            if (string.IsNullOrEmpty(password))
            {
                return new ApiResult<DeleteAccountResponse>(0, null, InvalidError(FieldPassword));
            }

            // The password rides in the body of a DELETE to MePath, the same path GetMeAsync
            // reads.
            var body = new DeleteAccountRequest { Password = password };
            try
            {
                // The result is returned as it is, so the typed disposition stays; the finally
                // block still clears the password first.
                return await m_Client.DeleteAsync<DeleteAccountRequest, DeleteAccountResponse>(
                    MePath, body, RetryPolicy.None);
            }
            finally
            {
                body.Password = null;
                SecretsCleared?.Invoke(body);
            }
        }

        /// <summary>
        /// Drops the typed payload while keeping the outcome.
        /// </summary>
        private static ApiResult Plain(ApiResult result)
        {
            // Keeps Status and Error, so Ok is unchanged: it depends only on Error being null.
            return new ApiResult(result.Status, result.Error);
        }

        /// <summary>
        /// Status 0 here means "never sent", not a transport failure; the code "validation_failed"
        /// is what tells them apart.
        /// </summary>
        private static ApiResult Invalid(params string[] fields)
        {
            return new ApiResult(0, InvalidError(fields));
        }

        private static ApiError InvalidError(params string[] fields)
        {
            // The field list is copied into a new List, so later changes to the params array
            // cannot reach the error.
            var details = new ErrorDetails { Fields = new List<string>(fields) };
            return new ApiError(0, "validation_failed", 0, details);
        }
    }
}
