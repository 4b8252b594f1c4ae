/*
 * Builds each queue id from a game name, a slash and a variant, and lists the variant strings
 * themselves.
 */
namespace QuasaVik.Contracts.Rules
{
    /// <summary>Queue IDs, compared ordinally.</summary>
    public static class QueueIds
    {
        public const string SurvivalGamesSolo = "survival-games/solo";
        public const string SurvivalGamesCoop = "survival-games/coop";
        public const string SurvivalGamesTraining = "survival-games/training";
        public const string SkyWarsSolo = "skywars/solo";
        public const string SkyWarsTeams = "skywars/teams";
    }

    /// <summary>Party variant of a queue.</summary>
    public static class Variants
    {
        /// <summary>
        /// Each value is the text after the slash in at least one QueueIds entry; for example,
        /// survival-games/coop ends in coop.
        /// </summary>
        public const string Solo = "solo";
        public const string Coop = "coop";
        public const string Teams = "teams";
        public const string Training = "training";
    }
}
