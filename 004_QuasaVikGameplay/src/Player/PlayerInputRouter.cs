/*
 * Holds one global player input source that components register and unregister; only the most
 * recent registration is kept.
 */
using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    public static class PlayerInputRouter
    {
        public static IPlayerInputSource Source { get; private set; }

        public static void Register(IPlayerInputSource source)
        {
            Source = source;
        }

        public static void Unregister(IPlayerInputSource source)
        {
            // The source is cleared only if the caller is still the registered one, so a replaced
            // source cannot remove its successor.
            if (ReferenceEquals(Source, source))
            {
                Source = null;
            }
        }

        /// <summary>
        /// Clears the static before the scene loads, so a source does not carry over between play
        /// sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Source = null;
        }
    }
}
