using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    /// <summary>
    /// Level and loudness measurements for synthesized clips. Values use dBFS=20*log10(amplitude)
    /// for peak, RMS, and loudest-window readings. Loudness readings use BS.1770 K-weighting, a
    /// pre-filter shelf and RLB high-pass derived from the 48 kHz constants, with the -0.691 LU offset.
    /// </summary>
    public static class AudioMeter
    {
        /// <summary>BS.1770 loudness offset, in LU.</summary>
        public const double LufsOffset = -0.691;
        /// <summary>Sliding block length in seconds for momentary loudness: 400 ms.</summary>
        public const double BlockSeconds = 0.4;
        /// <summary>Fixed absolute gate threshold in LUFS.</summary>
        public const double AbsoluteGateLufs = -70;
        /// <summary>
        /// The value reported for exact silence, since log10(0) is undefined.
        /// </summary>
        private const double FloorDb = -180;

        /// <summary>Peak amplitude in dBFS; exact silence reads the -180 dBFS digital floor.</summary>
        public static double PeakDb(float[] s)
        {
            double peak = 0;
            for (int i = 0; i < s.Length; i++) peak = Math.Max(peak, Math.Abs(s[i]));
            return Db(peak);
        }

        /// <summary>Whole-clip RMS amplitude in dBFS; exact silence reads the -180 dBFS digital floor.</summary>
        public static double RmsDb(float[] s)
        {
            double sum = 0;
            for (int i = 0; i < s.Length; i++) sum += (double)s[i] * s[i];
            // Max(1, …) makes an empty clip read the floor instead of dividing by zero.
            return Db(Math.Sqrt(sum / Math.Max(1, s.Length)));
        }

        /// <summary>Loudest sliding-window RMS in dBFS; 50 ms window by default; silence reads -180.</summary>
        public static double LoudestWindowDb(float[] s, int rate, double seconds = 0.05)
        {
            // For example, the 0.05 s default at 48000 Hz gives a 2400-sample window, with a
            // minimum of 1.
            int window = Math.Max(1, (int)Math.Round(seconds * rate));
            double best = 0, running = 0;
            for (int i = 0; i < s.Length; i++)
            {
                running += (double)s[i] * s[i];
                if (i >= window) running -= (double)s[i - window] * s[i - window];
                // Before the window fills, the sum is divided by the samples seen so far, so early
                // peaks still count.
                best = Math.Max(best, running / Math.Min(i + 1, window));
            }
            return Db(Math.Sqrt(best));
        }

        /// <summary>Arithmetic mean amplitude; use it as a raw DC-offset measurement.</summary>
        public static double Dc(float[] s)
        {
            double sum = 0;
            for (int i = 0; i < s.Length; i++) sum += s[i];
            return sum / Math.Max(1, s.Length);
        }

        /// <summary>One-pole low-passed energy share over total power, unitless; zero-power input returns 0.0.</summary>
        public static double LowBandShare(float[] s, int rate, double hz = 120)
        {
            // One-pole coefficient; for example, 120 Hz at 48000 Hz gives alpha of about 0.0156.
            double alpha = 1 - Math.Exp(-2 * Math.PI * hz / rate);
            double low = 0, lowPower = 0, total = 0;
            for (int i = 0; i < s.Length; i++)
            {
                low += (s[i] - low) * alpha;
                lowPower += low * low;
                total += (double)s[i] * s[i];
            }
            return total > 0 ? lowPower / total : 0;
        }

        /// <summary>Energy lost through two cascaded second-order high-passes, in dB; 180 Hz cutoff by default.</summary>
        public static double HighPassLossDb(float[] samples, int rate, double cutoffHz = 180)
        {
            double arg = 2 * Math.PI * cutoffHz / rate, q = 0.7071, sine = Math.Sin(arg), cosine = Math.Cos(arg);
            double alpha = sine / (2 * q), a0 = 1 + alpha;
            double b0 = (1 + cosine) / 2 / a0, b1 = -(1 + cosine) / a0, b2 = b0, a1 = -2 * cosine / a0, a2 = (1 - alpha) / a0;
            double through = 0, filtered = 0, x1 = 0, x2 = 0, y1 = 0, y2 = 0, qx1 = 0, qx2 = 0, qy1 = 0, qy2 = 0;
            foreach (float value in samples)
            {
                double y = b0 * value + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = value;
                y2 = y1;
                y1 = y;
                double qy = b0 * y + b1 * qx1 + b2 * qx2 - a1 * qy1 - a2 * qy2;
                qx2 = qx1;
                qx1 = y;
                qy2 = qy1;
                qy1 = qy;
                through += (double)value * value;
                filtered += qy * qy;
            }
            return 10 * Math.Log10(through / Math.Max(filtered, 1e-12));
        }

        /// <summary>Unitless fraction of energy passing fourth-order Butterworth band edges; zero input returns 0.0.</summary>
        public static double BandShare(float[] s, int rate, double loHz, double hiHz)
        {
            // A band edge at 0 Hz or at or above Nyquist disables that side's filters.
            bool low = loHz > 0, high = hiHz < rate * 0.5;
            Biquad hp1 = new Biquad(), hp2 = new Biquad(), lp1 = new Biquad(), lp2 = new Biquad();
            // Q values of 0.5412 and 1.3066 in two cascaded sections form a fourth-order
            // Butterworth response.
            if (low) { hp1.Set(BiquadType.Highpass, loHz, 0.5411961, 0, rate); hp2.Set(BiquadType.Highpass, loHz, 1.306563, 0, rate); }
            if (high) { lp1.Set(BiquadType.Lowpass, hiHz, 0.5411961, 0, rate); lp2.Set(BiquadType.Lowpass, hiHz, 1.306563, 0, rate); }
            double total = 0, through = 0;
            for (int i = 0; i < s.Length; i++)
            {
                double x = s[i], y = x;
                if (low) y = hp2.Process(hp1.Process(y));
                if (high) y = lp2.Process(lp1.Process(y));
                total += x * x;
                through += y * y;
            }
            return total > 0 ? through / total : 0;
        }

        /// <summary>Highest sliding 0.4 s K-weighted mean square as loudness, without gating; silence reads the floor.</summary>
        public static double MomentaryMaxLufs(float[] s, int rate)
        {
            KWeighting(rate, out Biquad shelf, out Biquad hp);
            // Adds one block of trailing zeros so the filter tail after the last sample is
            // measured; a block is 19200 samples at 48000 Hz.
            int hop = Math.Max(1, (int)Math.Round(BlockSeconds * rate)), count = s.Length + hop;
            double[] energy = new double[count];
            for (int i = 0; i < count; i++) { double y = hp.Process(shelf.Process(i < s.Length ? s[i] : 0)); energy[i] = y * y; }
            double running = 0, best = 0;
            for (int i = 0; i < count; i++)
            {
                running += energy[i];
                if (i >= hop) running -= energy[i - hop];
                // Only full blocks are scored, each divided by the whole block length.
                if (i >= hop - 1) best = Math.Max(best, running / hop);
            }
            return Lufs(best);
        }

        /// <summary>K-weighted whole-clip loudness after one priming pass; at or below the -70 LUFS absolute gate it reads the floor.</summary>
        public static double IntegratedLufs(float[] s, int rate)
        {
            int n = s.Length;
            if (n == 0) return Lufs(0);
            KWeighting(rate, out Biquad shelf, out Biquad hp);
            // The first pass only settles the filter state, so the startup transient is kept out
            // of the measured pass.
            for (int i = 0; i < n; i++) hp.Process(shelf.Process(s[i]));
            double sum = 0;
            for (int i = 0; i < n; i++) { double y = hp.Process(shelf.Process(s[i])); sum += y * y; }
            double ungated = Lufs(sum / n);
            // The negated comparison also sends NaN to the floor.
            if (!(ungated > AbsoluteGateLufs)) return Lufs(0);
            return ungated;
        }

        /// <summary>End RMS relative to the peak, in dB; zero peak reads against the -180 dBFS digital floor.</summary>
        public static double TailRatioDb(float[] s, int rate, double seconds = 0.01)
        {
            // The tail is clamped to the clip length, so a short clip measures all of its samples.
            int count = Math.Min(s.Length, Math.Max(1, (int)Math.Round(seconds * rate)));
            double sum = 0, peak = 0;
            for (int i = 0; i < s.Length; i++) peak = Math.Max(peak, Math.Abs(s[i]));
            for (int i = s.Length - count; i < s.Length; i++) sum += (double)s[i] * s[i];
            return Db(Math.Sqrt(sum / Math.Max(1, count))) - Db(peak);
        }

        /// <summary>Unitless Pearson coefficient over the common prefix; a constant common-prefix channel returns 0.0.</summary>
        public static double Correlation(float[] a, float[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            if (n == 0) return 0;
            double meanA = 0, meanB = 0;
            for (int i = 0; i < n; i++) { meanA += a[i]; meanB += b[i]; }
            meanA /= n;
            meanB /= n;
            double cross = 0, varA = 0, varB = 0;
            for (int i = 0; i < n; i++)
            {
                double da = a[i] - meanA, db = b[i] - meanB;
                cross += da * db;
                varA += da * da;
                varB += db * db;
            }
            // Zero variance in either channel returns 0 instead of dividing by zero.
            return varA > 0 && varB > 0 ? cross / Math.Sqrt(varA * varB) : 0;
        }

        /// <summary>BS.1770 K-weighting shelf and RLB high-pass at any standard rate, derived from the 48 kHz constants.</summary>
        public static void KWeighting(int rate, out Biquad shelf, out Biquad highPass)
        {
            // The prewarp arguments scale inversely with the sample rate, so the same filters are
            // produced at any rate.
            double tan = Math.Tan(5284.078578647628 / rate), q = 0.7071752369554196;
            double gain = Math.Pow(10, 0.19999219269866736);
            double root = Math.Pow(gain, 0.4996667741545416);
            double a0 = 1 + tan / q + tan * tan;
            shelf = new Biquad();
            shelf.SetCoefficients((gain + root * tan / q + tan * tan) / a0, 2 * (tan * tan - gain) / a0, (gain - root * tan / q + tan * tan) / a0, 2 * (tan * tan - 1) / a0, (1 - tan / q + tan * tan) / a0);

            tan = Math.Tan(119.8061151453059 / rate);
            q = 0.5003270373238773;
            a0 = 1 + tan / q + tan * tan;
            highPass = new Biquad();
            highPass.SetCoefficients(1, -2, 1, 2 * (tan * tan - 1) / a0, (1 - tan / q + tan * tan) / a0);
        }

        /// <summary>
        /// The 1e-20 floor keeps the log finite; silence reads -200.691 LUFS.
        /// </summary>
        private static double Lufs(double meanSquare) => LufsOffset + 10 * Math.Log10(Math.Max(meanSquare, 1e-20));
        /// <summary>
        /// Amplitudes at or below 1e-9 report the floor instead of a value approaching negative
        /// infinity.
        /// </summary>
        private static double Db(double amplitude) => amplitude > 1e-9 ? 20 * Math.Log10(amplitude) : FloorDb;
    }
}
