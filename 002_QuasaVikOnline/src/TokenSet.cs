using System;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Online
{
    /// <summary>Who a session signs in as: a player's client, or a development bot.</summary>
    public enum SessionKind
    {
        Client,
        Bot,
    }

    /// <summary>The credential BackendClient attaches, and the one rotation it may ask for after a 401.</summary>
    public interface ITokenSource
    {
        /// <summary>The bearer token to send, or null when there is none.</summary>
        string AccessToken { get; }

        /// <summary>Exchanges the refresh token for a new pair; true once a new access token is held.</summary>
        Task<bool> RefreshAsync();
    }

    /// <summary>
    /// The signed-in token pair. A refresh the server definitely refused (a 4xx other than 408/429)
    /// clears both tokens and reports the rejection; a transient failure keeps them for the next try.
    /// Once marked final, nothing - not even a refresh already in flight - brings the session back
    /// until the next Reset.
    /// </summary>
    public sealed class TokenSet : ITokenSource
    {
        SessionKind m_Kind;
        string m_AccessToken;
        DateTime m_AccessExpiresAt;
        string m_RefreshToken;
        Guid m_SessionId;
        bool m_Final;
        // Every change of the held credential bumps this, so a refresh answer that arrives after a
        // sign-out or a newer sign-in is dropped.
        int m_Generation;

        public TokenSet(SessionKind kind)
        {
            m_Kind = kind;
        }

        public string AccessToken => m_AccessToken;
        public DateTime AccessExpiresAt => m_AccessExpiresAt;
        public string RefreshToken => m_RefreshToken;
        public bool HasRefreshToken => !string.IsNullOrEmpty(m_RefreshToken);
        public Guid SessionId => m_SessionId;

        /// <summary>Sends the refresh request (POST /v1/auth/refresh) for the given refresh token.</summary>
        public Func<string, Task<ApiResult<RefreshResponse>>> Refresher { get; set; }

        /// <summary>Raised with the new refresh token after every successful rotation.</summary>
        public event Action<string> RefreshTokenRotated;

        /// <summary>Raised once the server definitely refused the refresh token; the tokens are already cleared.</summary>
        public event Action<ApiError> RefreshRejected;

        /// <summary>Starts over for a new sign-in of the given kind.</summary>
        public void Reset(SessionKind kind)
        {
            Clear();
            m_Final = false;
            m_Kind = kind;
        }

        public void Adopt(TokenPair tokens)
        {
            if (tokens == null) return;
            m_Generation++;
            m_AccessToken = tokens.AccessToken;
            m_AccessExpiresAt = tokens.AccessExpiresAt;
            m_RefreshToken = tokens.RefreshToken;
            m_SessionId = tokens.SessionId;
        }

        /// <summary>A refresh token read back from the device store, with no access token yet.</summary>
        public void AdoptStoredRefreshToken(string refreshToken)
        {
            m_Generation++;
            m_AccessToken = null;
            m_AccessExpiresAt = default;
            m_RefreshToken = refreshToken;
            m_SessionId = Guid.Empty;
        }

        public void Clear()
        {
            m_Generation++;
            m_AccessToken = null;
            m_AccessExpiresAt = default;
            m_RefreshToken = null;
            m_SessionId = Guid.Empty;
        }

        public void MarkFinal()
        {
            m_Final = true;
        }

        public async Task<bool> RefreshAsync()
        {
            if (m_Final || !HasRefreshToken || Refresher == null) return false;
            int generation = m_Generation;
            ApiResult<RefreshResponse> result = await Refresher(m_RefreshToken);
            // The session ended or was replaced while the request was out: its answer is not ours.
            if (generation != m_Generation || m_Final) return false;
            if (result != null && result.Ok && result.Value?.Tokens != null && !string.IsNullOrEmpty(result.Value.Tokens.AccessToken))
            {
                Adopt(result.Value.Tokens);
                RefreshTokenRotated?.Invoke(m_RefreshToken);
                return true;
            }
            if (result != null && IsDefiniteRejection(result.Status))
            {
                Clear();
                RefreshRejected?.Invoke(result.Error);
            }
            return false;
        }

        /// <summary>A 4xx answer other than a timeout or a rate limit: the refresh token itself was refused.</summary>
        internal static bool IsDefiniteRejection(int status) => status >= 400 && status <= 499 && status != 408 && status != 429;
    }
}
