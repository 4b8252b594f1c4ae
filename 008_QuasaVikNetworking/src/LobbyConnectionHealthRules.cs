namespace QuasaVik.Networking
{
    /// <summary>
    /// Pure decision behind <see cref="LobbyConnectionHealth"/>. It is deliberately independent from
    /// Netcode and Unity so the visible states stay testable without raw reset/close events.
    /// </summary>
    public static class LobbyConnectionHealthRules
    {
        /// <summary>
        /// Stale outranks a silent suspect: a stale connection is never reported as Suspect, and
        /// becomes Replacing only while a takeover is pending.
        /// </summary>
        public static LobbyConnectionHealth Classify(bool stale, bool takeoverPending,
                                                     bool silentSuspect)
        {
            if (stale) return takeoverPending
                ? LobbyConnectionHealth.Replacing
                : LobbyConnectionHealth.Stale;
            return silentSuspect ? LobbyConnectionHealth.Suspect : LobbyConnectionHealth.Live;
        }
    }
}
