/*
 * Byte-backed reasons a loot request counts as a violation, numbered from zero with no None
 * member.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum LootViolation : byte
    {
        ForeignSender = 0,
        WrongTarget = 1,
        Malformed = 2,
        ImpossibleReach = 3,
        OutOfRange = 4,
        NoLineOfSight = 5,
        NotViewing = 6,
        FutureGeneration = 7,
        PhaseLocked = 8,
    }
}
