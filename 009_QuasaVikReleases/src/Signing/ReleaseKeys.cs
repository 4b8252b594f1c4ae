/*
 * Signs and verifies release data with ECDSA P-256 keys, and holds the keyed set of public keys a
 * build accepts for checking those signatures. Signatures are SHA-256 hashed and carried in the
 * fixed 64-byte IEEE P1363 form, so their length can be checked before any cryptography runs. The
 * key ring keeps each key as SubjectPublicKeyInfo DER bytes, keyed by id with ordinal comparison.
 * It imports a fresh ECDsa object from those bytes for each verification or export, then disposes
 * it. Rings come from PEM pairs, from strict JSON text, or once from an embedded resource, and
 * ToJson writes the same shape Parse reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuasaVik.Contracts.Releases;
using QuasaVik.Contracts.Wire;
using QuasaVik.Releases.Formats;

namespace QuasaVik.Releases.Signing;

/// <summary>
/// The verification half of the release trust: ECDSA P-256 over the raw bytes, the
/// IEEE-P1363 signature encoding, 64 bytes (RFC 7515 §3.4).
/// </summary>
public static class ReleaseSignature
{
    /// <summary>
    /// 64 bytes is two 32-byte P-256 field values, r then s, in the P1363 layout.
    /// </summary>
    public const int Size = 64;

    /// <summary>Signs the raw bytes (the sealing tool side; app code only verifies).</summary>
    public static byte[] Sign(ReadOnlySpan<byte> data, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        // Checking the key first means a key of another size throws FormatException instead of
        // producing a signature of a different length.
        CheckCurve(privateKey);
        return privateKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // Any length other than 64 fails here without touching the key, so a truncated or
        // DER-encoded signature is simply a mismatch.
        if (signature.Length != Size)
        {
            return false;
        }

        try
        {
            return publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A key whose curve is not P-256 fails the one signing algorithm; that is a mismatch.
            return false;
        }
    }

    /// <summary>Creates a release signing key: the one private half stays with the sealing tool.</summary>
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Imports the sealing tool's PEM private key; ECPrivateKey and PKCS#8 by the rails.</summary>
    public static ECDsa ImportPrivateKeyPem(string pem)
    {
        ArgumentException.ThrowIfNullOrEmpty(pem);
        // Parameterless Create gives a key object whose curve is replaced by whatever the PEM
        // holds, so the size check after the import is the real gate.
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
            CheckCurve(key);
            // Exporting with private parameters throws when the PEM held only a public key, so a
            // public-key PEM cannot pass as a signing key.
            _ = key.ExportParameters(includePrivateParameters: true);
            return key;
        }
        catch
        {
            // Every failure, including the size check, disposes the half-built key before
            // rethrowing, so callers only ever own a returned key.
            key.Dispose();
            throw;
        }
    }

    public static string PublicKeyPem(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        CheckCurve(key);
        return key.ExportSubjectPublicKeyInfoPem();
    }

    internal static void CheckCurve(ECDsa key)
    {
        // Only the key size is tested, and 256 bits is the P-256 size.
        if (key.KeySize != 256)
        {
            throw new FormatException("Release keys are ECDSA P-256.");
        }
    }
}

/// <summary>
/// The keys a build trusts to sign releases: the PINNED set shipped with the code, its ids and
/// public keys (SubjectPublicKeyInfo). A manifest arriving from anywhere else proves nothing.
/// </summary>
public sealed class ReleaseKeyRing
{
    public const string PinnedResourceName = "QuasaVik.Releases.release-keys.json";

    /// <summary>
    /// Lazy defers reading the embedded resource until Pinned is first used. With its default
    /// thread-safe mode, a failing load rethrows the same exception on every later access.
    /// </summary>
    private static readonly Lazy<ReleaseKeyRing> PinnedRing = new(LoadPinned);

    /// <summary>
    /// Values are SubjectPublicKeyInfo DER bytes, never live key objects, so the ring owns nothing
    /// that needs disposing.
    /// </summary>
    private readonly Dictionary<string, byte[]> keys;

    private ReleaseKeyRing(Dictionary<string, byte[]> keys, string? note)
    {
        this.keys = keys;
        Note = note;
    }

    /// <summary>The keys shipped with this component; never loaded from the wire.</summary>
    public static ReleaseKeyRing Pinned => PinnedRing.Value;

    public static ReleaseKeyRing Empty { get; } = new(new Dictionary<string, byte[]>(StringComparer.Ordinal), null);

    /// <summary>
    /// Builds a new ordinal-sorted copy on each call. ToJson relies on that order for deterministic
    /// output.
    /// </summary>
    public IReadOnlyList<string> KeyIds => keys.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    public bool IsEmpty => keys.Count == 0;

    public string? Note { get; }

    public static ReleaseKeyRing FromPems(IEnumerable<(string KeyId, string PublicKeyPem)> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, pem) in entries)
        {
            // ReleaseRules.IsKeyId decides what an id may be, and a failing id stops the whole
            // ring.
            if (!ReleaseRules.IsKeyId(keyId))
            {
                throw new FormatException("A release key id must be 1-64 characters of [A-Za-z0-9._-].");
            }

            // ImportSpki runs before TryAdd, so a bad PEM is reported even on a repeated id. An
            // empty sequence yields an empty ring.
            if (!keys.TryAdd(keyId, ImportSpki(pem)))
            {
                throw new FormatException("Release key id '" + keyId + "' appears twice.");
            }
        }

        return new ReleaseKeyRing(keys, null);
    }

    /// <summary>Reads a committed key-ring file (the shape the build writes).</summary>
    public static ReleaseKeyRing Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            // Trailing commas and comments are both rejected, so only the plain shape ToJson
            // writes is accepted.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("A release key ring is a JSON object.");
            }

            string? note = null;
            var entries = new List<(string KeyId, string PublicKeyPem)>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                // JsonDocument keeps repeated property names, so the set catches them here. For
                // example, two "keys" arrays fail rather than one silently winning.
                if (!names.Add(property.Name))
                {
                    throw new FormatException("Duplicate property '" + property.Name + "'.");
                }

                switch (property.Name)
                {
                    // A "note" or "keys" of the wrong JSON kind, including null, falls to the
                    // default branch and is rejected as unexpected.
                    case "note" when property.Value.ValueKind == JsonValueKind.String:
                        note = property.Value.GetString();
                        break;
                    case "keys" when property.Value.ValueKind == JsonValueKind.Array:
                        foreach (var entry in property.Value.EnumerateArray())
                        {
                            entries.Add(ParseEntry(entry));
                        }

                        break;
                    default:
                        throw new FormatException("Unexpected property '" + property.Name + "'.");
                }
            }

            // "note" is optional, but "keys" must be present, even as an empty array.
            if (!names.Contains("keys"))
            {
                throw new FormatException("A release key ring needs a 'keys' array.");
            }

            // FromPems validates ids and PEMs, and its FormatExceptions pass through the catch
            // below unchanged. Only its dictionary is kept, paired with the parsed note.
            return new ReleaseKeyRing(FromPems(entries).keys, note);
        }
        catch (JsonException exception)
        {
            // Only JSON syntax errors are wrapped; shape errors already thrown as FormatException
            // keep their own messages.
            throw new FormatException("A release key ring is not valid JSON.", exception);
        }
    }

    public static ReleaseKeyRing LoadFile(string path) => Parse(File.ReadAllText(path));

    /// <summary>The same shape <see cref="Parse"/> reads back: ids sorted, no trailing comma.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            if (Note is not null)
            {
                writer.WriteString("note", Note);
            }

            writer.WriteStartArray("keys");
            foreach (var keyId in KeyIds)
            {
                using var key = ECDsa.Create();
                // The stored DER bytes are re-imported only to be written back out as PEM text.
                key.ImportSubjectPublicKeyInfo(keys[keyId], out _);
                writer.WriteStartObject();
                writer.WriteString("keyId", keyId);
                writer.WriteString("publicKeyPem", key.ExportSubjectPublicKeyInfoPem());
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The trailing newline is added after the writer is disposed, which flushes it, so the
        // stream holds the whole document.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// The null test matters because Dictionary throws on a null key.
    /// </summary>
    public bool Contains(string keyId) => keyId is not null && keys.ContainsKey(keyId);

    public bool Verify(string? keyId, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (keyId is null || !keys.TryGetValue(keyId, out var spki))
        {
            return false;
        }

        using var key = ECDsa.Create();
        // Each call builds and disposes its own key, so the ring shares no key object across
        // concurrent callers.
        key.ImportSubjectPublicKeyInfo(spki, out _);
        return ReleaseSignature.Verify(data, signature, key);
    }

    private static (string KeyId, string PublicKeyPem) ParseEntry(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("A key entry is a JSON object.");
        }

        string? keyId = null;
        string? pem = null;
        foreach (var property in entry.EnumerateObject())
        {
            switch (property.Name)
            {
                // The `is null` guards turn a second "keyId" or "publicKeyPem" into the default
                // error, as does a non-string value.
                case "keyId" when keyId is null && property.Value.ValueKind == JsonValueKind.String:
                    keyId = property.Value.GetString();
                    break;
                case "publicKeyPem" when pem is null && property.Value.ValueKind == JsonValueKind.String:
                    pem = property.Value.GetString();
                    break;
                default:
                    throw new FormatException("Unexpected or repeated key entry property '" + property.Name + "'.");
            }
        }

        return keyId is null || pem is null
            ? throw new FormatException("A key entry needs 'keyId' and 'publicKeyPem'.")
            : (keyId, pem);
    }

    private static byte[] ImportSpki(string pem)
    {
        // ImportFromPem would also accept a private-key PEM, so the text is screened first. It
        // must contain a PUBLIC KEY header, and any "PRIVATE KEY" label anywhere rejects it.
        if (string.IsNullOrWhiteSpace(pem) || !pem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)
            || pem.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            throw new FormatException("A pinned release key is a PUBLIC KEY (SubjectPublicKeyInfo) PEM.");
        }

        using var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
        }
        catch (ArgumentException exception)
        {
            // ImportFromPem reports unreadable or ambiguous PEM text as ArgumentException.
            throw new FormatException("A pinned release key is not a valid PEM.", exception);
        }
        catch (CryptographicException exception)
        {
            // A well-formed PEM that is not an EC key ends up here.
            throw new FormatException("A pinned release key is not an EC public key.", exception);
        }

        ReleaseSignature.CheckCurve(key);
        // Returns DER bytes so the ring stores a plain byte array rather than the disposed key.
        return key.ExportSubjectPublicKeyInfo();
    }

    private static ReleaseKeyRing LoadPinned()
    {
        // The resource name must match the assembly's embedded manifest name exactly. A missing
        // resource is a build fault, not bad input.
        using var stream = typeof(ReleaseKeyRing).Assembly.GetManifestResourceStream(PinnedResourceName)
            ?? throw new InvalidOperationException("The pinned release key ring is missing from the assembly.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }
}
