/*
 * Per-sample filters for synthesis: a one-pole lowpass with a derived highpass, a trapezoidal
 * state-variable filter, a transposed direct-form II biquad and a DC blocker. In each, Set turns a
 * frequency and sample rate into coefficients and Tick advances one sample, so Set must run first.
 * State is kept in doubles and returned as float. Where Reset exists, it clears history but keeps
 * coefficients.
 */
using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    public struct OnePole
    {
        private double m_A;
        private double m_B;
        private double m_Y;

        /// <summary>
        /// Clamps the cutoff to 0 through half the rate. a = exp(-2π·hz/rate) and b = 1 - a give
        /// unity gain at DC. At 48000 Hz, a 1000 Hz cutoff gives a ≈ 0.877 and b ≈ 0.123. A cutoff
        /// of 0 gives b = 0, so the output holds its last value.
        /// </summary>
        public void Set(double cutoffHz, int rate)
        {
            double hz = Math.Max(0.0, Math.Min(cutoffHz, rate * 0.5));
            m_A = Math.Exp(-SynthKit.TwoPi * hz / rate);
            m_B = 1.0 - m_A;
        }

        public float Tick(float x)
        {
            m_Y = m_B * x + m_A * m_Y;
            return (float)m_Y;
        }

        /// <summary>
        /// Subtracts the lowpass from the input and shares its state. Calling Tick and TickHighpass
        /// on one instance for the same sample advances the filter twice.
        /// </summary>
        public float TickHighpass(float x) { return x - Tick(x); }

        public void Reset() { m_Y = 0.0; }
    }

    public enum SvfMode : byte { Lowpass, Bandpass, Highpass, Notch }

    /// <summary>
    /// The four output properties return what the last Tick stored, whatever the mode, so one Tick
    /// can feed several taps.
    /// </summary>
    public struct Svf
    {
        private double m_K;
        private double m_A1;
        private double m_A2;
        private double m_A3;
        private double m_Ic1;
        private double m_Ic2;
        private double m_Low;
        private double m_Band;
        private double m_High;
        private SvfMode m_Mode;

        public float Low { get { return (float)m_Low; } }

        public float Band { get { return (float)(m_K * m_Band); } }

        public float High { get { return (float)m_High; } }

        public float Notch { get { return (float)(m_Low + m_High); } }

        /// <summary>
        /// q is clamped to 0.05..1000 and stored as k = 1/q before SetCutoff runs, because the
        /// coefficients depend on k. Calling SetCutoff alone keeps the last q.
        /// </summary>
        public void Set(SvfMode mode, double cutoffHz, double q, int rate)
        {
            m_Mode = mode;
            m_K = 1.0 / Math.Max(0.05, Math.Min(q, 1000.0));
            SetCutoff(cutoffHz, rate);
        }

        public void SetCutoff(double cutoffHz, int rate)
        {
            // The cutoff stops at 0.49 of the rate because tan(π·hz/rate) grows without bound as
            // hz nears half the rate.
            double hz = Math.Max(1.0, Math.Min(cutoffHz, rate * 0.49));
            double g = Math.Tan(Math.PI * hz / rate);
            m_A1 = 1.0 / (1.0 + g * (g + m_K));
            m_A2 = g * m_A1;
            m_A3 = g * m_A2;
        }

        public float Tick(float x)
        {
            // Trapezoidal integrator step: v1 and v2 become the band and low outputs, and each
            // integrator state ic becomes 2v - ic.
            double v3 = x - m_Ic2;
            double v1 = m_A1 * m_Ic1 + m_A2 * v3;
            double v2 = m_Ic2 + m_A2 * m_Ic1 + m_A3 * v3;
            m_Ic1 = 2.0 * v1 - m_Ic1;
            m_Ic2 = 2.0 * v2 - m_Ic2;
            m_Low = v2;
            m_Band = v1;
            // Low + high equals the input minus the k-scaled band, which is what Notch returns.
            m_High = x - m_K * v1 - v2;
            switch (m_Mode)
            {
                case SvfMode.Bandpass: return (float)(m_K * v1);
                case SvfMode.Highpass: return (float)m_High;
                case SvfMode.Notch: return (float)(m_Low + m_High);
                default: return (float)v2;
            }
        }

        public void Reset()
        {
            m_Ic1 = 0.0;
            m_Ic2 = 0.0;
            m_Low = 0.0;
            m_Band = 0.0;
            m_High = 0.0;
        }
    }

    public enum BiquadType : byte { Lowpass, Highpass, Bandpass, Peak, LowShelf, HighShelf }

    public struct Biquad
    {
        private double m_B0;
        private double m_B1;
        private double m_B2;
        private double m_A1;
        private double m_A2;
        private double m_Z1;
        private double m_Z2;

        public void Set(BiquadType type, double hz, double q, double gainDb, int rate)
        {
            // Frequency is clamped to 1 Hz..0.49·rate and q is floored at 0.05. A = 10^(gain/40)
            // only affects Peak and the shelves. With Peak and gainDb = 0, A = 1, so numerator and
            // denominator match and the input passes unchanged.
            double f0 = Math.Max(1.0, Math.Min(hz, rate * 0.49));
            double w0 = SynthKit.TwoPi * f0 / rate;
            double cos = Math.Cos(w0);
            double alpha = Math.Sin(w0) / (2.0 * Math.Max(0.05, q));
            double A = Math.Pow(10.0, gainDb / 40.0);
            double sqrtA2a = 2.0 * Math.Sqrt(A) * alpha;
            double b0, b1, b2, a0, a1, a2;
            switch (type)
            {
                case BiquadType.Highpass:
                    b0 = (1.0 + cos) / 2.0; b1 = -(1.0 + cos); b2 = b0;
                    a0 = 1.0 + alpha; a1 = -2.0 * cos; a2 = 1.0 - alpha;
                    break;
                case BiquadType.Bandpass:
                    b0 = alpha; b1 = 0.0; b2 = -alpha;
                    a0 = 1.0 + alpha; a1 = -2.0 * cos; a2 = 1.0 - alpha;
                    break;
                case BiquadType.Peak:
                    b0 = 1.0 + alpha * A; b1 = -2.0 * cos; b2 = 1.0 - alpha * A;
                    a0 = 1.0 + alpha / A; a1 = -2.0 * cos; a2 = 1.0 - alpha / A;
                    break;
                case BiquadType.LowShelf:
                    b0 = A * ((A + 1.0) - (A - 1.0) * cos + sqrtA2a);
                    b1 = 2.0 * A * ((A - 1.0) - (A + 1.0) * cos);
                    b2 = A * ((A + 1.0) - (A - 1.0) * cos - sqrtA2a);
                    a0 = (A + 1.0) + (A - 1.0) * cos + sqrtA2a;
                    a1 = -2.0 * ((A - 1.0) + (A + 1.0) * cos);
                    a2 = (A + 1.0) + (A - 1.0) * cos - sqrtA2a;
                    break;
                case BiquadType.HighShelf:
                    b0 = A * ((A + 1.0) + (A - 1.0) * cos + sqrtA2a);
                    b1 = -2.0 * A * ((A - 1.0) + (A + 1.0) * cos);
                    b2 = A * ((A + 1.0) + (A - 1.0) * cos - sqrtA2a);
                    a0 = (A + 1.0) - (A - 1.0) * cos + sqrtA2a;
                    a1 = 2.0 * ((A - 1.0) - (A + 1.0) * cos);
                    a2 = (A + 1.0) - (A - 1.0) * cos - sqrtA2a;
                    break;
                default:
                    b0 = (1.0 - cos) / 2.0; b1 = 1.0 - cos; b2 = b0;
                    a0 = 1.0 + alpha; a1 = -2.0 * cos; a2 = 1.0 - alpha;
                    break;
            }
            // Dividing by a0 gives the normalized form SetCoefficients expects, with a leading
            // denominator term of 1.
            SetCoefficients(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }

        /// <summary>Set the transfer function H(z) = (b0 + b1 z^-1 + b2 z^-2) / (1 + a1 z^-1 + a2 z^-2) directly.</summary>
        public void SetCoefficients(double b0, double b1, double b2, double a1, double a2)
        {
            // Only the coefficients change. The delay state z1, z2 is kept, so coefficients can be
            // swapped while running without a reset.
            m_B0 = b0;
            m_B1 = b1;
            m_B2 = b2;
            m_A1 = a1;
            m_A2 = a2;
        }

        public float Tick(float x) { return (float)Process(x); }

        /// <summary>
        /// Transposed direct form II: the output uses z1, then z1 and z2 are rebuilt from the input
        /// and this output.
        /// </summary>
        public double Process(double x)
        {
            double y = m_B0 * x + m_Z1;
            m_Z1 = m_B1 * x - m_A1 * y + m_Z2;
            m_Z2 = m_B2 * x - m_A2 * y;
            return y;
        }

        public void Reset()
        {
            m_Z1 = 0.0;
            m_Z2 = 0.0;
        }
    }

    public struct DcBlocker
    {
        private double m_R;
        private double m_X1;
        private double m_Y1;

        public void Set(double cutoffHz, int rate)
        {
            // R = exp(-2π·cutoff/rate), so 10 Hz at 48000 Hz gives R ≈ 0.99869. A negative cutoff
            // is treated as 0, giving R = 1.
            m_R = Math.Exp(-SynthKit.TwoPi * Math.Max(0.0, cutoffHz) / rate);
        }

        public float Tick(float x)
        {
            // The difference x - x[n-1] removes the constant part, and the leaky feedback R·y[n-1]
            // restores frequencies above the cutoff. There is no Reset, so state carries across
            // calls.
            double y = x - m_X1 + m_R * m_Y1;
            m_X1 = x;
            m_Y1 = y;
            return (float)y;
        }
    }
}
