using System.Security.Cryptography;
using System.Text;
using QuasaVik.Contracts;

namespace QuasaVik.Networking
{
    /// <summary>
    /// One-way keys for a session token: <see cref="Hash"/> keys the token block store and
    /// <see cref="LogId"/> names the session in logs. Neither gives the token back.
    /// </summary>
    public static class SessionKeys
    {
        /// <summary>Lowercase hex SHA-256 of the token's UTF-8 bytes.</summary>
        public static string Hash(string token)
        {
            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? string.Empty));
                return Bytes.ToHex(digest);
            }
        }

        /// <summary>The first 8 hex digits of <see cref="Hash"/>: enough to follow one session through the logs.</summary>
        public static string LogId(string token) => Hash(token).Substring(0, 8);
    }
}
