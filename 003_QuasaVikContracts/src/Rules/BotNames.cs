namespace QuasaVik.Contracts.Rules
{
    /// <summary>
    /// Names for server-added bots. They follow <see cref="NameRules"/> like any player's, so a
    /// bot blends in with the players around it.
    /// </summary>
    public static class BotNames
    {
        private static readonly string[] Names =
        {
            "Ashfall", "Birchwood", "Cinder", "Driftwood", "Ember_Fox", "Frostbite", "Grimshaw", "Hollow",
            "Ironbark", "Juniper", "Kestrel", "Longshot", "Moss_Wolf", "Nettle", "Oakheart", "Pyre",
        };

        /// <summary>
        /// The name at <paramref name="index"/> in the list, or the next one along whose normalized
        /// form is not taken; once every plain name is taken, names get a number (Ashfall2, ...).
        /// </summary>
        public static string Pick(int index, HashSet<string> takenNormalized)
        {
            int start = (int)((uint)index % (uint)Names.Length);
            for (int round = 1; ; round++)
            {
                string suffix = round == 1 ? string.Empty : round.ToString(System.Globalization.CultureInfo.InvariantCulture);
                for (int i = 0; i < Names.Length; i++)
                {
                    string name = Names[(start + i) % Names.Length] + suffix;
                    if (name.Length <= 16 && !takenNormalized.Contains(NameRules.Normalize(name))) return name;
                }
            }
        }
    }
}
