/*
 * Names twelve hub account operations and declares HubAccountCall, an async delegate taking a
 * HubAccountRequest and resolving to an ApiResult.
 */
using System.Threading.Tasks;
using QuasaVik.Online;

namespace QuasaVik.Client.UI
{
    public enum HubAccountOp : byte
    {
        LoadAccount,
        LoadPresence,
        SavePresence,
        LoadSessions,
        Rename,
        SendVerifyCode,
        ConfirmCode,
        ChangeEmail,
        ChangePassword,
        RevokeSession,
        SignOutEverywhere,
        DeleteAccount,
    }

    public delegate Task<ApiResult> HubAccountCall(HubAccountRequest request);
}
