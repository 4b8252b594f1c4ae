using System.Security.Cryptography;
using QuasaVik.Contracts.Releases;
using QuasaVik.Contracts.Wire;
using QuasaVik.Releases.Formats;
using QuasaVik.Releases.Signing;

namespace QuasaVik.Releases.Verification;

/// <summary>
/// A signed release pointer as it travels: the canonical pointer bytes and their detached
/// signature, base64 on the wire.
/// </summary>
public sealed record SignedPointer(byte[] Pointer, byte[] Signature, string KeyId)
{
    /// <summary>
    /// Decodes the wire answer; a missing key id or a pointer or signature that is not standard
    /// base64 within the given length limits surfaces as a format error rather than a status.
    /// </summary>
    public static SignedPointer FromResponse(ReleasePointerResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (string.IsNullOrEmpty(response.KeyId)
            || !Base64Codec.TryDecodeStandard(response.Pointer, 5464, out var pointer)
            || !Base64Codec.TryDecodeStandard(response.Signature, 128, out var signature))
        {
            throw new ReleaseFormatException("The release pointer answer is malformed.", null);
        }

        return new SignedPointer(pointer, signature, response.KeyId);
    }

    public ReleasePointerResponse ToResponse() => new()
    {
        Pointer = Base64Codec.EncodeStandard(Pointer),
        Signature = Base64Codec.EncodeStandard(Signature),
        KeyId = KeyId
    };
}

/// <summary>
/// The outcome of <see cref="PointerVerifier"/>: a status and, once the signature held, the
/// decoded pointer.
/// </summary>
public sealed record PointerCheck(PointerStatus Status, ChannelPointer? Pointer)
{
    public bool IsValid => Status == PointerStatus.Valid;
}

public static class PointerVerifier
{
    /// <summary>
    /// Verifies a signed pointer: its shape, the key and the signature, then the decoded
    /// pointer's key, product, channel, sequence and expiry. <paramref name="lastAcceptedSequence"/> is the
    /// channel's persisted high-water mark; leave it <see langword="null"/> for a first look.
    /// </summary>
    public static PointerCheck Verify(
        SignedPointer signed, ReleaseKeyRing keys, string product, string channel,
        long? lastAcceptedSequence, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(signed);
        ArgumentNullException.ThrowIfNull(keys);

        // Shape checks come first so an empty, oversized or null field is reported as Malformed
        // before any key lookup or signature work.
        if (signed.Pointer is not { Length: > 0 } || signed.Pointer.Length > 4096
            || signed.Signature is null || !ReleaseRules.IsKeyId(signed.KeyId))
        {
            return new PointerCheck(PointerStatus.Malformed, null);
        }

        if (!keys.Contains(signed.KeyId))
        {
            return new PointerCheck(PointerStatus.UnknownKey, null);
        }

        // The signature is checked over the raw bytes before they are parsed, so unsigned content
        // never reaches the JSON reader.
        if (!keys.Verify(signed.KeyId, signed.Pointer, signed.Signature))
        {
            return new PointerCheck(PointerStatus.BadSignature, null);
        }

        ChannelPointer pointer;
        try
        {
            pointer = ReleaseJson.ReadPointer(signed.Pointer);
        }
        catch (ReleaseFormatException)
        {
            return new PointerCheck(PointerStatus.Invalid, null);
        }

        // The key id inside the signed bytes must match the outer one; the outer id is unsigned
        // and could otherwise be swapped for another trusted key.
        if (!string.Equals(pointer.KeyId, signed.KeyId, StringComparison.Ordinal))
        {
            // From here on the pointer is returned alongside the failure status, since its
            // signature already held.
            return new PointerCheck(PointerStatus.KeyMismatch, pointer);
        }

        if (!string.Equals(pointer.Product, product, StringComparison.Ordinal))
        {
            return new PointerCheck(PointerStatus.WrongProduct, pointer);
        }

        if (!string.Equals(pointer.Channel, channel, StringComparison.Ordinal))
        {
            return new PointerCheck(PointerStatus.WrongChannel, pointer);
        }

        // Equal sequences pass, so a repeated fetch of the accepted pointer is not a rollback;
        // with last = 7, sequence 7 is accepted and 6 is rejected.
        if (lastAcceptedSequence is { } last && pointer.Sequence < last)
        {
            return new PointerCheck(PointerStatus.Rollback, pointer);
        }

        // Expiry is tested last and is exclusive: a pointer whose ExpiresAt equals now is Expired.
        return new PointerCheck(now < pointer.ExpiresAt ? PointerStatus.Valid : PointerStatus.Expired, pointer);
    }
}

public sealed class ManifestVerificationException(ManifestProblem problem, string message) : Exception(message)
{
    public ManifestProblem Problem { get; } = problem;
}

public static class ManifestVerifier
{
    /// <summary>
    /// Checks downloaded manifest bytes against a verified pointer before they are parsed: the
    /// SHA-256, then the format, then the product and version the pointer promised.
    /// </summary>
    public static ReleaseManifest Verify(ReadOnlySpan<byte> bytes, ChannelPointer pointer)
    {
        ArgumentNullException.ThrowIfNull(pointer);

        // The hash is compared before parsing so bytes the pointer did not commit to never reach
        // the JSON reader; the comparison is ordinal, so the hex case must match exactly.
        if (!string.Equals(ReleaseRules.Sha256Hex(bytes), pointer.ManifestSha256, StringComparison.Ordinal))
        {
            throw new ManifestVerificationException(
                ManifestProblem.HashMismatch, "The manifest's SHA-256 is not the pointer's manifestSha256.");
        }

        ReleaseManifest manifest;
        try
        {
            manifest = ReleaseJson.ReadManifest(bytes);
        }
        catch (ReleaseFormatException exception)
        {
            throw new ManifestVerificationException(
                ManifestProblem.Invalid, "The manifest breaks the format: " + exception.Message);
        }

        // A manifest with the right hash could still be read under another pointer's product or
        // version; this ties it to the one it was fetched for.
        if (manifest.Product != pointer.Product || manifest.Version != pointer.Version)
        {
            throw new ManifestVerificationException(
                ManifestProblem.Mismatch, "The manifest names another product or version than its pointer.");
        }

        return manifest;
    }
}
