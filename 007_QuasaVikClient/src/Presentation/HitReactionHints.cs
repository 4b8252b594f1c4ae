using System;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Client-only, bounded side evidence for hit reactions: a ring of recent hints per victim,
    /// each with a direction toward the source and a strength.
    /// </summary>
    public static class HitReactionHints
    {
        /// <summary>
        /// Ring size shared by all victims; a 17th hint overwrites the oldest slot no matter which
        /// victim it belongs to.
        /// </summary>
        public const int Capacity = 16;
        public const float HintSeconds = 0.6f;

        struct Entry
        {
            public ulong Victim;
            public Vector3 Toward;
            public HitStrength Strength;
            public bool Exact;
            public float Time;
        }

        static readonly Entry[] s_Entries = new Entry[Capacity];
        static int s_Next;

        /// <summary>
        /// Counts occupied slots, including expired ones that have not yet been overwritten or
        /// consumed.
        /// </summary>
        public static int Count
        {
            get
            {
                var n = 0;
                for (int i = 0; i < Capacity; i++)
                    if (s_Entries[i].Victim != 0ul) ++n;
                return n;
            }
        }

        public static void Record(ulong victimObjectId, Vector3 towardSourceWorld,
                                  HitStrength strength, bool exact, float now)
        {
            // Victim 0 marks an empty slot, so it cannot be recorded; a non-finite time would
            // break the age checks.
            if (victimObjectId == 0ul || float.IsNaN(now) || float.IsInfinity(now)) return;
            // A bad direction is kept as zero, so the hint still contributes strength but never
            // direction.
            if (!IsFinite(towardSourceWorld)) towardSourceWorld = Vector3.zero;
            s_Entries[s_Next] = new Entry
            {
                Victim = victimObjectId,
                Toward = towardSourceWorld,
                Strength = strength,
                Exact = exact,
                Time = now,
            };
            s_Next = (s_Next + 1) % Capacity;
        }

        /// <summary>
        /// A usable hint gives its live direction and strength; a fresh direction alone still wins when a
        /// later hint had no direction. Hints with a zero direction contribute only strength.
        /// </summary>
        public static bool TryTake(ulong victimObjectId, float now,
                                   out Vector3 towardSourceWorld, out HitStrength strength)
        {
            towardSourceWorld = Vector3.zero;
            strength = HitStrength.Normal;
            if (victimObjectId == 0ul || float.IsNaN(now) || float.IsInfinity(now)) return false;

            int strengthIndex = -1;
            int directionIndex = -1;
            for (int i = 0; i < Capacity; i++)
            {
                ref var e = ref s_Entries[i];
                if (e.Victim != victimObjectId || !IsUsable(e.Time, now)) continue;
                // Strength and direction are chosen separately; exact hints beat inexact ones, and
                // among equals the newest wins.
                if (strengthIndex < 0 || Better(e, s_Entries[strengthIndex])) strengthIndex = i;
                if (HasDirection(e.Toward)
                    && (directionIndex < 0 || Better(e, s_Entries[directionIndex]))) directionIndex = i;
            }

            if (strengthIndex >= 0) strength = s_Entries[strengthIndex].Strength;
            if (directionIndex >= 0) towardSourceWorld = s_Entries[directionIndex].Toward;

            // Consuming a victim's latest evidence retires its older skipped duplicates: a second
            // reaction for the same health decrease must not replay earlier presentation evidence.
            // Entries newer than this event remain available.
            for (int i = 0; i < Capacity; i++)
                if (s_Entries[i].Victim == victimObjectId && now - s_Entries[i].Time >= 0f)
                    s_Entries[i] = default;
            // Success depends on strength only; the direction may remain zero.
            return strengthIndex >= 0;
        }

        public static void Clear()
        {
            Array.Clear(s_Entries, 0, Capacity);
            s_Next = 0;
        }

        /// <summary>
        /// Clears the static ring when play mode enters with domain reload disabled, so hints from
        /// the previous session do not leak.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clear();

        static bool IsUsable(float time, float now)
        {
            var age = now - time;
            // Future-stamped hints count as unusable, and a hint exactly 0.6 s old is still
            // usable.
            return age >= 0f && age <= HintSeconds;
        }

        /// <summary>
        /// Only the planar part counts: a purely vertical direction is treated as having no
        /// direction.
        /// </summary>
        static bool HasDirection(Vector3 toward) => toward.x * toward.x + toward.z * toward.z > 1e-8f;

        static bool Better(in Entry candidate, in Entry current)
        {
            if (candidate.Exact != current.Exact) return candidate.Exact;
            // The >= lets a later slot with an equal time replace the current pick.
            return candidate.Time >= current.Time;
        }

        static bool IsFinite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
