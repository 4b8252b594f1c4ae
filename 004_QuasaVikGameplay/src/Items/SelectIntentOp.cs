/*
 * Byte-backed select intent operation with a single member, Select, at zero.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum SelectIntentOp : byte
    {
        Select = 0,
    }
}
