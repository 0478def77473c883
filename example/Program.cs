/*
 * Runs the game headless from the command line: it reads the options, boots the engine and the
 * first scene, then steps frames until the frame limit or a quit request. Scripted device presses
 * are applied before each frame. Every frame runs the engine's frame, then the animation step,
 * then the UI submit, in that order. Every 60th frame prints a state line with the scene, the
 * player and each guard's objective read from its ECS entity. The input file is parsed before
 * booting into presses sorted by frame, each holding a closure that acts on the current device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using ElroMex.Components;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace ElroMex.Example
{
    // The Unity player's part and no more: the load-point hooks, the default ECS world, the scenes,
    // the frame loop, the devices fed from an input file, and the UI input module's submit.
    //   dotnet run --project example -- [--frames N] [--input FILE] [--scene K]
    public static class Program
    {
        /// <summary>
        /// Frames between state lines: with 60, the lines print at frames 60, 120, 180 and so on.
        /// </summary>
        const int StateEvery = 60;

        public static int Main(string[] args)
        {
            // With no --frames, the limit is int.MaxValue, so only a quit request ends the loop.
            int frames = int.MaxValue, firstScene = Scenes.MainMenuScene;
            string inputFile = null;
            // Options come in name/value pairs, so the index steps by two. An unknown name exits
            // with code 2 before anything boots.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--input": inputFile = args[i + 1]; break;
                    case "--scene": firstScene = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            // Reading the presses before Boot means a malformed input file throws before any scene
            // loads.
            var presses = inputFile == null ? new List<Press>() : ReadPresses(inputFile);

            // Subscribed before Boot so the first scene's load is logged as well.
            SceneManager.sceneLoaded += (scene, mode) =>
                Console.WriteLine("[frame " + Time.frameCount + "] loaded scene " + scene.buildIndex + " " + scene.name + (mode == LoadSceneMode.Additive ? " (additive)" : ""));
            Boot(firstScene);

            int next = 0;
            // Frames count from 1, the same numbering as FRAME in the input file.
            for (int frame = 1; frame <= frames && !EngineLoop.QuitRequested; frame++)
            {
                while (next < presses.Count && presses[next].Frame <= frame) presses[next++].Apply();
                RunFrame();
                if (frame % StateEvery == 0) Console.WriteLine(StateLine(frame));
            }
            Console.WriteLine(EngineLoop.QuitRequested ? "quit after frame " + Time.frameCount : "stopped after frame " + Time.frameCount);
            return 0;
        }

        // What the player does before the first frame: the load-point hooks, the default world, the scenes.
        public static void Boot(int firstScene)
        {
            var assemblies = new[] { typeof(EngineLoop).Assembly, typeof(MainMenu).Assembly };
            // The load-point hooks run in three phases: before the default world exists, after the
            // scenes are registered, and after the first scene has loaded.
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, assemblies);
            DefaultWorldInitialization.Initialize("Default World");
            Scenes.RegisterAll();
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.BeforeSceneLoad, assemblies);
            SceneManager.LoadScene(firstScene);
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterSceneLoad, assemblies);
        }

        // One frame as the player runs it: the engine's frame, the animation system's step, the UI input module's submit.
        public static void RunFrame()
        {
            // Animation steps after the engine's frame, so its transitions and hitboxes act on
            // this frame's triggers and health.
            EngineLoop.RunFrame();
            PlayerAnimation.Step();
            SubmitSelected();
        }

        // What the scene's UI input module does: the arrow keys move the selection (automatic navigation, below);
        // Enter or the gamepad's south button submits the selected control.
        public static void SubmitSelected()
        {
            var system = EventSystem.current;
            // With nothing selected, neither arrow navigation nor submit happens.
            if (system == null || system.currentSelectedGameObject == null) return;
            MoveSelection(system);
            // The submit goes to the selection after any arrow move, so Right and Enter in the
            // same frame submit the newly selected control.
            bool submit = Keyboard.current != null && Keyboard.current[Key.Enter].wasPressedThisFrame;
            submit |= Gamepad.current != null && Gamepad.current[GamepadButton.South].wasPressedThisFrame;
            if (!submit) return;
            var data = new BaseEventData(system);
            // Every ISubmitHandler on the selected object gets the same event data.
            foreach (var handler in system.currentSelectedGameObject.GetComponents<ISubmitHandler>()) handler.OnSubmit(data);
        }

        // Selects the nearest active, interactable selectable in the arrow's direction, scored like Unity's
        // automatic navigation (distance along the direction over squared distance).
        static void MoveSelection(EventSystem system)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Only one direction is taken per frame: up wins over down, down over left, and left
            // over right.
            var move = keyboard[Key.UpArrow].wasPressedThisFrame ? Vector2.up : keyboard[Key.DownArrow].wasPressedThisFrame ? Vector2.down
                : keyboard[Key.LeftArrow].wasPressedThisFrame ? Vector2.left : keyboard[Key.RightArrow].wasPressedThisFrame ? Vector2.right : Vector2.zero;
            if (move == Vector2.zero) return;
            var from = system.currentSelectedGameObject;
            UnityEngine.UI.Selectable best = null;
            float bestScore = 0f;
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Selectable>())
            {
                if (candidate.gameObject == from || !candidate.isActiveAndEnabled || !candidate.interactable) continue;
                Vector2 offset = candidate.transform.position - from.transform.position;
                float along = Vector2.Dot(move, offset);
                // Candidates behind the selection or exactly to its side are skipped.
                if (along <= 0f) continue;
                // Example, moving right: a candidate at (1,0) scores 1, one at (2,0) scores 2/4 =
                // 0.5 and one at (1,1) scores 1/2 = 0.5, so the near, aligned one wins. On a tie
                // the first one found stays, because the score must be strictly greater.
                float score = along / offset.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            // If no candidate lies ahead, the selection stays where it is.
            if (best != null) best.Select();
        }

        static string StateLine(int frame)
        {
            var line = new StringBuilder();
            line.AppendFormat(CultureInfo.InvariantCulture, "[frame {0}] scene={1}", frame, SceneManager.GetActiveScene().name);
            var player = PlayerController.Instance;
            if (player != null && player.Transform != null)
                line.AppendFormat(CultureInfo.InvariantCulture, " player=({0:0.00},{1:0.00}) health={2:0.#}", player.Transform.position.x, player.Transform.position.y, player.Health);
            int n = 0;
            foreach (var guard in UnityEngine.Object.FindObjectsOfType<Enemy>())
            {
                // Uses the component's own transform when the character's Transform is null.
                var p = guard.Transform != null ? guard.Transform.position : guard.transform.position;
                // A guard's number follows the order FindObjectsOfType returns, so it can label a
                // different guard from one line to the next.
                line.AppendFormat(CultureInfo.InvariantCulture, " guard{0}=({1:0.00},{2:0.00}) {3}", n++, p.x, p.y, ObjectiveOf(guard));
            }
            return line.ToString();
        }

        static string ObjectiveOf(Enemy guard)
        {
            var owner = guard.GetComponent<GameObjectEntity>();
            var manager = owner != null ? owner.EntityManager : null;
            // Gives "no-entity" when the guard has no GameObjectEntity, no manager or no live
            // entity.
            if (manager == null || !manager.Exists(owner.Entity)) return "no-entity";
            var entity = owner.Entity;
            // The first match wins: a dead guard reads "dead" even if it still holds Objective or
            // patrol data, and a paused patrol is reported before a plain patrol.
            if (manager.HasComponent<Dead>(entity)) return "dead";
            if (manager.HasComponent<Objective>(entity)) return "objective:" + manager.GetComponentData<Objective>(entity).Type;
            if (manager.HasComponent<TargetData>(entity)) return "target";
            if (manager.HasComponent<PausePatrolData>(entity)) return "patrol(paused)";
            if (manager.HasComponent<PatrolData>(entity)) return "patrol";
            return "idle";
        }

        // ---- the input file: lines "FRAME DEVICE.CONTROL down|up", '#' starts a comment ----
        sealed class Press
        {
            public int Frame;
            public Action Apply;
        }

        static List<Press> ReadPresses(string path)
        {
            var list = new List<Press>();
            int number = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                number++;
                // Everything after the first '#' is dropped. Blank and comment-only lines are
                // skipped but still counted, so errors name the right line.
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                // A null separator array splits on any whitespace, and runs of spaces give no
                // empty parts.
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Example: "120 keyboard.space down" gives frame 120, control keyboard.space,
                // down. Any other shape throws with path:line.
                if (parts.Length != 3 || !int.TryParse(parts[0], out int frame) || (parts[2] != "down" && parts[2] != "up"))
                    throw new FormatException(path + ":" + number + ": expected 'FRAME DEVICE.CONTROL down|up'");
                list.Add(new Press { Frame = frame, Apply = ControlAction(parts[1], parts[2] == "down", path + ":" + number) });
            }
            // The sort by frame is what lets Main apply presses with a single cursor.
            list.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            return list;
        }

        static Action ControlAction(string control, bool down, string where)
        {
            int dot = control.IndexOf('.');
            // The device is the text before the first dot and the name is the rest, so
            // "gamepad.leftStick.up" gives device gamepad and name leftStick.up.
            string device = dot < 0 ? control : control.Substring(0, dot), name = dot < 0 ? "" : control.Substring(dot + 1);
            switch (device.ToLowerInvariant())
            {
                case "keyboard":
                    // Key names parse case-insensitively, so "keyboard.enter" maps to Key.Enter.
                    if (Enum.TryParse(name, true, out Key key))
                        return () => { if (down) Keyboard.current.Press(key); else Keyboard.current.Release(key); };
                    break;
                case "mouse":
                    // A trailing "Button" is removed, so "mouse.leftButton" and "mouse.left" both
                    // parse as MouseButton.Left.
                    if (Enum.TryParse(Strip(name, "Button"), true, out MouseButton mouseButton))
                        return () => { if (down) Mouse.current.Press(mouseButton); else Mouse.current.Release(mouseButton); };
                    break;
                case "gamepad":
                    // A gamepad is added at parse time if none exists, so the gamepad closures
                    // have a device to act on.
                    if (Gamepad.current == null) InputSystem.AddDevice<Gamepad>();
                    if (name.StartsWith("leftStick.", StringComparison.OrdinalIgnoreCase))
                    {
                        // "leftStick.up down" pushes the stick fully up; any "up" line for the
                        // stick returns it to centre, whatever its direction.
                        var direction = StickDirection(name.Substring("leftStick.".Length));
                        if (direction != null)
                            return () => Gamepad.current.SetLeftStick(down ? direction.Value : Vector2.zero);
                    }
                    else if (Enum.TryParse(Strip(name.StartsWith("button", StringComparison.OrdinalIgnoreCase) ? name.Substring(6) : name, "Button"), true, out GamepadButton padButton))
                        return () => { if (down) Gamepad.current.Press(padButton); else Gamepad.current.Release(padButton); };
                    break;
            }
            // Reached for an unknown device or a name that does not parse; the message gives the
            // file and line.
            throw new FormatException(where + ": unknown control '" + control + "'");
        }

        static string Strip(string name, string suffix) =>
            name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - suffix.Length) : name;

        static Vector2? StickDirection(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "left": return Vector2.left;
                case "right": return Vector2.right;
                case "up": return Vector2.up;
                case "down": return Vector2.down;
                default: return null;
            }
        }
    }
}
