/*
 * Byte enum of escape outcomes: None at zero, then close or open steps.
 */
namespace QuasaVik.Client.Controls
{
    public enum EscapeAction : byte
    {
        None,
        CloseSubPage,
        CloseInventory,
        ClosePause,
        OpenPause,
    }
}
