namespace QuasaVik.Core.Modes
{
    /// <summary>
    /// The shared mode/variant naming grammar: a mode or variant id is
    /// <c>[a-z][a-z0-9-]*</c> (ASCII lowercase, digits, hyphen; leading
    /// lowercase), 2–32 characters — e.g. "survival-games", "solo".
    /// </summary>
    public static class ModeIds
    {
        public const int MinLength = 2;

        public const int MaxLength = 32;

        public static bool IsValid(string id)
        {
            // Null, too short or too long fails before any character is indexed.
            if (id == null || id.Length < MinLength || id.Length > MaxLength) return false;

            char first = id[0];
            // Comparing against character ranges, rather than calling char.IsLower, limits ids to
            // ASCII.
            if (first < 'a' || first > 'z') return false;

            for (int i = 1; i < id.Length; i++)
            {
                char c = id[i];
                if ((c < 'a' || c > 'z')
                    && (c < '0' || c > '9')
                    && c != '-') return false;
            }

            return true;
        }
    }
}
