/*
 * Declares a byte-backed manifest fetch status and builds a checked bot roster from bot entries
 * plus the human roster. TryCreate checks the combined member count first. It then walks the
 * entries in order and stops at the first bad one, returning false with an error that names its
 * index. A roster is produced only when every entry passes.
 */
using System;
using System.Globalization;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Rules;

namespace QuasaVik.Networking.Allocated
{
    public enum ManifestFetchStatus : byte
    {
        Ok = 0,
        NoManifestYet = 1,
        Refused = 2,
        Unreachable = 3,
        Invalid = 4
    }

    public sealed class AllocatedBotRoster
    {
        private readonly System.Collections.Generic.List<AllocatedBot> m_Bots;
        private AllocatedBotRoster(System.Collections.Generic.List<AllocatedBot> bots) => m_Bots = bots;
        public int Count => m_Bots.Count;
        public System.Collections.Generic.IReadOnlyList<AllocatedBot> Members => m_Bots;

        public static bool TryCreate(System.Collections.Generic.IReadOnlyList<BotEntry> entries, QuasaVik.Networking.Join.AllocatedRoster humans,
                                     int teamSize, int maxTeams, out AllocatedBotRoster roster, out string error)
        {
            roster = null; error = null;
            // Null inputs are reported as an error string rather than thrown.
            if (humans == null || entries == null) { error = "missing bot roster"; return false; }
            if (humans.Count + entries.Count > Limits.MaxRoster)
            {
                error = string.Format(CultureInfo.InvariantCulture, "{0} total members; at most {1} are allowed", humans.Count + entries.Count, Limits.MaxRoster);
                return false;
            }
            // A team size above one means team play, where each bot needs a team from 1 to
            // teamLimit, the smaller of maxTeams and Limits.MaxTeam. Otherwise every bot must be
            // on team 0.
            bool teamed = teamSize > 1;
            int teamLimit = Math.Min(maxTeams, Limits.MaxTeam);
            var ids = new System.Collections.Generic.HashSet<System.Guid>();
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Human names are seeded after normalisation, so no bot can take a human's name or
            // another bot's name that differs only in ways Normalize removes.
            for (int index = 0; index < humans.Members.Count; index++)
                names.Add(QuasaVik.Contracts.Rules.NameRules.Normalize(humans.Members[index].Name));
            var bots = new System.Collections.Generic.List<AllocatedBot>(entries.Count);
            for (int index = 0; index < entries.Count; index++)
            {
                BotEntry entry = entries[index];
                if (entry == null || entry.BotId == System.Guid.Empty || !ids.Add(entry.BotId))
                { error = "bot " + index + " has no unique id"; return false; }
                if (!QuasaVik.Contracts.Rules.NameRules.IsValid(entry.Name) || !names.Add(QuasaVik.Contracts.Rules.NameRules.Normalize(entry.Name)))
                { error = "bot " + index + " has an invalid or repeated name"; return false; }
                if (!QuasaVik.Contracts.Rules.BotDifficulties.IsKnown(entry.Difficulty))
                { error = "bot " + index + " has an invalid difficulty"; return false; }
                // With teamSize 4 and maxTeams 3, and Limits.MaxTeam at least 3, a team of 0 or 4
                // fails here. With teamSize 1, any non-zero team fails.
                if (teamed ? entry.Team < 1 || entry.Team > teamLimit : entry.Team != 0)
                { error = teamed ? "bot " + index + " has an invalid team" : "bot " + index + " has a team in free-for-all"; return false; }
                // A null party id becomes Guid.Empty, and the entry's position in the input list
                // is stored with the bot.
                bots.Add(new AllocatedBot(entry.BotId, entry.Name, entry.Team, entry.Difficulty, entry.PartyId ?? System.Guid.Empty, index));
            }
            roster = new AllocatedBotRoster(bots);
            return true;
        }
    }
}
