namespace QuasaVik.Core.Match
{
    /// <summary>
    /// Minimal public snapshot of one registered player's match-visible
    /// outcome: identity, current/last health, kills, and elimination order
    /// where 1 is the first death.
    /// </summary>
    public struct PlayerStanding
    {
        public ulong ClientId;

        public string Name;

        public float Health;

        public int Kills;

        /// <summary>Match-clock time of elimination, or +infinity while
        /// alive.</summary>
        public double EliminatedAt;

        /// <summary>0 while alive; 1-based order of death otherwise.</summary>
        public int EliminationOrder;

        /// <summary>Team identity; 0 for free-for-all.</summary>
        public int Team;

        public bool Alive;

        /// <summary>
        /// Optional arguments default to an alive player.
        /// </summary>
        public PlayerStanding(ulong clientId, string name, float health, int kills, bool alive,
            double eliminatedAt = double.PositiveInfinity, int eliminationOrder = 0, int team = 0)
        {
            ClientId = clientId;
            Name = name;
            Health = health;
            Kills = kills;
            Alive = alive;
            // An alive player always gets +infinity and order 0, whatever values were passed, so
            // the two flags cannot disagree.
            EliminatedAt = alive ? double.PositiveInfinity : eliminatedAt;
            EliminationOrder = alive ? 0 : eliminationOrder;
            Team = team;
        }

        /// <summary>
        /// A null name prints as "?".
        /// </summary>
        public override string ToString() =>
            (Name ?? "?") + "#" + ClientId +
            (Alive ? " alive hp=" + Health : " out@" + EliminatedAt + " order=" + EliminationOrder) +
            " kills=" + Kills;
    }
}
