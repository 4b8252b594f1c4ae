/*
 * Byte-backed list of twelve inventory actions, numbered zero to eleven, that InventoryFeedback
 * reports against.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum InventoryAction : byte
    {
        Move = 0,
        Split = 1,
        QuickMove = 2,
        Drop = 3,
        Select = 4,
        Open = 5,
        Close = 6,
        Take = 7,
        Put = 8,
        Pickup = 9,
        Gather = 10,
        Craft = 11,
    }
}
