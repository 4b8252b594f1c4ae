/*
 * Indexed noise events, newest first, that SelectHeard walks when checking what a bot hears.
 */
namespace QuasaVik.Gameplay.Bots
{
    internal interface IBotNoiseSource
    {
        bool TryGetNewest(int newestIndex, out double time, out float planarDistance);

        bool IsHarmable(int newestIndex, bool victim);
    }
}
