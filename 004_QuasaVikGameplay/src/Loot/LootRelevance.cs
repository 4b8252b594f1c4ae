using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Player;

namespace QuasaVik.Gameplay.Loot
{
    // How far a client holds a loot object's state. The tier derives from the client's nearest
    // alive viewpoint; objects in the Hidden tier are hidden from that client. Gated objects are shown
    // and hidden through SyncVisibility, ungated ones only report tier edges through CollectEdges.
    public static class LootRelevance
    {
        static readonly Dictionary<ulong, Vector2Int> s_ViewOf = new Dictionary<ulong, Vector2Int>(64);
        static readonly List<Vector3> s_Points = new List<Vector3>(64);
        static readonly List<PlayerAvatar> s_Viewpoints = new List<PlayerAvatar>(8);
        static int s_CacheFrame = -1;
        static int s_Shows, s_Hides;

        // Plain reads only: no RPCs, no state changes beyond the per-frame viewpoint cache.
        public static RelevanceTier TierFor(ulong observerClientId, Vector3 point, RelevanceTier previous)
        {
            RelevanceSettings settings = AvatarRelevance.ActiveSettings;
            // Relevance off or unconfigured means every client counts as Near and nothing is
            // hidden.
            if (settings == null || !settings.enabled) return RelevanceTier.Near;
            Vector2Int view = ViewOf(observerClientId);
            return TierOver(s_Points, view.x, view.y, point, previous, settings);
        }

        // The tier loop, separated from Unity scene queries.
        internal static RelevanceTier TierOver(
            IReadOnlyList<Vector3> viewpoints, int start, int count, Vector3 point,
            RelevanceTier previous, RelevanceSettings settings)
        {
            // A negative count marks an observer with no alive viewpoint at all; it is treated as
            // Near, not hidden.
            if (settings == null || !settings.enabled || count < 0) return RelevanceTier.Near;
            // Zero viewpoints, for example a provider whose avatars are all unspawned, means Hidden.
            if (viewpoints == null || count == 0) return RelevanceTier.Hidden;
            float nearest = float.PositiveInfinity;
            // Start and end are clamped to the list, so a stale range from the per-frame cache
            // cannot index out of bounds.
            int end = Math.Min(viewpoints.Count, start + count);
            for (int i = Math.Max(0, start); i < end; i++)
            {
                // Distances stay squared; Classify receives the squared nearest distance.
                float squared = (viewpoints[i] - point).sqrMagnitude;
                if (squared < nearest) nearest = squared;
            }
            return float.IsPositiveInfinity(nearest)
                ? RelevanceTier.Hidden
                : RelevanceRules.Classify(nearest, previous, settings);
        }

        // Every connected client the object is visible to whose tier stepped up out of Hidden is
        // added to edges.
        internal static void CollectEdges(
            NetworkObject networkObject, Vector3 point, RelevanceFanout fanout, List<ulong> edges,
            bool prune)
        {
            NetworkManager netcode = networkObject != null ? networkObject.NetworkManager : null;
            if (netcode == null || !netcode.IsServer || fanout == null || edges == null) return;
            IReadOnlyList<ulong> connected = netcode.ConnectedClientsIds;
            if (prune) fanout.Prune(connected);
            for (int i = 0; i < connected.Count; i++)
            {
                ulong observer = connected[i];
                // Clients the object is already hidden from are skipped, so their fanout tier
                // stays as last recorded until pruned or shown again.
                if (observer == NetworkManager.ServerClientId || !networkObject.IsNetworkVisibleTo(observer)) continue;
                RelevanceTier tier = TierFor(observer, point, fanout.TierOf(observer));
                if (fanout.Update(observer, tier)) edges.Add(observer);
            }
        }

        // Installs the visibility check: the server always sees the object, clients only outside
        // the Hidden tier.
        internal static void GateByRelevance(NetworkObject networkObject)
        {
            if (networkObject == null) return;
            // The check passes Hidden as previous tier, so a client becoming an observer must meet
            // the entry threshold, not the exit one.
            networkObject.CheckObjectVisibility = clientId =>
                clientId == NetworkManager.ServerClientId
                || TierFor(clientId, networkObject.transform.position, RelevanceTier.Hidden) != RelevanceTier.Hidden;
        }

