// Stands in for Windows' per-user data protection (DPAPI) where Windows is missing (compiled into
// QuasaVik.Online, used by Dpapi off Windows). The data is sealed with AES-GCM under a key kept in
// the user's own profile folder, the caller's entropy bound in as associated data, so data that was
// changed, or protected with other entropy or by another user, is refused.
using System;
using System.IO;
using System.Security.Cryptography;

namespace QuasaVik.Online
{
    /// <summary>Per-user protection with a key in the user's profile; null when it cannot.</summary>
    public static class UserDataProtection
    {
        private const int NonceBytes = 12;
        private const int TagBytes = 16;

        /// <summary>The user's key file, or null where there is no profile folder.</summary>
        private static string KeyPath
        {
            get
            {
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "DataProtection", "user.key");
            }
        }

        public static bool IsSupported => KeyPath != null;

        /// <summary>nonce | tag | ciphertext.</summary>
        public static byte[] Protect(byte[] plain, byte[] entropy)
        {
            try
            {
                var output = new byte[NonceBytes + TagBytes + plain.Length];
                var nonce = output.AsSpan(0, NonceBytes);
                RandomNumberGenerator.Fill(nonce);
                using var aes = new AesGcm(UserKey(), TagBytes);
                aes.Encrypt(nonce, plain, output.AsSpan(NonceBytes + TagBytes), output.AsSpan(NonceBytes, TagBytes), entropy);
                return output;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static byte[] Unprotect(byte[] cipher, byte[] entropy)
        {
            if (cipher == null || cipher.Length < NonceBytes + TagBytes) return null;
            try
            {
                var plain = new byte[cipher.Length - NonceBytes - TagBytes];
                using var aes = new AesGcm(UserKey(), TagBytes);
                aes.Decrypt(cipher.AsSpan(0, NonceBytes), cipher.AsSpan(NonceBytes + TagBytes), cipher.AsSpan(NonceBytes, TagBytes), plain, entropy);
                return plain;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>The user's 256-bit key, made on first use, readable by the user alone.</summary>
        private static byte[] UserKey()
        {
            var path = KeyPath ?? throw new IOException("No user profile folder.");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                try
                {
                    using var file = new FileStream(path, options);
                    file.Write(RandomNumberGenerator.GetBytes(32));
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another process made it first; its key is the user's key.
                }
            }
            var key = File.ReadAllBytes(path);
            if (key.Length != 32) throw new CryptographicException("The user's key is damaged.");
            return key;
        }
    }
}
