/*
 * Byte-backed container kinds: Chest at zero, Bag at one.
 */
namespace QuasaVik.Gameplay.Loot
{
    public enum ContainerKind : byte
    {
        Chest = 0,
        Bag = 1,
    }
}
