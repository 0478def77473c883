// Stand-in for Unity.Collections.NativeMultiHashMap (working): several values per key, shared by copies and writers.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey Key;
        internal int NextIndex;
    }

    public struct NativeMultiHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        Dictionary<TKey, List<TValue>> m_Map;

        public NativeMultiHashMap(int capacity, Allocator allocator)
        {
            m_Map = new Dictionary<TKey, List<TValue>>(capacity);
        }

        public void Add(TKey key, TValue value) => Add(m_Map, key, value);

        static void Add(Dictionary<TKey, List<TValue>> map, TKey key, TValue value)
        {
            if (!map.TryGetValue(key, out var values)) map[key] = values = new List<TValue>();
            values.Add(value);
        }

        public void Clear() => m_Map.Clear();

        /// <summary>
        /// Only this copy drops the map; other copies and writers keep it, where Unity frees it for
        /// all.
        /// </summary>
        public void Dispose() => m_Map = null;

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeMultiHashMapIterator<TKey> it)
        {
            it = new NativeMultiHashMapIterator<TKey> { Key = key, NextIndex = 0 };
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeMultiHashMapIterator<TKey> it)
        {
            if (m_Map.TryGetValue(it.Key, out var values) && it.NextIndex < values.Count)
            {
                item = values[it.NextIndex++];
                return true;
            }
            item = default;
            return false;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { m_Map = m_Map };

        public struct ParallelWriter
        {
            internal Dictionary<TKey, List<TValue>> m_Map;

            /// <summary>
            /// This grows as needed; Unity's parallel writer never grows and needs enough capacity
            /// set beforehand.
            /// </summary>
            public void Add(TKey key, TValue value) => NativeMultiHashMap<TKey, TValue>.Add(m_Map, key, value);
        }
    }
}
