using System;
using System.Collections.Generic;
using QuasaVik.Core.Match;

namespace QuasaVik.Core.Config
{
    /// <summary>
    /// Applies the match-setting contract
    /// -- the Host CLI (<c>-minPlayers</c> ... <c>-noShowPolicy</c>) AND the lobby
    /// menu's pre-<c>gq_connected</c> path both feed their settings through here.
    /// One owner of the spellings, the grammar and the domain boundary.
    /// </summary>
    public static class MatchSettingsOverrides
    {
        /// <summary>
        /// Applies every recognised key a caller chose to give
        /// (<c>ParsedServerSettings.Overrides</c> / <c>ParsedLobbyCli.Overrides</c>) to
        /// the start-authoritative settings the server's own menu booted with, then
        /// re-validates - so a CLI <c>-maxPlayers 3 -teamSize 2</c> lands on the same
        /// rounded-down-and-clamped team roster every other path produces.
        /// </summary>
        /// <param name="values">The explicit overrides only - absent keys are never written.</param>
        /// <returns>How many keys were applied.</returns>
        public static int Apply(IReadOnlyDictionary<string, string> values, MatchSettings target, SettingSource source = SettingSource.LaunchArgument)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            // Absent keys keep the value already in target; Validate then runs on the merged
            // result, so overrides cannot leave an invalid combination in place.
            int applied = SettingsOverrides.Apply(values, CoreSettingKeys.All, target, source);

            target.Validate();
            return applied;
        }
    }
}
