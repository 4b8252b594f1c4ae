// Stand-in for Unity.Collections' fixed-capacity UTF-8 strings (FixedString32Bytes, FixedString64Bytes,
// FixedString128Bytes): unmanaged values of a fixed byte size, copied by value, compared by content.
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;

namespace Unity.Collections
{
    public enum CopyError
    {
        None,
        Truncation
    }

    /// <summary> A list addressed by index with a settable length (the fixed strings' bytes). </summary>
    public interface INativeList<T> where T : unmanaged
    {
        int Length { get; set; }
        int Capacity { get; }
        T this[int index] { get; set; }
    }

    /// <summary> Marks a list of bytes holding UTF-8 text. </summary>
    public interface IUTF8Bytes
    {
    }

    internal static class Utf8Text
    {
        /// <summary> Copies as much of `source` as fits whole characters into `dest`; returns the byte count. </summary>
        public static int CopyTruncated(Span<byte> dest, string source, out CopyError error)
        {
            error = CopyError.None;
            if (string.IsNullOrEmpty(source))
            {
                return 0;
            }
            int length = 0;
            Span<byte> one = stackalloc byte[4];
            foreach (Rune rune in source.EnumerateRunes())
            {
                int n = rune.EncodeToUtf8(one);
                if (length + n > dest.Length)
                {
                    error = CopyError.Truncation;
                    break;
                }
                one.Slice(0, n).CopyTo(dest.Slice(length));
                length += n;
            }
            return length;
        }

        public static int Hash(ReadOnlySpan<byte> bytes)
        {
            var hash = new HashCode();
            hash.AddBytes(bytes);
            return hash.ToHashCode();
        }
    }

    [InlineArray(30)]
    internal struct Bytes30
    {
        private byte m_Element;
    }

    [InlineArray(62)]
    internal struct Bytes62
    {
        private byte m_Element;
    }

    [InlineArray(126)]
    internal struct Bytes126
    {
        private byte m_Element;
    }

    /// <summary> Up to 29 UTF-8 bytes in 32 bytes. </summary>
    public struct FixedString32Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString32Bytes>,
        IComparable<FixedString32Bytes>, IEquatable<string>
    {
        private ushort m_Length;
        private Bytes30 m_Bytes;

        public int Capacity => 29;
        /// <summary>
        /// Values outside 0..Capacity are clamped here without error, while Unity's setter checks
        /// the new length against the capacity.
        /// </summary>
        public int Length { get => m_Length; set => m_Length = (ushort)Math.Clamp(value, 0, Capacity); }
        /// <summary>
        /// Only the storage bounds are checked here (30 bytes), not Length, so an index from Length
        /// up to 29 reads and writes without error; Unity checks the index against Length when its
        /// safety checks are on.
        /// </summary>
        public byte this[int index] { get => m_Bytes[index]; set => m_Bytes[index] = value; }

        public CopyError CopyFromTruncated(string source)
        {
            Span<byte> bytes = m_Bytes;
            bytes.Clear();
            m_Length = (ushort)Utf8Text.CopyTruncated(bytes.Slice(0, Capacity), source, out CopyError error);
            return error;
        }

        [UnscopedRef]
        private ReadOnlySpan<byte> Text => ((ReadOnlySpan<byte>)m_Bytes).Slice(0, m_Length);
        public override string ToString() => Encoding.UTF8.GetString(Text);
        public bool Equals(FixedString32Bytes other) => Text.SequenceEqual(other.Text);
        public bool Equals(string other) => ToString() == (other ?? string.Empty);
        public int CompareTo(FixedString32Bytes other) => Text.SequenceCompareTo(other.Text);
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        /// <summary>
        /// System.HashCode is seeded per process, so these hashes differ from run to run, unlike
        /// Unity's hash of the same bytes.
        /// </summary>
        public override int GetHashCode() => Utf8Text.Hash(Text);
    }

    /// <summary> Up to 61 UTF-8 bytes in 64 bytes. </summary>
    public struct FixedString64Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString64Bytes>, IEquatable<string>
    {
        private ushort m_Length;
        private Bytes62 m_Bytes;

        public int Capacity => 61;
        public int Length { get => m_Length; set => m_Length = (ushort)Math.Clamp(value, 0, Capacity); }
        public byte this[int index] { get => m_Bytes[index]; set => m_Bytes[index] = value; }

        public CopyError CopyFromTruncated(string source)
        {
            Span<byte> bytes = m_Bytes;
            bytes.Clear();
            m_Length = (ushort)Utf8Text.CopyTruncated(bytes.Slice(0, Capacity), source, out CopyError error);
            return error;
        }

        [UnscopedRef]
        private ReadOnlySpan<byte> Text => ((ReadOnlySpan<byte>)m_Bytes).Slice(0, m_Length);
        public override string ToString() => Encoding.UTF8.GetString(Text);
        public bool Equals(FixedString64Bytes other) => Text.SequenceEqual(other.Text);
        public bool Equals(string other) => ToString() == (other ?? string.Empty);
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => Utf8Text.Hash(Text);
    }

    /// <summary> Up to 125 UTF-8 bytes in 128 bytes. </summary>
    public struct FixedString128Bytes : INativeList<byte>, IUTF8Bytes, IEquatable<FixedString128Bytes>, IEquatable<string>
    {
        private ushort m_Length;
        private Bytes126 m_Bytes;

        public int Capacity => 125;
        public int Length { get => m_Length; set => m_Length = (ushort)Math.Clamp(value, 0, Capacity); }
        public byte this[int index] { get => m_Bytes[index]; set => m_Bytes[index] = value; }

        public CopyError CopyFromTruncated(string source)
        {
            Span<byte> bytes = m_Bytes;
            bytes.Clear();
            m_Length = (ushort)Utf8Text.CopyTruncated(bytes.Slice(0, Capacity), source, out CopyError error);
            return error;
        }

        [UnscopedRef]
        private ReadOnlySpan<byte> Text => ((ReadOnlySpan<byte>)m_Bytes).Slice(0, m_Length);
        public override string ToString() => Encoding.UTF8.GetString(Text);
        public bool Equals(FixedString128Bytes other) => Text.SequenceEqual(other.Text);
        public bool Equals(string other) => ToString() == (other ?? string.Empty);
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => Utf8Text.Hash(Text);
    }
}
