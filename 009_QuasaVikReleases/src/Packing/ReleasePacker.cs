/*
 * Packs a build folder into compressed chunk objects named by their SHA-256, plus a manifest, all
 * under an output root. Pack checks the two folders, takes the file list from EnumerateFiles, and
 * cuts each file into ChunkSize pieces with ReadFull. It hashes each chunk and the whole file, and
 * writes only those objects whose path is not yet on disk, through WriteAtomically. The manifest
 * is serialized, named by its own digest and written last, after every object it lists has been
 * written or found.
 */
using System.Security.Cryptography;
using QuasaVik.Contracts.Releases;
using QuasaVik.Releases.Formats;

namespace QuasaVik.Releases.Packing;

/// <summary>What to pack and where to put it.</summary>
public sealed record PackRequest(
    string SourceDirectory,
    string OutputRoot,
    string Product,
    string Version,
    string LaunchExe,
    IReadOnlyList<string> LaunchArgs,
    IReadOnlyList<string> ObjectBaseUrls,
    long ChunkSize = 4L * 1024 * 1024,
    int CompressionLevel = 3);

/// <summary>The result of packing one build: the manifest, its bytes, their digest, where the file was written.</summary>
public sealed record PackResult(
    ReleaseManifest Manifest,
    byte[] ManifestBytes,
    string ManifestSha256,
    string ManifestPath,
    long TotalBytes,
    int ChunkCount,
    int ObjectsWritten,
    int ObjectsReused);

/// <summary>
/// Turns a build folder into chunk objects and a release manifest.
///
/// Chunk objects are stored under their SHA-256, so a chunk that an earlier pack already wrote is reused
/// rather than written again.
/// </summary>
public static class ReleasePacker
{
    public static PackResult Pack(PackRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        string source = Path.GetFullPath(request.SourceDirectory);
        string output = Path.GetFullPath(request.OutputRoot);
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException($"The build folder {source} does not exist.");
        }
        // Nesting is refused in both directions; for example, source "/b" with output "/b/out"
        // gives the relative path "out", which counts as inside.
        if (IsInside(output, source) || IsInside(source, output))
        {
            throw new ArgumentException("The output root may not be inside the build folder or contain it.");
        }

        List<ReleaseFile> files = [];
        int objectsWritten = 0;
        // Holds distinct chunk hashes found already on disk and becomes ObjectsReused. A chunk
        // first written earlier in this same pack and repeated later is found on disk, so it is
        // counted here too.
        HashSet<string> seenObjects = new(StringComparer.Ordinal);
        int chunkCount = 0;
        long totalBytes = 0;
        // The checked cast throws OverflowException when ChunkSize exceeds int.MaxValue. This one
        // buffer is reused for every chunk of every file.
        byte[] buffer = new byte[checked((int)request.ChunkSize)];

        foreach ((string fullPath, string relative) in EnumerateFiles(source))
        {
            cancellationToken.ThrowIfCancellationRequested();

            ReleaseFile entry = new() { Path = relative };
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using FileStream stream = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 16, FileOptions.SequentialScan);
            // Size is the length when the file is opened, while Sha256 and the chunks come from
            // the bytes actually read.
            entry.Size = stream.Length;

            int read;
            // A short read ends the loop, because only a full buffer can be followed by more data.
            // With 4 MiB chunks, a 10 MiB file reads 4, 4 and 2 MiB and stops. An 8 MiB file reads
            // 4, 4, then 0 and breaks. An empty file gets no chunks but still gets an entry and a
            // whole-file hash.
            do
            {
                read = ReadFull(stream, buffer);
                if (read == 0)
                {
                    break;
                }

                ReadOnlySpan<byte> chunk = buffer.AsSpan(0, read);
                // The whole-file hash takes every chunk, including reused ones, before the skip
                // below.
                hash.AppendData(chunk);

                string chunkSha = ReleaseRules.Sha256Hex(chunk);
                entry.Chunks.Add(chunkSha);
                ++chunkCount;

                // ObjectPath returns a slash-separated relative path, which is converted to this
                // system's separator.
                string objectPath = Path.Combine(output, ReleaseRules.ObjectPath(chunkSha).Replace('/', Path.DirectorySeparatorChar));
                // An existing object is taken as it is and is not read back.
                if (File.Exists(objectPath))
                {
                    seenObjects.Add(chunkSha);
                    continue;
                }
                WriteAtomically(objectPath, ReleaseObjects.Compress(chunk, request.CompressionLevel));
                ++objectsWritten;
            }
            while (read >= buffer.Length);

