/*
 * Resonant building blocks for modal and plucked sounds. Resonator is a two-pole filter whose pole
 * radius comes from a 60 dB decay time. ModalBank sums up to 12 resonators fed the same input.
 * KarplusStrong recirculates a delay line tuned by a lowpass and an allpass. Each needs Set or Add
 * before ticking, since coefficients and buffers are made there.
 */
using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    public struct Resonator
    {
        private const double Ln1000 = 6.9077552789821370;

        private double m_C1;
        private double m_C2;
        private double m_G;
        private double m_Y1;
        private double m_Y2;

        public void Set(double hz, double t60, double gain, int rate)
        {
            double nyquist = rate * 0.49;
            double w = SynthKit.TwoPi * Math.Max(1.0, Math.Min(hz, nyquist)) / rate;
            // r^(t60·rate) = 1/1000, so the ringing falls 60 dB over t60 seconds. A t60 of 1 s at
            // 48000 Hz gives r ≈ 0.999856. t60 is floored at 1 ms.
            double r = Math.Exp(-Ln1000 / (Math.Max(0.001, t60) * rate));
            m_C1 = 2.0 * r * Math.Cos(w);
            m_C2 = -r * r;
            // Scaling the input by sin(w) makes the impulse response gain·r^n·sin((n+1)w), so its
            // peak tracks gain at any frequency.
            m_G = gain * Math.Sin(w);
        }

        public float Tick(float x)
        {
            double y = m_C1 * m_Y1 + m_C2 * m_Y2 + m_G * x;
            m_Y2 = m_Y1;
            m_Y1 = y;
            return (float)y;
        }

        public void Reset()
        {
            m_Y1 = 0.0;
            m_Y2 = 0.0;
        }
    }

    public struct ModalBank
    {
        public const int MaxModes = 12;

        /// <summary>
        /// Copies of the struct share this array but copy m_Count.
        /// </summary>
        private Resonator[] m_Modes;
        private int m_Count;

        public int Count { get { return m_Count; } }

        public bool Add(double hz, double t60, double gain, int rate)
        {
            // The capacity check runs first, so a full bank throws even for a mode that would be
            // rejected. Out-of-range frequencies return false and use no slot.
            if (m_Count >= MaxModes)
            {
                throw new InvalidOperationException("A ModalBank holds at most " + MaxModes + " modes.");
            }
            if (hz >= rate * 0.49 || hz <= 0.0)
            {
                return false;
            }
            if (m_Modes == null)
            {
                m_Modes = new Resonator[MaxModes];
            }
            m_Modes[m_Count].Set(hz, t60, gain, rate);
            ++m_Count;
            return true;
        }

        public int AddModes(double fundamentalHz, double[] ratios, double[] t60s, double[] gains, int rate)
        {
            // Uses the shortest of the three arrays, and skipped modes are not counted. Once 12
            // modes exist, the next call throws, leaving the earlier additions in place.
            int n = Math.Min(ratios.Length, Math.Min(t60s.Length, gains.Length));
            int added = 0;
            for (int i = 0; i < n; ++i)
            {
                if (Add(fundamentalHz * ratios[i], t60s[i], gains[i], rate))
                {
                    ++added;
                }
            }
            return added;
        }

        /// <summary>
        /// Only the count drops. The resonators keep their history, and Set on a reused slot
        /// replaces coefficients without clearing it.
        /// </summary>
        public void Clear() { m_Count = 0; }

        public float Tick(float x)
        {
            double y = 0.0;
            for (int i = 0; i < m_Count; ++i)
            {
                y += m_Modes[i].Tick(x);
            }
            return (float)y;
        }
    }

    /// <summary>
    /// Plucked string: a delay line with a one-pole lowpass and an allpass for the fractional
    /// part of the period, its loop gain set from t60.
    /// </summary>
    public struct KarplusStrong
    {
        private float[] m_Line;
        private int m_Length;
        private int m_Index;
        private double m_Gain;
        private double m_Damp;
        private double m_Eta;
        private double m_Lp;
        private double m_ApX1;
        private double m_ApY1;

        public void Set(double hz, double t60, double dampHz, int rate)
        {
            double period = Math.Max(4.0, rate / Math.Max(1.0, hz));
            double f0 = rate / period;
            double w = SynthKit.TwoPi * f0 / rate;
            m_Damp = Math.Exp(-SynthKit.TwoPi * Math.Max(1.0, Math.Min(dampHz, rate * 0.49)) / rate);
            double lpDelay = Math.Atan2(m_Damp * Math.Sin(w), 1.0 - m_Damp * Math.Cos(w)) / w;
            // The line covers the period minus the lowpass phase delay, and floor(x - 0.5) leaves
            // a 0.5..1.5 fraction for the allpass unless the length is raised to 2. For example,
            // 107.89 samples gives length 107, frac 0.89 and eta ≈ 0.058.
            int length = Math.Max(2, (int)Math.Floor(period - lpDelay - 0.5));
            double frac = period - lpDelay - length;
            m_Eta = (1.0 - frac) / (1.0 + frac);
            double lpGain = (1.0 - m_Damp) / Math.Sqrt(1.0 - 2.0 * m_Damp * Math.Cos(w) + m_Damp * m_Damp);
            double loopGain = Math.Pow(10.0, -3.0 / (f0 * Math.Max(0.001, t60)));
            // A loop gain of 10^(-3/(f0·t60)) loses 60 dB after f0·t60 passes. Dividing by the
            // lowpass gain at f0 cancels its loss, and the 0.99999 cap keeps the loop below unity.
            m_Gain = Math.Min(0.99999, loopGain / lpGain);
            if (m_Line == null || m_Line.Length != length)
            {
                m_Line = new float[length];
            }
            else
            {
                Array.Clear(m_Line, 0, length);
            }
            m_Length = length;
            m_Index = 0;
            m_Lp = 0.0;
            m_ApX1 = 0.0;
            m_ApY1 = 0.0;
        }

        public void Pluck(ref Rng rng, float amplitude)
        {
            // Set must run first, since it creates the line this fills with noise.
            for (int i = 0; i < m_Length; ++i)
            {
                m_Line[i] = amplitude * rng.Next();
            }
        }

        public float Tick(float x)
        {
            double raw = m_Line[m_Index];
            m_Lp = (1.0 - m_Damp) * raw + m_Damp * m_Lp;
            double ap = m_Eta * m_Lp + m_ApX1 - m_Eta * m_ApY1;
            m_ApX1 = m_Lp;
            m_ApY1 = ap;
            float y = (float)(m_Gain * ap + x);
            m_Line[m_Index] = y;
            m_Index = m_Index + 1 == m_Length ? 0 : m_Index + 1;
            return y;
        }
    }
}