        internal static bool IsGated(NetworkObject networkObject)
        {
            return networkObject != null && networkObject.CheckObjectVisibility != null;
        }

        // Shows the object to clients that entered Near or Far and hides it from clients that fell
        // to Hidden. Clients that became visible again are added to edges so they get a fresh state.
        internal static void SyncVisibility(
            NetworkObject networkObject, Vector3 point, RelevanceFanout fanout, List<ulong> edges,
            bool prune)
        {
            NetworkManager netcode = networkObject != null ? networkObject.NetworkManager : null;
            if (netcode == null || !netcode.IsServer || !networkObject.IsSpawned
                || fanout == null || edges == null) return;
            IReadOnlyList<ulong> connected = netcode.ConnectedClientsIds;
            if (prune) fanout.Prune(connected);
            for (int i = 0; i < connected.Count; i++)
            {
                ulong observer = connected[i];
                if (observer == NetworkManager.ServerClientId) continue;
                bool isObserver = networkObject.IsNetworkVisibleTo(observer);
                // A client the object is hidden from is classified as coming from Hidden, so
                // hysteresis only holds objects that are already shown.
                RelevanceTier tier = TierFor(observer, point, isObserver ? fanout.TierOf(observer) : RelevanceTier.Hidden);
                switch (DecideVisibility(isObserver, tier))
                {
                    case VisibilityChange.Show: networkObject.NetworkShow(observer); s_Shows++; break;
                    case VisibilityChange.Hide: networkObject.NetworkHide(observer); s_Hides++; break;
                    default: break;
                }
                // Edges are added only after the show has taken effect, so the fresh state goes to
                // a client that can receive it.
                if (fanout.Update(observer, tier) && networkObject.IsNetworkVisibleTo(observer)) edges.Add(observer);
            }
        }

        // Debug counters: returns the shows and hides since the last call and resets them.
        internal static void TakeVisibilityCounts(out int shows, out int hides)
        {
            shows = s_Shows;
            hides = s_Hides;
            s_Shows = 0;
            s_Hides = 0;
        }

        // Clients in the Hidden tier must be hidden, every other tier must be shown.
        internal static VisibilityChange DecideVisibility(bool isObserver, RelevanceTier tier)
        {
            bool keep = tier != RelevanceTier.Hidden;
            if (keep == isObserver) return VisibilityChange.None;
            return keep ? VisibilityChange.Show : VisibilityChange.Hide;
        }

        // The fan-out set for one object: every client recorded above Hidden, minus the server and
        // any client the object is no longer visible to.
        internal static void CollectRecipients(
            NetworkObject networkObject, RelevanceFanout fanout, List<ulong> result)
        {
            if (networkObject == null || fanout == null || result == null) return;
            // Only entries this call appended are filtered; anything already in result is left
            // alone.
            int first = result.Count;
            fanout.CollectVisible(result);
            // Iterating backwards keeps indices valid while removing.
            for (int i = result.Count - 1; i >= first; i--)
            {
                ulong observer = result[i];
                if (observer == NetworkManager.ServerClientId || !networkObject.IsNetworkVisibleTo(observer))
                    result.RemoveAt(i);
            }
        }

        // Domain reload off: Unity does not restore static fields between play sessions.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_ViewOf.Clear();
            s_Points.Clear();
            s_Viewpoints.Clear();
            s_CacheFrame = -1;
            s_Shows = s_Hides = 0;
        }

        // Viewpoints are resolved lazily once per frame and cached only for that frame.
        static Vector2Int ViewOf(ulong observer)
        {
            int frame = Time.frameCount;
            // A new frame drops all cached views, so the ranges into s_Points are only valid
            // within the frame that made them.
            if (frame != s_CacheFrame)
            {
                s_CacheFrame = frame;
                s_ViewOf.Clear();
                s_Points.Clear();
            }
            if (s_ViewOf.TryGetValue(observer, out Vector2Int view)) return view;
            // Each observer's viewpoints occupy a contiguous range of s_Points, recorded as
            // (start, count). For example, a second observer with 2 viewpoints after one with 1
            // gets (1, 2).
            int start = s_Points.Count;
            int count = CollectViewpoints(observer);
            view = new Vector2Int(start, count);
            s_ViewOf[observer] = view;
            return view;
        }

