/*
 * Outcome returned by IStagingHost.StartMatch: Started, InvalidRoster or LoadFailed.
 */
namespace QuasaVik.Gameplay.Lobby
{
    internal enum StagingStartResult : byte
    {
        Started = 0,
        InvalidRoster = 1,
        LoadFailed = 2,
    }
}
