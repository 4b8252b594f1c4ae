using System.Security.Cryptography;
using QuasaVik.Contracts.Releases;
using QuasaVik.Releases.Formats;
using QuasaVik.Releases.Signing;
using QuasaVik.Releases.Verification;

namespace QuasaVik.Releases.Packing;

/// <summary>Signs and builds the channel pointer that names a packed release.</summary>
public static class PointerSigner
{
    /// <summary>
    /// Sets the key id on the caller's pointer before serializing, so the id is part of the signed
    /// bytes; the pointer is changed in place.
    /// </summary>
    public static SignedPointer Sign(ChannelPointer pointer, string keyId, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        pointer.KeyId = keyId;

        byte[] bytes = ReleaseJson.WritePointer(pointer);
        return new SignedPointer(bytes, ReleaseSignature.Sign(bytes, privateKey), keyId);
    }

    /// <summary>A pointer naming <paramref name="pack"/> as <paramref name="channel"/>'s <paramref name="sequence"/>.</summary>
    public static ChannelPointer NewPointer(
        PackResult pack, string channel, long sequence,
        IReadOnlyList<string> manifestBaseUrls,
        DateTime publishedAt,
        string? buildId = null,
        int? protocolVersion = null)
    {
        ArgumentNullException.ThrowIfNull(pack);

        // Seconds only, so the signed bytes do not depend on this machine's clock resolution.
        DateTime published = ReleaseRules.TruncateToSeconds(publishedAt);

        // KeyId starts empty and is filled by Sign; a pointer must pass through Sign to carry its
        // key.
        return new ChannelPointer
        {
            Schema = 1,
            Product = pack.Manifest.Product,
            Channel = channel,
            Sequence = sequence,
            Version = pack.Manifest.Version,
            BuildId = buildId,
            ProtocolVersion = protocolVersion,
            ManifestSha256 = pack.ManifestSha256,
            ManifestUrls = [.. manifestBaseUrls.Select(b => b + pack.ManifestPath)],
            PublishedAt = published,
            ExpiresAt = published.AddDays(30),
            KeyId = string.Empty
        };
    }
}
