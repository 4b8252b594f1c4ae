/*
 * Answers three server-side questions for a bot: which visible, harmable enemy is nearest; which
 * hostile party the newest combat noise in range names; and which living teammate is nearest. The
 * enemy and noise searches each wrap match state in a private struct and pass it by ref to a
 * generic selector constrained to struct, so the selection loops avoid boxing and accept any
 * struct implementing the interface. ServerFeet supplies every position, preferring the motor's
 * simulated state over the transform. All distances are planar, so height is ignored throughout.
 */
using System.Collections.Generic;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Gameplay.Bots
{
    /// <summary>
    /// Server-side observations a bot is allowed to act on — the same facts a human could see, relevance-gated
    /// and LOS-checked, nothing read off another player's transform "for free" just because the bot is the
    /// one doing the reading.
    /// </summary>
    public static class BotPerception
    {
        /// <summary>
        /// Horizontal distance on the x/z plane only, so a target straight overhead is at zero; for
        /// example (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        public static float PlanarDistance(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x;
            float dz = b.z - a.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Returns the closest candidate that is not Hidden, gets an Allow harm verdict, lies
        /// within maxDistance and is in line of sight; if nothing qualifies or an input is missing,
        /// the result is null and distance stays float.MaxValue.
        /// </summary>
        public static PlayerAvatar NearestEnemy(PlayerAvatar self, MatchControllerBase? match, CombatSettings? settings, float maxDistance, out float distance)
        {
            distance = float.MaxValue;
            if (self == null || match == null || settings is null)
            {
                return null;
            }

            // Built once per query, so the bot's feet, eye and capsule height are worked out a
            // single time rather than once per candidate.
            var candidates = new AvatarSight(self, match, settings);
            int bestIndex = SelectVisible(ref candidates, maxDistance, out distance);
            // The index points into the PlayerAvatar.All list the struct captured, so that list
            // must not change between selection and this lookup.
            return bestIndex >= 0 ? candidates.All[bestIndex] : null;
        }

        /// <summary>
        /// A linear scan that keeps the closest survivor and returns -1 when none pass. Because d
        /// &gt;= distance rejects ties, the earliest index wins on equal distances; a candidate
        /// exactly at maxDistance is still accepted. Example with range 10: candidates at 8, 5 and
        /// 5 give 8 first, then 5 replaces it, and the second 5 is skipped.
        /// </summary>
        internal static int SelectVisible<T>(ref T candidates, float maxDistance, out float distance) where T : struct, IBotSightCandidates
        {
            distance = float.MaxValue;
            int bestIndex = -1;
            int count = candidates.Count;
            for (int i = 0; i < count; i++)
            {
                // Cheap rejects come first: a failed description, the Hidden tier, any verdict
                // other than Allow, beyond range, or not closer than the current best.
                if (!candidates.TryDescribe(i, out RelevanceTier tier, out DamageVerdict harm, out float d)
                    || tier == RelevanceTier.Hidden || harm != DamageVerdict.Allow || d > maxDistance || d >= distance)
                {
                    continue;
                }

                // Sight is tested only for a candidate that would become the new best, so the
                // line-of-sight work runs as rarely as possible.
                if (!candidates.InSight(i))
                {
                    continue;
                }

                bestIndex = i;
                distance = d;
            }

            return bestIndex;
        }

        /// <summary>
        /// A hostile party named by a recent event on the server's combat noise buffer within range — the
        /// "a bot can be nagged by noise through a wall" path, kept separate from `NearestEnemy` on purpose:
        /// hearing needs no line of sight.
        /// </summary>
        public static PlayerAvatar HeardEnemy(PlayerAvatar self, MatchControllerBase? match, float maxDistance, double earliestTime, out UnityEngine.Vector3 position, out double heardAt)
        {
            // The failure defaults are a zero position and a negative-infinity time, which is
            // older than any real event time.
            position = default;
            heardAt = double.NegativeInfinity;
            if (self == null || match == null)
            {
                return null;
            }

            var noises = new CombatNoises(self, match);
            int found = SelectHeard(ref noises, maxDistance, earliestTime, out bool victim);
            // The event is read again by the same index, which assumes the buffer does not change
            // between SelectHeard and this call; a negative index short-circuits before the read.
            if (found < 0 || !ServerCombatNoise.TryGetNewest(found, out ServerCombatNoiseEvent n))
            {
                return null;
            }

            position = n.Position;
            heardAt = n.Time;
            // The victim flag says which side of the event passed the harm test; the acting Source
            // is the default.
            return victim ? n.Victim : n.Source;
        }

        /// <summary>
        /// The newest noise in range that names someone hostile to this bot, preferring the actor side
        /// before the victim side so one event never yields two candidates. A noise naming no harmable
        /// party, or only the bot itself, is ignored rather than returned as a "heard enemy" that nobody
        /// could actually be.
        /// </summary>
        internal static int SelectHeard<T>(ref T noises, float maxDistance, double earliestTime, out bool victim) where T : struct, IBotNoiseSource
        {
            victim = false;
            // The walk goes from index 0, taken as the newest, toward older events and stops at
            // the first missing event or the first one older than earliestTime. It is complete
            // only if times fall as the index rises.
            for (int i = 0; noises.TryGetNewest(i, out double time, out float distance) && time >= earliestTime; i++)
            {
                // An out-of-range noise is skipped rather than ending the walk. Example with
                // earliestTime 10 and range 20: events at time 12 (40 m), 11 (5 m) and 9 return
                // index 1.
                if (distance > maxDistance)
                {
                    continue;
                }

                // Source is tested before Victim, so each event yields at most one candidate;
                // IsHarmable rejects the bot itself on either side.
                if (noises.IsHarmable(i, false))
                {
                    return i;
                }

                if (noises.IsHarmable(i, true))
                {
                    victim = true;
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Works only in team mode. It scans every spawned, living avatar the match calls a
        /// teammate and keeps the strictly closest one, with no range limit and no sight check; the
        /// first one found wins a tie.
        /// </summary>
        public static PlayerAvatar NearestTeammate(PlayerAvatar self, MatchControllerBase? match, out float distance)
        {
            distance = float.MaxValue;
            if (self == null || match == null || !match.IsTeamMode)
            {
                return null;
            }

            PlayerAvatar best = null;
            Vector3 selfFeet = ServerFeet(self);
            foreach (PlayerAvatar candidate in PlayerAvatar.All)
            {
                if (candidate == null || candidate == self || !candidate.IsSpawned || !candidate.IsAlive.Value)
                {
                    continue;
                }

                if (!match.ServerAreTeammates(self, candidate))
                {
                    continue;
                }

                float d = PlanarDistance(selfFeet, ServerFeet(candidate));
                if (d < distance)
                {
                    distance = d;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Captures PlayerAvatar.All together with the bot's own feet, eye and height once;
        /// TryDescribe and InSight then index into that captured list.
        /// </summary>
        private readonly struct AvatarSight : IBotSightCandidates
        {
            public readonly IReadOnlyList<PlayerAvatar> All;
            private readonly PlayerAvatar m_Self;
            private readonly MatchControllerBase m_Match;
            private readonly CombatSettings m_Settings;
            private readonly Vector3 m_SelfFeet;
            private readonly Vector3 m_Eye;
            private readonly float m_AttackerHeight;

            public AvatarSight(PlayerAvatar self, MatchControllerBase match, CombatSettings settings)
            {
                All = PlayerAvatar.All;
                m_Self = self;
                m_Match = match;
                m_Settings = settings;
                m_SelfFeet = ServerFeet(self);

                // Attacker-side eye and capsule height, taken from the bot's own feet and motor settings.
                m_Eye = m_SelfFeet + Vector3.up * settings.eyeHeight;
                // Falls back to a height of 1.8 when the bot has no motor, the same fallback
                // InSight uses for victims.
                m_AttackerHeight = self.Motor != null ? self.Motor.Settings.capsuleHeight : 1.8f;
            }

            public int Count => All.Count;

            /// <summary>
            /// Null, self, unspawned or dead entries return false with Hidden, NotRunning and
            /// MaxValue, each of which SelectVisible would reject anyway.
            /// </summary>
            public bool TryDescribe(int index, out RelevanceTier tier, out DamageVerdict harm, out float planarDistance)
            {
                PlayerAvatar candidate = All[index];
                if (candidate == null || candidate == m_Self || !candidate.IsSpawned || !candidate.IsAlive.Value)
                {
                    tier = RelevanceTier.Hidden;
                    harm = DamageVerdict.NotRunning;
                    planarDistance = float.MaxValue;
                    return false;
                }

                // The relevance tier stands for "could this bot's own client plausibly know" about the candidate.
                tier = AvatarRelevance.TierBetween(m_Self, candidate);
                // Harm is asked with DamageType.Melee, the same damage type the noise path uses,
                // so both searches agree on who counts as hostile.
                harm = m_Match.ServerCanHarm(m_Self.PlayerClientId.Value, candidate.PlayerClientId.Value, DamageType.Melee);
                planarDistance = PlanarDistance(m_SelfFeet, ServerFeet(candidate));
                return true;
            }

            /// <summary>
            /// Called only after TryDescribe returned true for the same index, which is why
            /// candidate needs no null check here. It builds a capsule from the candidate's feet,
            /// its size (1.8 and 0.35 without a motor) and hitboxInflate, then tests sight from the
            /// bot's eye toward the capsule centre.
            /// </summary>
            public bool InSight(int index)
            {
                PlayerAvatar candidate = All[index];
                PlayerMotor motor = candidate.Motor;
                float victimHeight = motor != null ? motor.Settings.capsuleHeight : 1.8f;
                float victimRadius = motor != null ? motor.Settings.capsuleRadius : 0.35f;

                var victimCapsule = CombatCapsule.FromFeet(ServerFeet(candidate), victimHeight, victimRadius, m_Settings.hitboxInflate);
                return CombatSightPhysics.CanSee(m_Eye, m_SelfFeet, m_AttackerHeight, victimCapsule.Center, in victimCapsule);
            }
        }

        /// <summary>
        /// Wraps the global ServerCombatNoise buffer, re-reading the event at the given index on
        /// each call instead of caching it.
        /// </summary>
        private readonly struct CombatNoises : IBotNoiseSource
        {
            private readonly PlayerAvatar m_Self;
            private readonly MatchControllerBase m_Match;
            private readonly Vector3 m_SelfFeet;

            public CombatNoises(PlayerAvatar self, MatchControllerBase match)
            {
                m_Self = self;
                m_Match = match;
                m_SelfFeet = ServerFeet(self);
            }

            public bool TryGetNewest(int newestIndex, out double time, out float planarDistance)
            {
                if (!ServerCombatNoise.TryGetNewest(newestIndex, out ServerCombatNoiseEvent n))
                {
                    time = double.NegativeInfinity;
                    planarDistance = float.MaxValue;
                    return false;
                }

                time = n.Time;
                planarDistance = PlanarDistance(m_SelfFeet, n.Position);
                return true;
            }

            /// <summary>
            /// A victim value of false tests the event's Source, and true tests its Victim.
            /// </summary>
            public bool IsHarmable(int newestIndex, bool victim)
            {
                return ServerCombatNoise.TryGetNewest(newestIndex, out ServerCombatNoiseEvent n)
                    && BotPerception.IsHarmable(m_Self, victim ? n.Victim : n.Source, m_Match);
            }
        }

        /// <summary>
        /// Applies the same spawned, living, not-self and Allow test as TryDescribe to a single
        /// avatar named by a noise event.
        /// </summary>
        private static bool IsHarmable(PlayerAvatar self, PlayerAvatar candidate, MatchControllerBase match)
        {
            return candidate != null
                && candidate != self
                && candidate.IsSpawned
                && candidate.IsAlive.Value
                && match.ServerCanHarm(self.PlayerClientId.Value, candidate.PlayerClientId.Value, DamageType.Melee) == DamageVerdict.Allow;
        }

        /// <summary>
        /// Uses the motor's simulated state position when a motor exists and the transform position
        /// otherwise.
        /// </summary>
        private static Vector3 ServerFeet(PlayerAvatar avatar)
        {
            return avatar != null && avatar.Motor != null
                ? avatar.Motor.State.Position
                : avatar.transform.position;
        }
    }
}
