/*
 * Models a circular safe area on the horizontal plane whose radius shrinks linearly from a start
 * radius to an end radius over a fixed time after a start instant. Negative radii and durations
 * are clamped to zero.
 */
using UnityEngine;

namespace QuasaVik.Modes.SurvivalGames.Rules
{
    public sealed class ShrinkingZone
    {
        public ShrinkingZone(Vector3 center, float startRadius, float endRadius, double startTime, float shrinkSeconds)
        {
            Center = center;
            StartRadius = Mathf.Max(0f, startRadius);
            EndRadius = Mathf.Max(0f, endRadius);
            StartTime = startTime;
            ShrinkSeconds = Mathf.Max(0f, shrinkSeconds);
        }

        public Vector3 Center { get; }

        public float StartRadius { get; }

        public float EndRadius { get; }

        public double StartTime { get; }

        public float ShrinkSeconds { get; }

        public double EndTime => StartTime + ShrinkSeconds;

        /// <summary>
        /// Example: start 100, end 20, a 60 s shrink, queried 15 s after StartTime gives fraction
        /// 0.25 and radius 80. With a zero shrink time the end radius applies from StartTime
        /// onward.
        /// </summary>
        public float RadiusAt(double now)
        {
            if (now <= StartTime)
            {
                return ShrinkSeconds <= 0f && now >= StartTime ? EndRadius : StartRadius;
            }

            if (ShrinkSeconds <= 0f || now >= EndTime)
            {
                return EndRadius;
            }

            float fraction = (float)((now - StartTime) / ShrinkSeconds);
            return Mathf.Lerp(StartRadius, EndRadius, fraction);
        }

        /// <summary>
        /// Only x and z are compared, so height never puts a position outside. A point exactly on
        /// the boundary counts as inside.
        /// </summary>
        public bool IsOutside(Vector3 pos, double now)
        {
            float radius = RadiusAt(now);
            float dx = pos.x - Center.x;
            float dz = pos.z - Center.z;
            return dx * dx + dz * dz > radius * radius;
        }
    }
}
