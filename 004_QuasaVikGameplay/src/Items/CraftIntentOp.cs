/*
 * Byte-backed craft intent operations: Start at zero, Cancel at one.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum CraftIntentOp : byte
    {
        Start = 0,
        Cancel = 1,
    }
}
