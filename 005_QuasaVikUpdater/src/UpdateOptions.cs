using QuasaVik.Releases.Formats;

namespace QuasaVik.Updater;

/// <summary>Arguments the launcher hands to the updater.</summary>
/// <param name="CurrentBuild">Build id already on disk.</param>
/// <param name="FallbackExe">The game executable started again when the update fails or is cancelled.</param>
/// <param name="ParentProcessId">Launcher process that is waited for before the game is started.</param>
/// <param name="Channel">Update channel to follow.</param>
internal sealed record UpdateOptions(string CurrentBuild, string FallbackExe, int ParentProcessId, string Channel = "stable")
{
    /// <summary>Canonical origin of the official update API.</summary>
    public const string ApiOrigin = "https://api.updates.example";

    /// <returns>Whether the launcher started the updater with the required (and only the required) arguments.</returns>
    public static bool TryParse(string[] args, out UpdateOptions? options, out string error)
    {
        options = null;
        error = "";
        // If a flag is repeated, its last value wins. The channel defaults to "stable" when the
        // flag is absent.
        string? build = null, fallback = null, channel = "stable"; var parent = 0;
        for (var i = 0; i < args.Length; i++)
        {
            // Every accepted flag takes a value, so a flag in last position is rejected before the
            // switch reads past the end of the array.
            if (i + 1 >= args.Length) { error = $"Missing value after {args[i]}."; return false; }
            switch (args[i])
            {
                case "--current-build": build = args[++i]; break;
                case "--fallback-exe": fallback = args[++i]; break;
                // A value that is not a positive integer is rejected.
                case "--parent-pid": if (int.TryParse(args[++i], out parent) && parent > 0) break; error = $"Unknown updater argument: {args[i]}."; return false;
                // The channel is checked before it is consumed, so an unknown channel leaves
                // "stable" unused and parsing fails.
                case "--channel": if (ReleaseRules.IsChannel(args[i + 1])) { channel = args[++i]; break; } error = $"Unknown updater argument: {args[i]}."; return false;
                default: error = $"Unknown updater argument: {args[i]}."; return false;
            }
        }
        // Requiring a fully qualified fallback path keeps GetFullPath from resolving it against
        // the working directory.
        if (string.IsNullOrWhiteSpace(build) || string.IsNullOrWhiteSpace(fallback) || !Path.IsPathFullyQualified(fallback) || parent <= 0)
        {
            error = "The updater was not started with a valid build, game path and process id."; return false;
        }
        options = new UpdateOptions(build, Path.GetFullPath(fallback), parent, channel);
        return true;
    }
}
