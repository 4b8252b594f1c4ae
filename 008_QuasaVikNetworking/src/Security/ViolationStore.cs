using System;
using System.Collections.Generic;
using QuasaVik.Core.Security;

namespace QuasaVik.Networking.Security
{
    /// <summary>
    /// A player's decaying violation score. Every record adds its weight once, however many
    /// occurrences it counts; lag-prone records add to the total but never to the kickable part.
    /// All parts decay together with the policy's half-life.
    /// </summary>
    public sealed class ViolationScore
    {
        private const int KindCount = (int)ViolationKind.ClickRegularity + 1;

        private readonly ViolationPolicy m_Policy;
        private readonly float[] m_KindPoints = new float[KindCount];
        private readonly int[] m_Counts = new int[KindCount];
        private float m_Total;
        private float m_Kickable;
        private double m_At = double.NaN;
        private bool m_KickSuppressed;

        public ViolationScore(ViolationPolicy policy)
        {
            m_Policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public bool Flagged { get; private set; }
        public bool KickIssued { get; private set; }

        /// <summary>The kind that contributes most to the current score; None while it is zero.</summary>
        public ViolationKind TopKind
        {
            get
            {
                int top = 0;
                for (int k = 1; k < KindCount; k++)
                {
                    if (m_KindPoints[k] > m_KindPoints[top]) top = k;
                }
                return m_KindPoints[top] > 0f ? (ViolationKind)(byte)top : ViolationKind.None;
            }
        }

        /// <summary>
        /// A NaN or infinite override means the policy's weight for the kind; a negative one counts
        /// as 0. Returns Flagged on the record that reaches the flag score, Kick on the record whose
        /// kickable score reaches the kick score (once), or KickSuppressed instead while kicks are off.
        /// </summary>
        public ViolationVerdict Record(ViolationKind kind, int count, double now, float weightOverride, bool lagProne)
        {
            Decay(now);
            float weight = float.IsNaN(weightOverride) || float.IsInfinity(weightOverride)
                ? m_Policy.WeightOf(kind) : Math.Max(0f, weightOverride);
            int k = (int)kind;
            if ((uint)k < KindCount)
            {
                m_KindPoints[k] += weight;
                int add = Math.Max(0, count);
                m_Counts[k] = add > int.MaxValue - m_Counts[k] ? int.MaxValue : m_Counts[k] + add;
            }
            m_Total += weight;
            if (!lagProne) m_Kickable += weight;

            bool flaggedNow = !Flagged && m_Total > 0f && m_Total >= m_Policy.flagScore;
            if (flaggedNow) Flagged = true;

            if (m_Kickable > 0f && m_Kickable >= m_Policy.kickScore)
            {
                if (!KickIssued && m_Policy.kickEnabled)
                {
                    KickIssued = true;
                    return ViolationVerdict.Kick;
                }
                if (!KickIssued && !m_KickSuppressed)
                {
                    m_KickSuppressed = true;
                    return ViolationVerdict.KickSuppressed;
                }
            }
            else
            {
                m_KickSuppressed = false;
            }
            return flaggedNow ? ViolationVerdict.Flagged : ViolationVerdict.None;
        }

        public float TotalAt(double now) { return m_Total * DecayFactor(now); }

        public float KickableAt(double now) { return m_Kickable * DecayFactor(now); }

        /// <summary>Occurrences recorded of a kind; counts do not decay.</summary>
        public int CountOf(ViolationKind kind)
        {
            int k = (int)kind;
            return (uint)k < KindCount ? m_Counts[k] : 0;
        }

        private void Decay(double now)
        {
            float factor = DecayFactor(now);
            if (double.IsNaN(m_At) || now > m_At) m_At = now;
            if (factor >= 1f) return;
            m_Total *= factor;
            m_Kickable *= factor;
            for (int k = 0; k < KindCount; k++) m_KindPoints[k] *= factor;
        }

        private float DecayFactor(double now)
        {
            // A clock that steps back decays nothing.
            if (double.IsNaN(m_At) || !(now > m_At)) return 1f;
            return (float)Math.Pow(0.5d, (now - m_At) / Math.Max(ViolationPolicy.MinHalfLifeSeconds, m_Policy.halfLifeSeconds));
        }
    }

