using System;
using UnityEngine;

namespace QuasaVik.Client.Audio
{
    /// <summary>
    /// Pure loudness rules, with no Unity IO and no clocks, so the model stays testable without
    /// an AudioMixer ever being built or applied.
    /// </summary>
    public static class AudioMix
    {
        /// <summary>Attack of a duck ramp — the dip follows the frame that triggers it.</summary>
        public const float DuckAttackSeconds = 0.08f;

        /// <summary>Release of a duck ramp; a triggered hold extends the ramp's end, so the dip lasts the hold plus this.</summary>
        public const float DuckReleaseSeconds = 0.6f;

        /// <summary>How far the ducked bed dips at full depth: cues dip the bed, never silence it.</summary>
        public const float DuckDepthDb = -8f;

        /// <summary>The heartbeat begins at this fraction of max HP, full strength by the critical band's edge.</summary>
        public const float LowHealthFraction = 0.25f;

        /// <summary>The critical band: at or below this fraction the heartbeat is at maximum.</summary>
        public const float CriticalHealthFraction = 0.05f;

        /// <summary>Pulse-rate push at the critical edge — quickened, not frantic.</summary>
        public const float HeartbeatMaxPitch = 1.3f;

        /// <summary>Width of the band inside the wall over which the zone hum's gain eases out.</summary>
        public const float ZoneHumReach = 24f;

        /// <summary>Fraction of the hum's own gain heard just inside the zone's wall.</summary>
        public const float ZoneHumWallGain = 0.6f;

        /// <summary>Half-width of the band around the wall where the hum's spatial blend slides.</summary>
        public const float ZoneHumBlendBand = 4f;

        /// <summary>
        /// A category's effective loudness (0..1): the per-category volume times the per-asset
        /// factor, both clamped.
        /// </summary>
        public static float Gain(float categoryVolume, float volume)
        {
            return Unit(categoryVolume) * Unit(volume);
        }

        /// <summary>
        /// The listener's effective loudness (0..1): master volume times the cue's
        /// <see cref="Gain"/>.
        /// </summary>
        public static float Effective(float masterVolume, float categoryVolume, float volume)
        {
            return Unit(masterVolume) * Gain(categoryVolume, volume);
        }

        /// <summary>Whether a category at this volume is audible at all — volume 0 is the mute token, not a faint cue.</summary>
        public static bool IsAudible(float categoryVolume, float volume)
        {
            return Gain(categoryVolume, volume) > 0f;
        }

        /// <summary>
        /// Decibels to linear gain: 0 dB is unity, so a duck reads against the baseline the
        /// sources were authored for.
        /// </summary>
        public static float DbToGain(float db)
        {
            // NaN maps to silence rather than spreading NaN into a source volume. Example: -8 dB ≈
            // 0.398.
            return float.IsNaN(db) ? 0f : Mathf.Pow(10f, db / 20f);
        }

        /// <summary>
        /// A duck's depth right now (0..1) for a ramp over [startedAt, holdUntil]: a linear attack
        /// over <see cref="DuckAttackSeconds"/>, a flat hold, a linear release over
        /// <see cref="DuckReleaseSeconds"/>. Before the ramp starts it is 0, and past its end it is 0
        /// again.
        /// </summary>
        public static float DuckLevel(float now, float startedAt, float holdUntil)
        {
            // Any NaN input or a time before the start yields no duck.
            if (float.IsNaN(now) || float.IsNaN(startedAt) || float.IsNaN(holdUntil) || now < startedAt)
            {
                return 0f;
            }

            float attack = Mathf.Clamp01((now - startedAt) / DuckAttackSeconds);
            // Release counts from holdUntil, e.g. 0.3 s past the hold gives 1 − 0.3/0.6 = 0.5.
            float release = now <= holdUntil ? 1f : Mathf.Clamp01(1f - ((now - holdUntil) / DuckReleaseSeconds));
            // Taking the minimum lets a short hold cut the attack off early instead of jumping to
            // full depth.
            return Mathf.Min(attack, release);
        }

        /// <summary>
        /// Extends the ramp's end to hold for <paramref name="holdSeconds"/> from now and restarts
        /// the attack from the current depth so the bed eases to the new depth rather than snapping.
        /// </summary>
        public static void TriggerDuck(float now, float holdSeconds, ref float startedAt, ref float holdUntil)
        {
            // !(x > 0) also rejects a NaN hold; a non-finite now would corrupt both stored times.
            if (!(holdSeconds > 0f) || float.IsNaN(now) || float.IsInfinity(now))
            {
                return;
            }

            float current = DuckLevel(now, startedAt, holdUntil);
            // Backdating the start by depth × attack makes the new ramp begin at the current
            // depth. Example: depth 0.5 puts the start 0.04 s earlier.
            startedAt = now - (current * DuckAttackSeconds);
            float target = now + holdSeconds;
            // The hold only ever extends, so a shorter trigger never cuts an existing longer duck.
            holdUntil = float.IsNaN(holdUntil) || holdUntil < target ? target : holdUntil;
        }

