/*
 * Byte-backed reasons a container view closes, from an explicit request through despawning to
 * opening another.
 */
namespace QuasaVik.Gameplay.Loot
{
    public enum ContainerCloseReason : byte
    {
        Requested = 0,
        OutOfRange = 1,
        Dead = 2,
        Disconnected = 3,
        PhaseChanged = 4,
        ContainerDespawned = 5,
        OpenedOther = 6,
    }
}
