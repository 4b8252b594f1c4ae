using QuasaVik.Contracts.Fleet;

namespace QuasaVik.Networking.Allocated
{
    /// <summary>
    /// The result of an allocated manifest fetch: its status and, only on success,
    /// the manifest.
    /// </summary>
    public sealed class ManifestFetch
    {
        public ManifestFetch(ManifestFetchStatus status, MatchManifest manifest = null)
        {
            Status = status;
            // The manifest is kept only for Ok, so a non-Ok result never carries a manifest even
            // if one was passed.
            Manifest = status == ManifestFetchStatus.Ok ? manifest : null;
        }

        public ManifestFetchStatus Status { get; }
        public MatchManifest Manifest { get; }
    }
}
