using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Online
{
    /// <summary>
    /// Client side of the queue proof-of-work: find a decimal nonce whose ASCII appended to the issued prefix hashes to at least
    /// <c>difficulty</c> leading zero bits — ~2^d hashes on average. The on-wire encoding — prefix and decimal nonce as ASCII,
    /// leading bits MSB-first — is the shared protocol; the server only ever recomputes, never trusts.
    /// </summary>
    public static class PowSolver
    {
        /// <summary>The highest difficulty accepted; a challenge beyond it is rejected.</summary>
        public const int MaxDifficulty = 32;

        /// <summary>Solve on the thread pool and return the proof.</summary>
        public static Task<PowSolution> SolveAsync(PowChallenge challenge, CancellationToken cancellationToken)
        {
            if (challenge == null)
            {
                throw new ArgumentNullException(nameof(challenge));
            }
            // Passing the token to Task.Run as well means a token cancelled before the task starts
            // never runs the solver.
            return Task.Run(() => Solve(challenge, cancellationToken), cancellationToken);
        }

        /// <summary>SHA-256 over <c>prefix + nonce</c>; scanning nonces from 0 in order, the first hit is canonical.</summary>
        public static PowSolution Solve(PowChallenge challenge, CancellationToken cancellationToken)
        {
            if (challenge == null)
            {
                throw new ArgumentNullException(nameof(challenge));
            }
            int difficulty = challenge.Difficulty;
            // A difficulty of 0 is accepted. Every hash then passes, so nonce 0 is returned.
            if (difficulty < 0 || difficulty > MaxDifficulty)
            {
                throw new ArgumentOutOfRangeException(nameof(challenge), "Unsupported difficulty.");
            }

            byte[] prefix = Encoding.UTF8.GetBytes(challenge.Prefix ?? string.Empty);
            // The prefix plus 20 bytes covers every non-negative int64 nonce in decimal (at most 19 digits).
            byte[] message = new byte[prefix.Length + 20];
            Buffer.BlockCopy(prefix, 0, message, 0, prefix.Length);
            using (SHA256 sha = SHA256.Create())
            {
                // Cancellation is checked every 65536 nonces so a high difficulty can still be stopped.
                for (long nonce = 0; ; nonce++)
                {
                    // The mask is also 0 at nonce 0, so cancellation is checked before the first
                    // hash.
                    if ((nonce & 0xFFFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    int digits = WriteDecimal(nonce, message, prefix.Length);
                    // Only the prefix and the current digits are hashed. Leftover digit bytes from
                    // a longer earlier nonce past that length never enter the digest.
                    byte[] digest = sha.ComputeHash(message, 0, prefix.Length + digits);
                    if (LeadingZeroBits(digest) >= difficulty)
                    {
                        return new PowSolution
                        {
                            ChallengeId = challenge.ChallengeId,
                            Nonce = nonce.ToString(CultureInfo.InvariantCulture)
                        };
                    }
                }
            }
        }

        /// <summary>Leading zero bits of <c>hash</c>, MSB-first per byte.</summary>
        public static int LeadingZeroBits(byte[] hash)
        {
            if (hash == null)
            {
                throw new ArgumentNullException(nameof(hash));
            }
            int count = 0;
            for (int i = 0; i < hash.Length; i++)
            {
                byte b = hash[i];
                if (b == 0)
                {
                    count += 8;
                    continue;
                }
                // b is non-zero here, so this loop always ends within 8 steps. For example, 0x1F
                // counts 3.
                for (int bit = 0x80; (b & bit) == 0; bit >>= 1)
                {
                    count++;
                }
                return count;
            }
            // An all-zero hash counts 8 bits per byte.
            return count;
        }

        // Writes a non-negative value as ASCII decimal at offset and returns the digit count; runs once per nonce, so it does not allocate.
        static int WriteDecimal(long n, byte[] buffer, int offset)
        {
            if (n == 0)
            {
                buffer[offset] = (byte)'0';
                return 1;
            }
            int digits = 0;
            for (long value = n; value > 0; value /= 10)
            {
                digits++;
            }
            // Digits are written from the last position backwards. For example, 407 counts 3
            // digits and puts '7' at offset + 2, then '0', then '4'.
            for (int i = offset + digits - 1; n > 0; n /= 10)
            {
                buffer[i--] = (byte)('0' + (int)(n % 10));
            }
            return digits;
        }
    }
}
