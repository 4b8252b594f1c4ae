using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    public static class SynthKit
    {
        public const double TwoPi = 6.2831853071795862;
        public const double DcCutoffHz = 10.0;

        /// <summary>Quadratic attack, then exponential decay; 0 at t&lt;0.</summary>
        public static double AttackExp(double t, double attack, double tau)
        {
            if (t < 0.0)
            {
                return 0.0;
            }
            if (t < attack)
            {
                double x = t / Math.Max(1e-4, attack);
                return x * x;
            }
            return Math.Exp(-(t - attack) / Math.Max(1e-4, tau));
        }

        /// <summary>Linear ADSR; the release ramps down from the level held at the gate.</summary>
        public static double Adsr(double t, double attack, double decay, double sustain, double gate, double release)
        {
            if (t < 0.0)
            {
                return 0.0;
            }
            if (t < gate)
            {
                return HeldLevel(t, attack, decay, sustain);
            }
            double level = HeldLevel(gate, attack, decay, sustain);
            // The release starts from the level actually held at the gate, even if the gate came
            // mid-attack.
            double r = (t - gate) / Math.Max(1e-6, release);
            return r >= 1.0 ? 0.0 : level * (1.0 - r);
        }

        public static double FromDb(double db)
        {
            return Math.Pow(10.0, db / 20.0);
        }

        public static int Wrap(int index, int length)
        {
            // C# % keeps the sign of the dividend, so -1 % 8 = -1 is moved to 7.
            int m = index % length;
            return m < 0 ? m + length : m;
        }

        public static void NormalizePeak(float[] s, float peak)
        {
            float biggest = 0.0f;
            for (int i = 0; i < s.Length; ++i)
            {
                biggest = Math.Max(biggest, Math.Abs(s[i]));
            }
            // A silent buffer is left as is instead of being scaled by a huge factor.
            if (biggest < 1e-9f)
            {
                return;
            }
            float scale = peak / biggest;
            for (int i = 0; i < s.Length; ++i)
            {
                s[i] *= scale;
            }
        }

        /// <summary>Linear edge fade, so the baked clip fades instead of clicking.</summary>
        public static void EdgeFade(float[] s, int rate, double inMs, double outMs)
        {
            int n = s.Length;
            // Each fade is capped at half the clip, so the fade-in and fade-out never overlap.
            int fin = Math.Min(n / 2, (int)Math.Round(Math.Max(0.0, inMs) * rate / 1000.0));
            int fout = Math.Min(n / 2, (int)Math.Round(Math.Max(0.0, outMs) * rate / 1000.0));
            for (int i = 0; i < fin; ++i)
            {
                s[i] *= i / (float)fin;
            }
            for (int i = 0; i < fout; ++i)
            {
                s[n - 1 - i] *= i / (float)fout;
            }
        }

        /// <summary>
        /// Returns the first <paramref name="length"/> samples of raw with the samples that follow them
        /// crossfaded, equal-power, into the head, so the loop point has no click.
        /// Head sample k mixes with tail sample k by weights sin/cos(pi/2 * (k+0.5)/F).
        /// </summary>
        public static float[] LoopTailCrossfade(float[] raw, int length, int fade)
        {
            if (length < 1 || length > raw.Length)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            // The fade can't run past the tail that follows length, or past the loop itself.
            fade = Math.Max(0, Math.Min(fade, Math.Min(raw.Length - length, length)));
            var s = new float[length];
            System.Array.Copy(raw, s, length);
            for (int k = 0; k < fade; ++k)
            {
                double frac = (k + 0.5) / fade;
                double hi = Math.Sin(Math.PI * 0.5 * frac);
                double lo = Math.Cos(Math.PI * 0.5 * frac);
                s[k] = (float)(hi * raw[k] + lo * raw[length + k]);
            }
            return s;
        }

        /// <summary>
        /// Adds at a wrapped offset, so a value past the end lands at the start of the loop
        /// instead of being dropped.
        /// </summary>
        public static void AddWrapped(float[] loop, int index, float v)
        {
            loop[Wrap(index, loop.Length)] += v;
        }

        /// <summary>Remove any DC the synthesis accumulated, so peak normalization is the true headroom.</summary>
        public static void RemoveDc(float[] s, int rate)
        {
            var blocker = new DcBlocker();
            blocker.Set(DcCutoffHz, rate);
            double sum = 0.0;
            for (int i = 0; i < s.Length; ++i)
            {
                s[i] = blocker.Tick(s[i]);
                sum += s[i];
            }
            // The length check comes after the loop because an empty buffer skips the loop anyway,
            // and only the mean needs it.
            if (s.Length == 0)
            {
                return;
            }
            // After the blocker, the remaining mean is removed as well, so the whole buffer
            // averages zero.
            float dc = (float)(sum / s.Length);
            for (int i = 0; i < s.Length; ++i)
            {
                s[i] -= dc;
            }
        }

        private static double HeldLevel(double t, double attack, double decay, double sustain)
        {
            if (t < attack)
            {
                return t / Math.Max(1e-6, attack);
            }
            double r = (t - attack) / Math.Max(1e-6, decay);
            return r >= 1.0 ? sustain : 1.0 + (sustain - 1.0) * r;
        }
    }
}
