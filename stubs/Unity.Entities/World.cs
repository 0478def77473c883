// Stand-in for Unity.Entities.World and DefaultWorldInitialization (working): systems of the loaded assemblies, placed in groups, ticked by the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Entities
{
    public class World : IDisposable
    {
        readonly List<ComponentSystemBase> m_Systems = new List<ComponentSystemBase>();
        readonly Dictionary<Type, ComponentSystemBase> m_ByType = new Dictionary<Type, ComponentSystemBase>();

        public static World DefaultGameObjectInjectionWorld { get; set; }

        /// <summary>
        /// The name argument is dropped, unlike Unity's World, which keeps it as its Name.
        /// </summary>
        public World(string name)
        {
            EntityManager = new EntityManager(this);
            IsCreated = true;
        }

        public bool IsCreated { get; private set; }
        public EntityManager EntityManager { get; }
        public TimeData Time { get; private set; }
        internal IReadOnlyList<ComponentSystemBase> Systems => m_Systems;

        public void SetTime(TimeData newTimeData) => Time = newTimeData;

        public T GetOrCreateSystem<T>() where T : ComponentSystemBase => (T)GetOrCreateSystem(typeof(T));

        internal ComponentSystemBase GetOrCreateSystem(Type type)
        {
            if (m_ByType.TryGetValue(type, out var system)) return system;
            system = (ComponentSystemBase)Activator.CreateInstance(type, true);
            m_ByType[type] = system;
            m_Systems.Add(system);
            try
            {
                system.Create(this);
            }
            catch
            {
                m_ByType.Remove(type);
                m_Systems.Remove(system);
                throw;
            }
            return system;
        }

        // Stops and destroys every system, last created first.
        public void Dispose()
        {
            for (int i = m_Systems.Count - 1; i >= 0; i--)
            {
                try { m_Systems[i].Destroy(); }
                catch (Exception e) when (!UnityEngine.EngineLoop.ThrowExceptions) { UnityEngine.Debug.LogException(e); }
            }
            m_Systems.Clear();
            m_ByType.Clear();
            IsCreated = false;
            if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
        }
    }

    public static class DefaultWorldInitialization
    {
        // Host entry point: replaces the default world with a new one holding every system class of this assembly and the game
        // assembly "ElroMex", placed by [UpdateInGroup] (default SimulationSystemGroup; a group without it is a root that only
        // its own caller ticks), and hooks the three root groups to the player loop.
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            // editorWorld is ignored here, unlike Unity, where it picks which systems an editor
            // world gets.
            World.DefaultGameObjectInjectionWorld?.Dispose();
            var world = new World(defaultWorldName);
            World.DefaultGameObjectInjectionWorld = world;
            var roots = new[] { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };
            foreach (var type in roots.Concat(SystemTypes()))
            {
                try { world.GetOrCreateSystem(type); }
                catch (Exception e) when (!UnityEngine.EngineLoop.ThrowExceptions) { UnityEngine.Debug.LogException(e); }
            }
            foreach (var system in world.Systems.ToList())
            {
                var group = GroupOf(system.GetType());
                try { if (group != null) ((ComponentSystemGroup)world.GetOrCreateSystem(group)).AddSystemToUpdateList(system); }
                catch (Exception e) when (!UnityEngine.EngineLoop.ThrowExceptions) { UnityEngine.Debug.LogException(e); }
            }
            foreach (var group in world.Systems.OfType<ComponentSystemGroup>()) group.SortSystems();

            UnityEngine.EngineLoop.InitializationPhase = () => Tick(typeof(InitializationSystemGroup), true);
            UnityEngine.EngineLoop.SimulationPhase = () => Tick(typeof(SimulationSystemGroup), false);
            UnityEngine.EngineLoop.PresentationPhase = () => Tick(typeof(PresentationSystemGroup), false);
            return world;
        }

        static void Tick(Type root, bool setTime)
        {
            var world = World.DefaultGameObjectInjectionWorld;
            if (world == null || !world.IsCreated) return;
            if (setTime) world.SetTime(new TimeData(UnityEngine.Time.time, UnityEngine.Time.deltaTime));
            world.GetOrCreateSystem(root).Update();
        }

        static Type GroupOf(Type type)
        {
            var attribute = type.GetCustomAttribute<UpdateInGroupAttribute>(true);
            if (attribute != null && typeof(ComponentSystemGroup).IsAssignableFrom(attribute.GroupType) && !attribute.GroupType.IsAbstract)
                return attribute.GroupType;
            return typeof(ComponentSystemGroup).IsAssignableFrom(type) ? null : typeof(SimulationSystemGroup);
        }

        static IEnumerable<Type> SystemTypes()
        {
            // Only this assembly and the one named below are searched for system types, where
            // Unity gathers systems from every loaded assembly.
            var assemblies = new List<Assembly> { typeof(World).Assembly };
            try { assemblies.Add(Assembly.Load("ElroMex")); }
            catch (Exception) { }
            return assemblies.Distinct().SelectMany(Types)
                .Where(t => typeof(ComponentSystemBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters
                            && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
        }

        static Type[] Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }
    }
}
