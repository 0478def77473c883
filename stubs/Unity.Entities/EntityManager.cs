// Stand-in for Unity.Entities.EntityManager (working): entities in chunks, struct/managed/shared components and dynamic buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public sealed class EntityManager
    {
        struct Slot { public int Version; public Chunk Chunk; public int Row; }

        readonly List<Slot> m_Slots = new List<Slot> { default };
        readonly Stack<int> m_Free = new Stack<int>();
        readonly Dictionary<string, Archetype> m_Archetypes = new Dictionary<string, Archetype>();
        readonly Dictionary<Archetype, List<Chunk>> m_ChunksByArchetype = new Dictionary<Archetype, List<Chunk>>();
        internal readonly List<Chunk> Chunks = new List<Chunk>();
        internal readonly World World;

        internal EntityManager(World world) { World = world; }

        internal bool IsCreated => World.IsCreated;

        // ---- entities ----

        public bool Exists(Entity entity) =>
            entity.Index > 0 && entity.Index < m_Slots.Count && m_Slots[entity.Index].Version == entity.Version && m_Slots[entity.Index].Chunk != null;

        public Entity CreateEntity() => Create(GetArchetype(Type.EmptyTypes));
        public Entity CreateEntity(EntityArchetype archetype) => Create(GetArchetype(archetype.Archetype?.Types ?? Type.EmptyTypes));
        public Entity CreateEntity(params ComponentType[] types) => CreateEntity(CreateArchetype(types));
        public EntityArchetype CreateArchetype(params ComponentType[] types) => new EntityArchetype { Archetype = GetArchetype(types.Select(t => t.Type)) };

        public void DestroyEntity(Entity entity)
        {
            if (!Exists(entity)) return;
            var slot = m_Slots[entity.Index];
            Detach(slot.Chunk, slot.Row);
            m_Slots[entity.Index] = new Slot { Version = slot.Version + 1 };
            m_Free.Push(entity.Index);
        }

        public NativeArray<Entity> GetAllEntities(Allocator allocator = Allocator.Temp) =>
            new NativeArray<Entity>(Chunks.SelectMany(c => c.Entities).ToArray(), allocator);

        // ---- components ----

        public bool HasComponent<T>(Entity entity) => HasComponent(entity, typeof(T));
        public bool HasComponent(Entity entity, ComponentType type) => Exists(entity) && m_Slots[entity.Index].Chunk.Archetype.Has(type.Type);

        public void AddComponent<T>(Entity entity) => AddType(entity, typeof(T), null);

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct
        {
            AddType(entity, typeof(T), null);
            SetComponentData(entity, componentData);
        }

        public T GetComponentData<T>(Entity entity) where T : struct => ((DataColumn<T>)ColumnOf(entity, typeof(T), out var row)).Items[row];

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct =>
            ((DataColumn<T>)ColumnOf(entity, typeof(T), out var row)).Items[row] = componentData;

        public bool RemoveComponent<T>(Entity entity)
        {
            if (!HasComponent<T>(entity)) return false;
            var chunk = m_Slots[entity.Index].Chunk;
            var stored = chunk.Archetype.Resolve(typeof(T));
            Move(entity, GetArchetype(chunk.Archetype.Types.Where(t => t != stored)), null, null);
            return true;
        }

        public T GetComponentObject<T>(Entity entity) => (T)ColumnOf(entity, typeof(T), out var row).Get(row);

        /// <summary>
        /// For an entity that does not exist this returns without storing the object, whereas Unity
        /// throws.
        /// </summary>
        internal void AddComponentObject(Entity entity, object component)
        {
            var type = component.GetType();
            if (!Exists(entity) || m_Slots[entity.Index].Chunk.Archetype.Types.Contains(type)) return;
            AddType(entity, type, null);
            ColumnOf(entity, type, out var row).Set(row, component);
        }

        // Boxed access, for command buffers and the ForEach binding.
        internal object GetBoxed(Entity entity, Type type) => ColumnOf(entity, type, out var row).Get(row);
        internal void SetBoxed(Entity entity, Type type, object value) => ColumnOf(entity, type, out var row).Set(row, value);

        // ---- shared components ----

        public void AddSharedComponentData<T>(Entity entity, T componentData) => AddType(entity, typeof(T), componentData);

        public T GetSharedComponentData<T>(Entity entity)
        {
            if (!HasComponent<T>(entity)) throw Missing(entity, typeof(T));
            return (T)m_Slots[entity.Index].Chunk.GetShared(typeof(T));
        }

        public void SetSharedComponentData<T>(Entity entity, T componentData)
        {
            if (!HasComponent<T>(entity)) throw Missing(entity, typeof(T));
            var chunk = m_Slots[entity.Index].Chunk;
            Move(entity, chunk.Archetype, typeof(T), componentData);
        }

        public void GetAllUniqueSharedComponentData<T>(List<T> sharedComponentValues)
        {
            sharedComponentValues.Add(default);
            foreach (var chunk in Chunks)
                if (chunk.Count > 0 && chunk.Archetype.Has(typeof(T)))
                {
                    var value = (T)chunk.GetShared(typeof(T));
                    if (!sharedComponentValues.Contains(value)) sharedComponentValues.Add(value);
                }
        }

        // ---- buffers ----

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            AddType(entity, typeof(T), null);
            return GetBuffer<T>(entity);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct => new DynamicBuffer<T>((BufferStore<T>)ColumnOf(entity, typeof(T), out var row).Get(row));

        // ---- queries and chunk handles ----

        public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) => EntityQuery.From(this, requiredComponents);
        /// <summary>
        /// These three return empty default handles and ignore isReadOnly, whereas Unity returns
        /// handles bound to the component type and access mode.
        /// </summary>
        public ArchetypeChunkComponentType<T> GetArchetypeChunkComponentType<T>(bool isReadOnly) => default;
        public ArchetypeChunkBufferType<T> GetArchetypeChunkBufferType<T>(bool isReadOnly) => default;
        public ArchetypeChunkEntityType GetArchetypeChunkEntityType() => default;

        // ---- internals ----

        internal Archetype GetArchetype(IEnumerable<Type> types) => Archetype.Get(m_Archetypes, types);
        internal Archetype ArchetypeOf(Entity entity) => Exists(entity) ? m_Slots[entity.Index].Chunk.Archetype : null;

        static ArgumentException Missing(Entity entity, Type type) =>
            new ArgumentException($"A component with type:{type.Name} has not been added to the entity {entity}.");

        Column ColumnOf(Entity entity, Type type, out int row)
        {
            if (!Exists(entity)) throw new ArgumentException($"The entity {entity} does not exist.");
            var slot = m_Slots[entity.Index];
            row = slot.Row;
            return slot.Chunk.Find(type) ?? throw Missing(entity, type);
        }

        Entity Create(Archetype archetype)
        {
            if (m_Free.Count == 0) m_Slots.Add(new Slot { Version = 1 });
            int index = m_Free.Count > 0 ? m_Free.Pop() : m_Slots.Count - 1;
            var entity = new Entity { Index = index, Version = m_Slots[index].Version };
            var chunk = ChunkFor(archetype, archetype.Shared.Select(Activator.CreateInstance).ToArray());
            m_Slots[index] = new Slot { Version = entity.Version, Chunk = chunk, Row = chunk.Add(entity) };
            return entity;
        }

        /// <summary>
        /// Each archetype and set of shared values maps to a single chunk that grows without limit,
        /// and empty chunks stay in Chunks; Unity caps a chunk's entity count, opens new chunks
        /// when one fills, and releases empty ones.
        /// </summary>
        Chunk ChunkFor(Archetype archetype, object[] shared)
        {
            if (!m_ChunksByArchetype.TryGetValue(archetype, out var list)) m_ChunksByArchetype[archetype] = list = new List<Chunk>();
            foreach (var c in list)
                if (c.SharedValues.SequenceEqual(shared)) return c;
            var chunk = new Chunk(archetype, shared);
            list.Add(chunk);
            Chunks.Add(chunk);
            return chunk;
        }

        void Detach(Chunk chunk, int row)
        {
            var moved = chunk.RemoveAt(row);
            if (moved != Entity.Null)
            {
                var s = m_Slots[moved.Index];
                s.Row = row;
                m_Slots[moved.Index] = s;
            }
        }

        void AddType(Entity entity, Type type, object sharedValue)
        {
            if (!Exists(entity)) throw new ArgumentException($"The entity {entity} does not exist.");
            var current = m_Slots[entity.Index].Chunk.Archetype;
            bool isShared = Archetype.KindOf(type) == ComponentKind.Shared;
            if (current.Types.Contains(type) && !isShared) return;
            Move(entity, GetArchetype(current.Types.Append(type)), isShared ? type : null, sharedValue ?? (isShared ? Activator.CreateInstance(type) : null));
        }

        // Moves an entity to the chunk of `archetype` (with `sharedType` set to `sharedValue`), carrying over every component both have.
        void Move(Entity entity, Archetype archetype, Type sharedType, object sharedValue)
        {
            var slot = m_Slots[entity.Index];
            var from = slot.Chunk;
            var shared = archetype.Shared.Select(t =>
                t == sharedType ? sharedValue : from.Archetype.Shared.Contains(t) ? from.GetShared(t) : Activator.CreateInstance(t)).ToArray();
            var to = ChunkFor(archetype, shared);
            if (to == from) return;
            int row = to.Add(entity);
            foreach (var pair in to.Columns)
                if (from.Columns.TryGetValue(pair.Key, out var source)) pair.Value.Set(row, source.Get(slot.Row));
            Detach(from, slot.Row);
            m_Slots[entity.Index] = new Slot { Version = slot.Version, Chunk = to, Row = row };
        }
    }
}
