using System;
using System.IO;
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
