using System.Globalization;
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>
    /// Fixed-size pool of floating damage numbers (damage in tenths), recycling the oldest entry
    /// when full, plus the rise/fade/pop animation curve and the number's text format.
    /// </summary>
    public sealed class DamageNumberPool
    {
        public const int Capacity = 16;
        public const float Lifetime = 0.7f;
        public struct Entry
        {
            public bool Active;
            public float Start;
            public Vector3 World;
            public ushort DamageX10; // tenths displayed
            public bool Large;       // heavy/sprint emphasis
            public float OffsetX;    // small horizontal jitter so simultaneous numbers separate
        }

        private readonly Entry[] m_Entries = new Entry[Capacity];

        public int ActiveCount
        {
            get { int count = 0; for (int i = 0; i < m_Entries.Length; i++) count += m_Entries[i].Active ? 1 : 0; return count; }
        }

        public Entry Get(int index) => m_Entries[index];

        /// <summary>Spawn, recycling the oldest slot when the pool is full; returns the slot.</summary>
        public int Spawn(float now, Vector3 world, ushort damageX10, bool large, float offsetX)
        {
            int slot = -1;
            for (int i = 0; i < m_Entries.Length; i++)
            {
                if (!m_Entries[i].Active) { slot = i; break; }
                // When no slot is free, the entry with the smallest Start is reused; equal starts
                // keep the lowest index.
                if (slot < 0 || m_Entries[i].Start < m_Entries[slot].Start) slot = i;
            }
            m_Entries[slot] = new Entry { Active = true, Start = now, World = world, DamageX10 = damageX10, Large = large, OffsetX = offsetX };
            return slot;
        }

        /// <summary>Expire or deactivate; false when the slot is free.</summary>
        public bool Tick(int index, float now)
        {
            if (!m_Entries[index].Active) return false;
            // A clock that runs backwards, with now before Start, also frees the entry.
            if (now - m_Entries[index].Start >= Lifetime || now < m_Entries[index].Start)
            {
                m_Entries[index].Active = false;
                return false;
            }
            return true;
        }

        public void Clear() { for (int i = 0; i < m_Entries.Length; i++) m_Entries[i].Active = false; }

        /// <summary>age in [0, Lifetime): rise grows decelerating, alpha holds to 55% of life then fades, scale pops to 1.3 and settles.</summary>
        public static void Evaluate(float age, out float rise, out float alpha, out float scale)
        {
            // NaN age counts as fully expired, giving zero alpha.
            float progress = Mathf.Clamp01(float.IsNaN(age) ? 1f : age / Lifetime);
            float inverse = 1f - progress;
            rise = 1f - inverse * inverse;
            // Example: at 0.7 of lifetime alpha is 1 - 0.15 / 0.45, about 0.67.
            alpha = progress < 0.55f ? 1f : Mathf.Clamp01(1f - (progress - 0.55f) / 0.45f);
            float pop = Mathf.Clamp01(age / 0.1f); // settle from 1.3 to 1.0 over the first tenth second
            // Smoothstep of pop; the pop uses raw seconds, so it takes 0.1 s regardless of
            // Lifetime.
            scale = Mathf.Lerp(1.3f, 1f, pop * pop * (3f - 2f * pop));
        }

        /// <summary>Invariant "D.D" (one decimal; whole damage drops the ".0").</summary>
        public static string Format(ushort damageX10)
            => damageX10 % 10 == 0
                ? (damageX10 / 10).ToString(CultureInfo.InvariantCulture)
                : (damageX10 / 10f).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
