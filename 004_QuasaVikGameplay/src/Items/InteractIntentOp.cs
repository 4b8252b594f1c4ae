/*
 * Byte-backed interaction intent operations: Open, Close, Pickup and Gather, numbered from zero.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum InteractIntentOp : byte
    {
        Open = 0,
        Close = 1,
        Pickup = 2,
        Gather = 3,
    }
}
