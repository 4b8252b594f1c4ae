using System;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Bounded feet/yaw history for rewind. Appending a newer sample drops the
    /// oldest one over capacity, so memory stays fixed however long a player is
    /// connected; one ring per avatar costs a fixed few records and never
    /// grows.
    /// </summary>
    /// <remarks>
    /// The ring itself is not thread-safe. The owner keeps one ring per player
    /// and touches it on the server frame only, either by appending from the
    /// pose read or by sampling before a hit, never both at once.
    /// </remarks>
    public sealed class PoseRing
    {
        private readonly double[] _times;
        private readonly Vector3[] _feet;
        private readonly float[] _yaws;
        private int _start;
        private int _count;

        public PoseRing(int capacity)
        {
            // At least two slots, so interpolation always has a pair to work with.
            int size = Math.Max(2, capacity);
            _times = new double[size];
            _feet = new Vector3[size];
            _yaws = new float[size];
        }

        /// <summary>
        /// Capacity long enough to answer for at least <paramref name="seconds"/>
        /// of history at <paramref name="tickRate"/> samples per second, with
        /// two samples of headroom for interpolation between the two around a
        /// query. NaN or negative seconds mean none.
        /// </summary>
        public static int CapacityFor(float seconds, int tickRate)
        {
            float span = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            // Example: 1 second at 30 ticks gives 30 + 2 = 32 records. A tick rate below 1 counts
            // as 1.
            return Mathf.CeilToInt(span * Mathf.Max(1, tickRate)) + 2;
        }

        /// <summary>Number of records the ring holds; the oldest is evicted past it.</summary>
        public int Capacity
        {
            get { return _times.Length; }
        }

        public int Count
        {
            get { return _count; }
        }

        public double OldestTime
        {
            get { return _count > 0 ? _times[_start] : double.NaN; }
        }

        public double NewestTime
        {
            get { return _count > 0 ? _times[Index(_count - 1)] : double.NaN; }
        }

        /// <summary>
        /// Empties the ring without dropping capacity, so a wall-clock gap in
        /// reading can never leave a pre-gap pose beside a post-gap one and
        /// masquerade as motion.
        /// </summary>
        public void Clear()
        {
            _start = 0;
            _count = 0;
        }

        /// <summary>
        /// Appends a sample. A sample at the newest time seen overwrites it;
        /// an older one is ignored, so positions never run backwards and a
        /// late frame cannot erase history already newer than it.
        /// </summary>
        public void Add(double time, Vector3 feet, float yaw)
        {
            // Non-finite times are dropped, so the ordering check below stays meaningful.
            if (double.IsNaN(time) || double.IsInfinity(time)) return;

            int slot;
            if (_count > 0)
            {
                int last = Index(_count - 1);
                double newest = _times[last];
                // Times stay strictly increasing in chronological order, which the binary search
                // in TrySample relies on.
                if (time < newest) return;
                if (time == newest)
                {
                    _feet[last] = feet;
                    _yaws[last] = yaw;
                    return;
                }
            }

            // While the ring is not full, it fills the next free slot. Once full, it overwrites
            // the oldest slot and advances the start.
            if (_count < _times.Length)
            {
                slot = Index(_count);
                _count++;
            }
            else
            {
                slot = _start;
                _start = (_start + 1) % _times.Length;
            }

            _times[slot] = time;
            _feet[slot] = feet;
            _yaws[slot] = yaw;
        }

        /// <summary>
        /// The record nearest <paramref name="time"/>, linearly blended between
        /// its neighbours. Before the oldest and past the newest it returns the
        /// respective end unchanged, while <paramref name="time"/> equal to the
        /// newest recorded time returns that record exactly. Returns false only
        /// when there is no history at all.
        /// </summary>
        public bool TrySample(double time, out Vector3 feet, out float yaw)
        {
            if (_count == 0)
            {
                feet = Vector3.zero;
                yaw = 0f;
                return false;
            }

            int first = _start;
            int last = Index(_count - 1);

            // NaN time takes the newest record rather than failing.
            if (double.IsNaN(time) || time >= _times[last])
            {
                feet = _feet[last];
                yaw = _yaws[last];
                return true;
            }
            if (time <= _times[first])
            {
                feet = _feet[first];
                yaw = _yaws[first];
                return true;
            }

            // Binary search for the neighbouring pair. The ring is logical:
            // offsets past the physical end wrap, so the chronological index
            // space is monotonic even though Index is not.
            int lo = 0, hi = _count - 1;
            // Invariant: time at lo ≤ query < time at hi, which holds from the two end checks
            // above.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (_times[Index(mid)] <= time) lo = mid;
                else hi = mid;
            }

            int a = Index(lo);
            int b = Index(hi);
            double span = _times[b] - _times[a];
            // Strictly increasing times make the span positive; the guard keeps a zero span from
            // dividing.
            float t = span > 0d ? (float)((time - _times[a]) / span) : 0f;
            feet = Vector3.LerpUnclamped(_feet[a], _feet[b], t);
            // LerpAngle takes the short way around, so 350 to 10 passes through 0 and not 180.
            yaw = Mathf.LerpAngle(_yaws[a], _yaws[b], t);
            return true;
        }

        /// <summary>Physical index of the record <paramref name="offset"/> places along from the start.</summary>
        private int Index(int offset)
        {
            // Offsets are 0 to Count-1, so the modulus wraps from the physical end back to the
            // start.
            return (_start + offset) % _times.Length;
        }
    }
}
