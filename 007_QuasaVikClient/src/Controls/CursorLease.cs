using System;
using UnityEngine;

namespace QuasaVik.Client.Controls
{
    /// <summary>Cursor policy is a lease. Every overlay that wants a free
    /// cursor holds one; lock is acquired only when the last lease releases, so a
    /// pause page closing under an open inventory keeps the page's free cursor
    /// (a play test showed it releasing 22 ms later). Disposed
    /// leases and Dispose-after-reset both stay safe so a stale lease cannot
    /// underflow the count.</summary>
    public static class CursorLease
    {
        private static int s_Held;
        private static int s_Generation;

        /// <summary>
        /// The lease count is shared by all holders, and the cursor counts as free while any lease
        /// remains held.
        /// </summary>
        public static bool IsHeld => s_Held > 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Held = 0;
            // Bumping the generation on reset orphans every outstanding lease, so disposing one
            // later cannot decrement the new session's count.
            s_Generation++;
        }

        public static IDisposable Acquire(string owner)
        {
            s_Held++;
            return new Lease(owner);
        }

        private sealed class Lease : IDisposable
        {
            private readonly int m_Generation = s_Generation;
            private bool m_Released;

            public Lease(string owner)
            {
                Owner = owner;
            }

            public string Owner { get; }

            public void Dispose()
            {
                // A second Dispose is a no-op, so double release cannot take away another holder's
                // lease.
                if (m_Released)
                {
                    return;
                }

                m_Released = true;
                // The s_Held > 0 check keeps the count from going negative.
                if (m_Generation == s_Generation && s_Held > 0)
                {
                    s_Held--;
                }
            }
        }
    }
}
