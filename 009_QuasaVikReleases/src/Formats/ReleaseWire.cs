namespace QuasaVik.Releases.Formats;

/// <summary>
/// The signed statement that a channel's current release is the manifest with this SHA-256.
/// Serialized by <see cref="ReleaseJson.WritePointer"/>; the signature covers those exact bytes.
/// </summary>
public sealed class ChannelPointer
{
    public int Schema { get; set; }
    public string Product { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public string Version { get; set; } = string.Empty;
    public string? BuildId { get; set; }
    public int? ProtocolVersion { get; set; }
    public string ManifestSha256 { get; set; } = string.Empty;
    public List<string> ManifestUrls { get; set; } = [];
    public DateTime PublishedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string KeyId { get; set; } = string.Empty;
}

/// <summary>One packed build: its files as chunk lists, where the chunk objects live and what to start.</summary>
public sealed class ReleaseManifest
{
    public int Schema { get; set; }
    public string Product { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public long ChunkSize { get; set; }
    public string Compression { get; set; } = string.Empty;
    public List<string> ObjectBaseUrls { get; set; } = [];
    public ReleaseLaunch Launch { get; set; } = new();
    public List<ReleaseFile> Files { get; set; } = [];
}

/// <summary>A file of the build: its '/'-separated path, size, SHA-256 and its chunks' SHA-256s in order.</summary>
public sealed class ReleaseFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public List<string> Chunks { get; set; } = [];
}

/// <summary>The program the updater starts once the build is in place, relative to the build folder.</summary>
public sealed class ReleaseLaunch
{
    public string Exe { get; set; } = string.Empty;
    public List<string> Args { get; set; } = [];
}

/// <summary>The update API's answer for a channel: pointer bytes and signature in standard base64, and the key id.</summary>
public sealed class ReleasePointerResponse
{
    public string Pointer { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
}
