using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>
    /// Deterministic target preference for a melee swing: every candidate is probed, then ordered
    /// with real hits first, enemies over teammates, and the nearer first-hit distance first.
    /// Stateless (statics only).
    /// </summary>
    public static class CombatTargetPick
    {
        public struct Candidate
        {
            public ulong Id;
            public CombatCapsule Capsule;
            public bool Teammate;
            public bool Hit;
            public float Distance;
            public Vector3 Point;
        }

        /// <summary>Probe every candidate (MeleeHitTest.Evaluate fills Hit/Distance/Point), then sort `candidates[0..count)` into preference order with a stable insertion sort (count is tiny). Returns how many candidates really pass the probe.</summary>
        public static int Rank(Candidate[] candidates, int count, Vector3 eye, Vector3 aim, float reach, CombatSettings settings)
        {
            if (candidates == null || settings == null) return 0;
            // A count larger than the array is clipped, and a negative one becomes zero.
            count = Mathf.Clamp(count, 0, candidates.Length);
            int hits = 0;
            for (int i = 0; i < count; i++)
            {
                var result = MeleeHitTest.Evaluate(eye, aim, ref candidates[i].Capsule, reach, settings);
                candidates[i].Hit = result.Hit;
                candidates[i].Distance = result.Distance;
                candidates[i].Point = result.Point;
                // The return counts hits only; the whole sorted range, misses included, stays in
                // the array.
                hits += result.Hit ? 1 : 0;
            }
            for (int i = 1; i < count; i++)
            {
                var moving = candidates[i];
                int j = i - 1;
                // Strict Before keeps equal candidates in input order, so equal-distance ties
                // resolve deterministically.
                for (; j >= 0 && Before(moving, candidates[j]); j--) candidates[j + 1] = candidates[j];
                candidates[j + 1] = moving;
            }
            return hits;
        }

        /// <summary>Strict preference order: real hits first, then enemies over teammates, then the nearer surface.</summary>
        public static bool Before(in Candidate a, in Candidate b)
        {
            // A hit always beats a miss, whatever the team or distance.
            if (a.Hit != b.Hit) return a.Hit;
            if (a.Teammate != b.Teammate) return !a.Teammate;
            // Among misses the Distance filled by Evaluate is still compared.
            return a.Distance < b.Distance;
        }
    }
}
