/*
 * Bakes a stochastic cloud of filtered noise grains into a buffer. Render walks onset times
 * forward by Interval and draws each grain's settings and per-sample noise from the caller's Rng.
 * It adds the result onto dst rather than overwriting it and returns the number of grains placed.
 * The same Rng state and spec reproduce the same cloud.
 */
using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    /// <summary>Stochastic grain cloud parameters, times in seconds.</summary>
    public struct GrainSpec
    {
        public double StartSeconds;
        public double EndSeconds;

        /// <summary>Mean grain onsets per second.</summary>
        public double Density;

        public double LowHz;
        public double HighHz;
        public double Q;
        public double MinSeconds;
        public double MaxSeconds;
        public float MinLevel;
        public float MaxLevel;

        /// <summary>Hard ceiling, so a runaway density can't spin the baker.</summary>
        public int MaxGrains;

        public bool Wrap;
    }

    public static class GrainCloud
    {
        // Poisson grains, log-uniform centre frequency, a Hann envelope,
        // and one bandpass voice per grain.
        public static int Render(float[] dst, int rate, ref Rng rng, in GrainSpec spec)
        {
            // An empty buffer, a non-positive density or an empty time span returns 0 without
            // touching the Rng.
            if (dst.Length == 0 || spec.Density <= 0.0 || spec.EndSeconds <= spec.StartSeconds)
            {
                return 0;
            }
            double q = spec.Q > 0.0 ? spec.Q : 2.0;
            double lo = Math.Max(1.0, Math.Min(spec.LowHz, spec.HighHz));
            double hi = Math.Max(lo, Math.Max(spec.LowHz, spec.HighHz));
            int count = 0;
            double when = spec.StartSeconds + Interval(ref rng, spec.Density);
            // A MaxGrains of 0 or less means no cap. Onsets are compared with EndSeconds, not with
            // the buffer length.
            while (when < spec.EndSeconds && (spec.MaxGrains <= 0 || count < spec.MaxGrains))
            {
                double hz = lo * Math.Pow(hi / lo, rng.Unit());
                double seconds = spec.MinSeconds + (spec.MaxSeconds - spec.MinSeconds) * rng.Unit();
                double level = spec.MinLevel + (spec.MaxLevel - spec.MinLevel) * rng.Unit();
                // Each grain lasts at least 2 samples, so the envelope denominator n - 1 is never
                // zero.
                int n = Math.Max(2, (int)Math.Round(seconds * rate));
                int start = (int)Math.Round(when * rate);
                double w0 = Math.Min(rate * 0.5, Math.PI * 0.5 * hz / q);
                // Gain grows as the band narrows, to offset the lower noise power a narrow band
                // passes. At 48000 Hz, hz 1000 and q 2, w0 ≈ 785 and gain ≈ 9.6 × level.
                double gain = level / Math.Sqrt(w0 / (rate * 0.5) / 3.0);
                var svf = new Svf();
                svf.Set(SvfMode.Bandpass, hz, q, rate);
                for (int k = 0; k < n; k++)
                {
                    int idx = start + k;
                    // Without Wrap, samples before the buffer are skipped and the grain stops at
                    // its first sample past the end. With Wrap, those samples fold to the other
                    // end.
                    if (idx < 0 || idx >= dst.Length)
                    {
                        if (!spec.Wrap)
                        {
                            if (idx >= 0)
                            {
                                break;
                            }
                            continue;
                        }
                        idx = SynthKit.Wrap(idx, dst.Length);
                    }
                    double env = 0.5 - 0.5 * Math.Cos(SynthKit.TwoPi * k / (n - 1));
                    dst[idx] += (float)(gain * env * svf.Tick(rng.Next()));
                }
                ++count;
                when += Interval(ref rng, spec.Density);
            }
            return count;
        }

        private static double Interval(ref Rng rng, double density)
        {
            // -ln(1 - U) keeps Unit()==0 legal without a log(0).
            return -Math.Log(Math.Max(1e-9, 1.0 - rng.Unit())) / density;
        }
    }
}
