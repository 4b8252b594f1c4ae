// Stand-in for Netcode's FastBufferReader: a handle struct over one received payload. Copies share the
// bytes and the read position; every read checks the payload's length and throws OverflowException past it.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using static Unity.Netcode.FastBufferWriter;

namespace Unity.Netcode
{
    public struct FastBufferReader : IDisposable
    {
        private sealed class Store
        {
            public byte[] Buffer;
            public int Position;
        }

        private Store m_Store;

        /// <summary> A reader over a copy of `bytes` (how a received message is handed to its handler). </summary>
        internal FastBufferReader(ReadOnlySpan<byte> bytes)
        {
            m_Store = new Store { Buffer = bytes.ToArray() };
        }

        public bool IsInitialized => m_Store != null && m_Store.Buffer != null;
        public int Length => m_Store.Buffer.Length;
        public int Position => m_Store.Position;

        public void Seek(int where) => m_Store.Position = Math.Clamp(where, 0, Length);

        public bool TryBeginRead(int bytes) => bytes >= 0 && m_Store.Position + bytes <= Length;

        public void Dispose() => m_Store = null;

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes))
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            var span = new ReadOnlySpan<byte>(m_Store.Buffer, m_Store.Position, bytes);
            m_Store.Position += bytes;
            return span;
        }

        internal void ReadUnmanaged<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        internal void ReadBytes(Span<byte> bytes) => Take(bytes.Length).CopyTo(bytes);

        public void ReadByteSafe(out byte value) => value = Take(1)[0];

        /// <summary>
        /// Netcode's ReadValue does not check bounds itself and expects TryBeginRead to have been
        /// called first. Here it reads through Take, which checks the length and throws
        /// OverflowException past the end.
        /// </summary>
        public void ReadValue<T>(out T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => ReadUnmanaged(out value);
        public void ReadValue<T>(out T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => ReadUnmanaged(out value);

        public void ReadValueSafe<T>(out T value, ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes
        {
            value = default;
            ReadUnmanaged(out ushort length);
            if (length > value.Capacity)
            {
                throw new OverflowException("Fixed string longer than its capacity");
            }
            ReadOnlySpan<byte> bytes = Take(length);
            value.Length = length;
            for (int i = 0; i < length; i++)
            {
                value[i] = bytes[i];
            }
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadUnmanaged(out uint length);
            if (oneByteChars)
            {
                ReadOnlySpan<byte> bytes = Take(checked((int)length));
                var chars = new char[bytes.Length];
                for (int i = 0; i < chars.Length; i++)
                {
                    chars[i] = (char)bytes[i];
                }
                s = new string(chars);
                return;
            }
            s = new string(MemoryMarshal.Cast<byte, char>(Take(checked((int)length * sizeof(char)))));
        }

        public void ReadValueSafe<T>(out T[] array) where T : unmanaged
        {
            ReadUnmanaged(out int length);
            if (length < 0)
            {
                throw new OverflowException("Negative array length");
            }
            array = MemoryMarshal.Cast<byte, T>(Take(checked(length * Unsafe.SizeOf<T>()))).ToArray();
        }

        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }
    }
}
