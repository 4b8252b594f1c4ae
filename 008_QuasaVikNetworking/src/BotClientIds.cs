namespace QuasaVik.Networking
{
    /// <summary>
    /// The reserved Netcode client-id range for simulated players. Ids at or above <see cref="First"/> are owned
    /// by no peer — Unity Transport allocates real peer ids from 0 (and reuses them) — and the host seats them in
    /// its session registry directly. A single source of truth: the registry refuses to <em>release</em> such an
    /// id, so an "id is a bot" rule defined twice could be seated by one copy and released by the other.
    /// </summary>
    public static class BotClientIds
    {
        /// <summary>
        /// 2^62, far above any id the transport hands out, and still leaves the span below ulong's
        /// top bit.
        /// </summary>
        public const ulong First = 1UL << 62;

        /// <summary>Reserved span; far beyond any country roster or playtest configuration.</summary>
        public const ulong Count = 1UL << 32;

        public static bool IsBot(ulong clientId)
        {
            // Written as a subtraction after the lower-bound check so the upper bound cannot
            // overflow: First + Count stays below 2^63, but the form holds for any span.
            return clientId >= First && clientId - First < Count;
        }
    }
}
