// Stand-in for Unity.Entities.EntityCommandBuffer (working): records structural changes and plays them back, with deferred entities and Concurrent sort keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities
{
    public struct EntityCommandBuffer : IDisposable
    {
        internal sealed class Data
        {
            internal readonly List<(int SortKey, Action<Context> Run)> Commands = new List<(int, Action<Context>)>();
            internal int Deferred;
            internal bool Disposed;
        }

        // Playback state: the manager and the real entities made for the deferred ones.
        internal sealed class Context
        {
            static readonly Dictionary<Type, FieldInfo[]> s_EntityFields = new Dictionary<Type, FieldInfo[]>();
            internal EntityManager Manager;
            internal readonly Dictionary<int, Entity> Created = new Dictionary<int, Entity>();

            internal Entity Map(Entity e) => e.Index < 0 && Created.TryGetValue(e.Index, out var real) ? real : e;

            // Entity fields of a recorded value that name deferred entities are pointed at the real ones.
            internal T Remap<T>(T value)
            {
                if (Created.Count == 0 || value == null || !typeof(T).IsValueType) return value;
                FieldInfo[] fields;
                lock (s_EntityFields)
                    if (!s_EntityFields.TryGetValue(typeof(T), out fields))
                        s_EntityFields[typeof(T)] = fields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .Where(f => f.FieldType == typeof(Entity)).ToArray();
                if (fields.Length == 0) return value;
                object boxed = value;
                // Only fields typed Entity directly on T are remapped; an Entity inside a nested
                // struct field keeps its deferred value, while Unity patches entity references at
                // any depth.
                foreach (var f in fields) f.SetValue(boxed, Map((Entity)f.GetValue(boxed)));
                return (T)boxed;
            }
        }

        readonly Data m_Data;

        /// <summary>
        /// The allocator label is ignored and the commands live in a managed list, whereas Unity
        /// allocates the buffer's memory with it.
        /// </summary>
        public EntityCommandBuffer(Allocator label) { m_Data = new Data(); }

        public bool IsCreated => m_Data != null && !m_Data.Disposed;

        public void Dispose()
        {
            // Dispose only sets the flag, and neither recording nor Playback checks it, whereas
            // Unity frees the buffer's memory.
            if (m_Data != null) m_Data.Disposed = true;
        }

        public Concurrent ToConcurrent() => new Concurrent(this);

        const int MainThread = int.MinValue;
        public Entity CreateEntity() => CreateEntity(MainThread, default);
        public Entity CreateEntity(EntityArchetype archetype) => CreateEntity(MainThread, archetype);
        public void DestroyEntity(Entity e) => On(MainThread, e, (c, x) => c.Manager.DestroyEntity(x));
        public void AddComponent<T>(Entity e) => On(MainThread, e, (c, x) => c.Manager.AddComponent<T>(x));
        public void AddComponent<T>(Entity e, T component) where T : struct => On(MainThread, e, (c, x) => c.Manager.AddComponentData(x, c.Remap(component)));
        public void SetComponent<T>(Entity e, T component) where T : struct => On(MainThread, e, (c, x) => c.Manager.SetComponentData(x, c.Remap(component)));
        public void RemoveComponent<T>(Entity e) => On(MainThread, e, (c, x) => c.Manager.RemoveComponent<T>(x));
        public void SetSharedComponent<T>(Entity e, T component) => On(MainThread, e, (c, x) => c.Manager.SetSharedComponentData(x, c.Remap(component)));
        public void AppendToBuffer<T>(Entity e, T element) where T : struct => On(MainThread, e, (c, x) => c.Manager.GetBuffer<T>(x).Add(c.Remap(element)));

        // Plays the commands back in recording order (Concurrent ones sorted by their key). Commands on entities that are gone are skipped;
        // a failing command is logged and the rest still play.
        public void Playback(EntityManager mgr)
        {
            var context = new Context { Manager = mgr };
            var commands = m_Data.Commands.OrderBy(c => c.SortKey).ToList();
            m_Data.Commands.Clear();
            foreach (var command in commands)
            {
                // Unity does not catch here: a failing command stops playback and its exception
                // reaches the caller.
                try { command.Run(context); }
                catch (Exception e) when (!UnityEngine.EngineLoop.ThrowExceptions) { UnityEngine.Debug.LogException(e); }
            }
        }

        internal Entity CreateEntity(int sortKey, EntityArchetype archetype)
        {
            var deferred = new Entity { Index = -(++m_Data.Deferred), Version = 1 };
            m_Data.Commands.Add((sortKey, c => c.Created[deferred.Index] = c.Manager.CreateEntity(archetype)));
            return deferred;
        }

        internal void On(int sortKey, Entity e, Action<Context, Entity> action) =>
            m_Data.Commands.Add((sortKey, c =>
            {
                var target = c.Map(e);
                if (c.Manager.Exists(target)) action(c, target);
            }));

        public struct Concurrent
        {
            readonly EntityCommandBuffer m_Buffer;
            internal Concurrent(EntityCommandBuffer buffer) { m_Buffer = buffer; }

            public Entity CreateEntity(int jobIndex, EntityArchetype archetype) => m_Buffer.CreateEntity(jobIndex, archetype);
            public void DestroyEntity(int jobIndex, Entity e) => m_Buffer.On(jobIndex, e, (c, x) => c.Manager.DestroyEntity(x));
            public void AddComponent<T>(int jobIndex, Entity e) => m_Buffer.On(jobIndex, e, (c, x) => c.Manager.AddComponent<T>(x));
            public void AddComponent<T>(int jobIndex, Entity e, T component) where T : struct => m_Buffer.On(jobIndex, e, (c, x) => c.Manager.AddComponentData(x, c.Remap(component)));
            public void SetComponent<T>(int jobIndex, Entity e, T component) where T : struct => m_Buffer.On(jobIndex, e, (c, x) => c.Manager.SetComponentData(x, c.Remap(component)));
            public void RemoveComponent<T>(int jobIndex, Entity e) => m_Buffer.On(jobIndex, e, (c, x) => c.Manager.RemoveComponent<T>(x));
        }
    }
}