    /// <summary>
    /// The violation state kept for one key (a session token hash, or a client id for a client
    /// without a session): its score, its block and when it was last active.
    /// </summary>
    public sealed class ViolationEntry
    {
        private readonly ViolationPolicy m_Policy;

        internal ViolationEntry(string key, string logId, ViolationPolicy policy, double now)
        {
            m_Policy = policy;
            Key = key;
            LogId = logId;
            LastActivity = now;
            BlockedUntil = double.NegativeInfinity;
            Score = new ViolationScore(policy);
        }

        public string Key { get; }
        public string LogId { get; }
        public string LastName { get; set; }
        public double LastActivity { get; set; }
        public double BlockedUntil { get; internal set; }
        public ViolationScore Score { get; private set; }

        public bool IsBlockedAt(double now) { return now < BlockedUntil; }

        /// <summary>
        /// A kicked entry whose block has run out starts again with a clean score; true when that
        /// happened now.
        /// </summary>
        public bool RearmIfExpired(double now)
        {
            if (!Score.KickIssued || IsBlockedAt(now)) return false;
            Score = new ViolationScore(m_Policy);
            BlockedUntil = double.NegativeInfinity;
            return true;
        }
    }

    /// <summary>
    /// Violation entries by key, at most <c>capacity</c> of them: when full, the least recently
    /// active entry that is not blocked makes room.
    /// </summary>
    public sealed class ViolationStore
    {
        private readonly ViolationPolicy m_Policy;
        private readonly int m_Capacity;
        private readonly Dictionary<string, ViolationEntry> m_Entries = new Dictionary<string, ViolationEntry>(StringComparer.Ordinal);
        private readonly List<string> m_Scratch = new List<string>();

        public ViolationStore(ViolationPolicy policy, int capacity)
        {
            m_Policy = policy ?? throw new ArgumentNullException(nameof(policy));
            m_Capacity = Math.Max(1, capacity);
        }

        public int Count => m_Entries.Count;

        public bool IsBlocked(string key, double now)
        {
            return key != null && m_Entries.TryGetValue(key, out ViolationEntry entry) && entry.IsBlockedAt(now);
        }

        public bool TryGet(string key, out ViolationEntry entry)
        {
            entry = null;
            return key != null && m_Entries.TryGetValue(key, out entry);
        }

        public ViolationEntry GetOrCreate(string key, string logId, double now)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (m_Entries.TryGetValue(key, out ViolationEntry entry)) return entry;
            if (m_Entries.Count >= m_Capacity) EvictOne(now);
            entry = new ViolationEntry(key, logId, m_Policy, now);
            m_Entries.Add(key, entry);
            return entry;
        }

        /// <summary>Blocks the key until <paramref name="until"/>; a longer block already set is kept.</summary>
        public void Block(string key, double until)
        {
            if (key == null) return;
            ViolationEntry entry = GetOrCreate(key, key, until);
            entry.BlockedUntil = Math.Max(entry.BlockedUntil, until);
        }

        /// <summary>Removes entries idle longer than <paramref name="maxIdleSeconds"/> that are not blocked.</summary>
        public int Prune(double now, double maxIdleSeconds)
        {
            m_Scratch.Clear();
            foreach (KeyValuePair<string, ViolationEntry> pair in m_Entries)
            {
                if (!pair.Value.IsBlockedAt(now) && now - pair.Value.LastActivity > maxIdleSeconds)
                    m_Scratch.Add(pair.Key);
            }
            for (int i = 0; i < m_Scratch.Count; i++) m_Entries.Remove(m_Scratch[i]);
            int removed = m_Scratch.Count;
            m_Scratch.Clear();
            return removed;
        }

        public void Clear()
        {
            m_Entries.Clear();
        }

        private void EvictOne(double now)
        {
            ViolationEntry victim = null;
            foreach (ViolationEntry entry in m_Entries.Values)
            {
                // Blocked entries go last, and among them the one whose block ends first.
                if (victim == null || Older(entry, victim, now)) victim = entry;
            }
            if (victim != null) m_Entries.Remove(victim.Key);
        }

        private static bool Older(ViolationEntry a, ViolationEntry b, double now)
        {
            bool aBlocked = a.IsBlockedAt(now);
            bool bBlocked = b.IsBlockedAt(now);
            if (aBlocked != bBlocked) return !aBlocked;
            return aBlocked ? a.BlockedUntil < b.BlockedUntil : a.LastActivity < b.LastActivity;
        }
    }
}
