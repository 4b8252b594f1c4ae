/*
 * Keeps a fixed table of up to 64 tracked player avatars on the server and gives each connected
 * client a tier (Near, Far or Hidden) toward every tracked avatar. AddAvatar and RemoveAvatar hand
 * out and free slot indices. Those indices address the per-slot arrays and the pairwise
 * RelevanceTable alike. UpdateIfNeeded, called each server Update, snapshots positions and
 * liveness, then updates the pairwise table from squared distances. It then fills one row per
 * observer in a flat tier array that TierFor reads. Viewpoints default to the observer's own
 * living avatar, but ViewpointProvider can supply them and AlwaysRelevant can force Near. The tick
 * logic also marks the end of each audit window, and the intent guard is flushed on the tick that
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Security;
using QuasaVik.Networking;
using QuasaVik.Networking.Security;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    // Per-observer player-avatar relevance, computed on the server at most once per
    // server tick plus whenever the avatar set changes.
    // Near=2 > Far=1 > Hidden=0: an observer's highest-tiered viewpoint avatar wins for all other avatars, the local one included.
    public static class AvatarRelevance
    {
        /// <summary>
        /// Bounds the slot arrays, the pairwise table and the row stride of s_ObserverTiers. An
        /// avatar beyond this count gets no slot, so with relevance enabled TierFor and TierBetween
        /// report it as Near.
        /// </summary>
        const int MaxAvatars = 64; // fixed table dimension

        // Length, in seconds, of the window flushed to the intent guard.
        internal const float AuditWindowSeconds = 1f;

        static readonly RelevanceTable s_Table = new RelevanceTable(MaxAvatars);
        /// <summary>
        /// Maps a slot index to its avatar, and a null reference marks a free slot. s_SlotOf is the
        /// reverse map, and both are changed together in AddAvatar, RemoveAvatar, ClearRuntime and
        /// the stale-entry branch of Compute.
        /// </summary>
        static readonly PlayerAvatar[] s_Slots = new PlayerAvatar[MaxAvatars];
        static readonly Dictionary<PlayerAvatar, int> s_SlotOf = new Dictionary<PlayerAvatar, int>(MaxAvatars);
        /// <summary>
        /// Per-slot snapshot of position and liveness, rewritten at the start of each Compute.
        /// </summary>
        static readonly Vector3[] s_Positions = new Vector3[MaxAvatars];
        static readonly bool[] s_Alive = new bool[MaxAvatars];
        /// <summary>
        /// Maps a client id to the slot of that client's living avatar. It is rebuilt in each
        /// Compute and backs the default viewpoint lookup.
        /// </summary>
        static readonly Dictionary<ulong, int> s_SlotOfClient = new Dictionary<ulong, int>(MaxAvatars);
        /// <summary>
        /// Maps a client id to its row in s_ObserverTiers for the latest Compute; rows follow
        /// ConnectedClientsIds order and skip the server id.
        /// </summary>
        static readonly Dictionary<ulong, int> s_ObserverRow = new Dictionary<ulong, int>(MaxAvatars);
        /// <summary>
        /// Row r and slot t live at r * MaxAvatars + t. Capacity starts at 16 rows and EnsureRows
        /// grows it.
        /// </summary>
        static RelevanceTier[] s_ObserverTiers = new RelevanceTier[MaxAvatars * 16]; // rows x avatars, grown on demand
        /// <summary>
        /// Scratch buffers shared by CollectViewSlots and TierOf. The count that CollectViewSlots
        /// returns describes s_ViewSlots only until the next call.
        /// </summary>
        static readonly List<PlayerAvatar> s_Viewpoints = new List<PlayerAvatar>(8);
        static readonly int[] s_ViewSlots = new int[MaxAvatars];
        /// <summary>
        /// The last instance that Validate ran on, compared by reference in ActiveSettings.
        /// </summary>
        static RelevanceSettings s_ValidatedSettings;

        /// <summary>
        /// Makes the first UpdateIfNeeded count as a new tick even when serverTick equals the
        /// initial s_LastTick of 0.
        /// </summary>
        static bool s_HasTick;
        static uint s_LastTick;
        static bool s_FlushPending;
        /// <summary>
        /// Set when a slot is assigned, so the next UpdateIfNeeded recomputes even within the same
        /// server tick.
        /// </summary>
        static bool s_Dirty;
        static bool s_WarnedFull;
        static bool s_HasCounts;
        /// <summary>
        /// Statistics from the latest Compute, reported by LogPeriod. A pair counts only when the
        /// subject is alive and belongs to a different client than the observer.
        /// </summary>
        static int s_Pairs, s_Near, s_Far, s_Hidden;

        const string LogCategory = "Motor";

        // Seam: returns the observer's viewpoint avatars into the supplied buffer and
        // returns the count; null means the observer's own living avatar.
        public static Func<ulong, List<PlayerAvatar>, int> ViewpointProvider;

        // Seam: true keeps the subject Near for that observer.
        public static Func<ulong, PlayerAvatar, bool> AlwaysRelevant;

        /// <summary>
        /// Assigning a new instance makes ActiveSettings validate it on the next read; setting null
        /// makes ActiveSettings build defaults again.
        /// </summary>
        public static RelevanceSettings Settings { get; set; }

        // Created from the launch overrides when unset; validated once per instance.
        internal static RelevanceSettings ActiveSettings
        {
            // Validation is keyed on reference identity, so changing fields of an instance that
            // was already validated does not run Validate again.
            get
            {
                RelevanceSettings s = Settings;
                if (s == null)
                {
                    // The launch overrides are applied to a fresh instance, which is stored so
                    // later reads reuse it.
                    s = LaunchArguments.Current.ApplyRelevanceOverrides(new RelevanceSettings());
                    Settings = s;
                }
                if (s != s_ValidatedSettings)
                {
                    s.Validate(); // one-time after any set
                    s_ValidatedSettings = s;
                }
                return s;
            }
        }

        /// <summary>
        /// Converts AuditWindowSeconds to a tick count through TickMath.Ticks; UpdateIfNeeded uses
        /// it as the modulus that marks window ends.
        /// </summary>
        internal static int WindowTicksAt(int tickRate)
        {
            return TickMath.Ticks(AuditWindowSeconds, tickRate);
        }

        // Called once per server Update; recomputes at most once per server tick plus on change.
        public static void UpdateIfNeeded(NetworkManager nm, uint serverTick)
        {
            // Clients and a missing manager do nothing, so the tables only ever hold server-side
            // data.
            if (nm == null || !nm.IsServer)
            {
                return;
            }
            // A repeated call with the same tick and no pending change returns early, which keeps
            // Compute to once per tick.
            bool newTick = !s_HasTick || serverTick != s_LastTick;
            if (!newTick && !s_Dirty)
            {
                return;
            }
            if (newTick)
            {
                s_HasTick = true;
                s_LastTick = serverTick;
                // A flush marked on an earlier tick is delivered first, with the number of
                // connected clients other than the server.
                if (s_FlushPending)
                {
                    s_FlushPending = false;
                    IntentGuard.Instance?.FlushWindow(CountObservers(nm));
                }
                // Example: if WindowTicksAt yields 30, ticks 0, 30, 60 and so on each mark a
                // flush, and it fires on the next distinct tick, such as 31.
                if (serverTick % (uint)WindowTicksAt((int)nm.NetworkConfig.TickRate) == 0)
                {
                    s_FlushPending = true; // flushed on the next new tick
                }
            }
            // Dirty is cleared before Compute runs, and Compute itself never sets it.
            s_Dirty = false;
            Compute(nm, ActiveSettings);
        }

        // Union over the observer's viewpoint avatars of the per-pair tier.
        public static RelevanceTier TierFor(ulong observerClientId, PlayerAvatar subject)
        {
            // A null subject is Hidden. Disabled relevance or an untracked subject, one that was
            // never added or found the table full, is Near.
            if (subject == null)
            {
                return RelevanceTier.Hidden;
            }
            int subjectSlot;
            if (!ActiveSettings.enabled || !s_SlotOf.TryGetValue(subject, out subjectSlot))
            {
                return RelevanceTier.Near;
            }
            int row;
            // An observer with no row from the latest Compute, such as before the first one, gets
            // its tier worked out on the spot through the same CollectViewSlots and TierOf path.
            if (s_ObserverRow.TryGetValue(observerClientId, out row))
            {
                return s_ObserverTiers[row * MaxAvatars + subjectSlot];
            }
            return TierOf(observerClientId, subjectSlot, CollectViewSlots(observerClientId)); // pre-first-tick fallback
        }

        // Tier of the subject as seen from the viewpoint; Near when they are the same, relevance is off or either is untracked.
        public static RelevanceTier TierBetween(PlayerAvatar viewpoint, PlayerAvatar subject)
        {
            if (viewpoint == null || subject == null)
            {
                return RelevanceTier.Hidden;
            }
            if (viewpoint == subject || !ActiveSettings.enabled)
            {
                return RelevanceTier.Near;
            }
            // Reads the pairwise table directly, with no viewpoint union and no AlwaysRelevant
            // check.
            int vt, st;
            if (!s_SlotOf.TryGetValue(viewpoint, out vt) || !s_SlotOf.TryGetValue(subject, out st))
            {
                return RelevanceTier.Near;
            }
            return s_Table.Get(vt, st);
        }

        /// <summary>
        /// Returns every static to its starting state, including the settings and both seams, which
        /// ClearRuntime leaves alone. Clearing s_WarnedFull lets a later run warn again.
        /// </summary>
        internal static void Reset()
        {
            ClearRuntime();
            Settings = null;
            s_ValidatedSettings = null;
            ViewpointProvider = null;
            AlwaysRelevant = null;
            s_WarnedFull = false;
        }

        /// <summary>
        /// Delivers a flush already marked by UpdateIfNeeded without waiting for the next tick; it
        /// passes 0 observers when there is no server.
        /// </summary>
        internal static void FlushPendingWindow(NetworkManager nm)
        {
            if (!s_FlushPending)
            {
                return;
            }
            s_FlushPending = false;
            IntentGuard.Instance?.FlushWindow(nm != null && nm.IsServer ? CountObservers(nm) : 0);
        }

        /// <summary>
        /// Frees every slot and the lookup maps. The statistic counters keep their values, but
        /// clearing s_HasCounts stops LogPeriod from reporting them.
        /// </summary>
        internal static void ClearRuntime()
        {
            for (int i = 0; i < MaxAvatars; i++)
            {
                // ReferenceEquals also catches slots that hold destroyed Unity objects, which
                // compare equal to null with ==, so their table entries are still cleared.
                if (!object.ReferenceEquals(s_Slots[i], null))
                {
                    s_Table.ClearSlot(i);
                }
                s_Slots[i] = null;
                s_Alive[i] = false;
            }
            s_SlotOf.Clear();
            s_SlotOfClient.Clear();
            s_ObserverRow.Clear();
            s_Viewpoints.Clear();
            s_HasTick = false;
            s_LastTick = 0;
            s_FlushPending = false;
            s_Dirty = false;
            s_HasCounts = false;
        }

        /// <summary>
        /// Takes the lowest free slot, and ignores null or an avatar that is already tracked.
        /// </summary>
        internal static void AddAvatar(PlayerAvatar avatar)
        {
            if (avatar == null || s_SlotOf.ContainsKey(avatar))
            {
                return;
            }
            for (int i = 0; i < MaxAvatars; i++)
            {
                if (object.ReferenceEquals(s_Slots[i], null))
                {
                    s_Slots[i] = avatar;
                    s_SlotOf[avatar] = i;
                    s_Table.ClearSlot(i); // a recycled index must not inherit the previous avatar's tiers
                    s_Dirty = true;
                    return;
                }
            }
            // When all slots are taken the avatar stays untracked, and the warning is logged only
            // once until Reset.
            if (!s_WarnedFull)
            {
                s_WarnedFull = true;
                GqLog.Warn(LogCategory, String.Format("Relevance table full ({0} avatars); further avatars are always Near.", MaxAvatars));
            }
        }

        internal static void RemoveAvatar(PlayerAvatar avatar)
        {
            int slot;
            // ReferenceEquals lets a destroyed avatar still be removed through its stale
            // reference.
            if (object.ReferenceEquals(avatar, null) || !s_SlotOf.TryGetValue(avatar, out slot))
            {
                return;
            }
            s_SlotOf.Remove(avatar);
            s_Slots[slot] = null;
            s_Alive[slot] = false;
            s_Table.ClearSlot(slot);
        }

        internal static void LogPeriod(double elapsed)
        {
            if (!s_HasCounts)
            {
                return; // nothing computed yet
            }
            GqLog.Info(LogCategory, String.Format(CultureInfo.InvariantCulture,
                "Relevance period={0:0.0}s pairs={1} near={2} far={3} hidden={4}", elapsed, s_Pairs, s_Near, s_Far, s_Hidden));
        }

        /// <summary>
        /// Unity calls this at subsystem registration, before the first scene loads, so the statics
        /// start from Reset's state in each play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Reset();
        }

        /// <summary>
        /// Works in three passes: snapshot each slot, update every ordered pair of occupied slots
        /// in the pairwise table, then fill one observer row per connected client and tally the
        /// statistics.
        /// </summary>
        static void Compute(NetworkManager nm, RelevanceSettings s)
        {
            s_SlotOfClient.Clear();
            for (int i = 0; i < MaxAvatars; i++)
            {
                PlayerAvatar a = s_Slots[i];
                // ReferenceEquals finds free slots, and the overloaded == in the next check
                // catches avatars that were destroyed while still holding a slot.
                if (object.ReferenceEquals(a, null))
                {
                    s_Alive[i] = false;
                    continue;
                }
                if (a == null) // destroyed without being removed; strip the stale entry
                {
                    s_SlotOf.Remove(a);
                    s_Slots[i] = null;
                    s_Alive[i] = false;
                    s_Table.ClearSlot(i);
                    continue;
                }
                s_Positions[i] = a.transform.position;
                // Only spawned avatars whose IsAlive is true can serve as a default viewpoint. A
                // dead avatar keeps its slot and still gets pair updates.
                s_Alive[i] = a.IsSpawned && a.IsAlive.Value;
                if (s_Alive[i])
                {
                    // If two living avatars report the same client id, the higher slot overwrites
                    // the lower.
                    s_SlotOfClient[a.PlayerClientId.Value] = i;
                }
            }
            if (s.enabled)
            {
                // Each unordered pair is visited twice, once in each direction, so up to 64 x 63
                // updates run per Compute.
                for (int o = 0; o < MaxAvatars; o++)
                {
                    if (s_Slots[o] == null)
                    {
                        continue;
                    }
                    for (int t = 0; t < MaxAvatars; t++)
                    {
                        if (t != o && s_Slots[t] != null)
                        {
                            s_Table.Update(o, t, (s_Positions[t] - s_Positions[o]).sqrMagnitude, s);
                        }
                    }
                }
            }
            s_ObserverRow.Clear();
            s_Pairs = s_Near = s_Far = s_Hidden = 0;
            // Duplicate ids and the server id are skipped, so rows stay dense: the k-th distinct
            // non-server client gets row k-1.
            IReadOnlyList<ulong> observers = nm.ConnectedClientsIds;
            int row = 0;
            for (int o2 = 0; o2 < observers.Count; o2++)
            {
                ulong obs = observers[o2];
                if (obs == NetworkManager.ServerClientId || s_ObserverRow.ContainsKey(obs))
                {
                    continue;
                }
                EnsureRows(row + 1);
                s_ObserverRow[obs] = row;
                // -1 stands for either disabled relevance or no viewpoint, and TierOf turns it
                // into Near.
                int vc = s.enabled ? CollectViewSlots(obs) : -1;
                int baseIdx = row * MaxAvatars;
                for (int t = 0; t < MaxAvatars; t++)
                {
                    if (s_Slots[t] == null)
                    {
                        s_ObserverTiers[baseIdx + t] = RelevanceTier.Hidden; // empty slot
                        continue;
                    }
                    RelevanceTier tier = s.enabled ? TierOf(obs, t, vc) : RelevanceTier.Near;
                    s_ObserverTiers[baseIdx + t] = tier;
                    // The pair statistics leave out dead subjects and the observer's own avatar.
                    if (s_Alive[t] && s_Slots[t].PlayerClientId.Value != obs)
                    {
                        s_Pairs++;
                        if (tier == RelevanceTier.Near) s_Near++;
                        else if (tier == RelevanceTier.Far) s_Far++;
                        else s_Hidden++;
                    }
                }
                row++;
            }
            s_HasCounts = true;
        }

        // All viewpoint avatars, returned as slots into the shared scratch (count = return value), never an allocation on the delivery path.
        static int CollectViewSlots(ulong observer)
        {
            var provider = ViewpointProvider;
            if (provider == null)
            {
                int vt;
                if (!s_SlotOfClient.TryGetValue(observer, out vt))
                {
                    return -1; // no viewpoint (observer without a living avatar)
                }
                s_ViewSlots[0] = vt;
                return 1;
            }
            s_Viewpoints.Clear();
            // The count is clamped to what the provider actually added, so a count that is too
            // high cannot read past its entries. Zero or a negative count means no viewpoint and
            // returns -1.
            int n = Mathf.Min(provider(observer, s_Viewpoints), s_Viewpoints.Count);
            if (n <= 0)
            {
                return -1;
            }
            int count = 0;
            // Null or untracked viewpoints are dropped, so the result can be 0. TierOf treats 0 as
            // Hidden, not Near.
            for (int i = 0; i < n && count < MaxAvatars; i++)
            {
                PlayerAvatar vp = s_Viewpoints[i];
                int slot;
                if (vp != null && s_SlotOf.TryGetValue(vp, out slot))
                {
                    s_ViewSlots[count++] = slot;
                }
            }
            s_Viewpoints.Clear();
            return count;
        }

        /// <summary>
        /// Takes the highest tier over the viewpoint slots and stops once Near is reached; a
        /// viewpoint that is the subject itself counts as Near. Example: viewpoints giving Far and
        /// Hidden yield Far. AlwaysRelevant is asked only when the result is not already Near.
        /// </summary>
        static RelevanceTier TierOf(ulong observer, int subjectSlot, int viewCount)
        {
            RelevanceTier tier;
            if (viewCount < 0)
            {
                tier = RelevanceTier.Near;
            }
            else
            {
                tier = RelevanceTier.Hidden;
                for (int i = 0; i < viewCount && tier != RelevanceTier.Near; i++)
                {
                    int vs = s_ViewSlots[i];
                    RelevanceTier t = vs == subjectSlot ? RelevanceTier.Near : s_Table.Get(vs, subjectSlot);
                    // Relies on the numeric order of the tiers for the comparison.
                    if (t > tier)
                    {
                        tier = t;
                    }
                }
            }
            var always = AlwaysRelevant;
            if (tier != RelevanceTier.Near && always != null && always(observer, s_Slots[subjectSlot]))
            {
                tier = RelevanceTier.Near;
            }
            return tier;
        }

        /// <summary>
        /// Example: with room for 16 rows, a 17th observer grows the array to 32 rows, or 2048
        /// entries. Array.Resize keeps the existing entries.
        /// </summary>
        static void EnsureRows(int rows)
        {
            if (s_ObserverTiers.Length < rows * MaxAvatars)
            {
                Array.Resize(ref s_ObserverTiers, Mathf.Max(rows, s_ObserverTiers.Length / MaxAvatars * 2) * MaxAvatars);
            }
        }

        /// <summary>
        /// Counts connected clients other than the server id; this is the observer number passed to
        /// FlushWindow.
        /// </summary>
        static int CountObservers(NetworkManager nm)
        {
            IReadOnlyList<ulong> observers = nm.ConnectedClientsIds;
            int n = 0;
            for (int i = 0; i < observers.Count; i++)
            {
                if (observers[i] != NetworkManager.ServerClientId)
                {
                    n++;
                }
            }
            return n;
        }
    }
}
