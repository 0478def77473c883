using System;
using System.IO;
using System.Runtime.CompilerServices;
using ElroMex.Example;
using UnityEngine;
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

        // Runs frames as the example does, the UI input module's submit included.
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame();
                Program.SubmitSelected();
            }
        }
    }
}
