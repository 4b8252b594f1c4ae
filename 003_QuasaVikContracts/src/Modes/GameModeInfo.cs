using System.Collections.Generic;
namespace QuasaVik.Contracts.Modes
{
    public sealed class GameModeInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int Sort { get; set; }
        public string State { get; set; }
        public string CardImage { get; set; }
        public List<VariantInfo> Variants { get; set; } = new List<VariantInfo>();
    }
    public sealed class VariantInfo
    {
        public string Id { get; set; }
        public string QueueId { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// MaxPlayers includes bots, as HumansPerMatch below notes.
        /// </summary>
        public int MinPlayers { get; set; }
        public int MaxPlayers { get; set; }
        public int TeamSize { get; set; }
        public int PartyMin { get; set; }
        public int PartyMax { get; set; }
        public int MinProtocolVersion { get; set; }
        public bool Enabled { get; set; }
        public VariantBotsInfo Bots { get; set; }
        // From v1.9.17. MaxPlayers counts bots, so the humans per match are
        // the number that is comparable across modes. The client reads both,
        // and an older client reads packs without this field: it keeps
        // working and shows no count, which is the confidentiality behaviour.
        public int HumansPerMatch { get; set; }
        // True for a variation no reader may count. Several of them share one
        // wire value with another and differ only inside the simulation, so
        // that value cannot split their stats. False on every mode today.
        public bool Unrecorded { get; set; }
    }
    public sealed class VariantBotsInfo
    {
        public bool PartyBots { get; set; }
        public bool Backfill { get; set; }
        public int BackfillAfterSeconds { get; set; }
        public VariantBotChoiceInfo Choice { get; set; }
    }
    // The queue modal offers exactly these counts for the chosen difficulty.
    // The range may be a single value, in which case the modal renders no
    // selector at all and the form shows the fixed count as text.
    public sealed class VariantBotChoiceInfo
    {
        public int MinBots { get; set; }
        public int MaxBots { get; set; }
        public int DefaultBots { get; set; }
        public string DefaultDifficulty { get; set; }
        public List<string> Difficulties { get; set; } = new List<string>();
    }
    public static class ModeStates
    {
        public const string Enabled = "enabled"; public const string ComingSoon = "coming_soon"; public const string Disabled = "disabled";
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Enabled" is not known and null is not
        /// known.
        /// </summary>
        public static bool IsKnown(string state) => state == Enabled || state == ComingSoon || state == Disabled;
    }
}