            entry.Sha256 = ReleaseRules.Hex(hash.GetHashAndReset());
            totalBytes += entry.Size;
            files.Add(entry);
        }

        // The ordinal sort fixes the order of files in the manifest bytes.
        ReleaseManifest manifest = new()
        {
            Schema = 1,
            Product = request.Product,
            Version = request.Version,
            ChunkSize = request.ChunkSize,
            Compression = "zstd",
            ObjectBaseUrls = [.. request.ObjectBaseUrls],
            Launch = new ReleaseLaunch { Exe = request.LaunchExe, Args = [.. request.LaunchArgs] },
            Files = files.OrderBy(f => f.Path, StringComparer.Ordinal).ToList()
        };

        byte[] manifestBytes = ReleaseJson.WriteManifest(manifest);
        string manifestSha256 = ReleaseRules.Sha256Hex(manifestBytes);
        // The manifest's storage path is derived from its own digest.
        string manifestPath = ReleaseRules.ManifestPath(manifestSha256);
        WriteAtomically(Path.Combine(output, manifestPath.Replace('/', Path.DirectorySeparatorChar)), manifestBytes);

        return new PackResult(manifest, manifestBytes, manifestSha256, manifestPath, totalBytes, chunkCount, objectsWritten, seenObjects.Count);
    }

    /// <summary>
    /// Walks depth-first with an explicit stack and returns only after the whole walk, because it
    /// is not an iterator. So a link or unsafe path anywhere throws before Pack writes any object.
    /// </summary>
    private static IEnumerable<(string FullPath, string Relative)> EnumerateFiles(string root)
    {
        List<(string FullPath, string Relative)> files = [];
        Stack<string> pending = new();
        pending.Push(root);

        while (pending.Count > 0)
        {
            DirectoryInfo current = new(pending.Pop());
            foreach (FileSystemInfo info in current.EnumerateFileSystemInfos())
            {
                // A link could make the walk loop or step outside the build, so the pack refuses them.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget != null)
                {
                    throw new IOException($"The build folder contains a link or reparse point: {Path.GetRelativePath(root, info.FullName)}.");
                }
                if (info is DirectoryInfo)
                {
                    pending.Push(info.FullName);
                    continue;
                }

                // Relative paths use forward slashes, so "bin\app.dll" on Windows becomes
                // "bin/app.dll".
                string relative = Path.GetRelativePath(root, info.FullName).Replace(Path.DirectorySeparatorChar, '/');
                if (!ReleaseRules.IsSafeRelativePath(relative, out string? problem))
                {
                    throw new IOException($"The build folder holds an unsafe path {relative} ({problem}).");
                }
                files.Add((info.FullName, relative));
            }
        }

        return files.OrderBy(r => r.Relative, StringComparer.Ordinal);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops. It returns less than the
    /// buffer length only at the end of the stream.
    /// </summary>
    private static int ReadFull(Stream stream, byte[] buffer)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            int read = stream.Read(buffer, filled, buffer.Length - filled);
            if (read == 0)
            {
                break;
            }
            filled += read;
        }
        return filled;
    }

    /// <summary>
    /// Writes a file by writing a temporary neighbour and moving it into place, so a reader never sees half a file and a
    /// crashed pack never leaves one behind under the name it would be given.
    /// </summary>
    internal static void WriteAtomically(string path, ReadOnlySpan<byte> bytes)
    {
        string directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // A random GUID in a dot-prefixed name in the same directory keeps concurrent writers
        // apart and keeps the move inside one directory.
        string temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // overwrite lets a concurrent writer of the same object replace it instead of failing.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this deletes only a
            // file left by a failed write or move.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Root "/a" with candidate "/a/b" gives "b", so true. Candidate "/c" gives "../c", so false.
    /// On Windows, another drive yields a rooted path, so false.
    /// </summary>
    private static bool IsInside(string candidate, string root)
    {
        string relative = Path.GetRelativePath(root, candidate);
        return relative == "." || (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative));
    }
}
