using ZstdSharp;

namespace QuasaVik.Releases.Formats;

/// <summary>Chunk objects: one zstd frame per chunk, its content size in the frame header.</summary>
public static class ReleaseObjects
{
    public static byte[] Compress(ReadOnlySpan<byte> chunk, int level)
    {
        using var compressor = new Compressor(level);
        return compressor.Wrap(chunk).ToArray();
    }

    /// <summary>
    /// Decompresses one object, refusing (before any output is allocated) a frame that declares
    /// more than <paramref name="maxBytes"/> or no size at all, and any frame that is corrupt.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed, int maxBytes)
    {
        try
        {
            ulong size = Decompressor.GetDecompressedSize(compressed);
            if (size > (ulong)maxBytes)
            {
                throw new ReleaseFormatException("A release object declares more than " + maxBytes + " bytes or no size.", null);
            }
            using var decompressor = new Decompressor();
            return decompressor.Unwrap(compressed, maxBytes).ToArray();
        }
        catch (ZstdException exception)
        {
            throw new ReleaseFormatException("A release object is not a valid zstd frame.", exception);
        }
    }
}
