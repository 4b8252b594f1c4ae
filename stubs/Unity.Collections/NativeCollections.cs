// Stand-in for Unity.Collections' native containers (Allocator, NativeArray<T>, NativeList<T>): handle
// structs over one managed store, so copies of a container share its elements as the native ones do.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory,
        ClearMemory
    }

    public struct NativeArray<T> where T : struct
    {
        private T[] m_Items;

        /// <summary>
        /// The allocator and options are ignored, and elements always start at default even for
        /// UninitializedMemory, which leaves memory unset in Unity.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Items = new T[length];
        }

        public int Length => m_Items == null ? 0 : m_Items.Length;

        public T this[int index]
        {
            get => m_Items[index];
            set => m_Items[index] = value;
        }
    }

    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : unmanaged
    {
        private List<T> m_Items;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Items = new List<T>(initialCapacity);
        }

        public bool IsCreated => m_Items != null;
        public int Length => m_Items.Count;

        public void Add(in T value) => m_Items.Add(value);
        public void Clear() => m_Items.Clear();
        public void Dispose() => m_Items = null;

        public List<T>.Enumerator GetEnumerator() => m_Items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
