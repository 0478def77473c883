using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

namespace ElroMex
{
    /// <summary>
    /// Represents a map of a single key to multiple values
    /// </summary>
    public struct NativeMultiMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        /// <summary>
        /// Buckets are kept in parallel with the key list: the key at index i owns the values in
        /// bucket i.
        /// </summary>
        List<List<TValue>> m_Buckets;

        NativeList<TKey> m_BucketIndices;

        /// <summary>
        /// How many buckets are in this NativeMultiMap
        /// </summary>
        public int bucketCount;


        /// <summary>
        /// Values stored for a key, or null if the key is absent
        /// </summary>
        public List<TValue> this[TKey key]
        {
            get
            {
                // Lookup is a linear scan of the keys, so it costs O(bucket count) per call.
                var index = m_BucketIndices.IndexOf(key);
                if (index < 0)
                    return null;

                return m_Buckets[index];
            }
        }

        //! Create a new NativeMultiMap
        public NativeMultiMap(int capacity, Allocator alloc)
        {
            m_Buckets      = new List<List<TValue>>(capacity);
            m_BucketIndices = new NativeList<TKey>(capacity, alloc);
            bucketCount    = 0;
        }

        //! Dispose
        public void Dispose()
        {
            Clear();
            if (m_BucketIndices.IsCreated)
                m_BucketIndices.Dispose();
        }

        //! Removes all content from the Multimap
        public void Clear()
        {
            // Each bucket is emptied before the outer list is cleared, so any list a caller still
            // holds from GetValues or the indexer also becomes empty.
            for (int i = 0; i < bucketCount; i++)
            {
                m_Buckets[i].Clear();
            }

            m_Buckets.Clear();

            if (m_BucketIndices.IsCreated)
                m_BucketIndices.Clear();

            bucketCount = 0;
        }

        //!  Adds a value, key pair
        public void Add(TKey key, TValue value)
        {
            var bucket = 0;
            if ((bucket = m_BucketIndices.IndexOf(key)) >= 0)
            {
                m_Buckets[bucket].Add(value);
                return;
            }

            bucket = bucketCount;

            m_BucketIndices.Add(key);
            // New buckets are pre-sized for 256 values, while TryUniqueAdd uses 32.
            m_Buckets.Add(new List<TValue>(256));
            m_Buckets[bucketCount].Add(value);
            bucketCount++;
        }

        //!  Adds a value, key pair, only if value is unique
        public bool TryUniqueAdd(TKey key, TValue value)
        {
            var bucket = 0;
            if ((bucket = m_BucketIndices.IndexOf(key)) >= 0)
            {
                var list = m_Buckets[bucket];
                // Uniqueness is checked with a linear scan of the bucket using the default
                // equality of the value type.
                if (list.Contains(value))
                    return false;

                list.Add(value);
                return true;
            }

            bucket = bucketCount;

            m_BucketIndices.Add(key);
            m_Buckets.Add(new List<TValue>(32));
            m_Buckets[bucketCount].Add(value);
            bucketCount++;

            return true;
        }

        //!  Get values for a key
        public bool GetValues(TKey key, out List<TValue> result)
        {
            var index = 0;
            if ((index = m_BucketIndices.IndexOf(key)) >= 0)
            {
                result = m_Buckets[index];
            }
            else
            {
                result = null;
            }

            // When the key is absent the result is null, so callers must test the return value
            // before using it.
            return index >= 0;
        }

        //! Get all keys in this NativeMultiMap
        /// <param name="result"><see>NativeList</see> containing keys</param>
        /// <remarks>This list is valid as long as the <see><NativeMultiMap></see> is valid</remarks>
        public void GetKeys(out NativeList<TKey> result)
        {
            // The internal key list itself is returned, not a copy; changing it would break the
            // pairing with the buckets.
            result = m_BucketIndices;
        }

        //! Returns how many values use the same key
        public int GetValueCount(TKey key)
        {
            var bucket = 0;
            if ((bucket = m_BucketIndices.IndexOf(key)) >= 0)
            {
                return m_Buckets[bucket].Count;
            }

            return 0;
        }
    }
}
