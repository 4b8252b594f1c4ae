using System;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Client side: what to do when the server refuses a join because the player token is in use.
    /// The first refusal retries with the same token once a crashed earlier connection has gone
    /// stale on the server; a second refusal means another live client holds the token, so the
    /// retry takes a fresh token. Further refusals are reported.
    /// </summary>
    public sealed class TokenInUseRetry
    {
        /// <summary>The wait before the same-token retry: the server's stale window and one heartbeat more.</summary>
        public const float SameTokenDelaySeconds = GameNetworkBootstrap.StaleConnectionSeconds + GameNetworkBootstrap.HeartbeatIntervalSeconds;
        public const float FreshTokenDelaySeconds = 0.5f;

        private TokenRetryStep m_LastStep;
        private bool m_OwnRetryMark;

        /// <summary>Forgets the retry chain (after a connect, or when the user stops).</summary>
        public void Reset()
        {
            m_LastStep = TokenRetryStep.None;
            m_OwnRetryMark = false;
        }

        /// <summary>Marks the next client start as a retry this class (or the reconnect loop) scheduled.</summary>
        public void MarkOwnRetry()
        {
            m_OwnRetryMark = true;
        }

        public bool TakeOwnRetryMark()
        {
            bool mark = m_OwnRetryMark;
            m_OwnRetryMark = false;
            return mark;
        }

        /// <summary>A start that is not an own retry begins a new chain.</summary>
        public void BeginAttempt(bool ownRetry)
        {
            if (!ownRetry)
            {
                m_LastStep = TokenRetryStep.None;
            }
        }

        public TokenRetryStep Next(string reason, bool userInitiated, out float delaySeconds)
        {
            delaySeconds = 0f;
            if (!userInitiated || !string.Equals(reason, ConnectionApprovalHandler.ReasonTokenInUse, StringComparison.Ordinal))
            {
                return TokenRetryStep.None;
            }
            switch (m_LastStep)
            {
                case TokenRetryStep.None:
                    m_LastStep = TokenRetryStep.SameToken;
                    delaySeconds = SameTokenDelaySeconds;
                    return TokenRetryStep.SameToken;
                case TokenRetryStep.SameToken:
                    m_LastStep = TokenRetryStep.FreshToken;
                    delaySeconds = FreshTokenDelaySeconds;
                    return TokenRetryStep.FreshToken;
                default:
                    return TokenRetryStep.None;
            }
        }
    }
}
