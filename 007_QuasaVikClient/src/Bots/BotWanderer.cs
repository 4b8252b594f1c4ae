using System;
using QuasaVik.Core.Movement;
using UnityEngine;

namespace QuasaVik.Client.Bots
{
    /// <summary>
    /// Drives a bot's brain by wandering the hub: straight segments, a per-segment heading,
    /// occasional sprints and idle pauses, random jumps, and a leash back to the hub centre.
    /// Seeded from the bot name, so a named run is repeatable.
    ///
    /// The brain stays a pure motor producer: this only turns motor inputs, and the avatar
    /// really walks through the body.
    /// </summary>
    public sealed class BotWanderer
    {
        public const float MinSegmentSeconds = 1.5f;
        public const float MaxSegmentSeconds = 4f;
        public const float MaxTurnDegrees = 90f;
        public const float SprintChance = 0.3f;
        public const float IdleChance = 0.15f;
        /// <summary>Chance of a jump per second of walking.</summary>
        public const float JumpsPerSecond = 0.15f;
        /// <summary>Half-width of the cone a leash retarget can turn into.</summary>
        public const float LeashSpreadDegrees = 30f;
        /// <summary>Outside the leash, a heading within this of the bearing home lets the segment stand.</summary>
        public const float LeashRetargetDegrees = 45f;
        /// <summary>How long a segment may run before displacement is checked for being stuck.</summary>
        public const float StuckWindowSeconds = 1f;
        /// <summary>Horizontal progress below this across a full window counts as stuck.</summary>
        public const float StuckDistance = 0.3f;
        /// <summary>Heading turn applied when stuck, either chirality.</summary>
        public const float StuckMinTurnDegrees = 120f;
        public const float StuckMaxTurnDegrees = 180f;

        /// <summary>
        /// These are the standard 32-bit FNV-1a offset basis and prime; changing either changes
        /// every name-derived seed and breaks reruns.
        /// </summary>
        private const uint FnvOffsetBasis = 2166136261u;
        private const uint FnvPrime = 16777619u;

        private readonly System.Random m_Random;
        private float m_Heading;
        private float m_SegmentRemaining;
        private bool m_SegmentIdle;
        private bool m_SegmentSprint;
        private bool m_PendingJump;
        private float m_StuckTimer;
        private Vector3 m_StuckOrigin;
        private bool m_StuckTracking;

        public BotWanderer(int seed, float initialHeading)
        {
            Seed = seed;
            m_Random = new System.Random(seed);
            m_Heading = WrapDegrees(initialHeading);
        }

        /// <summary>The 32-bit seed the generator was built from — what the log prints and reruns need.</summary>
        public int Seed { get; }

        /// <summary>Current world-space heading in [0, 360).</summary>
        public float Heading => m_Heading;

        /// <summary>Whether the current segment is an idle pause, during which jumps and the stuck detector are suspended.</summary>
        public bool IsIdle => m_SegmentIdle;

        /// <summary>FNV-1a over the name's UTF-16 code units. Pure and host-independent; the empty name is the offset basis.</summary>
        public static int SeedFromName(string name)
        {
            uint hash = FnvOffsetBasis;
            if (name != null)
            {
                for (int i = 0; i < name.Length; i++)
                {
                    char unit = name[i];
                    // The low byte goes first and the high byte second, so the hash is the same on
                    // any host regardless of its byte order.
                    hash = (hash ^ (byte)(unit & 0xFF)) * FnvPrime;
                    hash = (hash ^ (byte)(unit >> 8)) * FnvPrime;
                }
            }

            // The cast is unchecked so seeds above int.MaxValue wrap to negative values instead of
            // throwing.
            return unchecked((int)hash);
        }

        /// <summary>Resets the stuck detector and drops any pending jump.</summary>
        public void Pause()
        {
            m_StuckTracking = false;
            m_StuckTimer = 0f;
            m_PendingJump = false;
        }

