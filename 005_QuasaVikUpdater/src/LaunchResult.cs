namespace QuasaVik.Updater;

/// <summary>What the launcher must start once the updater has finished (or given up).</summary>
/// <param name="Executable">Path of the game executable to start.</param>
/// <param name="Arguments">Arguments for the game executable.</param>
/// <param name="Updated">True when a new version was installed during this run.</param>
/// <param name="Notice">Shown to the player for a few seconds before the game starts.</param>
internal sealed record LaunchResult(
    string Executable, IReadOnlyList<string> Arguments, bool Updated,
    string? Notice = null
);
