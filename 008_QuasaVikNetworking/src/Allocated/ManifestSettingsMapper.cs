/*
 * Turns a validated match manifest into the server's match settings. Whitelist gathers the tunable
 * key names from the core keys and the mode definition. Map filters the manifest's pairs against
 * that list and forces the two capacity keys from the roster. It applies the surviving pairs onto
 * a clone of the asset settings, then builds the mode's runtime settings from the same override
 * map. Team size, player cap and start minimum are pinned around Validate, so it cannot change
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Wire;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using UnityEngine;

namespace QuasaVik.Networking.Allocated
{
    /// <summary>
    /// Maps verified manifest settings onto the server's settings: whitelisted
    /// ManifestSettings keys are applied through the Manifest layer, then the derived
    /// capacity values (maxPlayers, teamSize) are enforced.
    /// </summary>
    public static class ManifestSettingsMapper
    {
        private const string LogCategory = "Net";

        /// <summary>
        /// The manifest-setting whitelist: Core's tunable keys plus the mode
        /// definition's tunable keys.
        /// </summary>
        public static IReadOnlyList<string> Whitelist(GameModeDefinition definition)
        {
            // Names keep first-seen order and are deduplicated case-insensitively, so a mode key
            // repeating a core key adds nothing.
            var names = new List<string>();
            AddTunable(names, CoreSettingKeys.All);
            var config = definition != null ? definition.settings : null;
            if (config != null) AddTunable(names, config.Keys);
            return names.AsReadOnly();
        }

        /// <summary>The mapped server settings and projections of one manifest.</summary>
        public static MappedSettings Map(
            MatchManifest manifest, ActiveGameMode mode, MatchSettings assetSettings)
        {
            if (manifest == null) throw new ArgumentNullException(nameof(manifest));
            // An absent roster or bot list counts as zero, so an empty manifest still yields
            // capacity 1 below.
            int humanCount = manifest.Roster != null ? manifest.Roster.Count : 0;
            int botCount = manifest.Bots != null ? manifest.Bots.Count : 0;
            // maxPlayers is the roster's human plus bot count (at least 1).
            int capacity = Math.Max(1, humanCount + botCount);
            // Non-team modes use teamSize 1; a team mode whose TeamSize is 0 or below is raised to
            // 1.
            int teamSize = mode.IsTeamMode ? Math.Max(1, mode.TeamSize) : 1;

            var whitelist = Whitelist(mode.Definition);
            // Keys match case-insensitively, so "MaxPlayers" and "maxPlayers" share one slot and a
            // later pair overwrites an earlier one.
            var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ignored = new List<string>();
            if (manifest.Settings != null)
                foreach (var pair in manifest.Settings)
                {
                    // Malformed keys are dropped with a warning but, unlike unknown keys, are not
                    // listed in Ignored.
                    if (!ManifestSettingKeys.IsValidKey(pair.Key))
                    {
                        GqLog.Warn(LogCategory, "Manifest setting ignored: invalid key");
                        continue;
                    }
                    // Derived keys pass even when not whitelisted; their values are replaced just
                    // below.
                    if (!ManifestSettingKeys.IsDerived(pair.Key) && !Contains(whitelist, pair.Key))
                    {
                        GqLog.Warn(LogCategory, $"Manifest setting '{pair.Key}' ignored: unknown key");
                        ignored.Add(pair.Key);
                        continue;
                    }
                    overrides[pair.Key] = pair.Value;
                }

            // DERIVED capacity invariant: manifest values for maxPlayers and
            // teamSize are overwritten below.
            overrides["maxPlayers"] = ManifestSettingKeys.FormatInt(capacity);
            overrides["teamSize"] = ManifestSettingKeys.FormatInt(teamSize);

            // The clone leaves the asset settings untouched; a null asset starts from defaults.
            var core = (assetSettings ?? new MatchSettings()).Clone();
            core.teamSize = teamSize;
            SettingsOverrides.Apply(overrides, CoreSettingKeys.All, core, SettingSource.Manifest);
            // Set again after Apply so the roster-derived team size holds whatever the override
            // pass wrote.
            core.teamSize = teamSize;
            // Clamped before Validate and restored after it: a start minimum of 0 becomes 1, and
            // 12 with capacity 8 becomes 8.
            int minPlayers = Clamp(core.minPlayersToStart, 1, capacity);
            // Validate sees a team-fitted cap: capacity 7 with teamSize 3 gives (7+2)/3*3 = 9, and
            // capacity 2 with teamSize 3 gives max(6, 3) = 6.
            core.maxPlayers = FittedForTeams(capacity, teamSize);
            core.Validate(); // final cross-field invariants
            core.maxPlayers = capacity; // the literal cap, after the validation round-up
            core.minPlayersToStart = minPlayers;

            var definition = mode.Definition;
            var effective = new ReadOnlyDictionary<string, string>(overrides);
            // The mode runtime sees the same effective map as Core, forced capacity keys included;
            // with no definition or settings block Mode is null.
            var modeRuntime = definition != null && definition.settings != null
                ? definition.settings.CreateRuntime(core, effective, SettingSource.Manifest)
                : null;
            return new MappedSettings
            {
                Core = core, Mode = modeRuntime, Ignored = ignored.AsReadOnly(),
                MinPlayers = minPlayers, MinTeams = StagingRules.DeriveMinTeams(minPlayers, teamSize), Values = effective,
            };
        }

        private static void AddTunable(List<string> names, IReadOnlyList<SettingKey> keys)
        {
            for (int i = 0; keys != null && i < keys.Count; i++)
            {
                var key = keys[i];
                if (key == null || key.Scope != SettingScope.Tunable) continue;
                if (!Contains(names, key.Name)) names.Add(key.Name);
            }
        }

        private static bool Contains(IReadOnlyList<string> names, string name)
        {
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        private static int FittedForTeams(int n, int k)
        {
            // One-player teams need no rounding; otherwise the cap rounds up to whole teams and
            // never falls below two teams.
            if (k <= 1) return n;
            var fitted = (n + k - 1) / k * k;
            return Math.Max(2 * k, fitted);
        }

        private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
