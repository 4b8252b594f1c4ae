/*
 * Static hub for local gameplay notifications: announcements, kill-feed entries, results, and the
 * local player's spawn and elimination. Each Raise method hands its event to Raise, which calls
 * subscribers one at a time in subscription order. Raise logs any exception so that later
 * subscribers still run. ClearAll drops every subscriber, and it also runs automatically before
 * the first scene loads.
 */
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Gameplay.Common
{
    /// <summary>Local gameplay events. Each subscriber is invoked separately,
    /// so one failing handler does not stop the others.</summary>
    public static class GameplayEvents
    {
        public static event System.Action<Announcement> AnnouncementReceived;
        public static event System.Action<KillFeedEntry> KillFeedReceived;
        public static event System.Action<MatchResults> ResultsReceived;
        public static event System.Action<PlayerAvatar> LocalPlayerSpawned;
        public static event System.Action<PlayerAvatar> LocalPlayerEliminated;

        public static void ClearAll()
        {
            AnnouncementReceived = null;
            KillFeedReceived = null;
            ResultsReceived = null;
            LocalPlayerSpawned = null;
            LocalPlayerEliminated = null;
        }

        public static void RaiseAnnouncement(Announcement announcement)
            => Raise(AnnouncementReceived, announcement);
        public static void RaiseKillFeed(KillFeedEntry entry)
            => Raise(KillFeedReceived, entry);
        public static void RaiseResults(MatchResults results)
            => Raise(ResultsReceived, results);
        public static void RaiseLocalPlayerSpawned(PlayerAvatar avatar)
            => Raise(LocalPlayerSpawned, avatar);
        public static void RaiseLocalPlayerEliminated(PlayerAvatar avatar)
            => Raise(LocalPlayerEliminated, avatar);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnPlayModeStart() => ClearAll();

        /// <summary>
        /// Receives the delegate as it stood when the Raise method read the event. Subscribers
        /// added or removed by a handler during this call therefore take effect only on the next
        /// raise. A null delegate means there are no subscribers.
        /// </summary>
        private static void Raise<T>(System.Action<T> handler, T value)
        {
            if (handler == null) { return; }
            var invocations = handler.GetInvocationList();
            for (var i = 0; i < invocations.Length; i++)
            {
                try { ((System.Action<T>)invocations[i]).Invoke(value); }
                catch (System.Exception exception) { Debug.LogException(exception); }
            }
        }
    }
}
