// Stands in for the update API of the game's online services: at start it packs a build folder with
// ReleasePacker, signs the channel pointer with the private half of the pinned release key, and
// serves that pointer and the manifest and chunk objects the packer wrote.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Releases;
using QuasaVik.Releases.Formats;
using QuasaVik.Releases.Packing;
using QuasaVik.Releases.Signing;

namespace QuasaVik.Backend.Updates;

/// <summary>The published releases: each channel's signed pointer, and the folder the packer writes to.</summary>
public sealed class ReleaseStore
{
    readonly ConcurrentDictionary<(string Product, string Channel), ReleasePointerResponse> m_Pointers = new();

    /// <summary>--release-store, or a fresh temporary folder removed when the program stops.</summary>
    public ReleaseStore(IConfiguration configuration, IHostApplicationLifetime lifetime)
    {
        Root = configuration["release-store"] ?? Directory.CreateTempSubdirectory("quasavik-releases-").FullName;
        if (configuration["release-store"] is null)
        {
            lifetime.ApplicationStopped.Register(() => Directory.Delete(Root, recursive: true));
        }
    }

    public string Root { get; }

    public void Publish(string product, string channel, ReleasePointerResponse pointer) => m_Pointers[(product, channel)] = pointer;

    public ReleasePointerResponse? Pointer(string product, string channel) => m_Pointers.GetValueOrDefault((product, channel));
}

public static class UpdateApi
{
    /// <summary>Where the packer's output (manifests/ and objects/) is served; the manifests' object base URL.</summary>
    public const string FilesPath = "/v1/releases/files/";

    /// <summary>
    /// Maps the update API. With --release-folder DIR and --release-exe NAME (relative to DIR) it
    /// publishes that folder once the server listens; --release-version, --release-build-id,
    /// --release-channel, --release-sequence (default: the publish time in Unix seconds),
    /// --release-key (the PEM private key) and --release-store (the pack output) are optional.
    /// </summary>
    public static void MapUpdateApi(this WebApplication app)
    {
        app.MapGet("/v1/releases/{product}/{channel}/pointer", (string product, string channel, ReleaseStore store) =>
            store.Pointer(product, channel) is { } pointer ? Results.Json(pointer) : NotFound("No release is published on this channel."));

        app.MapGet(FilesPath + "{**path}", (string path, ReleaseStore store) =>
        {
            var file = Path.Combine(store.Root, path.Replace('/', Path.DirectorySeparatorChar));
            return ReleaseRules.IsSafeRelativePath(path, out _) && File.Exists(file)
                ? Results.File(file, path.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream")
                : NotFound("No such release file.");
        });

        if (app.Configuration["release-folder"] is { } folder)
        {
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                try
                {
                    Publish(app, folder);
                }
                catch (Exception error)
                {
                    app.Logger.LogCritical(error, "The release in {Folder} could not be published.", folder);
                    app.Lifetime.StopApplication();
                }
            });
        }
    }

    static void Publish(WebApplication app, string folder)
    {
        var config = app.Configuration;
        var store = app.Services.GetRequiredService<ReleaseStore>();
        // The listening address, so the URLs in the manifest and the pointer lead back here.
        var baseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + FilesPath;
        var version = config["release-version"] ?? "1.0.0";
        var channel = config["release-channel"] ?? ReleaseChannels.Stable;

        var pack = ReleasePacker.Pack(new PackRequest(folder, store.Root, ReleaseProducts.Client, version,
            config["release-exe"] ?? throw new InvalidOperationException("--release-exe names the program to start, relative to --release-folder."),
            [], [baseUrl]));

        using var key = ReleaseSignature.ImportPrivateKeyPem(File.ReadAllText(config["release-key"] ?? Path.Combine(AppContext.BaseDirectory, "release-signing-key.pem")));
        var published = DateTime.UtcNow;
        var sequence = config["release-sequence"] is { } given ? long.Parse(given) : new DateTimeOffset(published).ToUnixTimeSeconds();
        var pointer = PointerSigner.NewPointer(pack, channel, sequence, [baseUrl], published, config["release-build-id"] ?? version);
        var signed = PointerSigner.Sign(pointer, PinnedKeyId(key), key);
        store.Publish(pointer.Product, channel, signed.ToResponse());
        app.Logger.LogInformation("Published {Product} {Version} (build {BuildId}) on {Channel}, sequence {Sequence}: {Files} files, manifest {Manifest}, store {Store}.",
            pointer.Product, version, pointer.BuildId, channel, sequence, pack.Manifest.Files.Count, pack.ManifestPath, store.Root);
    }

    /// <summary>The id under which the pinned ring holds this key's public half.</summary>
    static string PinnedKeyId(System.Security.Cryptography.ECDsa key)
    {
        byte[] probe = [1, 2, 3];
        byte[] signature = ReleaseSignature.Sign(probe, key);
        return ReleaseKeyRing.Pinned.KeyIds.FirstOrDefault(id => ReleaseKeyRing.Pinned.Verify(id, probe, signature))
            ?? throw new InvalidOperationException("The release key is not one of the pinned release keys.");
    }

    static IResult NotFound(string message) =>
        Results.Json(new ErrorResponse { Error = new ApiError { Code = ErrorCodes.NotFound, Message = message } }, statusCode: StatusCodes.Status404NotFound);
}
