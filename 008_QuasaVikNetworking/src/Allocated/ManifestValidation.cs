/*
 * Checks a fetched allocated manifest against this server's allocation, protocol and mode catalog,
 * and decodes its two keys. Check runs the tests in a fixed order and stops at the first failure,
 * recording a short detail code on the ManifestCheck it always returns. Roster failures also carry
 * the roster builder's message. Decoded key buffers are zeroed on every later failure. A passed
 * check hands the keys to the caller through ManifestCheck, whose ClearKeys zeroes and drops them.
 * AllocatedBot is an immutable value for one bot seat.
 */
using System;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Wire;
using QuasaVik.Core.Modes;
using QuasaVik.Networking.Join;

namespace QuasaVik.Networking.Allocated
{
    /// <summary>
    /// Contract checks for a fetched allocated manifest: the first failure wins with its
    /// detail text.
    /// </summary>
    public static class ManifestValidation
    {
        public const string InvalidManifest = "invalid_manifest";
        public const string AllocationMismatch = "allocation_mismatch";
        public const string BadMatch = "bad_match";
        public const string ProtocolMismatch = "protocol_mismatch";
        public const string SceneMismatch = "scene_mismatch";
        public const string BadKey = "bad_key";
        public const string InvalidRoster = "invalid_roster";
        /// <summary>
        /// A 32-byte key in padded standard Base64 is exactly 44 characters.
        /// </summary>
        private const int KeyBase64Chars = 44;

        /// <summary>Runs the contract checks over a fetched manifest; on success the result holds the mode, rosters and keys.</summary>
        public static bool Check(
            MatchManifest manifest, Guid allocationId, int protocolVersion,
            GameModeCatalog catalog, out ManifestCheck result)
        {
            // Created first so callers get a non-null result even on failure, with Mode left at
            // ActiveGameMode.Fallback.
            result = new ManifestCheck();
            if (manifest == null) return Fail(result, InvalidManifest);
            // An empty allocation id is refused even when the expected id is also empty.
            if (manifest.AllocationId == Guid.Empty || manifest.AllocationId != allocationId)
                return Fail(result, AllocationMismatch);
            if (manifest.MatchId == Guid.Empty) return Fail(result, BadMatch);
            if (manifest.ProtocolVersion != protocolVersion) return Fail(result, ProtocolMismatch);
            // An empty mode or variant fails as invalid_id, and an empty game module as
            // module_mismatch, before the catalog is consulted.
            if (string.IsNullOrEmpty(manifest.Mode) || string.IsNullOrEmpty(manifest.Variant))
                return Fail(result, "invalid_id");
            if (string.IsNullOrEmpty(manifest.GameModule)) return Fail(result, "module_mismatch");

            // The resolver's own detail wins; unknown_mode is used only when it supplies none.
            if (!GameModeResolver.TryResolve(catalog, manifest.Mode, manifest.Variant, manifest.GameModule, out var mode, out var identityDetail))
                return Fail(result, identityDetail ?? "unknown_mode");
            // Scene names must equal the resolved mode's exactly, case included.
            if (manifest.Scenes == null
                || !string.Equals(manifest.Scenes.Staging, mode.StagingScene, StringComparison.Ordinal)
                || !string.Equals(manifest.Scenes.Match, mode.MatchScene, StringComparison.Ordinal))
                return Fail(result, SceneMismatch);

            if (!TryDecodeKey(manifest.TicketKey, 32, out var ticketKey))
                return Fail(result, BadKey);
            // The ticket key is already decoded at this point, so it is zeroed before failing.
            if (!TryDecodeKey(manifest.ReportKey, 32, out var reportKey))
            {
                Array.Clear(ticketKey, 0, ticketKey.Length);
                return Fail(result, BadKey);
            }

            // A missing variant passes a team cap of 0 to both roster builders.
            var teamCap = mode.Variant != null ? mode.Variant.maxTeams : 0;
            if (!AllocatedRoster.TryCreate(manifest.Roster, mode.TeamSize, teamCap,
                out var roster, out var rosterError))
            {
                Array.Clear(ticketKey, 0, ticketKey.Length);
                Array.Clear(reportKey, 0, reportKey.Length);
                result.RosterError = rosterError;
                return Fail(result, InvalidRoster);
            }

            // Bots are checked against the human roster just built, with the same team size and
            // cap.
            if (!AllocatedBotRoster.TryCreate(manifest.Bots, roster, mode.TeamSize, teamCap,
                out var bots, out var botError))
            {
                Array.Clear(ticketKey, 0, ticketKey.Length);
                Array.Clear(reportKey, 0, reportKey.Length);
                result.RosterError = botError;
                return Fail(result, InvalidRoster);
            }
            // Fields are filled only after every check passes, so a failed result never carries a
            // resolved mode, roster or key.
            result.Mode = mode;
            result.Roster = roster;
            result.Bots = bots;
            result.TicketKey = ticketKey;
            result.ReportKey = reportKey;
            return true;
        }

        private static bool TryDecodeKey(string base64, int size, out byte[] key)
        {
            // A decode that succeeds with the wrong length still leaves a buffer, which is zeroed
            // before key is set to null.
            if (Base64Codec.TryDecodeStandard(base64, KeyBase64Chars, out key) && key.Length == size) return true;
            if (key != null) Array.Clear(key, 0, key.Length);
            key = null;
            return false;
        }

        private static bool Fail(ManifestCheck result, string detail)
        {
            result.Detail = detail;
            return false;
        }
    }

    /// <summary>The outcome of a manifest check: the resolved mode, rosters and keys, or the failure detail.</summary>
    public sealed class ManifestCheck
    {
        public ActiveGameMode Mode { get; internal set; } = ActiveGameMode.Fallback;
        public AllocatedRoster Roster { get; internal set; }
        public AllocatedBotRoster Bots { get; internal set; }
        public byte[] TicketKey { get; internal set; }
        public byte[] ReportKey { get; internal set; }
        public string Detail { get; internal set; }
        public string RosterError { get; internal set; }
        /// <summary>
        /// Zeroes the buffers in place before dropping the references, so other holders of the same
        /// arrays see zeros too.
        /// </summary>
        public void ClearKeys()
        {
            if (TicketKey != null) Array.Clear(TicketKey, 0, TicketKey.Length);
            if (ReportKey != null) Array.Clear(ReportKey, 0, ReportKey.Length);
            TicketKey = null;
            ReportKey = null;
        }
    }
    /// <summary>One manifest bot seat.</summary>
    public readonly struct AllocatedBot
    {
        public AllocatedBot(System.Guid botId, string name, int team, string difficulty,
            System.Guid partyId, int index)
        { BotId = botId; Name = name; Team = team; Difficulty = difficulty; PartyId = partyId; Index = index; }
        public System.Guid BotId { get; }
        public string Name { get; }
        public int Team { get; }
        public string Difficulty { get; }
        public System.Guid PartyId { get; }
        public int Index { get; }
    }
}
