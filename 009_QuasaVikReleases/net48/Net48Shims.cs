// .NET Framework 4.8 lacks these members of newer .NET that the Releases sources call; this file
// is compiled into the net48 build only. The ECDsa members come with the ECDsa stand-in in stubs/.
namespace System.Security.Cryptography
{
    /// <summary>The encodings of a DSA or ECDSA signature.</summary>
    public enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }
}

namespace QuasaVik.Releases
{
    using System.Security.Cryptography;

    internal static class Net48Shims
    {
        extension(IncrementalHash hash)
        {
            public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
        }

        extension(FileSystemInfo info)
        {
            /// <summary>
            /// Non-null exactly for a link. .NET Framework cannot read where a link points, but it
            /// marks every link a reparse point (Windows links and junctions, and symbolic links under
            /// Mono), so the link's own path is given for it.
            /// </summary>
            public string? LinkTarget => (info.Attributes & FileAttributes.ReparsePoint) != 0 ? info.FullName : null;
        }
    }
}
