/*
 * Byte-backed inventory intent operations: Move, Split and QuickMove, numbered from zero.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum InventoryIntentOp : byte
    {
        Move = 0,
        Split = 1,
        QuickMove = 2,
    }
}
