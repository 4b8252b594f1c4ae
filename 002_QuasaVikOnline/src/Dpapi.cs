using System;
using System.Security.Cryptography;

namespace QuasaVik.Online
{
    /// <summary>
    /// The Windows data-protection API, per user. Elsewhere it is unsupported and AuthStore keeps
    /// the sign-in in memory only. Protect and Unprotect answer null when they cannot.
    /// </summary>
    public static class Dpapi
    {
        public static bool IsSupported => OperatingSystem.IsWindows();

        public static byte[] Protect(byte[] plain, byte[] entropy)
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                return ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public static byte[] Unprotect(byte[] cipher, byte[] entropy)
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                return ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
