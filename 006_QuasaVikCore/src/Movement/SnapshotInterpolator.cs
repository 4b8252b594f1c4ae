using System;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    /// Client presentation buffer for remote avatars: stores authoritative
    /// snapshots and samples a lag-delayed render time between them, without
    /// ever moving gameplay responsibility off the server for the remote's
    /// position.
    /// </summary>
    public sealed class SnapshotInterpolator
    {
        public const int DefaultCapacity = 32;

        private readonly double _tickInterval;
        private readonly MotorSnapshot[] _snapshots;
        private int _head;
        private int _count;
        private byte _epoch;

        public SnapshotInterpolator(float tickInterval, int capacity = DefaultCapacity)
        {
            // The negated comparison also rejects NaN.
            if (!(tickInterval > 0f) || float.IsInfinity(tickInterval))
                throw new ArgumentOutOfRangeException(nameof(tickInterval), tickInterval, "Must be a positive number of seconds.");
            // At least two slots are needed, so interpolation and extrapolation always have a
            // pair.
            if (capacity < 2)
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Must be at least 2.");

            _tickInterval = tickInterval;
            _snapshots = new MotorSnapshot[capacity];
        }

        public int Count => _count;

        public byte Epoch => _epoch;

        /// <summary>
        /// Render time for a server tick under this replication clock: the
        /// tick index times the shared fixed-tick length.
        /// </summary>
        public double TimeOf(uint serverTick) => serverTick * _tickInterval;

        public void Clear()
        {
            Array.Clear(_snapshots, 0, _snapshots.Length);
            _head = 0;
            _count = 0;
        }

        /// <summary>
        /// Append a snapshot. Hidden (authority-withheld) and non-finite
        /// snapshots are not motion samples and are ignored; ticks that are
        /// not after the newest stored one are discarded, and a new epoch
        /// clears the window first. When full, the oldest snapshot is dropped.
        /// </summary>
        public void Add(in MotorSnapshot snapshot)
        {
            // Hidden markers and non-finite snapshots never enter the window, and they do not
            // change the epoch either.
            if (snapshot.IsHiddenMarker || !snapshot.IsFinite) return;

            if (_count > 0)
            {
                uint newest = Get(_count - 1).ServerTick;
                // Out-of-order or repeated ticks are dropped before the epoch check, so a new
                // epoch only takes over with a newer tick.
                if (!MotorHistory.IsAfter(snapshot.ServerTick, newest)) return;
                // Samples from different epochs are never mixed in one interpolation.
                if (snapshot.Epoch != _epoch) Clear();
            }

            if (_count == 0) _epoch = snapshot.Epoch;

            // When full, advancing the head drops the oldest sample to make room.
            if (_count == _snapshots.Length)
            {
                _head = (_head + 1) % _snapshots.Length;
                _count--;
            }

            _snapshots[(_head + _count) % _snapshots.Length] = snapshot;
            _count++;
        }

        /// <summary>
        /// Sample the presented state at a lag-delayed render time. Before the
        /// window it holds the oldest snapshot; a NaN render time
        /// (unconfigured) holds the newest; a single snapshot holds; a late
        /// sample extrapolates from the last two snapshots for at most
        /// <paramref name="maxExtrapolationSeconds"/>, holding steady beyond
        /// that.
        /// </summary>
        public bool TrySample(double renderTime, float maxExtrapolationSeconds, out MotorRenderState state)
        {
            if (_count == 0)
            {
                state = default;
                return false;
            }

            MotorSnapshot oldest = Get(0);
            MotorSnapshot newest = Get(_count - 1);

            if (double.IsNaN(renderTime))
            {
                state = MotorRenderState.FromSnapshot(newest);
                return true;
            }

            // With a single sample, or a render time at or before the oldest sample, the output
            // holds still instead of extrapolating backwards.
            if (_count == 1 || renderTime <= TimeOf(oldest.ServerTick))
            {
                state = MotorRenderState.FromSnapshot(oldest);
                return true;
            }

            if (renderTime >= TimeOf(newest.ServerTick))
            {
                // Count is at least 2 here, so the second-newest sample exists.
                state = Extrapolate(Get(_count - 2), newest, renderTime - TimeOf(newest.ServerTick), maxExtrapolationSeconds);
                return true;
            }

            // Searches from newest to oldest for the pair that brackets the render time. The range
            // checks above make a match certain in practice.
            for (int i = _count - 2; i >= 0; i--)
            {
                MotorSnapshot older = Get(i);
                double olderTime = TimeOf(older.ServerTick);
                if (renderTime < olderTime) continue;

                MotorSnapshot next = Get(i + 1);
                double interval = TimeOf(next.ServerTick) - olderTime;
                // For example, a render time of 2.05 s between samples at 2.0 s and 2.1 s gives
                // alpha 0.5.
                float alpha = interval > 0d ? (float)((renderTime - olderTime) / interval) : 1f;
                state = MotorRenderState.Lerp(
                    MotorRenderState.FromSnapshot(older),
                    MotorRenderState.FromSnapshot(next),
                    alpha);
                return true;
            }

            state = MotorRenderState.FromSnapshot(oldest);
            return true;
        }

        // Bounded, last-displayed-motion extrapolation from the final two
        // authority samples: position continues at that sample pair's
        // velocity for min(lateness, cap).
        private MotorRenderState Extrapolate(in MotorSnapshot a, in MotorSnapshot b, double ahead, float maxExtrapolationSeconds)
        {
            MotorRenderState rs = MotorRenderState.FromSnapshot(b);

            // A NaN or negative cap disables extrapolation entirely.
            double cap = float.IsNaN(maxExtrapolationSeconds) || maxExtrapolationSeconds < 0f
                ? 0d
                : maxExtrapolationSeconds;
            double lead = Math.Min(ahead, cap);

            double authorityInterval = TimeOf(b.ServerTick) - TimeOf(a.ServerTick);
            if (lead > 0d && authorityInterval > 0d)
            {
                // Displacement per second across the final authority pair,
                // applied over the capped lead.
                Vector3 velocity = (b.Position - a.Position) / (float)authorityInterval;
                rs.Position = b.Position + velocity * (float)lead;
            }

            return rs;
        }

        private MotorSnapshot Get(int index) => _snapshots[(_head + index) % _snapshots.Length];
    }
}
