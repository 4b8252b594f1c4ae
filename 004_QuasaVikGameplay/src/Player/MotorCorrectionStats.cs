using System.Globalization;
using QuasaVik.Core.Movement;

namespace QuasaVik.Gameplay.Player
{
    /// <summary>
    /// The owner's prediction quality over one statistics period: predicted ticks, reconciled
    /// acks, corrections, snaps and the position error the reconciler measured.
    /// </summary>
    public sealed class MotorCorrectionStats
    {
        private float m_ErrorSum;

        public int Ticks { get; private set; }
        public int Acks { get; private set; }
        public int Corrections { get; private set; }
        public int Snaps { get; private set; }
        public float MaxError { get; private set; }
        /// <summary>
        /// The mean divides by every ack, including acks whose error was not summed. Errors 0.2, 0
        /// and 0.4 give 0.6 / 3 = 0.2.
        /// </summary>
        public float MeanError => Acks > 0 ? m_ErrorSum / Acks : 0f;

        public void Reset()
        {
            Ticks = 0;
            Acks = 0;
            Corrections = 0;
            Snaps = 0;
            MaxError = 0f;
            m_ErrorSum = 0f;
        }

        public void RecordTick()
        {
            Ticks++;
        }

        public void RecordReconcile(ref MotorReconcileResult result)
        {
            Acks++;
            // A snap is counted only as a snap, never also as a correction. A knockback counts as
            // a correction.
            if (result.Snapped)
            {
                Snaps++;
            }
            else if (result.Corrected || result.Knockback)
            {
                Corrections++;
            }

            float error = result.PositionError;
            // Zero, negative, infinite and NaN errors are left out of both the sum and the
            // maximum, since NaN > 0 is false.
            if (error > 0f && !float.IsInfinity(error))
            {
                m_ErrorSum += error;
                if (error > MaxError)
                {
                    MaxError = error;
                }
            }
        }

        public string Format(float seconds)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Prediction period={0:0.0}s ticks={1} acks={2} corrections={3} snaps={4} maxError={5:0.000} meanError={6:0.000}",
                seconds, Ticks, Acks, Corrections, Snaps, MaxError, MeanError);
        }
    }
}
