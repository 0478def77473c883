using System;
using System.Collections.Generic;
using Unity.Collections;

namespace ElroMex
{
    public static class ListExtensions
    {
        // Adds the item unless the list already holds it; true when it was added.
        public static bool TryUniqueAdd<T>(this List<T> list, T item)
        {
            if (list.Contains(item)) return false;
            list.Add(item);
            return true;
        }

        // Index of the first element equal to value, or -1.
        public static int IndexOf<T>(this NativeList<T> list, T value) where T : struct, IEquatable<T>
        {
            for (int i = 0; i < list.Length; i++)
                if (list[i].Equals(value)) return i;
            return -1;
        }
    }
}
