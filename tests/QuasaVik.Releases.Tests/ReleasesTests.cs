/*
 * Packs a small build into a content store and checks the release pieces around it: chunked
 * objects, the manifest, path rules, signed channel pointers and manifest verification.
 * ReleaseFixture writes a 10-byte random file and a three-byte exe into a temporary build folder
 * and packs them with a chunk size of 4. Through IClassFixture, each test class receives one
 * instance that its tests share. PointerTests builds pointers from that pack, signs them with a
 * fresh ECDsa key and verifies them against a ring holding only that key's public half. Each
 * refusal case changes one input and expects its matching status or problem.
 */
using System.Security.Cryptography;
using System.Text;
using QuasaVik.Contracts.Releases;
using QuasaVik.Releases.Formats;
using QuasaVik.Releases.Packing;
using QuasaVik.Releases.Signing;
using QuasaVik.Releases.Verification;

namespace QuasaVik.Releases.Tests;

public sealed class ReleaseFixture : IDisposable
{
    /// <summary>
    /// Everything the fixture writes lives under this temporary root, which Dispose deletes
    /// recursively.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("qv-release-").FullName;
    public string Build => Path.Combine(Root, "build");
    public string Store => Path.Combine(Root, "store");
    public readonly PackResult Pack;
    /// <summary>
    /// Ten random bytes at chunk size 4 split into 4 + 4 + 2, giving big.bin three chunks.
    /// </summary>
    public readonly byte[] Big = RandomNumberGenerator.GetBytes(10);

    public ReleaseFixture()
    {
        Directory.CreateDirectory(Path.Combine(Build, "data"));
        File.WriteAllBytes(Path.Combine(Build, "data", "big.bin"), Big);
        File.WriteAllText(Path.Combine(Build, "Game.exe"), "exe");
        Pack = PackInto(Store);
    }

    /// <summary>
    /// The store is a parameter so that a test can repack the same build, and one base URL is given
    /// for the manifest.
    /// </summary>
    public PackResult PackInto(string store) => ReleasePacker.Pack(new PackRequest(Build, store, ReleaseProducts.Client, "1.2.0",
        "Game.exe", ["-online"], ["http://127.0.0.1:5080/"], ChunkSize: 4));

    public void Dispose() => Directory.Delete(Root, true);
}

public class PackTests(ReleaseFixture release) : IClassFixture<ReleaseFixture>
{
    [Fact]
    public void PackWritesChunkObjectsAndTheManifestAndReusesObjectsOnRepack()
    {
        PackResult pack = release.Pack;
        // Paths use forward slashes, and Game.exe is listed before data/big.bin.
        Assert.Equal(["Game.exe", "data/big.bin"], pack.Manifest.Files.Select(f => f.Path));
        ReleaseFile big = pack.Manifest.Files[1];
        Assert.Equal(3, big.Chunks.Count); // 4 + 4 + 2 bytes
        // Each chunk object is read from its hash path and decompressed with a bound of 4 bytes,
        // the chunk size; joined in order, the chunks must give back the original bytes.
        byte[] rebuilt = big.Chunks.SelectMany(sha => ReleaseObjects.Decompress(
            File.ReadAllBytes(Path.Combine(release.Store, ReleaseRules.ObjectPath(sha))), 4)).ToArray();
        Assert.Equal(release.Big, rebuilt);
        Assert.Equal(ReleaseRules.Sha256Hex(release.Big), big.Sha256);
        Assert.Equal(pack.ManifestBytes, File.ReadAllBytes(Path.Combine(release.Store, pack.ManifestPath)));

        // Repacking the unchanged build writes nothing and reuses four objects, the three chunks
        // of big.bin plus the single chunk of the three-byte Game.exe. The manifest hash also
        // stays the same.
        PackResult again = release.PackInto(release.Store);
        Assert.Equal((0, 4), (again.ObjectsWritten, again.ObjectsReused));
        Assert.Equal(pack.ManifestSha256, again.ManifestSha256);
    }

    [Fact]
    public void DecompressRefusesAnObjectOverTheBound()
    {
        // The second argument of Decompress is the largest size allowed. A bound of 99 is one
        // under the real 100 bytes and must fail, and an object cut short by two bytes must fail
        // even with a bound of 100.
        byte[] obj = ReleaseObjects.Compress(new byte[100], 3);
        Assert.Throws<ReleaseFormatException>(() => ReleaseObjects.Decompress(obj, 99));
        Assert.Throws<ReleaseFormatException>(() => ReleaseObjects.Decompress(obj.AsSpan(0, obj.Length - 2), 100));
    }