        public MotorInput Step(float deltaTime, in BotWanderContext context)
        {
            // Negative deltas are clamped to zero so segment timers and the stuck window never run
            // backwards.
            float dt = Mathf.Max(0f, deltaTime);
            // Leash state is read before the segment timer so an expiring segment already turns
            // toward home.
            bool outside = IsOutsideLeash(in context);

            m_SegmentRemaining -= dt;
            // A new wanderer starts with zero remaining time, so its first Step always opens a
            // segment.
            if (m_SegmentRemaining <= 0f)
            {
                StartSegment(in context, outside);
            }
            else if (outside
                     && Mathf.Abs(Mathf.DeltaAngle(m_Heading, BearingTo(in context))) > LeashRetargetDegrees)
            {
                // Left the leash and not at least pointing back at it: chasing now, instead of
                // walking on to the far wall before turning round.
                StartSegment(in context, true);
            }

            // Idle is checked after any retarget, but a leash retarget always clears idle, so a
            // bot outside the leash never stands still.
            if (m_SegmentIdle)
            {
                // Standing still: reset the stuck detector.
                Pause();
                return MotorInput.Idle(m_Heading);
            }

            // The stuck check runs only on walking frames, because idle frames reset it above.
            UpdateStuck(dt, context.Position);

            MotorButtons buttons = m_SegmentSprint ? MotorButtons.Sprint : MotorButtons.None;
            // A pending unstick turn rides on a jump.
            if (m_PendingJump || NextFloat() < JumpsPerSecond * dt)
            {
                m_PendingJump = false;
                buttons |= MotorButtons.Jump;
            }

            // Forward drive, so sprint is exercised on movement a human could actually have typed.
            return new MotorInput(Vector2.up, m_Heading, buttons);
        }

        private void StartSegment(in BotWanderContext context, bool outside)
        {
            // Segment length is uniform in [1.5, 4] seconds.
            m_SegmentRemaining = Mathf.Lerp(MinSegmentSeconds, MaxSegmentSeconds, NextFloat());
            if (outside)
            {
                // Outside the leash the heading aims home within ±30°, and the segment is never
                // idle.
                m_Heading = WrapDegrees(BearingTo(in context) + Range(-LeashSpreadDegrees, LeashSpreadDegrees));
                m_SegmentIdle = false;
                m_SegmentSprint = NextFloat() < SprintChance;
                return;
            }

            m_Heading = WrapDegrees(m_Heading + Range(-MaxTurnDegrees, MaxTurnDegrees));
            m_SegmentIdle = NextFloat() < IdleChance;
            // The sprint draw is skipped for idle segments, so the random stream consumes a
            // different number of values per segment; reordering the draws changes every seeded
            // run.
            m_SegmentSprint = !m_SegmentIdle && NextFloat() < SprintChance;
        }

        private void UpdateStuck(float dt, Vector3 position)
        {
            if (!m_StuckTracking)
            {
                // The first walking frame only records the origin, so the one-second window starts
                // from where the walk began.
                m_StuckTracking = true;
                m_StuckTimer = 0f;
                m_StuckOrigin = position;
                return;
            }

            m_StuckTimer += dt;
            if (m_StuckTimer < StuckWindowSeconds)
            {
                return;
            }

            // Only horizontal progress counts, so jumping in place still reads as stuck.
            Vector3 progress = position - m_StuckOrigin;
            progress.y = 0f;
            if (progress.sqrMagnitude < StuckDistance * StuckDistance)
            {
                // The turn is 120–180° in either direction, which always points the bot
                // substantially away from the blocked side.
                float turn = Range(StuckMinTurnDegrees, StuckMaxTurnDegrees) * (NextFloat() < 0.5f ? -1f : 1f);
                m_Heading = WrapDegrees(m_Heading + turn);
                m_PendingJump = true;
            }

            // The window restarts whether or not the bot was stuck, so each second is judged on
            // its own progress.
            m_StuckTimer = 0f;
            m_StuckOrigin = position;
        }

        private static bool IsOutsideLeash(in BotWanderContext context)
        {
            Vector3 offset = context.Position - context.LeashCenter;
            offset.y = 0f;
            // A negative radius is treated as zero, so any horizontal offset counts as outside.
            float radius = Mathf.Max(0f, context.LeashRadius);
            return offset.sqrMagnitude > radius * radius;
        }

        /// <summary>Bearing toward the anchor; 0 when coincident, so an on-centre bot still has a defined answer.</summary>
        private static float BearingTo(in BotWanderContext context)
        {
            Vector3 toward = context.LeashCenter - context.Position;
            // Atan2(x, z) measures from +z toward +x, matching a world yaw; at the centre Atan2(0,
            // 0) gives 0.
            return Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
        }

        private static float WrapDegrees(float degrees)
        {
            // Repeat keeps headings in [0, 360) even for negative inputs, e.g. -30 becomes 330.
            return Mathf.Repeat(degrees, 360f);
        }

        /// <summary>[0, 1) from the seeded stream.</summary>
        private float NextFloat()
        {
            return (float)m_Random.NextDouble();
        }

        private float Range(float min, float max)
        {
            return min + ((max - min) * NextFloat());
        }
    }
}
