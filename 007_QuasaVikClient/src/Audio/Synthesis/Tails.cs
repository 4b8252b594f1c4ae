using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    public enum ReflectionPreset : byte
    {
        Outdoor,
        Hall,
    }

    /// <summary>
    /// A few delayed, signed copies of the dry signal added onto it.
    /// </summary>
    public static class EarlyReflections
    {
        private static readonly double[] s_OutdoorMs = { 4.3, 11.7, 19.1, 27.9, 38.3, 51.7 };
        private static readonly double[] s_OutdoorGain = { 0.72, -0.48, 0.36, -0.27, 0.20, -0.14 };
        private static readonly double[] s_HallMs = { 12.1, 19.7, 28.3, 37.9, 49.3, 63.1 };
        private static readonly double[] s_HallGain = { 0.62, -0.55, 0.47, -0.41, 0.34, -0.29 };

        public static void Apply(float[] s, int rate, ReflectionPreset preset, float wetDb)
        {
            double[] ms = preset == ReflectionPreset.Hall ? s_HallMs : s_OutdoorMs;
            double[] gain = preset == ReflectionPreset.Hall ? s_HallGain : s_OutdoorGain;

            double sumSquares = 0.0;
            for (int i = 0; i < gain.Length; ++i)
            {
                sumSquares += gain[i] * gain[i];
            }
            // Scale to the requested wet level BEFORE mixing, so the bone keeps its
            // authored level and its peak normalization.
            double wet = SynthKit.FromDb(wetDb) / Math.Sqrt(sumSquares);

            int[] lag = new int[ms.Length];
            double[] g = new double[ms.Length];
            for (int k = 0; k < ms.Length; ++k)
            {
                lag[k] = Math.Max(1, (int)Math.Round(ms[k] * rate / 1000.0));
                g[k] = gain[k] * wet;
            }

            // Tap the dry bone only, right to left, so no reflection feeds on another.
            for (int i = s.Length - 1; i >= lag[0]; --i)
            {
                double y = 0.0;
                for (int k = 0; k < lag.Length && i >= lag[k]; ++k)
                {
                    y += g[k] * s[i - lag[k]];
                }
                s[i] += (float)y;
            }
        }
    }

    /// <summary>
    /// Four-line feedback delay network. The feedback is stored - half the row sum, a unitary
    /// matrix, and each line has a one-pole lowpass in its loop. Line lengths are given at 48 kHz
    /// and scaled to the render rate.
    /// </summary>
    public static class Fdn4
    {
        /// <summary>Damping frequency of the in-loop lowpass.</summary>
        public const double DampHz = 5000.0;

        private const double Ln1000 = 6.9077552789821370;

        // 48 kHz reference; scaled to the render rate below.
        private static readonly int[] s_LineSamples48k = { 1427, 1777, 2053, 2311 };
        private static readonly double[] s_InSign = { +1.0, +1.0, +1.0, +1.0 };
        private static readonly double[] s_OutSign = { +1.0, -1.0, +1.0, -1.0 };

        /// <summary>
        /// The 4x4 mix I - 0.5*ones is Householder and unitary, so the mixing itself never gains
        /// energy.
        /// </summary>
        private sealed class Network
        {
            private readonly float[][] m_Lines = new float[4][];
            private readonly int[] m_Index = new int[4];
            private readonly double[] m_Gain = new double[4];
            private readonly double[] m_Pole = new double[4];
            private readonly double[] m_Lp = new double[4];
            private readonly double[] m_Out = new double[4];

            public Network(int rate, double rt60)
            {
                double cd = Math.Cos(SynthKit.TwoPi * Math.Min(DampHz, rate * 0.45) / rate);
                for (int i = 0; i < 4; ++i)
                {
                    int n = Math.Max(2, (int)Math.Round(s_LineSamples48k[i] * (rate / 48000.0)));
                    m_Lines[i] = new float[n];
                    LongestLine = Math.Max(LongestLine, n);
                    // Per-line gain g^(rate*rt60/n) = 1/1000, so every line decays 60 dB over
                    // rt60.
                    double gn = Math.Exp(-Ln1000 * n / (rt60 * rate));
                    m_Gain[i] = gn;
                    // One-pole lowpass in the loop, its pole picked from the loop gain and the damping frequency.
                    double a2 = gn * gn;
                    double lpDc = 1.0 - a2;
                    double numerator = 1.0 - a2 * cd;
                    // The root is taken so the in-loop lowpass keeps its unit DC gain while extra
                    // loss sets in near DampHz.
                    m_Pole[i] = lpDc < 1e-12 ? 0.0 : (numerator - Math.Sqrt(Math.Max(0.0, numerator * numerator - lpDc * lpDc))) / lpDc;
                }
            }

            public int LongestLine { get; private set; }

            public double Tick(double x)
            {
                double sum = 0.0;
                double y = 0.0;
                for (int i = 0; i < 4; ++i)
                {
                    double raw = m_Lines[i][m_Index[i]];
                    m_Lp[i] = (1.0 - m_Pole[i]) * raw + m_Pole[i] * m_Lp[i];
                    double stored = m_Gain[i] * m_Lp[i];
                    m_Out[i] = stored;
                    sum += stored;
                    y += s_OutSign[i] * stored;
                }
                // write = stored - 0.5 * rowsum(stored) + input.
                for (int i = 0; i < 4; ++i)
                {
                    float[] line = m_Lines[i];
                    line[m_Index[i]] = (float)(m_Out[i] - 0.5 * sum + s_InSign[i] * x);
                    m_Index[i] = m_Index[i] + 1 == line.Length ? 0 : m_Index[i] + 1;
                }
                return 0.5 * y;
            }

            public void Reset()
            {
                for (int i = 0; i < 4; ++i)
                {
                    System.Array.Clear(m_Lines[i], 0, m_Lines[i].Length);
                    m_Index[i] = 0;
                    m_Lp[i] = 0.0;
                    m_Out[i] = 0.0;
                }
            }
        }

        public static void Apply(float[] s, int rate, double rt60, float wetDb, bool loop)
        {
            if (s.Length == 0)
            {
                return;
            }
            var net = new Network(rate, Math.Max(0.01, rt60));

            // The wet gain is normalized by the energy of a measured impulse response.
            int probe = (int)Math.Ceiling(Math.Max(0.01, rt60) * 1.2 * rate) + net.LongestLine;
            double sumSquares = 0.0;
            for (int n = 0; n < probe; ++n)
            {
                double tap = net.Tick(n == 0 ? 1.0 : 0.0);
                sumSquares += tap * tap;
            }
            double wet = SynthKit.FromDb(wetDb) / Math.Sqrt(Math.Max(sumSquares, 1e-20));
            // The probe leaves energy in the lines, so the network must be cleared before the real
            // pass.
            net.Reset();

            if (loop)
            {
                // Settle on a wrap of the dry bone, so the read pass starts at steady state.
                for (int i = 0; i < s.Length; ++i)
                {
                    net.Tick(s[i]);
                }
            }
            for (int i = 0; i < s.Length; ++i)
            {
                double tap = net.Tick(s[i]);
                s[i] = (float)(s[i] + wet * tap);
            }
        }
    }
}