        /// <summary>
        /// The bed's gain factor at a duck depth: unity at 0, the dB depth as linear gain at 1,
        /// interpolated between.
        /// </summary>
        public static float DuckGain(float level)
        {
            return Mathf.Lerp(1f, DbToGain(DuckDepthDb), Unit(level));
        }

        /// <summary>
        /// The low-HP heartbeat's gain: silent outside the low band (and for any reading that is
        /// not a real fraction in [0..1]), climbing to full at and below the critical edge along a
        /// smoothstep, and still audible at its mildest.
        /// </summary>
        public static float HeartbeatGain(float fraction)
        {
            // NaN fails both comparisons and gives silence; the 0.4 floor keeps the mildest beat
            // audible, rising to 1.0 at 5% health.
            return fraction >= 0f && fraction <= LowHealthFraction
                ? 0.4f + (0.6f * Urgency(fraction))
                : 0f;
        }

        /// <summary>
        /// The heartbeat's pitch: 1.0 outside the low band, quickening toward
        /// <see cref="HeartbeatMaxPitch"/> as the health falls inside it.
        /// </summary>
        public static float HeartbeatPitch(float fraction)
        {
            // A negative fraction is clamped to 0, so it plays at the maximum pitch even though
            // its gain is silent.
            return float.IsNaN(fraction) || fraction > LowHealthFraction
                ? 1f
                : Mathf.Lerp(1f, HeartbeatMaxPitch, Urgency(Mathf.Max(0f, fraction)));
        }

        /// <summary>
        /// The point on the zone's wall ring toward the listener, keeping the listener's height.
        /// The degenerate coincident case picks the +z point: one fixed answer.
        /// </summary>
        public static Vector3 NearestRingPoint(Vector3 listener, Vector3 center, float radius)
        {
            float ringRadius = float.IsNaN(radius) || radius < 0f ? 0f : radius;
            float toX = listener.x - center.x;
            float toZ = listener.z - center.z;
            float horizontal = Mathf.Sqrt((toX * toX) + (toZ * toZ));
            // !(h > eps) also catches NaN, giving the fixed +z point rather than a division by
            // zero.
            if (!(horizontal > 0.0001f))
            {
                toX = 0f;
                toZ = 1f;
                horizontal = 1f;
            }

            return new Vector3(
                center.x + (toX / horizontal * ringRadius),
                listener.y,
                center.z + (toZ / horizontal * ringRadius));
        }

        /// <summary>Horizontal distance outside the wall ring (negative inside) — the one feed both the gain and the blend read.</summary>
        public static float DistanceOutside(Vector3 position, Vector3 center, float radius)
        {
            float dx = position.x - center.x;
            float dz = position.z - center.z;
            // A NaN or negative radius counts as zero, so the distance is just the horizontal
            // distance from the centre.
            return Mathf.Sqrt((dx * dx) + (dz * dz))
                - (float.IsNaN(radius) || radius < 0f ? 0f : radius);
        }

        /// <summary>
        /// The hum's wall-following gain: full at and beyond the wall; inside, it starts at
        /// <see cref="ZoneHumWallGain"/> and eases to silence across <see cref="ZoneHumReach"/>.
        /// </summary>
        public static float ZoneHumGain(float distanceOutside)
        {
            if (float.IsNaN(distanceOutside))
            {
                return 0f;
            }

            if (distanceOutside >= 0f)
            {
                return 1f;
            }

            float t = Mathf.Clamp01(-distanceOutside / ZoneHumReach);
            // Smoothstep: halfway in, at 12 units, t = 0.5, so the gain is 0.6 × 0.5 = 0.3.
            float eased = t * t * (3f - (2f * t));
            return ZoneHumWallGain * (1f - eased);
        }

        /// <summary>The hum's spatial blend: 0.9 well inside, sliding down to 0.25 across the band of <see cref="ZoneHumBlendBand"/> either side of the wall.</summary>
        public static float ZoneHumSpatialBlend(float distanceOutside)
        {
            if (float.IsNaN(distanceOutside))
            {
                return 0.9f;
            }

            // The blend slides across 8 units, from 4 inside the wall to 4 outside.
            float t = Mathf.Clamp01((distanceOutside + ZoneHumBlendBand) / (ZoneHumBlendBand * 2f));
            return Mathf.Lerp(0.9f, LowHealthFraction, t);
        }

        private static float Urgency(float fraction)
        {
            // Example: at 15% health t = 0.10/0.20 = 0.5, so the smoothstep urgency is 0.5.
            float t = Mathf.Clamp01((LowHealthFraction - fraction) / (LowHealthFraction - CriticalHealthFraction));
            return t * t * (3f - (2f * t));
        }

        private static float Unit(float value)
        {
            // NaN and negatives become 0, which IsAudible treats as mute.
            if (float.IsNaN(value) || value < 0f)
            {
                return 0f;
            }

            return value > 1f ? 1f : value;
        }
    }
}
