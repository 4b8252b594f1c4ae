namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// The two per-target rate limits applied to any accepted melee hit: the
    /// victim's invulnerability window and the attacker's swing interval.
    /// Pure decision logic; the caller owns the clock and the state.
    /// </summary>
    public static class MeleeTiming
    {
        /// <summary>
        /// The victim's window is checked first, so a cooldown refusal is never
        /// charged to the attacker. Clock reads that moved backwards make both
        /// differences negative, which reads as inside a positive window.
        /// </summary>
        public static MeleeTimingVerdict Check(double now, double victimLastHurt, double attackerLastDamage, float window, float interval)
        {
            // Returns on the first failure, so InInterval is only reported once the victim's
            // window has passed.
            if (now - victimLastHurt < window) return MeleeTimingVerdict.InWindow;
            if (now - attackerLastDamage < interval) return MeleeTimingVerdict.InInterval;
            return MeleeTimingVerdict.Ok;
        }
    }
}
