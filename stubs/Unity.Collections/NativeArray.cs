// Stand-in for Unity.Collections.NativeArray<T> (working): a view over a managed array; copies of it share storage.
using System;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] m_Buffer;
        internal int m_Offset;
        internal int m_Length;

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Buffer = (T[])array.Clone();
            m_Offset = 0;
            m_Length = array.Length;
        }

        /// <summary>
        /// The allocator and options are ignored: UninitializedMemory still gives zeroed items,
        /// where Unity may leave them uninitialized.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Buffer = new T[length];
            m_Offset = 0;
            m_Length = length;
        }

        // Aliases the given storage without copying (for NativeList.AsArray and other stand-ins).
        internal NativeArray(T[] buffer, int offset, int length)
        {
            m_Buffer = buffer;
            m_Offset = offset;
            m_Length = length;
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get { CheckIndex(index); return m_Buffer[m_Offset + index]; }
            set { CheckIndex(index); m_Buffer[m_Offset + index] = value; }
        }

        void CheckIndex(int index)
        {
            if (m_Buffer == null) throw new ObjectDisposedException("NativeArray", "The NativeArray has not been created or was disposed.");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
        }

        /// <summary>
        /// Only this copy loses the buffer; other copies keep reading it, where Unity's safety
        /// checks would throw.
        /// </summary>
        public void Dispose() { m_Buffer = null; m_Length = 0; }

        public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return inputDeps; }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public struct Enumerator
        {
            NativeArray<T> m_Array;
            int m_Index;

            public Enumerator(NativeArray<T> array) { m_Array = array; m_Index = -1; }

            public bool MoveNext() => ++m_Index < m_Array.m_Length;
            public T Current => m_Array[m_Index];
        }
    }
}
