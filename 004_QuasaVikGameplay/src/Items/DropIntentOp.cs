/*
 * Byte-backed drop intent operation with a single member, Drop, at zero.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum DropIntentOp : byte
    {
        Drop = 0,
    }
}
