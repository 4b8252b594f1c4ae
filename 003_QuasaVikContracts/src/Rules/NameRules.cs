namespace QuasaVik.Contracts.Rules
{
    /// <summary>
    /// Player and account names: 3 to 16 ASCII letters, digits or underscores. Two names that
    /// differ only in case are the same name, so uniqueness is decided on <see cref="Normalize"/>.
    /// </summary>
    public static class NameRules
    {
        private const int MinLength = 3;
        private const int MaxLength = 16;

        /// <summary>
        /// Length, then characters, then the filter (when one is given) on the normalized form
        /// and its look-alike skeleton. Reserved names are the server's to decide.
        /// </summary>
        public static NameVerdict Check(string name, INameFilter? filter)
        {
            if (name == null || name.Length < MinLength) return NameVerdict.TooShort;
            if (name.Length > MaxLength) return NameVerdict.TooLong;
            for (int i = 0; i < name.Length; i++)
            {
                if (!IsAllowedChar(name[i])) return NameVerdict.InvalidCharacter;
            }
            if (filter != null)
            {
                string normalized = Normalize(name);
                if (filter.IsBlocked(normalized, Skeleton(normalized))) return NameVerdict.Blocked;
            }
            return NameVerdict.Ok;
        }

        public static bool IsValid(string name) => Check(name, null) == NameVerdict.Ok;

        public static bool IsAllowedChar(char c)
            => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';

        public static string Normalize(string name) => name.ToLowerInvariant();

        /// <summary>The normalized name with digits read as the letters they resemble and underscores dropped.</summary>
        private static string Skeleton(string normalized)
        {
            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                switch (c)
                {
                    case '_': break;
                    case '0': builder.Append('o'); break;
                    case '1': builder.Append('l'); break;
                    case '3': builder.Append('e'); break;
                    case '4': builder.Append('a'); break;
                    case '5': builder.Append('s'); break;
                    case '7': builder.Append('t'); break;
                    case '8': builder.Append('b'); break;
                    case 'i': builder.Append('l'); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }
    }
}
