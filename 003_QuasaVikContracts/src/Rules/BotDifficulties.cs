namespace QuasaVik.Contracts.Rules
{
    /// <summary>The bot difficulty tiers, compared ordinally: easy, normal, hard.</summary>
    public static class BotDifficulties
    {
        public static bool IsKnown(string? difficulty)
            => difficulty == "easy" || difficulty == "normal" || difficulty == "hard";
    }
}
