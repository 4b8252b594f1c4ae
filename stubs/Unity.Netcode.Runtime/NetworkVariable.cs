// Stand-in for Netcode's network variables (NetworkVariableBase, NetworkVariable<T>, NetworkList<T>,
// the read/write permissions): server-written state of a NetworkBehaviour. A write checks the write
// permission once the behaviour is spawned, marks the variable dirty and raises the change event on
// the writing side too; Write/Read Field/Delta put the value on the wire for clients of other processes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    public abstract class NetworkVariableBase : IDisposable
    {
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;

        private NetworkBehaviour m_Behaviour;
        private bool m_IsDirty;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        /// <summary> Whether the client may read the value: everyone, or (Owner permission) the owner. </summary>
        internal bool CanClientRead(ulong clientId) =>
            ReadPerm == NetworkVariableReadPermission.Everyone || (m_Behaviour != null && m_Behaviour.OwnerClientId == clientId);

        public void Initialize(NetworkBehaviour behaviour) => m_Behaviour = behaviour;
        public NetworkBehaviour GetBehaviour() => m_Behaviour;

        public virtual void SetDirty(bool isDirty) => m_IsDirty = isDirty;
        public virtual void ResetDirty() => m_IsDirty = false;
        public virtual bool IsDirty() => m_IsDirty;

        /// <summary> Before spawn anyone may write; after, the server or (Owner permission) the owner. </summary>
        protected void CheckWrite()
        {
            if (m_Behaviour == null || !m_Behaviour.IsSpawned)
            {
                return;
            }
            bool allowed = WritePerm == NetworkVariableWritePermission.Server ? m_Behaviour.IsServer : m_Behaviour.IsOwner;
            if (!allowed)
            {
                throw new InvalidOperationException("Client is not allowed to write to this NetworkVariable");
            }
        }

        public abstract void WriteDelta(FastBufferWriter writer);
        public abstract void ReadDelta(FastBufferReader reader, bool keepDirtyDelta);
        public abstract void WriteField(FastBufferWriter writer);
        public abstract void ReadField(FastBufferReader reader);

        public virtual void Dispose()
        {
        }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T m_Value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            m_Value = value;
        }

        public T Value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value))
                {
                    return;
                }
                CheckWrite();
                T previous = m_Value;
                m_Value = value;
                SetDirty(true);
                OnValueChanged?.Invoke(previous, m_Value);
            }
        }

        public override void WriteField(FastBufferWriter writer) => NetworkValue<T>.Write(writer, in m_Value);
        public override void ReadField(FastBufferReader reader) => NetworkValue<T>.Read(reader, ref m_Value);
        public override void WriteDelta(FastBufferWriter writer) => WriteField(writer);

        public override void ReadDelta(FastBufferReader reader, bool keepDirtyDelta)
        {
            T previous = m_Value;
            NetworkValue<T>.Read(reader, ref m_Value);
            if (keepDirtyDelta)
            {
                SetDirty(true);
            }
            if (!EqualityComparer<T>.Default.Equals(previous, m_Value))
            {
                OnValueChanged?.Invoke(previous, m_Value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
        /// <summary>
        /// Netcode's list events also include Insert, Remove and Clear. This stub has neither those
        /// event types nor the list methods that raise them.
        /// </summary>
        public enum EventType
        {
            Add,
            RemoveAt,
            Value,
            Full
        }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> m_List = new List<T>();

        /// <summary>
        /// Netcode's constructor also takes initial values and read and write permissions. Here
        /// every list keeps the defaults, Everyone to read and Server to write.
        /// </summary>
        public NetworkList()
        {
        }

        public int Count => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                CheckWrite();
                T previous = m_List[index];
                m_List[index] = value;
                Changed(NetworkListEvent<T>.EventType.Value, value, previous, index);
            }
        }

        public void Add(T item)
        {
            CheckWrite();
            m_List.Add(item);
            Changed(NetworkListEvent<T>.EventType.Add, item, default, m_List.Count - 1);
        }

        public void RemoveAt(int index)
        {
            CheckWrite();
            T removed = m_List[index];
            m_List.RemoveAt(index);
            Changed(NetworkListEvent<T>.EventType.RemoveAt, removed, default, index);
        }

        private void Changed(NetworkListEvent<T>.EventType type, T value, T previous, int index)
        {
            SetDirty(true);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, PreviousValue = previous, Index = index });
        }

        public List<T>.Enumerator GetEnumerator() => m_List.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary> Count (i32) then every element. </summary>
        public override void WriteField(FastBufferWriter writer)
        {
            // Netcode writes the list's count as a ushort, while this stub writes an int, so the
            // two wire formats don't match.
            writer.WriteUnmanaged(m_List.Count);
            foreach (T item in m_List)
            {
                NetworkValue<T>.Write(writer, in item);
            }
        }

        public override void ReadField(FastBufferReader reader)
        {
            reader.ReadUnmanaged(out int count);
            m_List.Clear();
            for (int i = 0; i < count; i++)
            {
                T item = default;
                NetworkValue<T>.Read(reader, ref item);
                m_List.Add(item);
            }
        }

        /// <summary>
        /// Netcode writes only the changes queued since the last send. This stub always writes the
        /// whole list.
        /// </summary>
        public override void WriteDelta(FastBufferWriter writer) => WriteField(writer);

        /// <summary>
        /// Netcode raises one OnListChanged event per change it receives. This stub replaces the
        /// whole list and raises a single Full event with no value or index.
        /// </summary>
        public override void ReadDelta(FastBufferReader reader, bool keepDirtyDelta)
        {
            ReadField(reader);
            if (keepDirtyDelta)
            {
                SetDirty(true);
            }
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Full });
        }
    }

    /// <summary> How a network variable's value goes on the wire: its own NetworkSerialize, a string, or its raw bytes. </summary>
    internal static class NetworkValue<T>
    {
        public static void WriteBoxed(FastBufferWriter writer, object value) => Write(writer, (T)value);

        public static object ReadBoxed(FastBufferReader reader)
        {
            T value = default;
            Read(reader, ref value);
            return value;
        }

        private static readonly bool s_Serializable = typeof(INetworkSerializable).IsAssignableFrom(typeof(T));

        public static void Write(FastBufferWriter writer, in T value)
        {
            if (s_Serializable)
            {
                ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer)));
            }
            else if (typeof(T) == typeof(string))
            {
                writer.WriteValueSafe((string)(object)value);
            }
            else if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>())
            {
                writer.WriteBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<T, byte>(ref Unsafe.AsRef(in value)), Unsafe.SizeOf<T>()));
            }
            else
            {
                throw new NotSupportedException("No network serialization for " + typeof(T));
            }
        }

        public static void Read(FastBufferReader reader, ref T value)
        {
            if (s_Serializable)
            {
                object boxed = value ?? (object)Activator.CreateInstance<T>();
                ((INetworkSerializable)boxed).NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(reader)));
                value = (T)boxed;
            }
            else if (typeof(T) == typeof(string))
            {
                reader.ReadValueSafe(out string s);
                value = (T)(object)s;
            }
            else if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>())
            {
                reader.ReadBytes(MemoryMarshal.CreateSpan(ref Unsafe.As<T, byte>(ref value), Unsafe.SizeOf<T>()));
            }
            else
            {
                throw new NotSupportedException("No network serialization for " + typeof(T));
            }
        }
    }
}
