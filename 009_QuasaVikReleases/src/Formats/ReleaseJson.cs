using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuasaVik.Contracts.Wire;

namespace QuasaVik.Releases.Formats;

/// <summary>
/// The JSON forms of the pointer and the manifest: camelCase, compact UTF-8, no null fields,
/// timestamps as ISO-8601 UTC ending in Z. The readers check the formats' rules and throw
/// <see cref="ReleaseFormatException"/> for anything else.
/// </summary>
public static class ReleaseJson
{
    private const int MaxPointerBytes = 4096;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new UtcDateTimeConverter() }
    };

    public static byte[] WritePointer(ChannelPointer pointer)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(pointer, Options);
        // A pointer the verifiers would refuse is never handed out to be signed.
        return bytes.Length <= MaxPointerBytes
            ? bytes
            : throw new ReleaseFormatException("The pointer is over " + MaxPointerBytes + " bytes.", null);
    }

    public static ChannelPointer ReadPointer(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaxPointerBytes)
        {
            throw new ReleaseFormatException("The pointer is over " + MaxPointerBytes + " bytes.", null);
        }
        // A JSON null for a string or a list arrives as null despite the annotations, so each
        // check below also refuses null.
        ChannelPointer pointer = Read<ChannelPointer>(bytes);
        Require(pointer.Schema == 1, "schema is not 1");
        Require(pointer.Product is { Length: > 0 } && pointer.Channel is { Length: > 0 } && pointer.Version is { Length: > 0 }, "product, channel or version is empty");
        Require(pointer.Sequence >= 0, "sequence is negative");
        Require(ReleaseRules.IsSha256Hex(pointer.ManifestSha256), "manifestSha256 is not a lowercase SHA-256");
        Require(pointer.ManifestUrls is { Count: > 0 } && pointer.ManifestUrls.TrueForAll(u => !string.IsNullOrEmpty(u)), "manifestUrls is empty");
        Require(ReleaseRules.IsKeyId(pointer.KeyId), "keyId is not a key id");
        return pointer;
    }

    public static byte[] WriteManifest(ReleaseManifest manifest) => JsonSerializer.SerializeToUtf8Bytes(manifest, Options);

    public static ReleaseManifest ReadManifest(ReadOnlySpan<byte> bytes)
    {
        ReleaseManifest manifest = Read<ReleaseManifest>(bytes);
        Require(manifest.Schema == 1, "schema is not 1");
        Require(manifest.Product is { Length: > 0 } && manifest.Version is { Length: > 0 }, "product or version is empty");
        Require(manifest.ChunkSize > 0, "chunkSize is not positive");
        Require(manifest.Compression == "zstd", "compression is not zstd");
        Require(manifest.ObjectBaseUrls is { Count: > 0 } && manifest.ObjectBaseUrls.TrueForAll(u => !string.IsNullOrEmpty(u)), "objectBaseUrls is empty");
        Require(manifest.Launch is { Exe.Length: > 0, Args: not null }, "launch is incomplete");
        Require(manifest.Files is not null, "files is missing");
        foreach (ReleaseFile file in manifest.Files!)
        {
            Require(file is { Path.Length: > 0, Size: >= 0, Chunks: not null } && ReleaseRules.IsSha256Hex(file.Sha256), "a file entry is incomplete");
            // The chunks cut the file at fixed offsets, so their count follows from the size.
            Require(file.Chunks.Count == (file.Size + manifest.ChunkSize - 1) / manifest.ChunkSize
                && file.Chunks.TrueForAll(ReleaseRules.IsSha256Hex), "a file's chunks do not fit its size");
        }
        return manifest;
    }

    private static T Read<T>(ReadOnlySpan<byte> bytes) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, Options)
                ?? throw new ReleaseFormatException(typeof(T).Name + " is null.", null);
        }
        catch (JsonException exception)
        {
            throw new ReleaseFormatException(typeof(T).Name + " is not valid JSON for its format: " + exception.Message, exception);
        }
    }

    private static void Require(bool condition, string problem)
    {
        if (!condition)
        {
            throw new ReleaseFormatException("The format is broken: " + problem + ".", null);
        }
    }

    /// <summary>Writes <see cref="JsonConventions.DateTimeFormat"/> (values are UTC already) and reads only it, as UTC.</summary>
    private sealed class UtcDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateTime.TryParseExact(reader.GetString(), JsonConventions.DateTimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value)
                ? value
                : throw new JsonException("A timestamp is not ISO-8601 UTC ending in Z.");

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(JsonConventions.DateTimeFormat, CultureInfo.InvariantCulture));
    }
}
