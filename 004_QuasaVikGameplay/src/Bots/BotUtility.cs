using UnityEngine;

namespace QuasaVik.Gameplay.Bots
{
    /// <summary>
    /// The observations a utility pick actually needs, already thinned of anything the server wouldn't let
    /// the bot's own client perceive.
    /// </summary>
    public struct BotDecisionContext
    {
        public bool OutsidePlayArea;

        public bool HasEnemy;
        public bool EnemyVisible;
        public float EnemyDistance;

        /// <summary>
        /// Both fractions are on a 0..1 scale, compared against the constants below.
        /// </summary>
        public float HealthFraction;
        public float HungerFraction;

        public bool HasHealing;
        public bool HasFood;
        public bool HasLootTarget;

        public bool HasTeammate;
        public float TeammateDistance;
    }

    /// <summary>
    /// Human-legible behavior layer: each action is something a person could describe doing out loud
    /// (see `BotAction`); the highest-scoring applicable one wins, Patrol otherwise.
    /// </summary>
    public static class BotUtility
    {
        public const float FleeHealthFraction = 0.28f;
        public const float HealHealthFraction = 0.55f;

        /// <summary>
        /// On the same 0..1 scale as the other fractions in `BotDecisionContext`, not a raw food value.
        /// </summary>
        public const float EatHungerFraction = 0.30f;
        public const float ImmediateThreatDistance = 11f;
        public const float RegroupDistance = 18f;

        /// <summary>
        /// A strict greater-than against a starting score of 1 means any nonzero score beats
        /// Patrol, and a tie keeps the earlier action. Idle is never returned. Order by score:
        /// AvoidZone 100, Flee 90/95, Heal 85, Eat 75, Fight 60/65, Loot 40, Regroup 30.
        /// </summary>
        public static BotAction Choose(in BotDecisionContext context)
        {
            var action = BotAction.Patrol;
            float score = 1;
            Consider(BotAction.AvoidZone, context.OutsidePlayArea ? 100 : 0, ref action, ref score);

            // Inclusive: an enemy at exactly 11 m counts as an immediate threat.
            bool immediateThreat = context.HasEnemy && context.EnemyDistance <= ImmediateThreatDistance;

            // Flee before looting or healing when an enemy is known and the bot is hurt; healing and
            // eating are deferred while the threat is close.
            Consider(BotAction.Flee, context.HasEnemy && context.HealthFraction <= FleeHealthFraction ? 90 + (immediateThreat ? 5 : 0) : 0, ref action, ref score);
            // For example, at health 0.4 with an enemy 15 m away, Heal (85) beats Fight (65). At
            // 10 m, Heal scores 0 and Fight wins.
            Consider(BotAction.Heal, context.HasHealing && context.HealthFraction <= HealHealthFraction && !immediateThreat ? 85 : 0, ref action, ref score);
            Consider(BotAction.Eat, context.HasFood && context.HungerFraction <= EatHungerFraction && !immediateThreat ? 75 : 0, ref action, ref score);
            Consider(BotAction.Fight, context.HasEnemy ? 60 + (context.EnemyVisible ? 5 : 0) : 0, ref action, ref score);
            Consider(BotAction.Loot, context.HasLootTarget ? 40 : 0, ref action, ref score);
            // Regroup applies only while the nearest teammate is 18 m or farther away.
            Consider(BotAction.Regroup, context.HasTeammate && context.TeammateDistance >= RegroupDistance ? 30 : 0, ref action, ref score);

            return action;
        }

        /// <summary>
        /// A cylinder at ground level, not a sphere — height above or below the center doesn't count, so
        /// standing 10 m above the center isn't "outside" while walking the ground plane fine.
        /// </summary>
        public static bool OutsidePlayArea(Vector3 position, Vector3 center, float radius, float margin = 1f)
        {
            float r = Mathf.Max(0, radius - Mathf.Max(0, margin));
            float dx = position.x - center.x;
            float dz = position.z - center.z;
            return dx * dx + dz * dz > r * r;
        }

        private static void Consider(BotAction action, float candidate, ref BotAction best, ref float score)
        {
            if (candidate > score)
            {
                best = action;
                score = candidate;
            }
        }
    }
}
