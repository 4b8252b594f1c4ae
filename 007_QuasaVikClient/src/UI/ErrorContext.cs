/*
 * Byte enum of nine contexts an error belongs to, with General at zero.
 */
namespace QuasaVik.Client.UI
{
    public enum ErrorContext : byte
    {
        General,
        SignIn,
        Password,
        Rename,
        Email,
        CodeSend,
        CodeConfirm,
        Sessions,
        Queue,
    }
}
