namespace QuasaVik.Updater;

/// <summary>
/// Outcome of waiting for the launcher before the game is started.
/// </summary>
internal enum ParentExit
{
    /// <summary>The launcher stopped on its own.</summary>
    Exited,

    /// <summary>The launcher did not stop and was ended.</summary>
    Killed,

    /// <summary>The launcher is still running.</summary>
    StillRunning
}
