/*
 * Result of a harm check; BotPerception treats only Allow, at zero, as harmable.
 */
namespace QuasaVik.Gameplay.Match
{
    public enum DamageVerdict : byte
    {
        Allow = 0,
        NotRunning = 1,
        PvpOff = 2,
        FriendlyFire = 3,
        SourceEliminated = 4,
        Ignored = 5,
    }
}
