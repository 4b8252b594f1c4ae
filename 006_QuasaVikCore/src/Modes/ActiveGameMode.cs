using System;

namespace QuasaVik.Core.Modes
{
    /// <summary>
    /// The resolved, loaded mode+variant pair for this world. The staging
    /// scene defaults to "Lobby" when the variant leaves it blank; team size
    /// is at least 1 for team variants and 1 otherwise.
    /// </summary>
    public readonly struct ActiveGameMode
    {
        /// <summary>
        /// Used when a variant leaves its staging scene blank, and by Fallback.
        /// </summary>
        const string DefaultStagingScene = "Lobby";

        /// <summary>
        /// Null checks run inside the chained arguments, before definition or variant is
        /// dereferenced.
        /// </summary>
        public ActiveGameMode(GameModeDefinition definition, GameModeVariant variant)
            : this(
                definition ?? throw new ArgumentNullException(nameof(definition)),
                variant ?? throw new ArgumentNullException(nameof(variant)),
                definition.modeId,
                variant.variantId,
                definition.gameModule,
                string.IsNullOrEmpty(variant.stagingScene) ? DefaultStagingScene : variant.stagingScene,
                variant.matchScene,
                variant.IsTeamMode,
                variant.IsTeamMode ? Math.Max(1, variant.teamSize) : 1)
        {
        }

        private ActiveGameMode(
            GameModeDefinition definition,
            GameModeVariant variant,
            string modeId,
            string variantId,
            string gameModule,
            string stagingScene,
            string matchScene,
            bool isTeamMode,
            int teamSize)
        {
            Definition = definition;
            Variant = variant;
            ModeId = modeId;
            VariantId = variantId;
            GameModule = gameModule;
            StagingScene = stagingScene;
            MatchScene = matchScene;
            IsTeamMode = isTeamMode;
            TeamSize = teamSize;
        }

        public GameModeDefinition Definition { get; }

        public GameModeVariant Variant { get; }

        public string ModeId { get; }

        public string VariantId { get; }

        public string QueueId => ModeId + "/" + VariantId;

        public string GameModule { get; }

        public string StagingScene { get; }

        public string MatchScene { get; }

        public bool IsTeamMode { get; }

        public int TeamSize { get; }

        public override string ToString() => QueueId;

        // Defaults for paths that never resolve a catalog: Survival Games
        // solo is a bootstrap value, not an ordinary catalog mode.
        public static ActiveGameMode Fallback { get; } = new ActiveGameMode(
            null,
            null,
            "survival-games",
            "solo",
            "SurvivalGames",
            DefaultStagingScene,
            "Arena",
            false,
            1);
    }
}
