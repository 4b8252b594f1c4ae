using System;

namespace QuasaVik.Core.Security
{
    /// <summary>
    /// Limits for client-authored inbound traffic. Two budgets bound its cost,
    /// because packets and bytes are not the same cost.
    /// </summary>
    [Serializable]
    public sealed class InboundBudgetSettings
    {
        const float DefaultBytesBurst = 256f * 1024f;
        const float DefaultBytesPerSecond = 64f * 1024f;
        const float DefaultEventsBurst = 600f;
        const float DefaultEventsPerSecond = 300f;

        public float bytesBurst = DefaultBytesBurst;
        public float bytesPerSecond = DefaultBytesPerSecond;
        public float eventsBurst = DefaultEventsBurst;
        public float eventsPerSecond = DefaultEventsPerSecond;

        public void Validate()
        {
            bytesBurst = Positive(bytesBurst, DefaultBytesBurst);
            bytesPerSecond = Positive(bytesPerSecond, DefaultBytesPerSecond);
            eventsBurst = Positive(eventsBurst, DefaultEventsBurst);
            eventsPerSecond = Positive(eventsPerSecond, DefaultEventsPerSecond);
        }

        // The message path reads these sanitized values, never the raw fields, so an
        // unvalidated instance still yields positive, finite limits.
        internal float SaneBytesBurst => Positive(bytesBurst, DefaultBytesBurst);
        internal float SaneBytesPerSecond => Positive(bytesPerSecond, DefaultBytesPerSecond);
        internal float SaneEventsBurst => Positive(eventsBurst, DefaultEventsBurst);
        internal float SaneEventsPerSecond => Positive(eventsPerSecond, DefaultEventsPerSecond);

        /// <summary>
        /// NaN, infinities and non-positive values fall back, so limits are always positive and
        /// finite.
        /// </summary>
        static float Positive(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f
                ? fallback
                : value;
        }
    }

    /// <summary>Admission control for one client's inbound world actions.</summary>
    public struct InboundBudget
    {
        TokenBucket _bytes;
        TokenBucket _events;
        bool _breached;

        public InboundBudget(InboundBudgetSettings s)
        {
            // A null settings object uses the defaults.
            s = s ?? new InboundBudgetSettings();
            _bytes = new TokenBucket(s.SaneBytesBurst, s.SaneBytesPerSecond);
            _events = new TokenBucket(s.SaneEventsBurst, s.SaneEventsPerSecond);
            _breached = false;
        }

        /// <summary>
        /// Charges one event of <paramref name="bytes"/>. Either bucket failing breaches
        /// once and refuses forever after.
        /// </summary>
        public bool Admit(double now, int bytes)
        {
            if (_breached)
                return false;

            // Both buckets are charged before the result is checked, so a failing event still
            // spends tokens from the other.
            bool events = _events.TryTake(now, 1f);
            // A zero or negative size is charged as one byte, so empty messages still cost
            // something.
            bool bytesOk = _bytes.TryTake(now, Math.Max(1, bytes));
            if (events && bytesOk)
                return true;

            // The breach is sticky for the life of this value; no later refill admits traffic
            // again.
            _breached = true;
            return false;
        }
    }
}
