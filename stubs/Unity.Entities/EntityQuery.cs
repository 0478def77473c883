// Stand-in for Unity.Entities.EntityQuery (working): All/Any/None matching over chunks, shared-component filter, arrays and counts.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public class EntityQuery
    {
        internal readonly EntityManager Manager;
        internal readonly Type[] All, Any, None;
        internal readonly string Key;
        readonly Dictionary<Archetype, bool> m_Matches = new Dictionary<Archetype, bool>();
        Type m_FilterType;
        object m_FilterValue;

        internal EntityQuery(EntityManager manager, IEnumerable<Type> all, IEnumerable<Type> any, IEnumerable<Type> none)
        {
            Manager = manager;
            All = all.Distinct().ToArray();
            Any = any.Distinct().ToArray();
            None = none.Distinct().ToArray();
            Key = KeyOf(All) + "|" + KeyOf(Any) + "|" + KeyOf(None);
        }

        static string KeyOf(IEnumerable<Type> types) => string.Join(",", types.Select(t => t.AssemblyQualifiedName).OrderBy(n => n, StringComparer.Ordinal));

        internal static EntityQuery From(EntityManager manager, ComponentType[] types) =>
            new EntityQuery(manager, types.Where(t => !t.IsExcluded).Select(t => t.Type), Type.EmptyTypes, types.Where(t => t.IsExcluded).Select(t => t.Type));

        internal static EntityQuery From(EntityManager manager, EntityQueryDesc[] descs)
        {
            IEnumerable<Type> Types(Func<EntityQueryDesc, ComponentType[]> f) => descs.SelectMany(d => f(d) ?? Array.Empty<ComponentType>()).Select(t => t.Type);
            return new EntityQuery(manager, Types(d => d.All), Types(d => d.Any), Types(d => d.None));
        }

        internal bool Matches(Archetype archetype)
        {
            if (archetype == null) return false;
            if (!m_Matches.TryGetValue(archetype, out var match))
                m_Matches[archetype] = match = All.All(archetype.Has) && (Any.Length == 0 || Any.Any(archetype.Has)) && !None.Any(archetype.Has);
            return match;
        }

        bool Matches(Chunk chunk) =>
            chunk.Count > 0 && Matches(chunk.Archetype) && (m_FilterType == null || Equals(chunk.GetShared(m_FilterType), m_FilterValue));

        internal List<Chunk> MatchingChunks() => Manager.Chunks.Where(Matches).ToList();
        internal bool IsEmptyIgnoreFilter => !Manager.Chunks.Any(c => c.Count > 0 && Matches(c.Archetype));
        internal List<Entity> MatchingEntities() => MatchingChunks().SelectMany(c => c.Entities).ToList();

        public int CalculateEntityCount() => MatchingChunks().Sum(c => c.Count);
        public int CalculateChunkCount() => MatchingChunks().Count;

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new NativeArray<Entity>(MatchingEntities().ToArray(), allocator);

        public NativeArray<Entity> ToEntityArrayAsync(Allocator allocator, out JobHandle jobhandle)
        {
            // The Async methods here do the work at once and hand back a default JobHandle,
            // whereas Unity schedules a job and returns its handle, with the array filled only
            // once that handle completes.
            jobhandle = default;
            return ToEntityArray(allocator);
        }

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct =>
            new NativeArray<T>(MatchingEntities().Select(e => Manager.GetComponentData<T>(e)).ToArray(), allocator);

        public NativeArray<T> ToComponentDataArrayAsync<T>(Allocator allocator, out JobHandle jobhandle) where T : struct
        {
            jobhandle = default;
            return ToComponentDataArray<T>(allocator);
        }

        public T[] ToComponentArray<T>() => MatchingEntities().Select(e => Manager.GetComponentObject<T>(e)).ToArray();

        public NativeArray<ArchetypeChunk> CreateArchetypeChunkArrayAsync(Allocator allocator, out JobHandle jobhandle)
        {
            jobhandle = default;
            return new NativeArray<ArchetypeChunk>(MatchingChunks().Select(c => new ArchetypeChunk(c)).ToArray(), allocator);
        }

        public void SetSharedComponentFilter<T>(T sharedComponent)
        {
            m_FilterType = typeof(T);
            m_FilterValue = sharedComponent;
        }

        public void ResetFilter()
        {
            m_FilterType = null;
            m_FilterValue = null;
        }
    }
}
