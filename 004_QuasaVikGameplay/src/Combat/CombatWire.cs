using System;
using QuasaVik.Core.Movement;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The combat wire codec — quantisation, range checks and the ms
    /// view_time offset. It borrows only MotorQuantization's pure yaw codec,
    /// so the server validates and the wire round-trips exactly what a client
    /// sends. view_time is NEVER absolute — an absolute f64 would spend the
    /// per-hit budget on one field.
    ///
    /// Whole-message serialisation: every field is an aligned ForPrimitives
    /// write, so the buffer length equals the message length (the 20-byte
    /// attack / 18-byte ranged sizes rely on this).
    /// </summary>
    public static class CombatWire
    {
        /// <summary>|deg| * 100 ceiling — a hard ~89° clamp; an honest player
        /// cannot exceed it either.</summary>
        public const short MaxPitchCode = 8900;

        /// <summary>Direction sentinel: no meaningful hit direction.</summary>
        public const ushort NoDirection = 0xFFFF;

        /// <summary>Damage display scale (one decimal).</summary>
        public const float DamageScale = 10f;

        // The view-time offset wraps at 2^32 ms.
        private const double WrapMs = 4294967296.0; // 2^32

        /// <summary>Clamped non-negative f32 → ushort x10 (one decimal).
        /// NaN/negative quantise to 0 — garbage damage is meaningless.</summary>
        public static ushort QuantizeDamage(float damage)
        {
            // The negated comparison also sends NaN to 0.
            if (!(damage > 0f)) return 0;
            // Example: 12.345 becomes 123, which reads back as 12.3; damage of 6553.5 or more
            // saturates at 65535.
            var scaled = Math.Round(damage * (double)DamageScale, MidpointRounding.AwayFromZero);
            return scaled >= ushort.MaxValue ? ushort.MaxValue : (ushort)scaled;
        }

        public static float DequantizeDamage(ushort damageX10)
            => damageX10 / DamageScale;

        /// <summary>Clamped f32 degrees → i16 x100. NaN quantises to 0.</summary>
        public static short QuantizePitch(float degrees)
        {
            // NaN encodes as level pitch.
            if (float.IsNaN(degrees)) return 0;
            var scaled = Math.Round(degrees * 100.0, MidpointRounding.AwayFromZero);
            // The clamp runs before the cast to short, so huge angles cannot overflow the cast.
            if (scaled >= MaxPitchCode) return MaxPitchCode;
            if (scaled <= -MaxPitchCode) return -MaxPitchCode;
            return (short)scaled;
        }

        /// <summary>Clamp removes any order dependence for huge garbage codes.</summary>
        public static float DequantizePitch(short code)
        {
            // Out-of-range codes read back as ±89°, so they never decode beyond the range
            // QuantizePitch can produce.
            int clamped = code > MaxPitchCode ? MaxPitchCode : code < -MaxPitchCode ? -MaxPitchCode : code;
            return clamped / 100f;
        }

        /// <summary>The ranged wellFormed conjunct: a decoded intent whose
        /// pitch code exceeds ±8900 is rejected, never clamped.</summary>
        public static bool IsValidPitch(short code)
            => code >= -MaxPitchCode && code <= MaxPitchCode;

        /// <summary>Yaw via the MotorQuantization codec; an unquantisable
        /// (NaN/out-of-range) yaw encodes as 0, matching the wire fallback.</summary>
        public static ushort EncodeFromYaw(float degrees)
        {
            // 0xFFFF is the codec's failure value; mapping it to 0 keeps it from being read as the
            // wire's absent-yaw value 65535.
            var code = MotorQuantization.QuantizeYaw(degrees);
            return code != 0xFFFF ? code : (ushort)0;
        }

        /// <summary>Absolute seconds → wire ms: rounded, mod 2^32,
        /// NaN/infinite → 0.</summary>
        public static uint EncodeViewTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return 0;
            double ms = Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
            // Floored modulo keeps negative times inside [0, 2^32).
            double wrapped = ms - Math.Floor(ms / WrapMs) * WrapMs;
            // This guards against floating-point rounding landing exactly on 2^32.
            return wrapped >= WrapMs ? 0 : (uint)wrapped;
        }

        /// <summary>Unwrap a wire ms offset to absolute seconds against the
        /// receiver's arrival clock: the candidate with the smallest
        /// wrap-aware distance to <paramref name="now"/>. The server clamps
        /// the result via CombatTiming.Clamp.</summary>
        public static double UnwrapViewTime(uint ms, double now)
        {
            // Without a finite clock there is nothing to unwrap against, so the raw offset is
            // returned in seconds.
            if (double.IsNaN(now) || double.IsInfinity(now)) return ms / 1000.0;
            double nowMs = now * 1000.0;
            // The candidate is moved one wrap if it lies more than half a wrap from now. Example:
            // nowMs 4294967200 with ms 100 gives 4294967396, not 100.
            double candidate = Math.Floor(nowMs / WrapMs) * WrapMs + ms;
            const double HalfWrap = WrapMs / 2.0;
            if (candidate - nowMs > HalfWrap) candidate -= WrapMs;
            else if (nowMs - candidate > HalfWrap) candidate += WrapMs;
            return candidate / 1000.0;
        }

        /// <summary>Click time: the view-time ms, mod 65536.</summary>
        public static ushort EncodeClickTime(double seconds)
            => (ushort)EncodeViewTime(seconds);

        internal static bool IsFinite(Vector3 v)
            => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);

        internal static bool IsFinite(float f)
            => !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
