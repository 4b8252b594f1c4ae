using System;

namespace QuasaVik.Core.Security
{
    /// <summary>
    /// Constant-memory interval statistics for accepted fire clicks. Intervals older than
    /// the window are never retained: the ring is overwritten, so memory is O(window) no
    /// matter how long the match runs.
    /// </summary>
    /// <remarks>
    /// Click times are relative milliseconds held in a ushort and roll over. Intervals are
    /// computed with the same ushort subtraction, so a time of 65534 followed by one of 3
    /// yields 5, not a negative number, and statistics survive rollover. A gap of
    /// <see cref="StreakGapMs"/> or more is a NEW streak: the ring is cleared and no signal
    /// is possible across the boundary.
    /// </remarks>
    public sealed class ClickIntervalStats
    {
        /// <summary>
        /// Longer gaps are streak boundaries: clicks separated by seconds but whose interval
        /// happens to be near-constant must never read as automation.
        /// </summary>
        public const int StreakGapMs = 250;

        readonly float[] _intervals;
        int _next;
        int _count;
        bool _hasLast;
        ushort _last;
        double _lastSignal = double.NegativeInfinity;

        public ClickIntervalStats(int window)
        {
            // At least 3 intervals, so a full window always has enough samples for a variation
            // figure.
            _intervals = new float[Math.Max(3, window)];
        }

        public int Window => _intervals.Length;
        public int Count => _count;
        public long Clicks { get; private set; }

        /// <summary>Diagnostic: how many signals were observed over the run (not reset).</summary>
        public int Signals { get; private set; }

        /// <summary>Diagnostic: CV of the most recent signaled window; 0 when none.</summary>
        public float SignalCoefficientOfVariation { get; private set; }

        /// <summary>Diagnostic: mean interval (ms) of the most recent signaled window.</summary>
        public float SignalMeanMs { get; private set; }

        /// <summary>Adds an accepted click. <paramref name="clickTimeMs"/> is already relative.</summary>
        public void Add(ushort clickTimeMs)
        {
            Clicks++;
            if (!_hasLast) { _hasLast = true; _last = clickTimeMs; return; }

            // The cast back to ushort makes the difference wrap. Example: 65534 then 3 gives 5.
            int dt = (ushort)(clickTimeMs - _last);
            _last = clickTimeMs;

            // A duplicate time or a long pause ends the streak; neither is stored as an interval.
            if (dt == 0 || dt >= StreakGapMs) { ResetStreak(); return; }

            _intervals[_next] = dt;
            _next++;
            // Ring index wraps; once full, the newest interval replaces the oldest.
            if (_next == _intervals.Length) _next = 0;
            if (_count < _intervals.Length) _count++;
        }

        /// <summary>Mean interval (ms) of the current streak.</summary>
        public float MeanMs
        {
            get
            {
                if (_count == 0) return 0f;
                double sum = 0;
                // Order does not matter for mean and variance, so the first _count ring entries
                // are summed without unwrapping.
                for (int i = 0; i < _count; i++) sum += _intervals[i];
                return (float)(sum / _count);
            }
        }

        /// <summary>Coefficient of variation (population SD / mean) of the current streak.</summary>
        public float CoefficientOfVariation
        {
            get
            {
                if (_count < 2) return 0f;
                double mean = MeanMs;
                if (mean <= 0) return 0f;
                double acc = 0;
                for (int i = 0; i < _count; i++)
                {
                    double d = _intervals[i] - mean;
                    acc += d * d;
                }
                return (float)(Math.Sqrt(acc / _count) / mean);
            }
        }

        /// <summary>
        /// Tests the policy for an automation signature over a FULL window. A window that is
        /// not yet full never raises a signal, regardless of its variability (silence is
        /// protection, not evidence).
        /// </summary>
        public bool TrySignal(double now, float minCps, float maxCv, float cooldownSeconds)
        {
            if (_count < _intervals.Length) return false;
            // _lastSignal starts at negative infinity, so the first full window is never held back
            // by the cooldown.
            if (now - _lastSignal < cooldownSeconds) return false;

            float mean = MeanMs;
            // Example: mean 50 ms is 20 clicks per second; a slower mean than minCps allows gives
            // no signal.
            if (!(mean > 0f) || 1000f / mean < minCps) return false;

            float cv = CoefficientOfVariation;
            // The negated test also refuses a NaN variation.
            if (!(cv < maxCv)) return false;

            _lastSignal = now;
            Signals++;
            SignalCoefficientOfVariation = cv;
            SignalMeanMs = mean;
            // The window is spent: the next window starts clean, so one suspicious streak
            // can never signal on every following click at fire speed.
            ResetStreak();
            return true;
        }

        /// <summary>
        /// Only the ring is cleared; the last click time stays, so the next click still makes an
        /// interval.
        /// </summary>
        public void ResetStreak() { _next = 0; _count = 0; }
    }
}
