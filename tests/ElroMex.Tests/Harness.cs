using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using ElroMex.Example;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The engine stand-in is one global player loop: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElroMex.Tests
{
    // Starts the game the way the example does, on a fresh loop and a fresh data folder.
    static class Harness
    {
        // A player process runs the AfterAssembliesLoaded load point before any game code can run; a test may touch
        // the game (e.g. ProgressionSelections.Clear) before its first Boot, so the test process does it as it loads.
        [ModuleInitializer]
        internal static void AssembliesLoaded() =>
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, typeof(EngineLoop).Assembly, typeof(MainMenu).Assembly);

        public static void Boot(int scene)
        {
            EngineLoop.Reset();
            var data = Path.Combine(Path.GetTempPath(), "ElroMex.Tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ELROMEX_DATA", data);
            Program.Boot(scene);
        }

        // Runs frames as the example does: the animation step and the UI input module's submit included.
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Program.RunFrame();
        }

        // Runs frames until the condition holds; false if it never does within the limit.
        public static bool Until(int frames, Func<bool> done)
        {
            for (int i = 0; i < frames; i++)
            {
                Frames(1);
                if (done()) return true;
            }
            return false;
        }

        // Holds the key for some frames, lets it go, then runs the settle frames (a tap holds it for one or two).
        public static void Press(Key key, int frames, int settle = 0)
        {
            Keyboard.current.Press(key);
            Frames(frames);
            Keyboard.current.Release(key);
            Frames(settle);
        }

        // Every entity's component of type T in the default world.
        public static T[] All<T>() where T : struct, IComponentData
        {
            var array = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(typeof(T)).ToComponentDataArray<T>(Unity.Collections.Allocator.Temp);
            var result = new T[array.Length];
            for (int i = 0; i < result.Length; i++) result[i] = array[i];
            array.Dispose();
            return result;
        }

        // The entity a GameObjectEntity gives the component's object.
        public static Entity EntityOf(Component c) => c.GetComponent<GameObjectEntity>().Entity;

        // An instance field read by name, public or not.
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }
}
