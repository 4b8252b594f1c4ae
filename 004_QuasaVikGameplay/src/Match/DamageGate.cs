using QuasaVik.Core.Combat;

namespace QuasaVik.Gameplay.Match
{
    /// <summary>
    /// Pure, engine-free damage attribution verdict. The
    /// round-state / friendly-fire policy, factored out of the match
    /// controller so it is unit-testable without a scene: every input is
    /// already resolved by the damage source (client-id comparison is
    /// valid server-side because every client id in a match is
    /// server-assigned at the handshake).
    /// Self-damage is always allowed.
    /// </summary>
    public static class DamageGate
    {
        /// <summary>
        /// Decides whether a damage event may reduce a victim's health.
        /// </summary>
        /// <param name="matchRunning">The controller is in MatchState.Running.</param>
        /// <param name="pvpActive">Player-versus-player damage is currently enabled.</param>
        /// <param name="friendlyFire">This mode permits hurting on-team players.</param>
        /// <param name="type">Damage cause; PvP-classified by
        /// <see cref="DamageTypeExtensions.IsPvp"/>.</param>
        /// <param name="hasPlayerSource">The event carries a non-null source client id.</param>
        /// <param name="sourceIsVictim">Source client id equals the victim's own client id.</param>
        /// <param name="sourceAlive">The source player's avatar is alive (eliminated sources
        /// cannot act).</param>
        /// <param name="teammates">Victim and source are distinct players on the same team
        /// (false in Free-For-All, so it never gates FFA damage).</param>
        public static DamageVerdict Check(
            bool matchRunning,
            bool pvpActive,
            bool friendlyFire,
            DamageType type,
            bool hasPlayerSource,
            bool sourceIsVictim,
            bool sourceAlive,
            bool teammates)
        {
            // Nothing lands outside the running state, environment damage included.
            if (!matchRunning)
            {
                return DamageVerdict.NotRunning;
            }

            // No player source (environment): lands unless it is a PvP kind
            // while PvP is off.
            if (!hasPlayerSource)
            {
                return type.IsPvp() && !pvpActive
                    ? DamageVerdict.PvpOff
                    : DamageVerdict.Allow;
            }

            // Self-damage is checked before pvpActive and friendly fire, so it lands even while
            // PvP is off or in a friendly-fire-off team mode.
            if (sourceIsVictim)
            {
                return DamageVerdict.Allow;
            }

            // Source liveness is checked only for another player, never for environment or self.
            if (!sourceAlive)
            {
                return DamageVerdict.SourceEliminated;
            }

            if (!pvpActive)
            {
                return DamageVerdict.PvpOff;
            }

            if (!friendlyFire && teammates)
            {
                return DamageVerdict.FriendlyFire;
            }

            return DamageVerdict.Allow;
        }

        /// <summary>
        /// Damage attribution: killing credit
        /// (and the PvP damage tally) applies ONLY to an Allowed hit a
        /// DIFFERENT player actually dealt. Self-damage is NEVER credited,
        /// a hit without a player source gives no credit, and same-team
        /// damage is likewise never credited.
        /// </summary>
        public static bool Credits(
            DamageVerdict verdict,
            bool hasPlayerSource,
            bool sourceIsVictim,
            bool teammates)
        {
            // An allowed hit still may not credit: allowed self-damage and allowed friendly fire
            // in friendly-fire modes are both excluded.
            return verdict == DamageVerdict.Allow
                && hasPlayerSource
                && !sourceIsVictim
                && !teammates;
        }
    }
}
