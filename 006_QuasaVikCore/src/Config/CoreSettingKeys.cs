using System.Collections.Generic;
using QuasaVik.Core.Match;

namespace QuasaVik.Core.Config
{
    /// <summary>
    /// The single source of truth for the wire spelling of every match-setting CLI
    /// key. Override surfaces resolve a key through
    /// <see cref="All"/> rather than carrying their own hardcoded
    /// <c>"minPlayers"</c>/<c>"matchSeconds"</c>/... string, so a key can only ever be
    /// spelled in one place.
    /// </summary>
    public static class CoreSettingKeys
    {
        /// <summary>
        /// These spellings are what launch arguments and overrides match against, so renaming one
        /// breaks existing launch lines.
        /// </summary>
        public const string MinPlayers = "minPlayers";
        public const string MaxPlayers = "maxPlayers";
        public const string MatchSeconds = "matchSeconds";
        public const string PreGameSeconds = "preGameSeconds";
        public const string LobbyCountdown = "lobbyCountdown";
        public const string LobbyAllReadyCountdown = "lobbyAllReadyCountdown";
        public const string ResultsSeconds = "resultsSeconds";
        public const string ReconnectWindow = "reconnectWindow";
        public const string TeamSize = "teamSize";
        public const string FriendlyFire = "friendlyFire";
        public const string JoinDeadline = "joinDeadline";
        public const string NoShowPolicy = "noShowPolicy";

        /// <summary>
        /// Every <see cref="MatchSettings"/> field's CLI key, in the order
        /// <c>MatchSettingsOverrides.Apply</c> consumes them.
        /// </summary>
        public static IReadOnlyList<SettingKey> All { get; } = new SettingKey[]
        {
            SettingKey<MatchSettings>.Int(MinPlayers, SettingScope.Derived, (s, v) => s.minPlayersToStart = v),
            SettingKey<MatchSettings>.Int(MaxPlayers, SettingScope.Derived, (s, v) => s.maxPlayers = v),
            SettingKey<MatchSettings>.Float(MatchSeconds, SettingScope.Tunable, (s, v) => s.matchDurationSeconds = v),
            SettingKey<MatchSettings>.Float(PreGameSeconds, SettingScope.Tunable, (s, v) => s.preGameCountdownSeconds = v),
            SettingKey<MatchSettings>.Float(LobbyCountdown, SettingScope.Tunable, (s, v) => s.lobbyCountdownSeconds = v),
            SettingKey<MatchSettings>.Float(LobbyAllReadyCountdown, SettingScope.Tunable, (s, v) => s.lobbyAllReadyCountdownSeconds = v),
            SettingKey<MatchSettings>.Float(ResultsSeconds, SettingScope.Tunable, (s, v) => s.resultsScreenSeconds = v),
            SettingKey<MatchSettings>.Float(ReconnectWindow, SettingScope.Tunable, (s, v) => s.reconnectWindowSeconds = v),
            SettingKey<MatchSettings>.Int(TeamSize, SettingScope.Derived, (s, v) => s.teamSize = v),
            SettingKey<MatchSettings>.Bool(FriendlyFire, SettingScope.Tunable, (s, v) => s.friendlyFire = v),
            SettingKey<MatchSettings>.Int(JoinDeadline, SettingScope.Derived, (s, v) => s.joinDeadlineSeconds = v),
            SettingKey<MatchSettings>.Name(
                NoShowPolicy,
                SettingScope.Derived,
                NoShowPolicyNames.All,
                (s, v) => s.noShowPolicy = NoShowPolicyNames.TryParse(v, out QuasaVik.Core.Match.NoShowPolicy policy) ? policy : QuasaVik.Core.Match.NoShowPolicy.FfaMinimum),
        };
    }
}
