// Stands in for the game's online services: the proof-of-work gate in front of account creation and
// repeated failed logins. A challenge is a random prefix and a difficulty; a solution is a decimal
// nonce whose ASCII after the prefix hashes (SHA-256) to that many leading zero bits. Each challenge
// is redeemed once, before it expires.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Wire;

namespace QuasaVik.Backend.Online;

public sealed class PowGate
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
    readonly ConcurrentDictionary<string, PowChallenge> m_Open = new(StringComparer.Ordinal);

    /// <summary>--pow-difficulty (leading zero bits), 14 by default.</summary>
    public PowGate(IConfiguration configuration)
    {
        Difficulty = int.TryParse(configuration["pow-difficulty"], out var bits) ? Math.Clamp(bits, 0, 32) : 14;
    }

    public int Difficulty { get; }

    public PowChallenge Issue()
    {
        var challenge = new PowChallenge
        {
            ChallengeId = Guid.NewGuid().ToString("D"),
            Prefix = Base64Codec.EncodeUrl(RandomNumberGenerator.GetBytes(16)) + ":",
            Difficulty = Difficulty,
            ExpiresAt = DateTime.UtcNow + Lifetime,
        };
        foreach (var stale in m_Open.Where(p => p.Value.ExpiresAt < DateTime.UtcNow).ToList())
        {
            m_Open.TryRemove(stale.Key, out _);
        }
        m_Open[challenge.ChallengeId] = challenge;
        return challenge;
    }

    /// <summary>True once for a live challenge whose nonce meets its difficulty.</summary>
    public bool TryRedeem(PowSolution? solution)
    {
        if (solution?.ChallengeId is null || solution.Nonce is not { Length: > 0 and <= 20 } nonce
            || !nonce.All(char.IsAsciiDigit) || !m_Open.TryRemove(solution.ChallengeId, out var challenge)
            || challenge.ExpiresAt < DateTime.UtcNow)
        {
            return false;
        }
        return LeadingZeroBits(SHA256.HashData(Encoding.ASCII.GetBytes(challenge.Prefix + nonce))) >= challenge.Difficulty;
    }

    static int LeadingZeroBits(byte[] hash)
    {
        var count = 0;
        foreach (var b in hash)
        {
            if (b != 0)
            {
                return count + System.Numerics.BitOperations.LeadingZeroCount((uint)b) - 24;
            }
            count += 8;
        }
        return count;
    }
}
