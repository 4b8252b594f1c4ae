/*
 * Byte enums for chest refill policy, chest tiers, container transaction results, item ledger
 * sources, and handling of drops that cannot be reached.
 */
namespace QuasaVik.Core.Loot
{
    public enum ChestRefillPolicy : byte
    {
        OpenedSinceFill = 0,
        All = 1,
    }

    /// <summary>
    /// There is no zero member, so a default ChestTier holds 0, a value outside all three named
    /// tiers.
    /// </summary>
    public enum ChestTier : byte
    {
        Tier1 = 1,
        Tier2 = 2,
        Tier3 = 3,
    }

    public enum ContainerTxResult : byte
    {
        Ok = 0,
        Partial = 1,
        Empty = 2,
        Stale = 3,
        InventoryFull = 4,
        TargetOccupied = 5,
        InvalidPlacement = 6,
        ContainerFull = 7,
        InvalidSlot = 8,
        PutNotAllowed = 9,
    }

    public enum LedgerSource : byte
    {
        ChestFill = 0,
        ChestRefillDiscard = 1,
        WorldItemExpired = 2,
        WorldItemEvicted = 3,
        VoidLoss = 4,
        AvatarDespawned = 5,
        Consumed = 6,
        Crafted = 7,
        DevGrant = 8,
        Gathered = 9,
    }

    public enum UnreachableDropPolicy : byte
    {
        Destroy = 0,
        PlaceAtOrigin = 1,
    }
}
