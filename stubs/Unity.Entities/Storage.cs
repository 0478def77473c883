// Stand-in for Unity.Entities internals (working): archetypes, chunks (entities with the same component set and shared values) and their columns.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    internal enum ComponentKind { Data, Managed, Shared, Buffer }

    internal sealed class Archetype
    {
        static readonly Dictionary<Type, int> s_TypeIds = new Dictionary<Type, int>();
        internal readonly Type[] Types;
        internal readonly Type[] Shared;
        internal readonly string Key;
        readonly Dictionary<Type, Type> m_Resolved = new Dictionary<Type, Type>();

        Archetype(Type[] types, string key)
        {
            Types = types;
            Key = key;
            Shared = types.Where(t => KindOf(t) == ComponentKind.Shared).ToArray();
        }

        internal static ComponentKind KindOf(Type t) =>
            !t.IsValueType ? ComponentKind.Managed :
            typeof(ISharedComponentData).IsAssignableFrom(t) ? ComponentKind.Shared :
            typeof(IBufferElementData).IsAssignableFrom(t) ? ComponentKind.Buffer : ComponentKind.Data;

        static int IdOf(Type t)
        {
            lock (s_TypeIds)
            {
                if (!s_TypeIds.TryGetValue(t, out var id)) s_TypeIds[t] = id = s_TypeIds.Count;
                return id;
            }
        }

        internal static Archetype Get(Dictionary<string, Archetype> cache, IEnumerable<Type> types)
        {
            var sorted = types.Distinct().OrderBy(IdOf).ToArray();
            var key = string.Join(",", sorted.Select(IdOf));
            if (!cache.TryGetValue(key, out var a)) cache[key] = a = new Archetype(sorted, key);
            return a;
        }

        // The stored type that stands for t: t itself, or for a class the first managed component assignable to it.
        internal Type Resolve(Type t)
        {
            if (!m_Resolved.TryGetValue(t, out var r))
                m_Resolved[t] = r = t.IsValueType ? (Array.IndexOf(Types, t) >= 0 ? t : null)
                    : Types.FirstOrDefault(x => !x.IsValueType && t.IsAssignableFrom(x));
            return r;
        }

        internal bool Has(Type t) => Resolve(t) != null;
    }

    internal abstract class Column
    {
        internal abstract void AddDefault();
        internal abstract void RemoveAtSwapBack(int row);
        internal abstract object Get(int row);
        internal abstract void Set(int row, object value);

        internal static Column Create(Type t) =>
            Archetype.KindOf(t) == ComponentKind.Data ? (Column)Activator.CreateInstance(typeof(DataColumn<>).MakeGenericType(t))
            : new ObjectColumn(Archetype.KindOf(t) == ComponentKind.Buffer ? typeof(BufferStore<>).MakeGenericType(t) : null);
    }

    // Struct components live in an array; a chunk's GetNativeArray aliases it, so writes through it land in storage.
    internal sealed class DataColumn<T> : Column where T : struct
    {
        internal T[] Items = new T[4];
        int m_Count;

        internal NativeArray<T> View => new NativeArray<T>(Items, 0, m_Count);

        internal override void AddDefault()
        {
            if (m_Count == Items.Length) Array.Resize(ref Items, Items.Length * 2);
            Items[m_Count++] = default;
        }

        internal override void RemoveAtSwapBack(int row)
        {
            Items[row] = Items[--m_Count];
            Items[m_Count] = default;
        }

        internal override object Get(int row) => Items[row];
        internal override void Set(int row, object value) => Items[row] = (T)value;
    }

    // Managed components (class instances) and buffers (one BufferStore per entity).
    internal sealed class ObjectColumn : Column
    {
        readonly List<object> m_Items = new List<object>();
        readonly Type m_StoreType;
        internal ObjectColumn(Type storeType) { m_StoreType = storeType; }
        internal override void AddDefault() => m_Items.Add(m_StoreType == null ? null : Activator.CreateInstance(m_StoreType));
        internal override void RemoveAtSwapBack(int row)
        {
            m_Items[row] = m_Items[m_Items.Count - 1];
            m_Items.RemoveAt(m_Items.Count - 1);
        }
        internal override object Get(int row) => m_Items[row];
        internal override void Set(int row, object value) => m_Items[row] = value;
    }

    internal sealed class BufferStore<T>
    {
        internal readonly List<T> Items = new List<T>();
    }

    internal sealed class Chunk
    {
        internal readonly Archetype Archetype;
        internal readonly object[] SharedValues;
        internal readonly List<Entity> Entities = new List<Entity>();
        internal readonly Dictionary<Type, Column> Columns = new Dictionary<Type, Column>();

        internal Chunk(Archetype archetype, object[] sharedValues)
        {
            Archetype = archetype;
            SharedValues = sharedValues;
            foreach (var t in archetype.Types)
                if (Archetype.KindOf(t) != ComponentKind.Shared) Columns[t] = Column.Create(t);
        }

        internal int Count => Entities.Count;

        /// <summary>
        /// A chunk here has no capacity limit: every entity of an archetype with the same shared
        /// values goes into one growing chunk, unlike Unity, whose chunks are fixed 16 KiB blocks.
        /// </summary>
        internal int Add(Entity e)
        {
            Entities.Add(e);
            foreach (var c in Columns.Values) c.AddDefault();
            return Entities.Count - 1;
        }

        // Removes a row by moving the last one into it; returns the entity that moved (or Null).
        internal Entity RemoveAt(int row)
        {
            int last = Entities.Count - 1;
            var moved = row == last ? Entity.Null : Entities[last];
            Entities[row] = Entities[last];
            Entities.RemoveAt(last);
            foreach (var c in Columns.Values) c.RemoveAtSwapBack(row);
            return moved;
        }

        internal object GetShared(Type t)
        {
            int i = Array.IndexOf(Archetype.Shared, t);
            return i < 0 ? null : SharedValues[i];
        }

        internal Column Find(Type t)
        {
            var r = Archetype.Resolve(t);
            return r != null && Columns.TryGetValue(r, out var c) ? c : null;
        }
    }
}
