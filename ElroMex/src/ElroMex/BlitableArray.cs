using System;
using Unity.Collections;

namespace ElroMex
{
    // A fixed-length array that can sit inside a component. Copies of the struct share the same
    // storage, as copies of a native pointer would. The storage is managed, so the allocator only
    // documents the intended lifetime. Disposing a never allocated array does nothing.
    public struct BlitableArray<T> : IDisposable where T : struct
    {
        T[] m_Buffer;

        public void Allocate(int length, Allocator allocator)
        {
            m_Buffer = new T[length];
        }

        public void Dispose()
        {
            m_Buffer = null;
        }
    }
}
