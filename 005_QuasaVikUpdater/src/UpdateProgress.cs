namespace QuasaVik.Updater;

/// <summary>Human-facing step shown in the updater window.</summary>
internal sealed record UpdateProgress(string Message, int Completed = 0, int Total = 0);
