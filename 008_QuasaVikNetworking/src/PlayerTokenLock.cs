using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QuasaVik.Core;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Cross-process exclusivity for a saved player token: an OS file lock in a game-owned
    /// directory, held for the life of the process.
    ///
    /// Without it, two instances share one token and both mint a session for it. A second
    /// instance is instead handed an ephemeral token.
    ///
    /// FileShare.None is exclusive WITHOUT FileShare.Delete.
    /// </summary>
    public static class PlayerTokenLock
    {
        private const string LogCategory = "Net";
        private const string FolderName = "token-locks";

        private static readonly Dictionary<string, FileStream> s_Held
            = new Dictionary<string, FileStream>(StringComparer.Ordinal);

        /// <summary>
        /// True when this process holds the token's lock (or needs none). False only when the
        /// file is occupied by another process; the caller then moves to an ephemeral token.
        /// Locking failures other than sharing (no permission, disk gone) return true: an
        /// environment that cannot lock must not strip tokens from players who could still play.
        /// </summary>
        public static bool TryClaim(string directory, string token)
        {
            // Nothing to lock counts as claimed, so missing inputs never force an ephemeral token.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(token)) return true;
            string path = Path.Combine(directory, FolderName, FileNameFor(token));
            lock (s_Held)
            {
                // A lock this process already holds is reported as claimed, so repeated calls are
                // idempotent.
                if (s_Held.ContainsKey(path)) return true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The stream stays open in s_Held for the process lifetime; FileShare.None
                    // makes another process's open fail with an IOException.
                    var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None, 1, FileOptions.DeleteOnClose);
                    s_Held[path] = stream;
                    return true;
                }
                catch (UnauthorizedAccessException e)
                {
                    GqLog.Warn(LogCategory, $"Could not create the token lock ({e.Message}); assuming the token is free.");
                    return true;
                }
                catch (DirectoryNotFoundException e)
                {
                    GqLog.Warn(LogCategory, $"Could not create the token lock ({e.Message}); assuming the token is free.");
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        /// <summary>Close every lock this process holds (process exit / quit).</summary>
        public static void ReleaseAll()
        {
            lock (s_Held)
            {
                // Disposing each stream releases the OS lock and deletes its file.
                foreach (FileStream stream in s_Held.Values) stream.Dispose();
                s_Held.Clear();
            }
        }

        /// <summary>
        /// A fixed 16-hex file name, never the token text: tokens are credentials and must leave
        /// no readable trace in the game directory. FNV-1a: stable across Unity versions and
        /// platforms, which string.GetHashCode is not.
        /// </summary>
        public static string FileNameFor(string token)
        {
            // 64-bit FNV-1a offset basis and prime over UTF-16 code units; the result is always 16
            // lowercase hex digits.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < token.Length; i++)
            {
                hash ^= token[i];
                hash *= 1099511628211UL;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture) + ".lock";
        }
    }

    /// <summary>
    /// Where the connecting client gets its session token, with the cross-process lock applied:
    /// a clone or second window launched with the same id receives an ephemeral token rather
    /// than the saved one.
    ///
    /// Kept separate so the one rule that spends randomness and store writes is testable
    /// without constructing a Netcode NetworkManager.
    /// </summary>
    public sealed class PlayerTokenResolver
    {
        public const string PrefsKey = "gq.playerToken";

        private readonly Func<string, string> m_Load;
        private readonly Action<string, string> m_Save;
        private readonly Func<string, bool> m_TryClaim;
        private readonly Func<string> m_NewToken;

        /// <param name="load">Game-owned per-account storage ("" when absent).</param>
        /// <param name="save">Store a token by its game-owned per-account key.</param>
        /// <param name="tryClaim">Cross-process token lock; null claims
        /// unconditionally (tests).</param>
        /// <param name="newToken">Token source for minting and ephemerals; defaults to
        /// <see cref="ConnectionPayload"/>.NewToken.</param>
        public PlayerTokenResolver(Func<string, string> load, Action<string, string> save,
                                   Func<string, bool> tryClaim, Func<string> newToken = null)
        {
            m_Load = load ?? throw new ArgumentNullException(nameof(load));
            m_Save = save ?? throw new ArgumentNullException(nameof(save));
            m_TryClaim = tryClaim;
            m_NewToken = newToken ?? ConnectionPayload.NewToken;
        }

        /// <summary>
        /// A deterministic local name is also a saved backup identity, but it is not password authentication.
        /// Namespace its token slot before any read or save; anonymous/default launches retain <see cref="PrefsKey"/>.
        /// </summary>
        public static string PrefsKeyFor(string commandLineName)
        {
            string normalized = PlayerNameRules.Sanitize(commandLineName);
            // Example: "  Bob " maps to "gq.playerToken.bob"; a name that sanitizes to empty uses
            // the shared key.
            return normalized.Length == 0 ? PrefsKey : PrefsKey + "." + normalized.ToLowerInvariant();
        }

        /// <summary>
        /// The session token for this launch (labelled source for diagnostics):
        /// <list type="bullet">
        /// <item>a --token= launch uses it verbatim;</item>
        /// <item>a bot launch gets a fresh token;</item>
        /// <item>otherwise the saved token, minted and saved on first use;</item>
        /// <item>if another process already holds the saved token, an ephemeral one.</item>
        /// </list>
        /// </summary>
        public string Resolve(LaunchArguments args, out PlayerTokenSource source)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            // An explicit token wins even if invalid, and it is neither saved nor locked.
            if (args.Token != null)
            {
                source = PlayerTokenSource.LaunchArgument;
                return args.Token;
            }
            if (args.IsBot)
            {
                source = PlayerTokenSource.Bot;
                return m_NewToken();
            }

            string prefsKey = PrefsKeyFor(args.PlayerName);
            string token = m_Load(prefsKey);
            // A missing or invalid stored token is replaced and saved before claiming, so the lock
            // always covers the persisted value.
            if (!ConnectionApprovalHandler.IsValidToken(token))
            {
                token = m_NewToken();
                m_Save(prefsKey, token);
            }
            if (m_TryClaim == null || m_TryClaim(token))
            {
                source = PlayerTokenSource.Saved;
                return token;
            }

            // Deliberately not persisted: the owner of the saved token is playing under it.
            source = PlayerTokenSource.ProcessFallback;
            return m_NewToken();
        }
    }
}
