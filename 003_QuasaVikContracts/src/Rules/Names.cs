namespace QuasaVik.Contracts.Rules
{
    /// <summary>Decides whether a name is blocked, given its normalized form and its
    /// look-alike skeleton.</summary>
    public interface INameFilter
    {
        /// <summary>
        /// Both forms are given so a name blocked as written or through look-alike letters is
        /// caught.
        /// </summary>
        bool IsBlocked(string normalized, string skeleton);
    }

    /// <summary>
    /// Numbers are fixed explicitly; never renumber an existing verdict.
    /// </summary>
    public enum NameVerdict
    {
        Ok = 0,
        TooShort = 1,
        TooLong = 2,
        InvalidCharacter = 3,
        Reserved = 4,
        Blocked = 5,
    }
}
