using System;

namespace QuasaVik.Core.Security
{
    /// <summary>
    /// Rate limit of <c>perSecond</c> with room for a burst. Starts full; tokens refill with
    /// the time passed between takes, never above the burst. A mutable struct: keep it in a
    /// field or array slot, not a copy.
    /// </summary>
    public struct TokenBucket
    {
        readonly double _burst;
        readonly double _perSecond;
        double _tokens;
        double _last;
        bool _started;

        public TokenBucket(float burst, float perSecond)
        {
            _burst = burst;
            _perSecond = perSecond;
            _tokens = burst;
            _last = 0d;
            _started = false;
        }

        /// <summary>Takes <paramref name="amount"/> tokens at time <paramref name="now"/> (seconds); false, taking nothing, when too few are left.</summary>
        public bool TryTake(double now, float amount)
        {
            if (!_started)
            {
                _started = true;
                _last = now;
            }
            else if (now > _last)
            {
                // A clock that steps back refills nothing.
                _tokens = Math.Min(_burst, _tokens + (now - _last) * _perSecond);
                _last = now;
            }

            if (_tokens < amount)
                return false;
            _tokens -= amount;
            return true;
        }
    }
}
