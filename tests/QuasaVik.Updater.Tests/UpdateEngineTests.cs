/*
 * Runs UpdateEngine against a release packed in the constructor, with every HTTP request answered
 * by StoreHandler. A test builds a signed pointer with Pointer, optionally changing fields before
 * signing, and registers it with Serve under the engine's pointer URL. It then calls Update, which
 * declares build "b1" as installed and the current Game.exe as the fallback. A good update lands
 * in a new folder under install and records the channel sequence. Refusals go through
 * AssertRefused, which expects the exception and checks that only the current folder remains.
 */
using System.Net;
using System.Security.Cryptography;
using QuasaVik.Contracts.Releases;
using QuasaVik.Releases.Formats;
using QuasaVik.Releases.Packing;
using QuasaVik.Releases.Signing;

namespace QuasaVik.Updater.Tests;

/// <summary>A packed release served to UpdateEngine through a local handler, installed beside a current install.</summary>
public sealed class UpdateEngineTests : IDisposable
{
    /// <summary>
    /// Both the pack's manifest URLs and StoreHandler's lookup use this prefix; the rest of a URL
    /// after it is a path inside Store.
    /// </summary>
    const string FilesUrl = UpdateOptions.ApiOrigin + "/v1/releases/files/";
    readonly string m_Root = Directory.CreateTempSubdirectory("qv-updater-").FullName;
    /// <summary>
    /// Response bodies keyed by full URL, checked before the store. It holds the served pointer and
    /// any hand-built manifest.
    /// </summary>
    readonly Dictionary<string, byte[]> m_Extra = new(StringComparer.Ordinal);
    /// <summary>
    /// Ten random bytes at chunk size 4 give level.bin three chunks, the second of which one test
    /// overwrites.
    /// </summary>
    readonly byte[] m_Data = RandomNumberGenerator.GetBytes(10);
    readonly PackResult m_Pack;

    public UpdateEngineTests()
    {
        Directory.CreateDirectory(Path.Combine(m_Root, "build", "data"));
        File.WriteAllText(Path.Combine(m_Root, "build", "Game.exe"), "new exe");
        File.WriteAllBytes(Path.Combine(m_Root, "build", "data", "level.bin"), m_Data);
        Directory.CreateDirectory(Path.Combine(m_Root, "install", "current"));
        // The current install's exe holds "old exe", so the tests can tell whether it was touched.
        File.WriteAllText(Fallback, "old exe");
        m_Pack = ReleasePacker.Pack(new PackRequest(Path.Combine(m_Root, "build"), Store, ReleaseProducts.Client, "1.2.0",
            "Game.exe", ["-online"], [FilesUrl], ChunkSize: 4));
    }

    string Store => Path.Combine(m_Root, "store");
    string Install => Path.Combine(m_Root, "install");
    string Fallback => Path.Combine(Install, "current", "Game.exe");

    public void Dispose() => Directory.Delete(m_Root, true);

    [Fact]
    public async Task UpdateInstallsTheVerifiedReleaseInANewFolderAndRaisesTheSequence()
    {
        // The pointer has sequence 7, and no sequence file exists yet.
        Serve(Pointer());
        var launch = await Update();

        Assert.True(launch.Updated);
        Assert.Equal(["-online"], launch.Arguments);
        var folder = Path.GetDirectoryName(launch.Executable)!;
        // The new exe's folder must be a direct child of Install, separate from current.
        Assert.Equal(Install, Path.GetDirectoryName(folder));
        Assert.Equal("new exe", File.ReadAllText(launch.Executable));
        Assert.Equal(m_Data, File.ReadAllBytes(Path.Combine(folder, "data", "level.bin")));
        Assert.Equal("old exe", File.ReadAllText(Fallback));
        // The sequence file, named after product and channel, must now hold the pointer's 7.
        Assert.Equal("7", File.ReadAllText(Path.Combine(Install, "client-stable.sequence")));
    }

    [Fact]
    public async Task ThePointerOfTheInstalledBuildLaunchesTheFallback()
    {
        // The pointer names build "b1", the id passed in UpdateOptions as installed. The fallback
        // launches, and no folder is added beside current.
        Serve(Pointer(p => p.BuildId = "b1"));
        var launch = await Update();

        Assert.False(launch.Updated);
        Assert.Equal(Fallback, launch.Executable);
        Assert.Single(Directory.GetDirectories(Install));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("channel")]
    [InlineData("rollback")]
    [InlineData("expired")]
    public async Task APointerThatDoesNotVerifyIsRefused(string fault)
    {
        var pointer = Pointer(p =>
        {
            if (fault == "channel") p.Channel = ReleaseChannels.Beta;
            if (fault == "expired") p.ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
        });
        // A signature of all zero bytes at the right size replaces the real one after signing.
        if (fault == "signature") pointer.Signature = Convert.ToBase64String(new byte[ReleaseSignature.Size]);
        // A stored sequence of 8 is above the pointer's 7.
        if (fault == "rollback") File.WriteAllText(Path.Combine(Install, "client-stable.sequence"), "8");
        Serve(pointer);

        await AssertRefused<InvalidDataException>();
    }

