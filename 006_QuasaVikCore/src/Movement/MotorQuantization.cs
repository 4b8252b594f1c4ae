using System;

namespace QuasaVik.Core.Movement
{
    /// <summary>Movement-input quantisation: input intent is integers on the wire; both sides replay the dequantized values.</summary>
    public static class MotorQuantization
    {
        /// <summary>Axis code range: value ≈ code / 127, code = round(clamp(v,-1,1) * 127), ties away from 0.</summary>
        public const int AxisScale = 127;

        /// <summary>
        ///     Yaw step count over [0, 360): degrees ≈ code * (360/65536), code = round(normalize(d) *
        ///     (65536/360)) mod 65536. Convention: yaw 0 = world +Z (forward); facing vector = (sin, 0, cos).
        /// </summary>
        public const int YawSteps = 65536;

        /// <summary>SNAPSHOT planar/vertical speed: m/s ≈ code / 100 (SIGNED code = round(m/s * 100), ties away from 0).</summary>
        public const float SpeedScale = 100f;

        /// <summary>One yaw code step in degrees: 360 / 65536.</summary>
        private const double DegreesPerYawStep = 360.0 / YawSteps;

        /// <summary> Normalised component in [-1, 1] to an axis code. </summary>
        public static sbyte QuantizeAxis(float value)
        {
            // NaN becomes 0, and values at or past ±1, including infinities, clamp before the
            // rounding cast.
            if (float.IsNaN(value))
            {
                return 0;
            }

            if (value >= 1f)
            {
                return AxisScale;
            }

            if (value <= -1f)
            {
                return -AxisScale;
            }

            // For example, 0.5 × 127 = 63.5 rounds away from zero to 64, and -0.5 rounds to -64.
            return (sbyte)Math.Round(value * AxisScale, MidpointRounding.AwayFromZero);
        }

        /// <summary> Axis code back to the replay value. </summary>
        public static float DequantizeAxis(sbyte code)
        {
            // -128 decodes as -1, the same as -127.
            int clamped = code < -AxisScale ? -AxisScale : code;
            return clamped / (float)AxisScale;
        }

        /// <summary> Degrees to a 65536-step yaw code (normalised first; non-finite snaps to 0). </summary>
        public static ushort QuantizeYaw(float degrees)
        {
            float normalized = NormalizeYaw(degrees);
            // A yaw just below 360 can round up to 65536 steps; the modulo below maps it back to
            // code 0.
            long step = (long)Math.Round(normalized / DegreesPerYawStep, MidpointRounding.AwayFromZero);
            return (ushort)(step % YawSteps);
        }

        /// <summary> Yaw code back to degrees in [0, 360). </summary>
        public static float DequantizeYaw(ushort code)
        {
            // For example, code 16384 is 90 degrees and code 32768 is 180.
            return (float)(code * DegreesPerYawStep);
        }

        /// <summary>
        ///     Signed m/s to a SIGNED int16 code (code = round(m/s * 100), ties away from 0), clamped to
        ///     int16 (±327.67 m/s).
        /// </summary>
        public static short QuantizeSpeed(float metresPerSecond)
        {
            if (float.IsNaN(metresPerSecond))
            {
                return 0;
            }

            // For example, 1.005 m/s gives code 101 or 100 depending on how the float product
            // lands; the double keeps the product from losing more bits.
            double scaled = Math.Round(metresPerSecond * (double)SpeedScale, MidpointRounding.AwayFromZero);
            if (scaled >= short.MaxValue)
            {
                return short.MaxValue;
            }

            if (scaled <= short.MinValue)
            {
                return short.MinValue;
            }

            return (short)scaled;
        }

        /// <summary> Signed speed code back to m/s. </summary>
        public static float DequantizeSpeed(short code)
        {
            return code / SpeedScale;
        }

        /// <summary>Safe yaw normalisation: no exceptions, non-finite input → 0, result always [0, 360).</summary>
        public static float NormalizeYaw(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees))
            {
                return 0f;
            }

            // This fast path returns in-range values unchanged, so they are never touched by the
            // float modulo.
            if (degrees >= 0f && degrees < 360f)
            {
                return degrees;
            }

            // C# % keeps the sign of the dividend, so -90 gives -90 here and becomes 270 below.
            float wrapped = degrees % 360f;
            if (wrapped < 0f)
            {
                wrapped += 360f;
            }

            return wrapped >= 360f ? 0f : wrapped; // guard the float modulo corner that returns exactly 360
        }
    }
}
