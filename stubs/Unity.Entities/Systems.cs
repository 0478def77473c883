// Stand-in for Unity.Entities systems (working): ComponentSystemBase lifecycle, ComponentSystem, JobComponentSystem, groups with ordering, command-buffer systems.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public abstract class ComponentSystemBase
    {
        readonly List<EntityQuery> m_Queries = new List<EntityQuery>();
        readonly List<EntityQuery> m_Required = new List<EntityQuery>();
        bool m_Running, m_AlwaysUpdate;

        public World World { get; private set; }
        public EntityManager EntityManager => World.EntityManager;
        public TimeData Time => World.Time;
        public bool Enabled { get; set; } = true;

        protected virtual void OnCreate() { }
        protected virtual void OnStartRunning() { }
        protected virtual void OnStopRunning() { }
        protected virtual void OnDestroy() { }

        internal void Create(World world)
        {
            World = world;
            m_AlwaysUpdate = GetType().IsDefined(typeof(AlwaysUpdateSystemAttribute), true);
            OnCreate();
        }

        internal void Destroy()
        {
            if (m_Running)
            {
                m_Running = false;
                OnStopRunning();
            }
            OnDestroy();
        }

        // Runs OnUpdate when enabled and some query it uses has entities (or it has none, or is AlwaysUpdateSystem).
        public void Update()
        {
            if (Enabled && ShouldRunSystem())
            {
                if (!m_Running)
                {
                    m_Running = true;
                    OnStartRunning();
                }
                InternalUpdate();
            }
            else if (m_Running)
            {
                m_Running = false;
                OnStopRunning();
            }
        }

        internal abstract void InternalUpdate();

        internal bool ShouldRunSystem() =>
            m_AlwaysUpdate || (m_Required.Count > 0 ? m_Required.All(q => !q.IsEmptyIgnoreFilter) : m_Queries.Count == 0 || m_Queries.Any(q => !q.IsEmptyIgnoreFilter));

        internal EntityQuery Register(EntityQuery query)
        {
            var existing = m_Queries.Find(q => q.Key == query.Key);
            if (existing != null) return existing;
            m_Queries.Add(query);
            return query;
        }

        protected internal EntityQuery GetEntityQuery(params ComponentType[] componentTypes) => Register(EntityQuery.From(EntityManager, componentTypes));
        protected internal EntityQuery GetEntityQuery(params EntityQueryDesc[] queryDesc) => Register(EntityQuery.From(EntityManager, queryDesc));
        protected void RequireForUpdate(EntityQuery query) => m_Required.Add(query);

        /// <summary>
        /// Returns an empty handle here, unlike Unity, which returns a handle bound to T for
        /// reading or writing chunk data, as isReadOnly asks.
        /// </summary>
        public ArchetypeChunkComponentType<T> GetArchetypeChunkComponentType<T>(bool isReadOnly = false) => default;
        public ArchetypeChunkEntityType GetArchetypeChunkEntityType() => default;
        public ComponentDataFromEntity<T> GetComponentDataFromEntity<T>(bool isReadOnly = false) where T : struct => new ComponentDataFromEntity<T>(EntityManager);
        public BufferFromEntity<T> GetBufferFromEntity<T>(bool isReadOnly = false) where T : struct => new BufferFromEntity<T>(EntityManager);
    }

    public abstract class ComponentSystem : ComponentSystemBase
    {
        EntityCommandBuffer m_PostUpdateCommands;

        // Played back right after OnUpdate.
        public EntityCommandBuffer PostUpdateCommands
        {
            get
            {
                if (!m_PostUpdateCommands.IsCreated) m_PostUpdateCommands = new EntityCommandBuffer(Allocator.TempJob);
                return m_PostUpdateCommands;
            }
        }

        protected internal EntityQueryBuilder Entities => new EntityQueryBuilder(this);
        /// <summary>
        /// Does nothing here; in Unity it sets how many Entities.ForEach queries the system keeps
        /// cached.
        /// </summary>
        protected void InitEntityQueryCache(int cacheSize) { }
        protected abstract void OnUpdate();

        internal override void InternalUpdate()
        {
            try
            {
                OnUpdate();
            }
            finally
            {
                var commands = m_PostUpdateCommands;
                m_PostUpdateCommands = default;
                if (commands.IsCreated)
                {
                    commands.Playback(EntityManager);
                    commands.Dispose();
                }
            }
        }
    }

    public abstract class JobComponentSystem : ComponentSystemBase
    {
        protected internal ForEachLambdaJobDescriptionJCS Entities => new ForEachLambdaJobDescriptionJCS(new EntityQueryBuilder(this), null);
        protected abstract JobHandle OnUpdate(JobHandle inputDeps);
        /// <summary>
        /// A default handle goes in and the returned one is dropped, unlike Unity, which passes the
        /// dependencies of the system's queries and keeps the result for later systems.
        /// </summary>
        internal override void InternalUpdate() => OnUpdate(default);
    }

    public abstract class ComponentSystemGroup : ComponentSystem
    {
        List<ComponentSystemBase> m_Systems = new List<ComponentSystemBase>();

        public IReadOnlyList<ComponentSystemBase> Systems => m_Systems;

        internal void AddSystemToUpdateList(ComponentSystemBase system)
        {
            if (!m_Systems.Contains(system)) m_Systems.Add(system);
        }

        // An exception in one system is logged and the others still run.
        protected override void OnUpdate()
        {
            foreach (var system in m_Systems.ToArray())
            {
                try { system.Update(); }
                catch (Exception e) when (!UnityEngine.EngineLoop.ThrowExceptions) { UnityEngine.Debug.LogException(e); }
            }
        }

        // OrderFirst, then the rest, then OrderLast (command-buffer systems last of all); UpdateBefore/UpdateAfter within each part.
        internal void SortSystems()
        {
            int Part(ComponentSystemBase s)
            {
                var a = s.GetType().GetCustomAttribute<UpdateInGroupAttribute>(true);
                return a == null ? 1 : a.OrderFirst ? 0 : !a.OrderLast ? 1 : s is EntityCommandBufferSystem ? 3 : 2;
            }
            m_Systems = m_Systems.GroupBy(Part).OrderBy(g => g.Key).SelectMany(g => Order(g.ToList())).ToList();
        }

        static List<ComponentSystemBase> Order(List<ComponentSystemBase> systems)
        {
            var byType = systems.ToDictionary(s => s.GetType());
            var preceding = systems.ToDictionary(s => s, s => new HashSet<ComponentSystemBase>());
            foreach (var s in systems)
            {
                foreach (var b in s.GetType().GetCustomAttributes<UpdateBeforeAttribute>(true))
                    if (byType.TryGetValue(b.SystemType, out var other)) preceding[other].Add(s);
                foreach (var a in s.GetType().GetCustomAttributes<UpdateAfterAttribute>(true))
                    if (byType.TryGetValue(a.SystemType, out var other)) preceding[s].Add(other);
            }
            var left = systems.OrderBy(s => s.GetType().FullName, StringComparer.Ordinal).ToList();
            var result = new List<ComponentSystemBase>();
            while (left.Count > 0)
            {
                // When a cycle leaves no system ready, the first one left in type-name order is
                // taken, unlike Unity, which throws on circular UpdateBefore/UpdateAfter.
                var next = left.FirstOrDefault(s => preceding[s].All(result.Contains)) ?? left[0];
                result.Add(next);
                left.Remove(next);
            }
            return result;
        }
    }

    public class InitializationSystemGroup : ComponentSystemGroup { }
    public class SimulationSystemGroup : ComponentSystemGroup { }
    public class PresentationSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class LateSimulationSystemGroup : ComponentSystemGroup { }

    public abstract class EntityCommandBufferSystem : ComponentSystem
    {
        readonly List<EntityCommandBuffer> m_Pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            m_Pending.Add(buffer);
            return buffer;
        }

        /// <summary>
        /// Ignores the handle here; in Unity the producer job is completed before the buffers are
        /// played back.
        /// </summary>
        public void AddJobHandleForProducer(JobHandle producerJob) { }

        protected override void OnUpdate()
        {
            var pending = m_Pending.ToArray();
            m_Pending.Clear();
            foreach (var buffer in pending)
            {
                if (buffer.IsCreated) buffer.Playback(EntityManager);
                buffer.Dispose();
            }
        }
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public class EndInitializationEntityCommandBufferSystem : EntityCommandBufferSystem { }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem { }
}
