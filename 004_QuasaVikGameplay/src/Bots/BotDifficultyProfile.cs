using UnityEngine;

namespace QuasaVik.Gameplay.Bots
{
    /// <summary>
    /// The human limits a bot is allowed to play inside: how long it needs to react, how far off target
    /// its aim is, how fast it can turn, how often it can act at all. This budget is the whole point of
    /// the system — a bot that ignores it might as well be an aimbot. Nothing here reads positions directly.
    /// </summary>
    public readonly struct BotDifficultyProfile
    {
        /// <summary>
        /// Values are stored exactly as given. Nothing is clamped or checked, so zero or negative
        /// rates pass through unchanged.
        /// </summary>
        public BotDifficultyProfile(string name, float reactionSeconds, float aimErrorDegrees, float turnDegreesPerSecond, float clicksPerSecond, float decisionsPerSecond, float hesitationSeconds, float memorySeconds)
        {
            Name = name;
            ReactionSeconds = reactionSeconds;
            AimErrorDegrees = aimErrorDegrees;
            TurnDegreesPerSecond = turnDegreesPerSecond;
            ClicksPerSecond = clicksPerSecond;
            DecisionsPerSecond = decisionsPerSecond;
            HesitationSeconds = hesitationSeconds;
            MemorySeconds = memorySeconds;
        }

        /// <summary>
        /// Always one of "easy", "normal" or "hard" when built by For. An unknown request reports
        /// "normal", not the string that was asked for.
        /// </summary>
        public string Name { get; }

        /// <summary>Delay before a fresh stimulus can change current action (seconds).</summary>
        public float ReactionSeconds { get; }

        /// <summary>Maximum angular error of intended attack/aim direction.</summary>
        public float AimErrorDegrees { get; }

        /// <summary>
        /// Ceiling on yaw change per second. For example, normal's 420 allows 7 degrees in a 1/60 s
        /// tick.
        /// </summary>
        public float TurnDegreesPerSecond { get; }

        /// <summary>Cap on attack rate. A weapon's own cooldown usually binds first; this is a ceiling, not a floor.</summary>
        public float ClicksPerSecond { get; }

        /// <summary>Cap on high-level utility recomputation (separate from per-tick locomotion control).</summary>
        public float DecisionsPerSecond { get; }

        /// <summary>
        /// Base pause before committing to a changed decision.
        /// </summary>
        public float HesitationSeconds { get; }

        /// <summary>How long a seen enemy's last known position is still used after losing sight of them.</summary>
        public float MemorySeconds { get; }

        /// <summary>
        /// The per-tier figures: reaction, aim error, turn rate, click rate, decision rate, hesitation and
        /// memory for "easy", "normal" and "hard".
        /// </summary>
        public static BotDifficultyProfile For(string difficulty)
        {
            // Matching is exact and case-sensitive: "Easy" or "HARD" falls through to normal. A
            // null string also goes to default rather than throwing.
            switch (difficulty)
            {
                case "easy":
                    return new BotDifficultyProfile("easy", reactionSeconds: 0.45f, aimErrorDegrees: 9f, turnDegreesPerSecond: 240f, clicksPerSecond: 5f, decisionsPerSecond: 5f, hesitationSeconds: 0.25f, memorySeconds: 4f);
                case "hard":
                    return new BotDifficultyProfile("hard", reactionSeconds: 0.16f, aimErrorDegrees: 2.5f, turnDegreesPerSecond: 720f, clicksPerSecond: 11f, decisionsPerSecond: 10f, hesitationSeconds: 0.05f, memorySeconds: 8f);
                default:
                    // Null, empty, or any value off the three allowed tiers lands here on purpose.
                    return new BotDifficultyProfile("normal", reactionSeconds: 0.28f, aimErrorDegrees: 5f, turnDegreesPerSecond: 420f, clicksPerSecond: 8f, decisionsPerSecond: 8f, hesitationSeconds: 0.12f, memorySeconds: 6f);
            }
        }
    }
}
