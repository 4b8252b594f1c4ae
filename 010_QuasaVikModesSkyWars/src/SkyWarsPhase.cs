/*
 * Byte-sized SkyWars phase values in match order, plus string identifiers for the mode, its module
 * and two variants.
 */
namespace QuasaVik.Modes.SkyWars
{
    public enum SkyWarsPhase : byte { None = 0, PreGame = 1, Fight = 2, Ended = 3 }
    public static class SkyWarsMode
    {
        public const string ModeId = "skywars";
        public const string GameModule = "SkyWars";
        public const string VariantSolo = "solo";
        public const string VariantTeams = "teams";
    }
}
