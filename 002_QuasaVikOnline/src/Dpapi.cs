using System;
using System.Security.Cryptography;

namespace QuasaVik.Online
{
    /// <summary>
    /// The Windows data-protection API, per user; elsewhere its stand-in, UserDataProtection (without
    /// a profile folder it is unsupported and AuthStore keeps the sign-in in memory only). Protect and
    /// Unprotect answer null when they cannot.
    /// </summary>
    public static class Dpapi
    {
        public static bool IsSupported => OperatingSystem.IsWindows() || UserDataProtection.IsSupported;

        public static byte[] Protect(byte[] plain, byte[] entropy)
        {
            if (!OperatingSystem.IsWindows()) return UserDataProtection.Protect(plain, entropy);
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
            if (!OperatingSystem.IsWindows()) return UserDataProtection.Unprotect(cipher, entropy);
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
