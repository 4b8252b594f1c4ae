/*
 * Two band-limited oscillators ticked one sample at a time. Each keeps a phase in [0, 1), advanced
 * per tick by Frequency/rate clamped to at most 0.5. The jump at the wrap is smoothed by a
 * polynomial correction spread over one increment on either side. Friction also draws a new
 * amplitude and period scale from the Rng once per period.
 */
using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    public struct PolyBlepSaw
    {
        private double m_Phase;
        private int m_Rate;

        public double Frequency { get; set; }

        public void Set(double hz, int rate, double phase = 0.0)
        {
            Frequency = hz;
            m_Rate = rate;
            // Keeps only the fractional part, so a phase of 1.25 or -0.75 starts at 0.25.
            m_Phase = phase - Math.Floor(phase);
        }

        public float Tick()
        {
            double inc = Math.Max(1e-9, Math.Min(0.5, Frequency / m_Rate));
            double v = 2.0 * m_Phase - 1.0;
            // At the wrap sample the phase is 0, so t = 0. The correction then adds 1 to the naive
            // -1, giving 0, midway through the jump.
            if (m_Phase < inc)
            {
                double t = m_Phase / inc;
                v -= t + t - t * t - 1.0;
            }
            else if (m_Phase > 1.0 - inc)
            {
                double t = (m_Phase - 1.0) / inc;
                v -= t * t + t + t + 1.0;
            }
            m_Phase += inc;
            if (m_Phase >= 1.0)
            {
                m_Phase -= 1.0;
            }
            return (float)v;
        }
    }

    /// <summary>
    /// Stick-slip pulse train: each period is a zero-mean exponential decay, with the step at the
    /// period edge smoothed by a PolyBLEP. Amplitude and period jitter per cycle.
    /// </summary>
    public struct Friction
    {
        private const double Sharpness = 8.0;
        private const double End = 0.00033546262790251185;
        private const double Mean = 0.12495806717151219;

        private double m_Phase;
        private double m_Jitter;
        private double m_Scale;
        private double m_Amp;
        private double m_PrevAmp;
        private double m_NextAmp;
        private double m_NextScale;
        private int m_Rate;

        public double Frequency { get; set; }

        public void Set(double hz, double jitter, int rate)
        {
            Frequency = hz;
            // Jitter is limited to 0.9, so each drawn amplitude and scale, 1 + jitter·Next(),
            // stays within 0.1..1.9 and remains positive.
            m_Jitter = Math.Max(0.0, Math.Min(jitter, 0.9));
            m_Rate = rate;
            m_Phase = 0.0;
            m_Scale = 1.0;
            m_NextScale = 1.0;
            m_Amp = 1.0;
            // A PrevAmp of 0 makes the first period rise from silence.
            m_PrevAmp = 0.0;
            m_NextAmp = 1.0;
        }

        public float Tick(ref Rng rng)
        {
            double inc = Math.Max(1e-9, Math.Min(0.5, Frequency * m_Scale / m_Rate));
            double v = m_Amp * (Math.Exp(-Sharpness * m_Phase) - Mean);
            if (m_Phase < inc)
            {
                // The step is the jump from the previous period's closing value to this period's
                // start. The next amplitude is drawn one period ahead so the correction before the
                // edge can use it.
                double step = m_Amp * (1.0 - Mean) - m_PrevAmp * (End - Mean);
                double t = m_Phase / inc;
                v += 0.5 * step * (t + t - t * t - 1.0);
            }
            else if (m_Phase > 1.0 - inc)
            {
                double step = m_NextAmp * (1.0 - Mean) - m_Amp * (End - Mean);
                double t = (m_Phase - 1.0) / inc;
                v += 0.5 * step * (t * t + t + t + 1.0);
            }
            m_Phase += inc;
            if (m_Phase >= 1.0)
            {
                m_Phase -= Math.Floor(m_Phase);
                m_PrevAmp = m_Amp;
                m_Amp = m_NextAmp;
                m_Scale = m_NextScale;
                // Only the period wrap consumes randomness: two draws per period, amplitude first,
                // then scale.
                m_NextAmp = 1.0 + m_Jitter * rng.Next();
                m_NextScale = 1.0 + m_Jitter * rng.Next();
            }
            return (float)v;
        }
    }
}
