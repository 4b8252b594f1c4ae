using System;

namespace QuasaVik.Core.Modes
{
    /// <summary>
    /// One variant row under a mode: team shape, population bounds, spatial
    /// scenes, and per-variant setting overrides. Used inside
    /// <see cref="GameModeDefinition.variants"/>; never instantiated alone.
    /// </summary>
    [Serializable]
    public sealed class GameModeVariant
    {
        public string variantId;

        public bool enabled = true;

        public TeamFormation formation;

        public int teamSize = 1;

        public int minPlayers;

        public int maxPlayers;

        public int minTeams;

        public int maxTeams;

        public string stagingScene = "Lobby";

        public string matchScene;

        public SettingValue[] settingDefaults = Array.Empty<SettingValue>();

        /// <summary>
        /// Only FixedTeams counts as team mode; every other formation is treated as solo.
        /// </summary>
        public bool IsTeamMode => formation == TeamFormation.FixedTeams;

        public override string ToString() => variantId + " (" + formation + ", teamSize=" + teamSize + ")";
    }
}
