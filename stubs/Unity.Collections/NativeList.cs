// Stand-in for Unity.Collections.NativeList<T> (working): a growable list whose copies, writers and AsArray views share storage.
using System;
using Unity.Jobs;

namespace Unity.Collections
{
    public struct NativeList<T> where T : struct
    {
        internal sealed class Data
        {
            public T[] Items;
            public int Length;

            public void Add(T value)
            {
                if (Length == Items.Length) Array.Resize(ref Items, Math.Max(4, Items.Length * 2));
                Items[Length++] = value;
            }
        }

        Data m_Data;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Data = new Data { Items = new T[Math.Max(1, initialCapacity)] };
        }

        public bool IsCreated => m_Data != null;
        public int Length => m_Data.Length;

        public T this[int index]
        {
            get { CheckIndex(index); return m_Data.Items[index]; }
            set { CheckIndex(index); m_Data.Items[index] = value; }
        }

        void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Data.Length) throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{m_Data.Length}' Length.");
        }

        public void Add(T value) => m_Data.Add(value);

        public void AddRange(NativeArray<T> array)
        {
            for (int i = 0; i < array.Length; i++) m_Data.Add(array[i]);
        }

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            Array.Copy(m_Data.Items, index + 1, m_Data.Items, index, m_Data.Length - index - 1);
            m_Data.Items[--m_Data.Length] = default;
        }

        public void Clear()
        {
            Array.Clear(m_Data.Items, 0, m_Data.Length);
            m_Data.Length = 0;
        }

        // Shares storage until the list next grows.
        public NativeArray<T> AsArray() => new NativeArray<T>(m_Data.Items, 0, m_Data.Length);

        public T[] ToArray()
        {
            var result = new T[m_Data.Length];
            Array.Copy(m_Data.Items, result, m_Data.Length);
            return result;
        }

        public NativeArray<T>.Enumerator GetEnumerator() => AsArray().GetEnumerator();

        /// <summary>
        /// Only this copy drops the shared Data; other copies and writers keep it, where Unity
        /// frees the list for all of them.
        /// </summary>
        public void Dispose() => m_Data = null;

        public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return inputDeps; }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { m_Data = m_Data };

        public struct ParallelWriter
        {
            internal Data m_Data;

            /// <summary>
            /// This grows the list when full, where Unity's AddNoResize needs free capacity and
            /// never grows the list.
            /// </summary>
            public void AddNoResize(T value) => m_Data.Add(value);
        }
    }
}
