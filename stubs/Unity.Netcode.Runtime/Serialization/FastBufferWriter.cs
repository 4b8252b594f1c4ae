// Stand-in for Netcode's FastBufferWriter: a handle struct over one growable byte buffer. Copies of a
// writer share the buffer, its position and its length, so a writer returned by value writes into the
// same bytes as the original.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        /// <summary> Overload markers: the constraint on T picks which form is used. </summary>
        public struct ForPrimitives { }
        public struct ForEnums { }
        public struct ForStructs { }
        public struct ForNetworkSerializable { }
        public struct ForFixedStrings { }

        internal sealed class Store
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
            public int MaxCapacity;
        }

        private Store m_Store;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            m_Store = new Store
            {
                Buffer = new byte[Math.Max(0, size)],
                MaxCapacity = maxSize < size ? Math.Max(0, size) : maxSize
            };
        }

        public bool IsInitialized => m_Store != null && m_Store.Buffer != null;
        public int Position => m_Store.Position;
        public int Length => Math.Max(m_Store.Length, m_Store.Position);
        public int Capacity => m_Store.Buffer.Length;

        /// <summary> The bytes written so far (internal: what a send copies). </summary>
        internal ReadOnlySpan<byte> WrittenBytes => new ReadOnlySpan<byte>(m_Store.Buffer, 0, Length);

        public void Seek(int where)
        {
            where = Math.Clamp(where, 0, Capacity);
            m_Store.Length = Length;
            m_Store.Position = where;
        }

        /// <summary> Cuts the length back to `where` (-1: the current position). </summary>
        public void Truncate(int where = -1)
        {
            if (where < 0)
            {
                where = m_Store.Position;
            }
            m_Store.Length = Math.Min(Length, where);
            m_Store.Position = Math.Min(m_Store.Position, where);
        }

        /// <summary> True when `bytes` more fit, growing the buffer up to its maximum size. </summary>
        public bool TryBeginWrite(int bytes)
        {
            int needed = m_Store.Position + bytes;
            if (needed <= m_Store.Buffer.Length)
            {
                return true;
            }
            if (needed > m_Store.MaxCapacity)
            {
                return false;
            }
            int grown = Math.Min(m_Store.MaxCapacity, Math.Max(needed, m_Store.Buffer.Length * 2));
            Array.Resize(ref m_Store.Buffer, grown);
            return true;
        }

        public void Dispose()
        {
            if (m_Store != null)
            {
                m_Store.Buffer = null;
            }
            m_Store = null;
        }

        private Span<byte> Claim(int bytes)
        {
            if (!TryBeginWrite(bytes))
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            var span = new Span<byte>(m_Store.Buffer, m_Store.Position, bytes);
            m_Store.Position += bytes;
            m_Store.Length = Math.Max(m_Store.Length, m_Store.Position);
            return span;
        }

        internal void WriteUnmanaged<T>(in T value) where T : unmanaged
        {
            MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).CopyTo(Claim(Unsafe.SizeOf<T>()));
        }

        internal void WriteBytes(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Claim(bytes.Length));

        public void WriteByteSafe(byte value) => Claim(1)[0] = value;

        public void WriteValue<T>(in T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => WriteUnmanaged(in value);
        public void WriteValue<T>(in T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => WriteUnmanaged(in value);

        public void WriteValueSafe<T>(in T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => WriteUnmanaged(in value);

        /// <summary> Length (u16) then the UTF-8 bytes. </summary>
        public void WriteValueSafe<T>(in T value, ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes
        {
            T copy = value;
            int length = copy.Length;
            WriteUnmanaged((ushort)length);
            Span<byte> bytes = Claim(length);
            for (int i = 0; i < length; i++)
            {
                bytes[i] = copy[i];
            }
        }

        /// <summary> Character count (u32) then two bytes per char, or one when `oneByteChars`. </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= string.Empty;
            WriteUnmanaged((uint)s.Length);
            if (oneByteChars)
            {
                Span<byte> bytes = Claim(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    bytes[i] = (byte)s[i];
                }
                return;
            }
            MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(Claim(s.Length * sizeof(char)));
        }

        /// <summary> Element count (i32) then the elements' bytes. </summary>
        public void WriteValueSafe<T>(T[] array) where T : unmanaged
        {
            array ??= Array.Empty<T>();
            WriteUnmanaged(array.Length);
            MemoryMarshal.AsBytes(array.AsSpan()).CopyTo(Claim(array.Length * Unsafe.SizeOf<T>()));
        }

        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }
    }
}