        static int CollectViewpoints(ulong observer)
        {
            Func<ulong, List<PlayerAvatar>, int> provider = AvatarRelevance.ViewpointProvider;
            if (provider == null)
            {
                IReadOnlyList<PlayerAvatar> avatars = PlayerAvatar.All;
                for (int a = 0; a < avatars.Count; a++)
                {
                    PlayerAvatar avatar = avatars[a];
                    if (avatar == null || !avatar.IsSpawned || !avatar.IsAlive.Value) continue;
                    if (avatar.PlayerClientId.Value != observer) continue;
                    s_Points.Add(avatar.transform.position);
                    return 1;
                }
                // -1, not 0: no alive avatar for this client, which TierOver reads as Near.
                return -1;
            }
            s_Viewpoints.Clear();
            // The count is clamped to what the provider actually put in the list; a non-positive
            // count means no viewpoints, -1.
            int count = Mathf.Min(provider(observer, s_Viewpoints), s_Viewpoints.Count);
            if (count <= 0) { s_Viewpoints.Clear(); return -1; }
            int added = 0;
            for (int i = 0; i < count; i++)
            {
                PlayerAvatar avatar = s_Viewpoints[i];
                if (avatar == null || !avatar.IsSpawned) continue;
                s_Points.Add(avatar.transform.position);
                added++;
            }
            s_Viewpoints.Clear();
            // Can return 0 if every provided avatar is unspawned, which TierOver reads as Hidden.
            return added;
        }
    }

    // Per-object map of observer to last recorded tier. Untracked observers count as Hidden; a step
    // up out of Hidden is reported by Update so the caller can send a fresh state. The class does
    // not use Unity.
    sealed class RelevanceFanout
    {
        internal const float PollIntervalSeconds = 0.2f;

        static readonly List<ulong> s_PruneScratch = new List<ulong>(16);

        readonly Dictionary<ulong, RelevanceTier> m_Tiers = new Dictionary<ulong, RelevanceTier>(16);

        internal int Count { get { return m_Tiers.Count; } }

        // Recorded tier for one observer; untracked observers are Hidden.
        internal RelevanceTier TierOf(ulong observer)
        {
            return m_Tiers.TryGetValue(observer, out RelevanceTier tier) ? tier : RelevanceTier.Hidden;
        }

        // Records the freshly computed tier and reports a step up out of Hidden (including first
        // entry).
        internal bool Update(ulong observer, RelevanceTier tier)
        {
            bool tracked = m_Tiers.TryGetValue(observer, out RelevanceTier previous);
            m_Tiers[observer] = tier;
            // True on first entry above Hidden or on a step up from Hidden; moves between Near and Far,
            // or into Hidden, return false.
            return tier != RelevanceTier.Hidden && (!tracked || previous == RelevanceTier.Hidden);
        }

        // Appends every observer recorded above Hidden.
        internal void CollectVisible(List<ulong> result)
        {
            if (result == null) return;
            foreach (KeyValuePair<ulong, RelevanceTier> pair in m_Tiers)
                if (pair.Value != RelevanceTier.Hidden)
                    result.Add(pair.Key);
        }

        // Drops observers that are no longer connected.
        internal void Prune(IReadOnlyList<ulong> connected)
        {
            // The shared scratch list makes Prune non-reentrant and single-threaded; removal is
            // deferred because keys cannot be removed while enumerating.
            if (m_Tiers.Count == 0) return;
            s_PruneScratch.Clear();
            foreach (ulong id in m_Tiers.Keys)
                if (!Contains(connected, id)) s_PruneScratch.Add(id);
            for (int i = 0; i < s_PruneScratch.Count; i++) m_Tiers.Remove(s_PruneScratch[i]);
            s_PruneScratch.Clear();
        }

        internal void Clear()
        {
            m_Tiers.Clear();
        }

        static bool Contains(IReadOnlyList<ulong> ids, ulong id)
        {
            if (ids == null) return false;
            for (int i = 0; i < ids.Count; i++) if (ids[i] == id) return true;
            return false;
        }
    }
}
