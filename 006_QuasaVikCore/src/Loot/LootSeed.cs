namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// Derives the per-placement loot seed from the match seed and the chest's index, so a placement's
    /// contents are a pure function of (session seed, index, generation).
    /// Pure — no Unity types, no wall clock.
    ///
    /// The mixing is a SplitMix64 finalizer, so ADJACENT chest indices yield unrelated seeds; a raw
    /// multiply-xor would correlate neighbouring chests. One deliberately shared algorithm with
    /// <c>WorldGen</c>: two independently written finalizers drifting by one bit would
    /// desync the host, every client and replay — forever, with no error raised.
    /// </summary>
    public static class LootSeed
    {
        /// <summary>The salt for a placement's CONTENTS.</summary>
        public const int SaltContents = 1;

        /// <summary>The salt for a placement's TIER. A distinct salt per concern keeps the two streams
        /// uncorrelated.</summary>
        public const int SaltTier = 2;

        /// <summary>The salt for a placement's position jitter.</summary>
        public const int SaltPlacement = 3;

        /// <param name="matchSeed">The session seed — run inputs.</param>
        /// <param name="index">The placement's index into the generated chest arrays.</param>
        /// <param name="generation">LootBootstrap's respawn generation; 0 on a fresh world.</param>
        /// <param name="salt">Selects which of a placement's independent random concerns this derives —
        /// content, tier — so the two streams stay uncorrelated. Folded in BEFORE the avalanche, so
        /// distinct salts yield UNRELATED seeds; combining salts after the mix would correlate them.
        /// </param>
        /// <remarks>
        /// The result is non-negative, so it is a legal seed for
        /// <c>WorldGenConfig.seed</c> and <c>System.Random</c> alike.
        /// </remarks>
        public static int Derive(int matchSeed, int index, int generation, int salt = SaltContents)
        {
            // Each input is folded in with its own Mix, so order matters: swapping index and
            // generation gives a different seed.
            ulong hash = Mix((uint)matchSeed);
            hash = Mix(hash ^ (uint)index);
            hash = Mix(hash ^ (uint)generation);
            // The salt goes in before the final avalanche, so distinct salts yield unrelated seeds.
            hash = Mix(hash ^ (uint)salt);
            // Folds the high half into the low half before masking the sign bit, so all 64 mixed
            // bits influence the 31-bit result.
            ulong folded = hash ^ (hash >> 32);
            // Masking to 31 bits keeps the seed non-negative.
            return (int)(folded & 0x7FFFFFFFUL);
        }

        /// <summary>SplitMix64's finalizer: the bijective avalanche step of the algorithm.</summary>
        private static ulong Mix(ulong x)
        {
            // Golden-ratio increment first, so input 0 does not map to 0.
            x += 0x9E3779B97F4A7C15UL;
            // These shift/multiply constants are the SplitMix64 finalizer; changing any of them
            // changes every derived seed and breaks saved or replayed worlds.
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133761EBUL;
            return x ^ (x >> 31);
        }
    }
}
