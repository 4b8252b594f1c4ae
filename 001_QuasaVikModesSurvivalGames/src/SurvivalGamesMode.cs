
namespace QuasaVik.Modes.SurvivalGames
{
    // The Survival Games mode's package vocabulary: the stable mode / variant ids contexts bind by, and the
    // stat name it reports (see StatChestsOpened below).
    public static class SurvivalGamesMode
    {
        /// <summary>
        /// Contexts bind by these strings, so changing one breaks stored or remote references.
        /// </summary>
        public const string ModeId = "survival-games";
        public const string GameModule = "SurvivalGames";
        public const string VariantSolo = "solo";
        public const string VariantCoop = "coop";
        // Practice match variant.
        public const string VariantTraining = "training";

        // Stat name for chests opened.
        public const string StatChestsOpened = "chestsOpened";

        // Mode match events (MatchRulesEvent.Mode) -- the game's transition vocabulary, carried over
        // the generic match-event descriptor by SurvivalGamesRules.
        public const byte ChestRefillWarning = 1;
        /// <summary>
        /// Bytes go into the generic mode event; values must stay distinct and stable for
        /// receivers.
        /// </summary>
        public const byte ChestRefill = 2;
        public const byte DeathmatchTriggered = 3;
    }
}
