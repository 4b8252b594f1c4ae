/*
 * Byte-backed reasons a combat request is refused, with None at zero; explicit numbers keep each
 * byte value fixed even if members are reordered.
 */
namespace QuasaVik.Gameplay.Combat
{
    public enum CombatRejectReason : byte
    {
        None = 0,
        NoTarget = 1,
        Marginal = 2,
        AimMiss = 3,
        WrongPhase = 4,
        FriendlyFire = 5,
        InWindow = 6,
        InInterval = 7,
        ImpossibleReach = 8,
        NoLineOfSight = 9,
        GrossAim = 10,
        ViewInFuture = 11,
        RangedInvalid = 12,
        ClickRegularity = 13,
        Obstructed = 14,
    }
}
