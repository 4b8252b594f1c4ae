using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using QuasaVik.Contracts;
using QuasaVik.Networking.Backend;
using QuasaVik.Core;
using GqJson = QuasaVik.Networking.Backend.GqJson;

namespace QuasaVik.Online
{
    /// <summary>
    /// The at-rest shape of the refresh credential. Owned here, not in
    /// <c>QuasaVik.Contracts.Api</c>, because it is a client storage vocabulary
    /// and not part of the backend contract.
    /// </summary>
    public sealed class AuthRecord
    {
        /// <summary>The exact normalised backend origin this credential belongs to.</summary>
        public string Origin { get; set; }

        /// <summary>The long-lived refresh token.</summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// The stable device identifier reported at account creation.
        /// </summary>
        public string DeviceToken { get; set; }

        /// <summary>
        /// Deliberately redacts both tokens. Diagnostics must never expose a
        /// refresh credential.
        /// </summary>
        public override string ToString() => "AuthRecord { Origin = " + Origin + " }";
    }

    /// <summary>
    /// The device-local refresh credential for one backend origin: DPAPI encryption
    /// in a per-user file, deliberately not Unity's PlayerPrefs, guarded by a mutex so
    /// at most one Game process refreshes at a time.
    /// </summary>
    /// <remarks>
    /// The content key, the file name and the entropy all name the SAME full origin,
    /// so a dev or test build can never adopt production's credential, and a record
    /// written for one origin is never handed out for another.
    ///
    /// What is NOT promised: this is device-local convenience, not credential security
    /// against local administration.
    ///
    /// A mutex that cannot be taken makes <see cref="TryAcquire"/> return false rather
    /// than proceeding unguarded: two processes both signalling failure would each
    /// spend one of the rotating tokens and lose the account.
    /// </remarks>
    public sealed class AuthStore : IDisposable
    {
        /// <summary>
        /// High-entropy, application-scoped, stable and never a player identifier.
        /// The NUL terminator cannot appear inside an origin, so these bytes are never
        /// a prefix of another origin's entropy.
        /// </summary>
        public const string EntropyPrefix = "QuasaVik.Game/auth.bin/v1\0";

        /// <summary>The one origin the store never scopes by hash.</summary>
        public const string ProductionOrigin = "https://api.backend.example:443";

        /// <summary>File name for <see cref="ProductionOrigin"/>.</summary>
        public const string ProductionFileName = "auth.bin";

        // Anything beyond this bound was never written by this store.
        public const int MaxFileBytes = 16 * 1024;
        /// <summary>
        /// An oversized refresh or device token in a decrypted record causes the whole file to be
        /// discarded.
        /// </summary>
        public const int MaxTokenChars = 512;

        /// <summary>
        /// Same category as BackendClient.LogCategory, so store and request lines appear together.
        /// </summary>
        private const string LogCategory = "Online";

        /// <summary>
        /// Fixed at construction; nothing afterwards, a failed save included, turns it on or off.
        /// </summary>
        private readonly bool m_Persistent;
        private Mutex m_Mutex;
        private bool m_Held;

        /// <summary>
        /// Full origins this process already holds.
        /// The named mutex is recursive — a second handle in one process gets
        /// WaitOne == true for a mutex already held — so in-process exclusion has
        /// to live here instead of being left to the mutex.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> s_HeldInProcess =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The public path normalises the origin, so two URLs that differ only in a form
        /// normalisation removes share one file and one lock.
        /// </summary>
        public AuthStore(Uri backendUrl)
            : this(BackendSettings.NormalizeOrigin(backendUrl), DefaultDirectory(), Dpapi.IsSupported)
        {
        }

        internal AuthStore(string normalizedOrigin, string directory, bool persistent)
        {
            // An empty origin would give every store the same hash, file and mutex, so it is
            // refused.
            if (string.IsNullOrEmpty(normalizedOrigin))
            {
                throw new ArgumentException("A normalized origin is required.", nameof(normalizedOrigin));
            }

            Origin = normalizedOrigin;
            // With a null directory the path is only the bare file name; the persistence flag
            // below then keeps the file from ever being touched.
            FilePath = Path.Combine(directory ?? string.Empty, FileNameFor(normalizedOrigin));
            // Persistence needs all three: the caller asked for it, DPAPI is available, and there
            // is a directory to write to.
            m_Persistent = persistent && Dpapi.IsSupported && !string.IsNullOrEmpty(directory);
        }

