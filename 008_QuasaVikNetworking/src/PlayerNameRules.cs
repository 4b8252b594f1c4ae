using System.Text;
using QuasaVik.Contracts.Rules;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Server-side sanitizer for player-selected names. Never trust a client-provided string on
    /// its own; the launch-time client value is only a convenient preferred value.
    ///
    /// Validation is delegated to <see cref="QuasaVik.Contracts.Rules.NameRules"/>.
    /// </summary>
    public static class PlayerNameRules
    {
        public const int MinLength = 3;
        public const int MaxLength = 16;
        public const string FallbackPrefix = "Player";

        /// <summary>
        /// Strip-based sanitize kept for callers that want to clean a string without judging it
        /// (the registry's CreateDisplayName). Note: <see cref="IsValid"/> does NOT use this
        /// stripping.
        /// </summary>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            string trimmed = raw.Trim();
            var builder = new StringBuilder(MaxLength);
            // The length cap counts kept characters, so disallowed characters earlier in the
            // string do not shorten the result.
            for (int i = 0; i < trimmed.Length && builder.Length < MaxLength; i++)
            {
                char c = trimmed[i];
                if (IsAllowedChar(c)) builder.Append(c);
            }
            return builder.ToString();
        }

        public static bool IsValid(string name) => NameRules.IsValid(name);

        public static bool IsAllowedChar(char c) => NameRules.IsAllowedChar(c);
    }
}
