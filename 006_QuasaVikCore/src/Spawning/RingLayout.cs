using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Core.Spawning
{
    /// <summary>
    /// Pure placement maths for spawn layouts. Deterministic value-type math; no
    /// allocations beyond the returned array.
    /// </summary>
    public static class RingLayout
    {
        /// <summary>
        /// An evenly spaced ring of <paramref name="count"/> poses around
        /// <paramref name="center"/> at <paramref name="radius"/>. The ring lies in the
        /// XZ plane at the centre's height; each pose faces the centre.
        /// </summary>
        /// <param name="startAngleDeg">Angle of the first slot in degrees (0 = +Z).</param>
        public static Pose[] Ring(Vector3 center, float radius, int count, float startAngleDeg = 0f)
        {
            if (count <= 0)
                return Array.Empty<Pose>();
            // A negative radius is treated as its magnitude rather than flipping the ring.
            float r = Mathf.Abs(radius);
            var result = new Pose[count];
            for (int i = 0; i < count; i++)
            {
                // Example: count 4, start 0 gives 0, 90, 180 and 270 degrees; sin on X and cos on
                // Z puts 0 degrees on +Z.
                float angle = (startAngleDeg + 360f * i / count) * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                result[i] = new Pose(
                    center + outward * r,
                    Quaternion.LookRotation(-outward, Vector3.up));
            }
            return result;
        }

        /// <summary>
        /// Spreads players over N slots: the first <c>min(players, slots)</c> players get an
        /// integer-proportional slot chosen by <c>(long)i·slots/n</c> — evenly spread, leftover
        /// slots left empty, and the slot index strictly increases per player. Pure maths.
        /// </summary>
        public static int[] DistributeSlots(int players, int slots)
        {
            if (players <= 0 || slots <= 0)
                return Array.Empty<int>();
            int count = Math.Min(players, slots);
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = (int)((long)i * slots / count);
            return result;
        }

        /// <summary>
        /// Places team members as contiguous blocks, one entry per member, with the
        /// spare slots spread between the blocks. An entry is a slot index or <c>-1</c>
        /// when it falls past <paramref name="slots"/>; <paramref name="teamSizes"/> must
        /// already be in the caller's stable display order. Pure maths - no Unity value types.
        /// </summary>
        public static int[] DistributeTeamBlocks(IReadOnlyList<int> teamSizes, int slots)
        {
            if (teamSizes == null || teamSizes.Count == 0)
                return Array.Empty<int>();

            int teams = teamSizes.Count;
            long requested = 0;
            for (int i = 0; i < teams; i++)
                requested += Math.Max(0, teamSizes[i]);

            var result = new int[requested];
            // When members outnumber slots there are no gaps and the overflowing members get -1.
            long gaps = Math.Max(0L, slots - requested);
            long teamStart = 0L;
            int assigned = 0;
            for (int t = 0; t < teams; t++)
            {
                // Integer boundaries: gap rounding stays well under one slot.
                long blockStart = teamStart + (long)t * gaps / teams;
                int size = Math.Max(0, teamSizes[t]);
                for (int i = 0; i < size; i++)
                {
                    long slot = blockStart + i;
                    result[assigned++] = slot < slots ? (int)slot : -1;
                }
                teamStart += size;
            }
            return result;
        }
    }
}