    /// <summary>
    /// Refused cases: empty, a parent step, a rooted path, a drive letter, a backslash, a double
    /// slash, a trailing slash, a dot segment, the reserved device name con, and a trailing dot.
    /// </summary>
    [Theory]
    [InlineData("Game.exe", true)]
    [InlineData("data/sub/file.bin", true)]
    [InlineData("", false)]
    [InlineData("../evil", false)]
    [InlineData("data/../../evil", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:/Windows/x", false)]
    [InlineData("data\\x", false)]
    [InlineData("data//x", false)]
    [InlineData("data/", false)]
    [InlineData("./x", false)]
    [InlineData("con.txt", false)]
    [InlineData("name.", false)]
    public void SafeRelativePaths(string path, bool safe)
    {
        // Every refused path must come with a problem text, and every accepted one with none.
        Assert.Equal(safe, ReleaseRules.IsSafeRelativePath(path, out string? problem));
        Assert.Equal(safe, problem is null);
    }
}

public class PointerTests(ReleaseFixture release) : IClassFixture<ReleaseFixture>
{
    /// <summary>
    /// A new key is made for each run, and Ring trusts only its public key under "test-1", so any
    /// other id is unknown.
    /// </summary>
    static readonly ECDsa Key = ReleaseSignature.NewKey();
    static readonly ReleaseKeyRing Ring = ReleaseKeyRing.FromPems([("test-1", ReleaseSignature.PublicKeyPem(Key))]);
    static readonly DateTime Now = new(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The pointer uses sequence 7 and a publish time 123 ticks after Now. The valid test expects
    /// PublishedAt to equal Now exactly, so those ticks do not survive signing and reading back.
    /// </summary>
    ChannelPointer NewPointer() => PointerSigner.NewPointer(release.Pack, ReleaseChannels.Stable, 7, ["http://127.0.0.1:5080/"], Now.AddTicks(123));

    [Fact]
    public void SignedPointerTravelsAndVerifies()
    {
        // Round-trips through ToResponse and FromResponse, so the signature must still verify
        // after the wire form is rebuilt.
        SignedPointer signed = SignedPointer.FromResponse(PointerSigner.Sign(NewPointer(), "test-1", Key).ToResponse());
        PointerCheck check = PointerVerifier.Verify(signed, Ring, ReleaseProducts.Client, ReleaseChannels.Stable, 7, Now);
        Assert.Equal(PointerStatus.Valid, check.Status);
        // ExpiresAt is 30 days after publishing, and the manifest URL is the base URL followed by
        // the pack's ManifestPath.
        Assert.Equal((Now, Now.AddDays(30), release.Pack.ManifestSha256), (check.Pointer!.PublishedAt, check.Pointer.ExpiresAt, check.Pointer.ManifestSha256));
        Assert.Equal("http://127.0.0.1:5080/" + release.Pack.ManifestPath, check.Pointer.ManifestUrls.Single());
    }

    [Theory]
    [InlineData("changedByte", PointerStatus.BadSignature)]
    [InlineData("olderSequence", PointerStatus.Rollback)]
    [InlineData("pastExpiry", PointerStatus.Expired)]
    [InlineData("otherChannel", PointerStatus.WrongChannel)]
    [InlineData("otherProduct", PointerStatus.WrongProduct)]
    [InlineData("unknownKey", PointerStatus.UnknownKey)]
    [InlineData("badKeyId", PointerStatus.Malformed)]
    [InlineData("notJson", PointerStatus.Invalid)]
    public void RefusedPointers(string fault, PointerStatus expected)
    {
        SignedPointer signed = PointerSigner.Sign(NewPointer(), "test-1", Key);
        string channel = ReleaseChannels.Stable, product = ReleaseProducts.Client;
        long last = 7;
        DateTime now = Now;
        switch (fault)
        {
            case "changedByte": signed.Pointer[12] ^= 1; break;
            // The pointer carries sequence 7. A last-seen value of 8 makes it older, while an
            // equal 7 passes in the valid test.
            case "olderSequence": last = 8; break;
            // At exactly 30 days the pointer already counts as expired.
            case "pastExpiry": now = Now.AddDays(30); break;
            case "otherChannel": channel = ReleaseChannels.Beta; break;
            case "otherProduct": product = "server"; break;
            case "unknownKey": signed = signed with { KeyId = "test-2" }; break;
            // A key id containing a space is Malformed, whereas the well-formed but absent
            // "test-2" is UnknownKey.
            case "badKeyId": signed = signed with { KeyId = "bad key" }; break;
            case "notJson":
                // These bytes are correctly signed but lack the pointer's fields, so a good
                // signature alone does not make a pointer Valid.
                byte[] bytes = Encoding.UTF8.GetBytes("{\"schema\":1}");
                signed = new SignedPointer(bytes, ReleaseSignature.Sign(bytes, Key), "test-1");
                break;
        }
        Assert.Equal(expected, PointerVerifier.Verify(signed, Ring, product, channel, last, now).Status);
    }

    [Theory]
    [InlineData("none", null)]
    [InlineData("changedByte", ManifestProblem.HashMismatch)]
    [InlineData("otherVersion", ManifestProblem.Mismatch)]
    [InlineData("brokenFormat", ManifestProblem.Invalid)]
    public void ManifestVerification(string fault, ManifestProblem? expected)
    {
        ChannelPointer pointer = NewPointer();
        byte[] bytes = File.ReadAllBytes(Path.Combine(release.Store, release.Pack.ManifestPath));
        switch (fault)
        {
            // A byte near the end changes while pointer.ManifestSha256 stays the same, so the
            // result is HashMismatch.
            case "changedByte": bytes[^3] ^= 1; break;
            // The version differs from the manifest's 1.2.0 while the hash still matches, so the
            // result is Mismatch.
            case "otherVersion": pointer.Version = "1.1.0"; break;
            case "brokenFormat":
                // Inserts an extra 64-zero chunk hash at the front of every chunks list and
                // re-hashes the pointer to the new bytes. The hash check therefore passes, and the
                // refusal comes from the content as Invalid.
                bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\"chunks\":[", "\"chunks\":[\"" + new string('0', 64) + "\","));
                pointer.ManifestSha256 = ReleaseRules.Sha256Hex(bytes);
                break;
        }
        if (expected is null)
        {
            // With no fault, the verified manifest lists as many files as the pack wrote.
            Assert.Equal(release.Pack.Manifest.Files.Count, ManifestVerifier.Verify(bytes, pointer).Files.Count);
            return;
        }
        Assert.Equal(expected, Assert.Throws<ManifestVerificationException>(() => ManifestVerifier.Verify(bytes, pointer)).Problem);
    }
}
