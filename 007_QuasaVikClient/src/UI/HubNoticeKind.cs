/*
 * Byte enum of eight hub notice kinds, ending with a catch-all Other.
 */
using QuasaVik.Online;

namespace QuasaVik.Client.UI
{
    public enum HubNoticeKind : byte
    {
        Restriction,
        Cooldown,
        Warning,
        UpdateRequired,
        Server,
        VerifyEmail,
        UpdateAvailable,
        Other,
    }
}