    [Theory]
    [InlineData("../Game.exe")]
    [InlineData("data//level.bin")]
    [InlineData("data\\level.bin")]
    public async Task AManifestWithAnUnsafePathIsRefused(string path)
    {
        // Changes the packed manifest in place. xUnit builds a new instance for each test, so
        // other tests still see the original path.
        m_Pack.Manifest.Files[0].Path = path;
        var bytes = ReleaseJson.WriteManifest(m_Pack.Manifest);
        var sha = ReleaseRules.Sha256Hex(bytes);
        // The rewritten manifest is served under its own hash path, and the pointer is signed over
        // that hash and URL. Only the path rules are left to refuse it.
        m_Extra[FilesUrl + ReleaseRules.ManifestPath(sha)] = bytes;
        Serve(Pointer(p => p.ManifestSha256 = sha, FilesUrl + ReleaseRules.ManifestPath(sha)));

        await AssertRefused<InvalidDataException>();
    }

    [Fact]
    public async Task AChunkThatDoesNotMatchItsHashIsRefusedAndNothingIsInstalled()
    {
        // Overwrites the second chunk of level.bin with a well-formed object of four zero bytes,
        // so it decompresses but its hash no longer matches.
        var sha = m_Pack.Manifest.Files[1].Chunks[1];
        File.WriteAllBytes(Path.Combine(Store, ReleaseRules.ObjectPath(sha)), ReleaseObjects.Compress(new byte[4], 3));
        Serve(Pointer());

        await AssertRefused<InvalidDataException>();
    }

    [Theory]
    [InlineData("sleep", 1, "Killed")]
    [InlineData("other", 1, "Exited")]
    [InlineData("sleep", -60, "Exited")]
    public async Task OnlyTheLauncherThatStartedBeforeTheUpdaterIsWaitedForAndEnded(string name, int updaterStartedSeconds, string expected)
    {
        // The sleep process plays the launcher. It is killed only when the name matches and it
        // started before the given updater start time. Otherwise the result is Exited and the
        // process keeps running until the test kills it.
        using var launcher = System.Diagnostics.Process.Start("sleep", "30");
        var exit = await UpdateEngine.WaitForParentAsync(launcher.Id, name, DateTime.Now.AddSeconds(updaterStartedSeconds), TimeSpan.FromMilliseconds(300), CancellationToken.None);

        Assert.Equal(expected, exit.ToString());
        // HasExited must be true only in the Killed case.
        Assert.Equal(exit == ParentExit.Killed, launcher.HasExited);
        if (!launcher.HasExited) launcher.Kill();
    }

    async Task AssertRefused<T>() where T : Exception
    {
        await Assert.ThrowsAsync<T>(Update);
        // Only current may remain under Install, so a refused update leaves no partial folder.
        Assert.Equal([Path.Combine(Install, "current")], Directory.GetDirectories(Install));
    }

    async Task<LaunchResult> Update()
    {
        // Every request from the engine goes to StoreHandler, so no network is used.
        using var http = new HttpClient(new StoreHandler(this));
        return await new UpdateEngine(http).UpdateAsync(new UpdateOptions("b1", Fallback, 1), new Progress<UpdateProgress>(), CancellationToken.None);
    }

    ReleasePointerResponse Pointer(Action<ChannelPointer>? change = null, string? manifestUrl = null)
    {
        // Every pointer is for build "b2" at sequence 7 and published now, so by default it
        // differs from the installed "b1".
        var pointer = PointerSigner.NewPointer(m_Pack, ReleaseChannels.Stable, 7, [FilesUrl], DateTime.UtcNow, "b2");
        if (manifestUrl is not null) pointer.ManifestUrls = [manifestUrl];
        // The change runs before signing, so changed fields stay covered by a valid signature
        // unless a test replaces it afterwards.
        change?.Invoke(pointer);
        using var key = ReleaseSignature.ImportPrivateKeyPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-signing-key.pem")));
        // Signs with the key file beside the test binaries and the first pinned key id, so that
        // the pointer verifies against ReleaseKeyRing.Pinned.
        return PointerSigner.Sign(pointer, ReleaseKeyRing.Pinned.KeyIds[0], key).ToResponse();
    }

    /// <summary>
    /// The pointer is serialized as JSON with web defaults and stored under the API origin plus the
    /// client stable PointerPath.
    /// </summary>
    void Serve(ReleasePointerResponse pointer) =>
        m_Extra[UpdateOptions.ApiOrigin + UpdateEngine.PointerPath(ReleaseProducts.Client, ReleaseChannels.Stable)] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(pointer, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));

    /// <summary>Answers with the served pointer and extra manifests, else the packer's output, else 404.</summary>
    sealed class StoreHandler(UpdateEngineTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.ToString();
            // Only URLs under FilesUrl map to store files, with the remainder joined to Store.
            var file = url.StartsWith(FilesUrl, StringComparison.Ordinal) ? Path.Combine(test.Store, url[FilesUrl.Length..]) : null;
            // A body in m_Extra wins over a store file with the same URL, and a URL with neither
            // gets 404.
            var body = test.m_Extra.GetValueOrDefault(url) ?? (file is not null && File.Exists(file) ? File.ReadAllBytes(file) : null);
            return Task.FromResult(body is null ? new HttpResponseMessage(HttpStatusCode.NotFound) : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }
}
