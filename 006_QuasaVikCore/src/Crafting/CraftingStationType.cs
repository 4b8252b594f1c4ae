/*
 * Byte enum of crafting station kinds; None, zero, is the default.
 */
namespace QuasaVik.Core.Crafting
{
    public enum CraftingStationType : byte
    {
        None = 0,
        Workbench = 1,
        Forge = 2,
        Campfire = 3,
    }
}
