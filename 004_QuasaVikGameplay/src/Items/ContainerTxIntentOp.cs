/*
 * Byte-backed operations for a container transfer intent: Take, Put, QuickMove.
 */
namespace QuasaVik.Gameplay.Items
{
    public enum ContainerTxIntentOp : byte
    {
        Take = 0,
        Put = 1,
        QuickMove = 2,
    }
}