        /// <summary>The normalised origin whose credential this store holds.</summary>
        public string Origin { get; }

        /// <summary>Path of the credential file.</summary>
        public string FilePath { get; }

        /// <summary>False when the store is read/write disabled for this process.</summary>
        public bool IsPersistent => m_Persistent;

        /// <summary>True between a successful <see cref="TryAcquire"/> and <see cref="Dispose"/>.</summary>
        public bool HoldsLock => m_Held;

        /// <summary>
        /// Per-user local application data directory, or null where it is unavailable
        /// (for example a headless environment without a user profile) — in which
        /// case the store degrades to memory-only rather than throwing.
        /// </summary>
        public static string DefaultDirectory()
        {
            // GetFolderPath returns an empty string when the folder is unavailable; that becomes
            // null here and the store works in memory only.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, "QuasaVik");
        }

        /// <summary>
        /// The first eight bytes (sixteen hex characters) of the SHA-256
        /// digest of the normalised origin's UTF-8 bytes — enough to tell
        /// environments apart without writing the origin string itself into a
        /// file path or a mutex name.
        /// </summary>
        public static string OriginHash(string normalizedOrigin)
        {
            // Only 16 hex characters (64 bits) are kept, for example "auth-" + 16 hex + ".bin",
            // which still tells environments apart.
            using var sha = SHA256.Create();
            var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedOrigin ?? string.Empty));
            return Bytes.ToHex(digest).Substring(0, 16);
        }

        /// <summary>
        /// <c>auth-{hash}.bin</c>, except <see cref="ProductionFileName"/> for the
        /// production origin — so a signed-in player's existing file is never
        /// orphaned by a rename.
        /// </summary>
        public static string FileNameFor(string normalizedOrigin)
        {
            // Ordinal comparison means only the exact normalised production string keeps the old
            // unhashed name.
            return string.Equals(normalizedOrigin, ProductionOrigin, StringComparison.Ordinal)
                ? ProductionFileName
                : "auth-" + OriginHash(normalizedOrigin) + ".bin";
        }

        /// <summary>
        /// The exact DPAPI entropy bytes: the ASCII prefix followed by
        /// the normalised origin's UTF-8 bytes, with nothing between them.
        /// </summary>
        public static byte[] EntropyFor(string normalizedOrigin)
        {
            // The prefix ends in NUL, so "a" + origin can never equal the entropy of a longer
            // origin that shares its start.
            return Encoding.UTF8.GetBytes(EntropyPrefix + normalizedOrigin);
        }

        /// <summary>
        /// <c>Local\QuasaVik.AuthStore.{hash}</c>. <c>Local\</c> rather than
        /// <c>Global\</c> so this does not need elevation on any Windows, with the
        /// hash segment keeping production and each dev/test origin independent.
        /// </summary>
        public static string MutexNameFor(string normalizedOrigin)
        {
            // The hash keeps the origin itself out of the kernel object name and keeps each
            // origin's lock separate.
            return "Local\\QuasaVik.AuthStore." + OriginHash(normalizedOrigin);
        }

        /// <summary>
        /// Takes this store's cross-process lock, or returns false when another
        /// process already holds it or the lock cannot be taken at all.
        /// </summary>
        /// <remarks>
        /// A read/write-disabled store ALWAYS succeeds: with nothing on disk there is
        /// nothing to guard.
        ///
        /// WaitOne(0) polls without blocking; the AbandonedMutexException arm keeps
        /// ownership correct after the previous holder died. Treating ANY failure as
        /// acquiring is a trap: two processes that both fail to take the mutex would
        /// each spend one of the rotating tokens.
        ///
        /// Acquisition is idempotent: once HELD this returns true and acquires nothing new.
        /// </remarks>
        public bool TryAcquire()
        {
            // A second call on the same instance must not count the origin twice or open a second
            // handle.
            if (m_Held)
            {
                return true;
            }

            // With nothing on disk there is no file to protect, so the lock is simply marked held
            // and no mutex is created.
            if (!m_Persistent)
            {
                m_Held = true;
                return true;
            }

            // One process-wide set guards in-process exclusion, because a named mutex is recursive
            // within a thread.
            lock (s_HeldInProcess)
            {
                // A second AuthStore for the same origin in this process is refused even though
                // WaitOne on the mutex would succeed.
                if (s_HeldInProcess.Contains(Origin))
                {
                    return false;
                }

                Mutex mutex = null;
                var owned = false;
                try
                {
                    // initiallyOwned false: ownership comes only from WaitOne, so a failed wait
                    // leaves nothing to release.
                    mutex = new Mutex(false, MutexNameFor(Origin));
                    try
                    {
                        // A timeout of 0 polls and returns false at once when another process
                        // holds the mutex.
                        owned = mutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // The previous holder died without releasing. Ownership is
                        // still this caller's, so the lock is held and must be
                        // released exactly once.
                        owned = true;
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException
                    || ex is WaitHandleCannotBeOpenedException)
                {
                    // Cannot create or open the mutex at all.
                    owned = false;
                }

                // The handle is disposed whenever ownership was not gained, so it is not left open
                // after a refused acquire.
                if (!owned)
                {
                    mutex?.Dispose();
                    return false;
                }

                // All three are set together inside the lock, so HoldsLock, the mutex and the set
                // stay consistent for Dispose.
                m_Mutex = mutex;
                m_Held = true;
                s_HeldInProcess.Add(Origin);
                return true;
            }
        }

        /// <summary>
        /// Returns the stored record, or null when there is nothing usable.
        /// Never returns a credential for a foreign origin.
        /// </summary>
        public AuthRecord Load()
        {
            // Reads require the lock, so a process that lost the race never sees a token it could
            // spend.
            if (!m_Persistent || !m_Held || !File.Exists(FilePath))
            {
                return null;
            }

            byte[] plain = null;
            try
            {
                var info = new FileInfo(FilePath);
                // An empty file or one over MaxFileBytes is deleted without being decrypted.
                if (info.Length <= 0 || info.Length > MaxFileBytes)
                {
                    Discard("has an unexpected size");
                    return null;
                }

                // The entropy names this origin, so a file written for another origin fails to
                // decrypt here.
                plain = Dpapi.Unprotect(File.ReadAllBytes(FilePath), EntropyFor(Origin));
                if (plain is null)
                {
                    // Another user, another machine, or a corrupted file: all permanent.
                    Discard("could not be decrypted");
                    return null;
                }

                // The origin is also inside the encrypted content, so a file
                // somehow copied for another origin cannot supply this one's token.
                AuthRecord record;
                // A missing record, a failed parse or an origin mismatch all delete the file, so a
                // foreign credential is never returned.
                if (!GqJson.TryDeserialize(plain, out record) || record is null
                    || !string.Equals(record.Origin, Origin, StringComparison.Ordinal))
                {
                    Discard("belongs to another backend");
                    return null;
                }

                // A missing refresh token makes the record useless; a missing device token is
                // allowed, but an oversized one is not.
                if (string.IsNullOrEmpty(record.RefreshToken)
                    || record.RefreshToken.Length > MaxTokenChars
                    || (record.DeviceToken != null && record.DeviceToken.Length > MaxTokenChars))
                {
                    Discard("is incomplete");
                    return null;
                }

                return record;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An IO or access error only warns and keeps the file, since it may read fine
                // later; format problems above delete it instead.
                GqLog.Warn(LogCategory, "The stored sign-in could not be read (" + ex.GetType().Name + ").");
                return null;
            }
            finally
            {
                // The decrypted plaintext is wiped on every path, including early returns and
                // exceptions.
                Zero(plain);
            }
        }

        /// <summary>
        /// Encrypts and atomically replaces the credential: the ciphertext is
        /// written to <c>{FilePath}.tmp</c> and promoted with
        /// <see cref="File.Replace(string, string, string)"/> when a credential
        /// already exists, else <see cref="File.Move(string, string)"/>.
        /// </summary>
        /// <remarks>
        /// Saving never changes <see cref="IsPersistent"/>. A failed save returns false
        /// while leaving the lock and the in-memory session usable.
        /// </remarks>
        public bool Save(string refreshToken, string deviceToken)
        {
            // An empty refresh token is never written, so Load can never return a record that
            // would only be discarded as incomplete.
            if (string.IsNullOrEmpty(refreshToken))
            {
                return false;
            }

            // The record is always stamped with this store's origin, never one supplied by the
            // caller.
            return SaveRecord(new AuthRecord { Origin = Origin, RefreshToken = refreshToken, DeviceToken = deviceToken });
        }

        internal bool SaveRecord(AuthRecord record)
        {
            // Writes require the lock, the same as reads, so two processes never overwrite each
            // other's rotated token.
            if (!m_Persistent || !m_Held || record is null)
            {
                return false;
            }

            byte[] plain = null;
            // The temporary file sits next to the target so the replace or move stays on one
            // volume.
            var temporaryPath = FilePath + ".tmp";
            try
            {
                plain = GqJson.Serialize(record);

                // A Protect returning null must NOT replace the stored record.
                var ciphertext = Dpapi.Protect(plain, EntropyFor(Origin));
                if (ciphertext is null)
                {
                    GqLog.Warn(LogCategory, "The sign-in could not be protected; it is kept in memory only.");
                    return false;
                }

                // Path.GetDirectoryName is never empty here, because a persistent store always has
                // a directory.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The old credential stays untouched until the new ciphertext is fully written to
                // disk.
                File.WriteAllBytes(temporaryPath, ciphertext);

                if (File.Exists(FilePath))
                {
                    // Replace is used when the target exists because Move fails if the destination
                    // is already there.
                    File.Replace(temporaryPath, FilePath, null);
                }
                else
                {
                    File.Move(temporaryPath, FilePath);
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                        || ex is PlatformNotSupportedException)
            {
                GqLog.Warn(LogCategory, "The sign-in could not be stored (" + ex.GetType().Name + ").");
                // A half-written temporary file is removed so it cannot be promoted later.
                TryDelete(temporaryPath);
                return false;
            }
            finally
            {
                Zero(plain);
            }
        }

        /// <summary>Deletes the credential file, if any. Never throws.</summary>
        public void Clear()
        {
            // Without the lock, Clear does nothing, so a process that lost the race cannot delete
            // another's credential.
            if (m_Persistent && m_Held)
            {
                TryDelete(FilePath);
            }
        }

        /// <summary>
        /// Releases the cross-process lock. Idempotent, and only releases what this
        /// instance acquired, so a store that never acquired disposes as a no-op.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose, or one after a failed acquire, returns here and releases nothing.
            if (!m_Held)
            {
                return;
            }

            // The flag is cleared first, so later Load, Save and Clear calls refuse even if
            // releasing fails.
            m_Held = false;
            lock (s_HeldInProcess)
            {
                // Removed under the same lock that TryAcquire takes, so another store in this
                // process can acquire right after.
                s_HeldInProcess.Remove(Origin);
            }

            if (m_Mutex != null)
            {
                // Best-effort: releasing an unowned mutex throws ApplicationException.
                try
                {
                    // Called from a different thread than the one that acquired, ReleaseMutex
                    // throws ApplicationException, which is caught below.
                    m_Mutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // Already released; disposing below is still correct.
                }

                // Disposed even when the release threw, so the handle is always closed.
                m_Mutex.Dispose();
                m_Mutex = null;
            }
        }

        /// <summary>
        /// Only for failures that cannot fix themselves; the file is deleted so the same bad
        /// content is not read again.
        /// </summary>
        private void Discard(string why)
        {
            GqLog.Warn(LogCategory, "The stored sign-in " + why + "; it was deleted and a new sign-in is needed.");
            TryDelete(FilePath);
        }

        /// <summary>
        /// A missing file is not an error; IO and access failures are logged by exception type
        /// only, never by path.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GqLog.Warn(LogCategory, "A sign-in file could not be deleted (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Overwrites the buffer in place; a null buffer (nothing decrypted or serialised yet) is
        /// allowed.
        /// </summary>
        private static void Zero(byte[] buffer)
        {
            if (buffer != null)
            {
                Array.Clear(buffer, 0, buffer.Length);
            }
        }
    }
}
