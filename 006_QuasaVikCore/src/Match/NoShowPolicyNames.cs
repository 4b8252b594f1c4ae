using System;
using System.Collections.Generic;

namespace QuasaVik.Core.Match
{
    /// <summary>
    /// Config/wire vocabulary for a team-mode no-show policy: the token names
    /// and their <see cref="NoShowPolicy"/> values, the single mapping
    /// between both. Names are camelCase like every other MatchSettings
    /// policy vocabulary.
    /// </summary>
    public static class NoShowPolicyNames
    {
        public const string FfaMinimum = "ffaMinimum";

        public const string DropIncompleteTeams = "dropIncompleteTeams";

        public const string PlayShort = "playShort";

        /// <summary>
        /// Kept in enum order because All exposes this array.
        /// </summary>
        private static readonly string[] Names = { FfaMinimum, DropIncompleteTeams, PlayShort };

        /// <summary>Every accepted token, in enum order.</summary>
        public static IReadOnlyList<string> All => Names;

        /// <summary>True and sets <paramref name="policy"/> on a known
        /// token; false otherwise, leaving policy FfaMinimum.</summary>
        public static bool TryParse(string name, out NoShowPolicy policy)
        {
            // Matching is exact and case-sensitive, and null matches no case.
            switch (name)
            {
                case FfaMinimum:
                    policy = NoShowPolicy.FfaMinimum;
                    return true;
                case DropIncompleteTeams:
                    policy = NoShowPolicy.DropIncompleteTeams;
                    return true;
                case PlayShort:
                    policy = NoShowPolicy.PlayShort;
                    return true;
            }

            policy = NoShowPolicy.FfaMinimum;
            return false;
        }

        /// <summary>The stable token for <paramref name="policy"/>.</summary>
        public static string ToName(NoShowPolicy policy)
        {
            switch (policy)
            {
                case NoShowPolicy.FfaMinimum: return FfaMinimum;
                case NoShowPolicy.DropIncompleteTeams: return DropIncompleteTeams;
                case NoShowPolicy.PlayShort: return PlayShort;
            }

            // Values cast from bytes outside the enum are rejected rather than given an empty
            // token.
            throw new ArgumentOutOfRangeException(nameof(policy), (byte)policy, "Undefined no-show policy.");
        }
    }
}
