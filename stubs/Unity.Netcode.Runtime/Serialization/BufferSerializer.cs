// Stand-in for Netcode's serialization contracts (INetworkSerializable, INetworkSerializeByMemcpy,
// IReaderWriter, BufferSerializer<T>): one NetworkSerialize method both writes and reads a value, the
// serializer handing each field on to its FastBufferWriter or FastBufferReader.
using System;
using Unity.Collections;
using UnityEngine;
using static Unity.Netcode.FastBufferWriter;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary> Marks an unmanaged struct that goes on the wire as its raw bytes. </summary>
    public interface INetworkSerializeByMemcpy
    {
    }

    /// <summary> The reading or writing half behind a BufferSerializer. </summary>
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
    }

    internal readonly struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader m_Reader;
        public BufferSerializerReader(FastBufferReader reader) { m_Reader = reader; }
        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => m_Reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot get a writer from a reading serializer");
    }

    internal readonly struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter m_Writer;
        public BufferSerializerWriter(FastBufferWriter writer) { m_Writer = writer; }
        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot get a reader from a writing serializer");
        public FastBufferWriter GetFastBufferWriter() => m_Writer;
    }

    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter m_Implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            m_Implementation = implementation;
        }

        public bool IsReader => m_Implementation.IsReader;
        public bool IsWriter => m_Implementation.IsWriter;

        public FastBufferReader GetFastBufferReader() => m_Implementation.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => m_Implementation.GetFastBufferWriter();

        private void Unmanaged<T>(ref T value) where T : unmanaged
        {
            if (IsReader)
            {
                GetFastBufferReader().ReadUnmanaged(out value);
            }
            else
            {
                GetFastBufferWriter().WriteUnmanaged(in value);
            }
        }

        public void SerializeValue(ref byte value) => Unmanaged(ref value);
        /// <summary>
        /// Netcode's BufferSerializer also takes arrays and other Unity types, such as Vector2,
        /// Quaternion and Color. This one has only byte, Vector3, the generic forms below and
        /// strings.
        /// </summary>
        public void SerializeValue(ref Vector3 value) => Unmanaged(ref value);

        public void SerializeValue<T>(ref T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Unmanaged(ref value);
        public void SerializeValue<T>(ref T value, ForEnums unused = default) where T : unmanaged, Enum => Unmanaged(ref value);
        public void SerializeValue<T>(ref T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => Unmanaged(ref value);

        public void SerializeValue<T>(ref T value, ForFixedStrings unused = default) where T : unmanaged, INativeList<byte>, IUTF8Bytes
        {
            if (IsReader)
            {
                GetFastBufferReader().ReadValueSafe(out value);
            }
            else
            {
                GetFastBufferWriter().WriteValueSafe(in value);
            }
        }

        public void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
            => SerializeNetworkSerializable(ref value);

        public void SerializeValue(ref string s, bool oneByteChars = false)
        {
            if (IsReader)
            {
                GetFastBufferReader().ReadValueSafe(out s, oneByteChars);
            }
            else
            {
                GetFastBufferWriter().WriteValueSafe(s, oneByteChars);
            }
        }

        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new()
        {
            if (IsReader)
            {
                GetFastBufferReader().ReadNetworkSerializable(out value);
            }
            else
            {
                GetFastBufferWriter().WriteNetworkSerializable(in value);
            }
        }
    }
}
