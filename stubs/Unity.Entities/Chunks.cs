// Stand-in for the Unity.Entities chunk API (working): ArchetypeChunk views on storage, type handles, IJobChunk, lookups and DynamicBuffer.
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public struct ArchetypeChunkComponentType<T> { }
    public struct ArchetypeChunkBufferType<T> { }
    public struct ArchetypeChunkEntityType { }

    public struct ArchetypeChunk
    {
        readonly Chunk m_Chunk;
        internal ArchetypeChunk(Chunk chunk) { m_Chunk = chunk; }

        public int Count => m_Chunk?.Count ?? 0;

        // The returned array is the chunk's storage: writes land in the components.
        public NativeArray<T> GetNativeArray<T>(ArchetypeChunkComponentType<T> chunkComponentType) where T : struct =>
            m_Chunk?.Find(typeof(T)) is DataColumn<T> column ? column.View : new NativeArray<T>(0, Allocator.Temp);

        public NativeArray<Entity> GetNativeArray(ArchetypeChunkEntityType chunkEntityType) =>
            new NativeArray<Entity>(m_Chunk?.Entities.ToArray() ?? new Entity[0], Allocator.Temp);

        public bool Has<T>(ArchetypeChunkComponentType<T> chunkComponentType) => m_Chunk != null && m_Chunk.Archetype.Has(typeof(T));

        public BufferAccessor<T> GetBufferAccessor<T>(ArchetypeChunkBufferType<T> bufferComponentType) where T : struct => new BufferAccessor<T>(m_Chunk?.Find(typeof(T)));
    }

    public struct BufferAccessor<T> where T : struct
    {
        readonly Column m_Column;
        internal BufferAccessor(Column column) { m_Column = column; }
        public DynamicBuffer<T> this[int index] => new DynamicBuffer<T>((BufferStore<T>)m_Column.Get(index));
    }

    public interface IJobChunk
    {
        void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex);
    }

    public static class JobChunkExtensions
    {
        /// <summary>
        /// dependsOn is ignored and the handle returned is default, where Unity schedules after
        /// dependsOn and returns the new job's handle.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk => Run(jobData, query);
        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk => Run(jobData, query);

        // Jobs run at once, chunk after chunk.
        static JobHandle Run<T>(T jobData, EntityQuery query) where T : struct, IJobChunk
        {
            int first = 0, index = 0;
            foreach (var chunk in query.MatchingChunks())
            {
                int count = chunk.Count;
                jobData.Execute(new ArchetypeChunk(chunk), index++, first);
                first += count;
            }
            return default;
        }
    }

    public struct ComponentDataFromEntity<T> where T : struct
    {
        readonly EntityManager m_Manager;
        internal ComponentDataFromEntity(EntityManager manager) { m_Manager = manager; }
        public T this[Entity entity]
        {
            get => m_Manager.GetComponentData<T>(entity);
            set => m_Manager.SetComponentData(entity, value);
        }
        public bool Exists(Entity entity) => m_Manager.HasComponent<T>(entity);
    }

    public struct BufferFromEntity<T> where T : struct
    {
        readonly EntityManager m_Manager;
        internal BufferFromEntity(EntityManager manager) { m_Manager = manager; }
        public DynamicBuffer<T> this[Entity entity] => m_Manager.GetBuffer<T>(entity);
    }

    // A view on one entity's buffer: every change lands in the entity's storage.
    public struct DynamicBuffer<T> where T : struct
    {
        readonly BufferStore<T> m_Store;
        internal DynamicBuffer(BufferStore<T> store) { m_Store = store; }

        public bool IsCreated => m_Store != null;
        public int Length => m_Store.Items.Count;
        public T this[int index]
        {
            get => m_Store.Items[index];
            set => m_Store.Items[index] = value;
        }
        public int Add(T elem)
        {
            m_Store.Items.Add(elem);
            return m_Store.Items.Count - 1;
        }
        public void AddRange(NativeArray<T> newElems)
        {
            for (int i = 0; i < newElems.Length; i++) m_Store.Items.Add(newElems[i]);
        }
        public void RemoveAt(int index) => m_Store.Items.RemoveAt(index);
        public void Clear() => m_Store.Items.Clear();
        /// <summary>
        /// This copies the items, so writes to the result miss the buffer; Unity's AsNativeArray
        /// aliases the buffer's memory.
        /// </summary>
        public NativeArray<T> AsNativeArray() => new NativeArray<T>(m_Store.Items.ToArray(), Allocator.Temp);
        public List<T>.Enumerator GetEnumerator() => m_Store.Items.GetEnumerator();
    }
}
