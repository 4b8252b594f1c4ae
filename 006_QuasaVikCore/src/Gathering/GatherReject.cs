/*
 * Byte reasons for refusing a gather; None, zero, is the default.
 */
namespace QuasaVik.Core.Gathering
{
    public enum GatherReject : byte
    {
        None = 0,
        InvalidNode = 1,
        Depleted = 2,
        Cooldown = 3,
        WrongTool = 4,
        ToolTooWeak = 5,
    }
}
