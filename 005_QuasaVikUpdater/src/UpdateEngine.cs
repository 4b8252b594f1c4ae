/*
 * Fetches the channel pointer from the update API and has PointerVerifier check it against the
 * pinned key ring, the product, the channel, the current time and the last accepted sequence,
 * which is kept in a file beside the install. It stops early when the pointer names the running
 * build. Otherwise it verifies the manifest and every path in it, then rebuilds each file from
 * compressed chunks in a staging folder. Each chunk's hash and each file's size and hash are
 * checked before the staging folder is moved into a new version folder. All downloads go through
 * FetchAsync, which moves to the next mirror on network or verification errors. Launch starts the
 * result, and WaitForParentAsync waits for the launcher or ends it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuasaVik.Contracts.Releases;
using QuasaVik.Releases.Formats;
using QuasaVik.Releases.Signing;
using QuasaVik.Releases.Verification;

namespace QuasaVik.Updater;

/// <summary>
/// Finds the channel's release through its signed pointer and installs it into a new folder beside
/// the installed one; the installed version is never written to.
/// </summary>
internal sealed class UpdateEngine(HttpClient http)
{
    /// <summary>Points the updater at another update API than <see cref="UpdateOptions.ApiOrigin"/>.</summary>
    public const string ApiOriginVariable = "GQ_UPDATE_API_ORIGIN";

    static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A non-empty environment value wins over the built-in origin. Trailing slashes are trimmed so
    /// that the leading slash of PointerPath joins without doubling: "origin/" becomes
    /// "origin/v1/...".
    /// </summary>
    public static string ApiOrigin => (Environment.GetEnvironmentVariable(ApiOriginVariable) is { Length: > 0 } origin ? origin : UpdateOptions.ApiOrigin).TrimEnd('/');

    /// <summary>Where the update API serves a product's channel pointer.</summary>
    public static string PointerPath(string product, string channel) => $"/v1/releases/{product}/{channel}/pointer";

    public async Task<LaunchResult> UpdateAsync(UpdateOptions options, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        var product = ReleaseProducts.Client;
        // The fallback exe's folder is the installed version, and its parent is the root that
        // holds the sequence file, staging and new versions. A folder with no parent is used as
        // its own root.
        var installed = Path.GetDirectoryName(options.FallbackExe)!;
        var root = Path.GetDirectoryName(installed) ?? installed;

        var response = JsonSerializer.Deserialize<ReleasePointerResponse>(await GetAsync(ApiOrigin + PointerPath(product, options.Channel), cancellationToken), WireJson)
            ?? throw new InvalidDataException("Il server di aggiornamento non ha indicato alcuna versione.");
        var sequenceFile = Path.Combine(root, $"{product}-{options.Channel}.sequence");
        // This is null when the file is missing or does not hold an integer, so Verify then has no
        // earlier sequence to compare.
        var lastSequence = ReadSequence(sequenceFile);
        var check = PointerVerifier.Verify(SignedPointer.FromResponse(response), ReleaseKeyRing.Pinned, product, options.Channel, lastSequence, DateTime.UtcNow);
        if (!check.IsValid)
        {
            throw new InvalidDataException(PointerProblem(check.Status));
        }
        var pointer = check.Pointer!;
        // The high-water mark is only ever raised, so an older pointer is refused as a rollback later.
        if (lastSequence is null || pointer.Sequence > lastSequence)
        {
            // The mark is saved before the build check, so a pointer to the running build still
            // raises it.
            File.WriteAllText(sequenceFile, pointer.Sequence.ToString(CultureInfo.InvariantCulture));
        }
        if (pointer.BuildId == options.CurrentBuild)
        {
            // An empty argument list and false tell the caller that nothing new was installed.
            return new LaunchResult(options.FallbackExe, [], false);
        }

        progress.Report(new UpdateProgress($"Download della versione {pointer.Version}…"));
        // A manifest that fails verification against the pointer makes FetchAsync try the next
        // manifest URL.
        var manifest = await FetchAsync(pointer.ManifestUrls, bytes => ManifestVerifier.Verify(bytes, pointer), cancellationToken);
        // The launch exe is checked with the files because it is joined to the new folder when the
        // result is returned.
        foreach (var path in manifest.Files.Select(f => f.Path).Append(manifest.Launch.Exe))
        {
            if (!ReleaseRules.IsSafeRelativePath(path, out var problem))
            {
                throw new InvalidDataException($"La versione contiene un percorso non sicuro: {path} ({problem}).");
            }
        }

        // Files are written to a hidden staging folder that only becomes the new install once every
        // file matched its SHA-256.
        var name = $"{product}-{options.Channel}-{pointer.Sequence}";
        // The random suffix keeps concurrent or repeated runs from sharing a staging folder.
        var staging = Path.Combine(root, $".{name}.{Guid.NewGuid():N}.tmp");
        // Progress counts chunks, not files. Files with 4, 0 and 2 chunks give a total of 6.
        var total = manifest.Files.Sum(f => f.Chunks.Count);
        var done = 0;
        try
        {
            foreach (var file in manifest.Files)
            {
                var target = Path.Combine(staging, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // CreateNew throws if the file exists, so a manifest that lists the same path
                // twice fails here. That IOException is not a mirror failure and ends the update.
                using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                {
                    foreach (var sha in file.Chunks)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each object base URL is tried in turn. OpenChunk decompresses the chunk
                        // and checks its hash, so a corrupt copy falls through to the next mirror.
                        var chunk = await FetchAsync(manifest.ObjectBaseUrls.Select(b => b + ReleaseRules.ObjectPath(sha)), bytes => OpenChunk(bytes, sha, manifest.ChunkSize), cancellationToken);
                        hash.AppendData(chunk);
                        stream.Write(chunk, 0, chunk.Length);
                        progress.Report(new UpdateProgress($"Download della versione {pointer.Version}…", ++done, total));
                    }
                }
                // The stream is already closed here, so the length on disk is final. The whole
                // file is checked on top of the per-chunk hashes.
                if (new FileInfo(target).Length != file.Size || ReleaseRules.Hex(hash.GetHashAndReset()) != file.Sha256)
                {
                    throw new InvalidDataException($"Il file {file.Path} scaricato non corrisponde alla versione firmata.");
                }
            }

            progress.Report(new UpdateProgress($"Installazione della versione {pointer.Version}…", total, total));
            var folder = Path.Combine(root, name);
            // Directory.Move fails if the destination exists, so a folder already present for this
            // sequence gets a random suffix instead of being overwritten.
            if (Directory.Exists(folder))
            {
                folder += "-" + Guid.NewGuid().ToString("N");
            }
            // Moved on the pool, so the window shows the progress already reported before the result.
            await Task.Run(() => Directory.Move(staging, folder));
            return new LaunchResult(Path.Combine(folder, manifest.Launch.Exe.Replace('/', Path.DirectorySeparatorChar)), manifest.Launch.Args, true);
        }
        finally
        {
            // After a successful move the staging folder is gone. On failure or cancellation the
            // partial download is removed, and delete errors are swallowed so they do not replace
            // the original exception.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Starts the game in its own folder.</summary>
    public static void Launch(LaunchResult launch)
    {
        // .NET Framework has no ArgumentList, so the arguments are quoted into one command line.
        var start = new ProcessStartInfo(launch.Executable, string.Join(" ", launch.Arguments.Select(Quote)))
        {
            // WorkingDirectory is the game's folder, so its relative paths resolve there.
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(launch.Executable)!
        };
        // Only the handle is released. The updater does not track the game process.
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Waits for the launcher to exit; a process under <paramref name="pid"/> counts only if it has
    /// the launcher's name and started before the updater, since ids are reused.
    /// </summary>
    public static async Task<ParentExit> WaitForParentAsync(int pid, string parentName, DateTime updaterStartedAt, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Process parent;
        // A pid with no running process throws ArgumentException, which counts as the launcher
        // having exited.
        try { parent = Process.GetProcessById(pid); }
        catch (ArgumentException) { return ParentExit.Exited; }
        using (parent)
        {
            // InvalidOperationException means the process ended between calls, so it counts as
            // exited. Win32Exception, for example when the process cannot be read or killed,
            // reports the launcher as still running.
            try
            {
                if (parent.HasExited || !string.Equals(parent.ProcessName, parentName, StringComparison.OrdinalIgnoreCase) || parent.StartTime > updaterStartedAt)
                {
                    return ParentExit.Exited;
                }
                // The launcher is polled every 200 ms until the timeout. Cancellation throws out
                // of Task.Delay and is not caught here.
                var deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline)
                {
                    if (parent.HasExited)
                    {
                        return ParentExit.Exited;
                    }
                    await Task.Delay(200, cancellationToken);
                }
                // After the timeout the launcher is killed. Killed is returned only if it ends
                // within 5 seconds.
                parent.Kill();
                return parent.WaitForExit(5000) ? ParentExit.Killed : ParentExit.StillRunning;
            }
            catch (InvalidOperationException) { return ParentExit.Exited; }
            catch (Win32Exception) { return ParentExit.StillRunning; }
        }
    }

    static byte[] OpenChunk(byte[] compressed, string sha, long chunkSize)
    {
        // The checked cast throws OverflowException for a chunk size beyond int range.
        var chunk = ReleaseObjects.Decompress(compressed, checked((int)chunkSize));
        // A hash mismatch throws InvalidDataException, which FetchAsync treats as a bad mirror.
        return ReleaseRules.Sha256Hex(chunk) == sha ? chunk : throw new InvalidDataException($"Il blocco {sha} scaricato non corrisponde al suo SHA-256.");
    }

    /// <summary>Tries each mirror in order until one answers with bytes <paramref name="accept"/> takes.</summary>
    async Task<T> FetchAsync<T>(IEnumerable<string> urls, Func<byte[], T> accept, CancellationToken cancellationToken)
    {
        Exception? last = null;
        foreach (var url in urls)
        {
            // Only the listed exception types move on to the next URL. Cancellation and other
            // errors propagate at once.
            try { return accept(await GetAsync(url, cancellationToken)); }
            catch (Exception error) when (error is HttpRequestException or InvalidDataException or ManifestVerificationException or ReleaseFormatException) { last = error; }
        }
        // When every URL failed, the last error is rethrown. An empty URL list gets its own
        // message.
        throw last ?? new InvalidDataException("La versione non indica da dove scaricarla.");
    }

    async Task<byte[]> GetAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, cancellationToken);
        // A non-success status throws HttpRequestException, which counts as a mirror failure.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    static long? ReadSequence(string file) =>
        File.Exists(file) && long.TryParse(File.ReadAllText(file).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence) ? sequence : null;

    /// <summary>
    /// Any status not named falls to the generic invalid-response message.
    /// </summary>
    static string PointerProblem(PointerStatus status) => status switch
    {
        PointerStatus.UnknownKey or PointerStatus.BadSignature or PointerStatus.KeyMismatch => "La versione indicata dal server non porta una firma valida.",
        PointerStatus.WrongProduct or PointerStatus.WrongChannel => "Il server ha indicato una versione di un altro prodotto o canale.",
        PointerStatus.Rollback => "Il server ha indicato una versione più vecchia di una già accettata.",
        PointerStatus.Expired => "L'indicazione della versione più recente è scaduta.",
        _ => "La risposta del server di aggiornamento non è valida."
    };

    /// <summary>
    /// An argument is left bare only when it is non-empty and holds no space, tab or quote.
    /// Otherwise backslashes before a quote are doubled, the quote is escaped, and trailing
    /// backslashes are doubled so the closing quote stays a quote. For example, a"b becomes "a\"b",
    /// C:\my dir\ becomes "C:\my dir\\", and an empty argument becomes "".
    /// </summary>
    static string Quote(string argument) => argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0
        ? argument
        : "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
}
