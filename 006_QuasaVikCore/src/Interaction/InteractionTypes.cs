/*
 * Byte-backed reasons an interaction request is refused, with explicit values from zero to twenty.
 * Some share names with GatherReject, such as Depleted and ToolTooWeak, but their numbers differ,
 * so a cast between the two enums does not match them.
 */
namespace QuasaVik.Core.Interaction
{
    public enum InteractionReject : byte
    {
        None = 0,
        Dead = 1,
        PhaseLocked = 2,
        OutOfRange = 3,
        NoLineOfSight = 4,
        NotViewing = 5,
        Stale = 6,
        Malformed = 7,
        RateLimited = 8,
        InventoryFull = 9,
        TargetOccupied = 10,
        InvalidPlacement = 11,
        ContainerFull = 12,
        PutNotAllowed = 13,
        RequiredTool = 14,
        ToolTooWeak = 15,
        Depleted = 16,
        Cooldown = 17,
        WrongStation = 18,
        MissingIngredients = 19,
        AlreadyCrafting = 20,
    }
}
