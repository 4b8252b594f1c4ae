namespace QuasaVik.Core.Match
{
    /// <summary>
    /// How many live players and live fate-sharing units survive. In a
    /// team-mode match an ordinary member's death is NOT a match elimination:
    /// the team stays alive while any of its members do, so the alive count is
    /// denominated in teams, not players. A mode that built a team match
    /// supplies the team denomination itself.
    /// </summary>
    public readonly struct AliveSummary
    {
        /// <summary>Live players.</summary>
        public readonly int Players;

        /// <summary>Surviving fate-sharing units: teams in team mode,
        /// otherwise the same as Players.</summary>
        public readonly int Teams;

        /// <summary>True when the match is a fate-sharing (team) match and
        /// <see cref="Teams"/> carries the real denomination;
        /// false for free-for-all.</summary>
        public readonly bool TeamMode;

        /// <summary>Live human players, or -1 when not reported.</summary>
        public readonly int Humans;

        public AliveSummary(int players, int teams, bool teamMode)
            : this(players, teams, teamMode, -1)
        {
        }

        public AliveSummary(int players, int teams, bool teamMode, int humans)
        {
            // Negative counts are clamped to 0. Any negative humans value becomes the -1 "not
            // reported" sentinel.
            Players = players < 0 ? 0 : players;
            Teams = teams < 0 ? 0 : teams;
            TeamMode = teamMode;
            Humans = humans < 0 ? -1 : humans;
        }

        /// <summary>
        /// Free-for-all summary. Each player is its own fate-sharing unit
        /// (Teams == Players).
        /// </summary>
        public static AliveSummary Ffa(int players) => new AliveSummary(players, players, false);

        /// <summary>
        /// Free-for-all summary with the live human count.
        /// </summary>
        public static AliveSummary Ffa(int players, int humans) =>
            new AliveSummary(players, players, false, humans);

        /// <summary>The denomination a match-end rule counts survivors against:
        /// units (teams) in a team match, players otherwise.</summary>
        public int Units => TeamMode ? Teams : Players;

        /// <summary>
        /// Humans is left out of the text.
        /// </summary>
        public override string ToString() => TeamMode
            ? "players=" + Players + " teams=" + Teams
            : "players=" + Players;
    }
}
