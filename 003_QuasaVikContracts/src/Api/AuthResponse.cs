/*
 * Data shapes for account authentication. Register and login requests carry credentials, device
 * and session details, and a proof-of-work solution that names its challenge by ChallengeId. A
 * successful call returns an AuthResponse holding an account summary, an access/refresh token pair
 * and a device token. RefreshRequest carries only the refresh token.
 */
using System;

namespace QuasaVik.Contracts.Api
{
    public sealed class PowChallenge
    {
        public string ChallengeId { get; set; }
        public string Prefix { get; set; }
        public int Difficulty { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    public sealed class PowSolution
    {
        public string ChallengeId { get; set; }
        public string Nonce { get; set; }
    }

    public sealed class RegisterRequest
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string DeviceName { get; set; }
        public string Platform { get; set; }
        public string SessionKind { get; set; }
        public PowSolution Pow { get; set; }
    }

    public sealed class LoginRequest
    {
        /// <summary>
        /// Login is a single field, unlike RegisterRequest, which splits Username and Email.
        /// </summary>
        public string Login { get; set; }
        public string Password { get; set; }
        public string DeviceName { get; set; }
        public string Platform { get; set; }
        public string SessionKind { get; set; }
        public PowSolution Pow { get; set; }
        public string DeviceToken { get; set; }
    }

    public sealed class AccountSummary
    {
        public Guid Id { get; set; }
        public string Username { get; set; }
        public bool EmailVerified { get; set; }
    }

    public sealed class TokenPair
    {
        public string AccessToken { get; set; }
        public DateTime AccessExpiresAt { get; set; }
        public string RefreshToken { get; set; }
        public DateTime RefreshExpiresAt { get; set; }
        /// <summary>
        /// RefreshRequest does not send this id back, so a refresh is identified by the refresh
        /// token alone.
        /// </summary>
        public Guid SessionId { get; set; }
    }

    public sealed class AuthResponse
    {
        public AccountSummary Account { get; set; }
        public TokenPair Tokens { get; set; }
        public string DeviceToken { get; set; }
    }

    public sealed class RefreshRequest
    {
        public string RefreshToken { get; set; }
    }
}
