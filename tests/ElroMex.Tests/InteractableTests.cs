/*
 * Plays the level scene through the harness's frame loop and simulated keyboard to check its
 * interactables: the lever, the key and gate, the doors, the warp door, the alarm bell and the
 * waves of reinforcements the bell calls. Each test boots a fresh scene, then holds A or D for a
 * counted number of frames so the player stops beside a chosen object, and taps F through
 * Interact. It then checks both sides of the game: the MonoBehaviours (labels, private fields read
 * by reflection, tips) and the entities in the default world. Walks are measured in frames, so
 * changing walk speed or the scene layout changes which object ends up nearest after each press.
 */
using System.Collections.Generic;
using System.Linq;
using ElroMex.Components;
using ElroMex.Example;
using ElroMex.Interactables;
using FMODUnity;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace ElroMex.Tests
{
    // J33-J36 on the level (scene 8): wall -20 | gate (1 key) -19 | bell -16 | key -14 | player -12 | lever -8 |
    // warp door -4 | guard 6 | door 15 | warp exit 17.5 | wall 20; spawners at -19 (in view) and 19 (out of view).
    public class InteractableTests
    {
        /// <summary>
        /// Read on every use rather than cached, so it always gives the default world left by the
        /// latest Boot.
        /// </summary>
        static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
        static PlayerController Player => PlayerController.Instance;
        /// <summary>
        /// First throws when no active component of type T has that name, so a renamed scene object
        /// fails the test at lookup rather than later.
        /// </summary>
        static T Find<T>(string name) where T : Component => Object.FindObjectsOfType<T>().First(c => c.name == name);
        static Entity PlayerEntity { get { Player.GetEntity(out var e, out _); return e; } }

        // F is the keyboard's Interact (DPAD_UP).
        static void Interact(int framesAfter = 5) => Harness.Press(Key.F, 2, framesAfter);

        /// <summary>
        /// Runs three frames after booting so every test starts from a scene that has already been
        /// stepped, not from the boot frame.
        /// </summary>
        static void Boot()
        {
            Harness.Boot(8);
            Harness.Frames(3);
        }

        // Walks left to the bell and rings it; returns the time of the ring.
        static float RingBell()
        {
            // From the start at x -12, 25 frames of A reach the key at -14 and 20 more reach the
            // bell at -16, so 45 frames in one hold go straight to the bell; the 20 settle frames
            // let the current interactable update.
            Harness.Press(Key.A, 45, settle: 20);
            Assert.IsType<AlarmBell>(Player.CurrentInteractable);
            // F is held by hand instead of through Interact so that the time can be read between
            // the two frames of the tap.
            Keyboard.current.Press(Key.F);
            Harness.Frames(1);
            // The ring happens on the first frame F is down, so this Time.time is the value J35
            // compares with MoraleSystem.m_LastAlarmSounded.
            float time = Time.time;
            Harness.Frames(1);
            Keyboard.current.Release(Key.F);
            return time;
        }

        /// <summary>
        /// Matches on the parent's name, so any Enemy without a parent transform throws a
        /// NullReferenceException here.
        /// </summary>
        static Enemy LevelGuard() => Object.FindObjectsOfType<Enemy>().First(e => e.transform.parent.name == "Guard");
        /// <summary>
        /// Reinforcements are counted by a parent name starting with "Reinforcement"; tests call
        /// this again after frames to see newly spawned units.
        /// </summary>
        static Enemy[] Reinforcements() => Object.FindObjectsOfType<Enemy>().Where(e => e.transform.parent.name.StartsWith("Reinforcement")).ToArray();

        [Fact]
        public void J33_NearestInteractableBecomesCurrentAndInteractFlipsTheLever()
        {
            Boot();
            var lever = Find<Toggleable>("Lever");
            var log = new List<string>();
            // The event fields are private, so listeners are attached through Harness.Field; the
            // log records the order in which the events fire.
            Harness.Field<UnityEvent>(lever, "m_OnInteraction").AddListener(() => log.Add("interaction"));
            var activity = new List<SuspiciousActivity>();
            // The lever's suspicion is raised before its toggle events, and the awareness systems use it up in the same frame.
            Harness.Field<UnityEvent>(lever, "m_ToggledOn").AddListener(() => { log.Add("on"); activity.AddRange(Harness.All<SuspiciousActivity>()); });
            Harness.Field<UnityEvent>(lever, "m_ToggledOff").AddListener(() => log.Add("off"));
            // At the start position no interactable is current yet.
            Assert.Null(Player.CurrentInteractable);

            Harness.Press(Key.D, 25, settle: 20);
            Assert.Same(lever, Player.CurrentInteractable);
            // The CurrentInteractable component on the player entity must point at the same object
            // the MonoBehaviour property reports.
            Assert.Equal(Harness.EntityOf(lever), Manager.GetComponentData<CurrentInteractable>(PlayerEntity).Entity);
            Assert.Contains(Object.FindObjectsOfType<TutorialTip>(), tip => tip.GetComponent<Text>().text == "Pull Lever");

            Interact();
            // The interaction event fires before the toggle event, within a single tap.
            Assert.Equal(new[] { "interaction", "on" }, log);
            Assert.True(Harness.Field<bool>(lever, "m_State"));
            Assert.Contains(activity, a => a.Exclude == PlayerEntity && a.Amount == 0.25f && a.Team == TEAM.MONSTER);

            // A second tap toggles the lever back; the log keeps growing, so the whole sequence is
            // checked in order.
            Interact();
            Assert.Equal(new[] { "interaction", "on", "interaction", "off" }, log);
            Assert.False(Harness.Field<bool>(lever, "m_State"));
        }

        [Fact]
        public void J33_CurrentInteractableFollowsTheNearestInRangeAndIsClearedOutOfRange()
        {
            Boot();
            Harness.Press(Key.A, 25, settle: 20);
            Assert.Equal("Pickup Key", Player.CurrentInteractable.Label);
            // 25 frames reach the key and 20 more the bell, so the nearest object changes from
            // "Pickup Key" to "Ring Bell".
            Harness.Press(Key.A, 20, settle: 20);
            Assert.Equal("Ring Bell", Player.CurrentInteractable.Label);
            Assert.Equal(Harness.EntityOf(Find<AlarmBell>("AlarmBell")), Manager.GetComponentData<CurrentInteractable>(PlayerEntity).Entity);

            // Walking back right: the key is nearest again, then nothing is in range, then the lever.
            // Each change takes down the old tip; the HUD's prompt shows the current one.
            var labels = new List<string>();
            var tips = new Dictionary<string, string>();
            var hud = Player.Lifebar;
            bool componentWhileNone = false;
            Keyboard.current.Press(Key.D);
            // D stays held for the whole loop, which ends early once the lever is current; 90
            // frames is only a cap.
            for (int i = 0; i < 90 && !(Player.CurrentInteractable is Toggleable); i++)
            {
                Harness.Frames(1);
                var label = Player.CurrentInteractable?.Label ?? "none";
                // Only changes are appended, so the list reads as the sequence of distinct current
                // objects along the walk.
                if (labels.LastOrDefault() != label) labels.Add(label);
                // Each label keeps its last snapshot, in the form "tip texts joined by + / HUD
                // prompt label or no prompt".
                tips[label] = string.Join("+", Object.FindObjectsOfType<TutorialTip>().Select(t => t.GetComponent<Text>().text))
                    + " / " + (hud.InteractablePrompt.activeSelf ? hud.InteractableLabel.text : "no prompt");
                // Catches a CurrentInteractable component that is left on the player entity while
                // nothing is in range.
                if (label == "none") componentWhileNone |= Manager.HasComponent<CurrentInteractable>(PlayerEntity);
            }
            Keyboard.current.Release(Key.D);
            Assert.Equal(new[] { "Ring Bell", "Pickup Key", "none", "Pull Lever" }, labels);
            Assert.False(componentWhileNone);
            // " / no prompt" means that, out of range, no tip exists and the HUD prompt is hidden.
            Assert.Equal(new[] { "Pickup Key / Pickup Key", " / no prompt", "Pull Lever / Pull Lever" }, new[] { tips["Pickup Key"], tips["none"], tips["Pull Lever"] });
        }

        [Fact]
        public void J34_KeyUnlocksTheGateAndInteractTogglesItsColliderAndComponents()
        {
            Boot();
            var gate = Find<Door>("Gate");
            var entity = Harness.EntityOf(gate);
            var collider = gate.GetComponent<BoxCollider2D>();
            var key = Find<Pickup>("Key");
            // A baseline count, so that Skip(sounds) looks only at one-shots played after this
            // point.
            int sounds = RuntimeManager.PlayedOneShots.Count;

            Harness.Press(Key.A, 25, settle: 20);
            Assert.Same(key, Player.CurrentInteractable);
            Interact();
            Assert.Equal(1, Player.Keys);
            Assert.Equal(1, Player.Lifebar.NumKeys);
            // Unity's overloaded equality makes a destroyed object compare equal to null.
            Assert.True(key == null);
            Assert.Contains(RuntimeManager.PlayedOneShots.Skip(sounds), s => s.Path == "event:/SFX/Key_Pickup");

            // 40 more frames of A go from the key at -14 to the gate at -19.
            Harness.Press(Key.A, 40, settle: 20);
            Assert.Same(gate, Player.CurrentInteractable);
            Assert.Equal("LOCKED", gate.Label);
            // The first tap with a key only removes Locked; the collider stays enabled until a
            // second tap opens the gate.
            Interact();
            Assert.False(Manager.HasComponent<Locked>(entity));
            Assert.Equal("Open Door", gate.Label);
            Assert.True(collider.enabled);

            Interact();
            Assert.False(collider.enabled);
            Assert.Equal("Gate_Open", gate.GetComponent<SpriteRenderer>().sprite.name);
            Assert.True(Manager.HasComponent<Open>(entity));
            Assert.False(Manager.HasComponent<Shut>(entity));
            // Opening sets a short cooldown on the gate entity.
            Assert.InRange(Manager.GetComponentData<CooldownData>(entity).Duration, 0.1f, 0.25f);
            Assert.Contains(RuntimeManager.PlayedOneShots.Skip(sounds), s => s.Path == "event:/SFX/Gate_Open");
            Assert.Equal("Close Door", gate.Label);

            // The wait puts the closing tap after the cooldown set on opening.
            Harness.Frames(30);
            Interact();
            Assert.True(collider.enabled);
            Assert.True(Manager.HasComponent<Shut>(entity));
            Assert.False(Manager.HasComponent<Open>(entity));
            // Unlocking, opening and closing leave the carried key count at 1.
            Assert.Equal(1, Player.Keys);
        }

        [Fact]
        public void J34_DoorsAreLockedForTheirFirstSecondAndTheGateWhileTheKeyIsMissing()
        {
            // Boots with a single frame instead of Boot() so the door's lock during its first
            // second can still be seen.
            Harness.Boot(8);
            Harness.Frames(1);
            var door = Find<Door>("Door");
            var gate = Find<Door>("Gate");
            Assert.True(door.Locked);
            // Calls Interact directly, without walking up to the door; while the door is locked it
            // stays closed.
            door.Interact(Player);
            Assert.True(door.Closed);

            Harness.Frames(60);
            Assert.False(door.Locked);
            Assert.True(gate.Locked);

            // Without the key the gate stays locked: a harmless mistake the door checks for.
            Harness.Press(Key.A, 25, settle: 20);
            // The first press stops at the key without picking it up, so the player reaches the
            // gate with no key.
            Harness.Press(Key.A, 40, settle: 20);
            Assert.Same(gate, Player.CurrentInteractable);
            Interact();
            Assert.Equal(0, Player.Keys);
            Assert.True(gate.Locked);
            Assert.True(gate.Closed);
            Assert.Equal("LOCKED", gate.Label);
        }

        [Fact]
        public void J34_WarpDoorMovesThePlayerBehindTheDoorWithFades()
        {
            Boot();
            var warp = Find<WarpDoor>("WarpDoor");
            // 60 frames of D walk past the lever at -8 to the warp door at -4.
            Harness.Press(Key.D, 60, settle: 20);
            Assert.Same(warp, Player.CurrentInteractable);
            // Only two frames after the tap, the fade has begun but the player has not moved yet.
            Interact(2);
            var fader = GameObject.Find("ScenePreviewer").GetComponent<Image>();
            Assert.True(fader.color.a > 0f);
            Assert.True(Player.Transform.position.x < 0f);

            Harness.Frames(16);
            // After 16 more frames the player and the camera are both at the warp exit, 17.5.
            Assert.Equal(17.5f, Player.Transform.position.x, 2);
            Assert.Equal(17.5f, Camera.main.transform.position.x, 2);
            // 30 more frames complete the fade back in and restore the player's colour.
            Harness.Frames(30);
            Assert.Equal(0f, fader.color.a);
            Assert.Equal(Player.DefaultColor, Player.SpriteRenderer.color);
        }

        [Fact]
        public void J34_KeyCarriedByAGuardDropsWhereTheGuardDies()
        {
            Boot();
            var key = Find<Pickup>("Key");
            var guard = LevelGuard();

            // The guard picks the key up through the same Interact call the player uses.
            key.Interact(guard);
            Harness.Frames(1);
            Assert.Equal(1, guard.Keys);
            Assert.False(key.gameObject.activeSelf);
            // FindObjectsOfType skips inactive objects, so the carried, deactivated key is not
            // found.
            Assert.Empty(Object.FindObjectsOfType<Pickup>());

            float x = guard.Transform.position.x;
            // 100 damage kills the guard, which should drop the carried key.
            guard.OnHitReceived(100f, 0f, Vector2.zero, Player);
            Harness.Frames(2);
            Assert.True(key == null);
            var dropped = Assert.Single(Object.FindObjectsOfType<Pickup>());
            // The dropped pickup is a new object at the guard's x, compared to one decimal place.
            Assert.Equal(x, dropped.transform.position.x, 1);
            Assert.True(Manager.HasComponent<ElroMex.Components.Interactable>(Harness.EntityOf(dropped)));
        }

        [Fact]
        public void J34_DoorOpensForAnApproachingGuard()
        {
            Boot();
            var door = Find<Door>("Door");
            RingBell();
            bool thought = false;
            // Up to 120 frames are allowed; thought records whether any reinforcement had Thinking
            // on any frame of the approach.
            for (int i = 0; i < 120 && !door.Opened; i++)
            {
                Harness.Frames(1);
                thought |= Reinforcements().Any(e => e.HasEntityData<Thinking>());
            }
            Assert.True(door.Opened);
            Assert.True(thought);
            Assert.True(Manager.HasComponent<Open>(Harness.EntityOf(door)));
            Assert.Equal("Close Door", door.Label);
        }

        [Fact]
        public void J35_RingingTheBellAlertsTheGuardsAndWakesTheReinforcements()
        {
            Boot();
            var bell = Find<AlarmBell>("AlarmBell");
            var waves = Harness.Field<WaveManager>(bell, "m_GuardsToAnswerAlarm");
            var guard = LevelGuard();
            // The wave manager's object stays inactive until the bell is rung.
            Assert.False(waves.gameObject.activeSelf);

            float rang = RingBell();
            Assert.Equal(rang, MoraleSystem.m_LastAlarmSounded);
            Assert.True(bell.GetComponent<Animator>().GetBool("trigger"));

            // 30 frames after the ring, the waves are active and one alert entity sits at the
            // bell's x (-16) with a cooldown of about 2.
            Harness.Frames(30);
            Assert.True(waves.gameObject.activeSelf);
            var alerts = Manager.CreateEntityQuery(ComponentType.ReadOnly<AlarmBellAlert>()).ToEntityArray(Unity.Collections.Allocator.Temp);
            Assert.Equal(1, alerts.Length);
            Assert.Equal(-16f, Manager.GetComponentData<Position>(alerts[0]).Value.x);
            Assert.Equal(2f, Manager.GetComponentData<CooldownData>(alerts[0]).Duration, 1);
            // The level guard is not alerted yet at this point; 130 more frames bring the alert.
            Assert.False(guard.HasEntityData<Alerted>());

            Harness.Frames(130);
            Assert.True(guard.GetEntityData<Alerted>().Duration > 55f);
            Assert.True(guard.GetEntityData<Alertness>().Value >= 0.5f);
            Assert.Equal(2, Reinforcements().Length);
            // Both reinforcements must carry exactly this combined set of objective flags.
            var type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.PATROL_POSITION | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.SEARCH_AREA | OBJECTIVETYPE.BECOME_RESPONDER;
            Assert.All(Reinforcements(), e => Assert.Equal(type, e.GetEntityData<Objective>().Type));
        }

        [Fact]
        public void J35_ThePlayerCannotRingTheBellAgainWithinThreeSeconds()
        {
            Boot();
            float first = RingBell();
            // The player has not moved and is still beside the bell, so this tap comes within
            // three seconds and leaves the ring time unchanged.
            Harness.Frames(60);
            Interact();
            Assert.Equal(first, MoraleSystem.m_LastAlarmSounded);

            Harness.Frames(120);
            // By now the second ring is accepted and replaces the ring time.
            Interact(0);
            Assert.True(MoraleSystem.m_LastAlarmSounded > first + 3f);
        }

        [Fact]
        public void J36_WaveSpawnsAtTheHiddenSpawnerAndReportsItsCompletion()
        {
            Boot();
            var waves = Harness.Field<WaveManager>(Find<AlarmBell>("AlarmBell"), "m_GuardsToAnswerAlarm");
            var reported = new List<string>();
            waves.OnWaveComplete.AddListener(i => reported.Add("wave " + i));
            waves.OnAllWavesComplete.AddListener(() => reported.Add("all"));

            RingBell();
            // After 40 frames the first report has arrived although no reinforcement has died yet.
            Harness.Frames(40);
            Assert.Equal(new[] { "wave 0" }, reported);
            Assert.False(Find<Spawner>("SpawnerRight").IsVisible);
            Assert.True(Find<Spawner>("SpawnerLeft").IsVisible);
            var spawned = Reinforcements();
            Assert.Equal(2, spawned.Length);
            // Both units spawn at x above 15, from the right spawner at 19, which is out of view.
            Assert.All(spawned, e => Assert.True(e.Transform.position.x > 15f));
            Assert.All(spawned, e => Assert.True(e.GetEntityData<Alerted>().Duration > 25f));

            spawned[0].OnHitReceived(100f, 0f, Vector2.zero, Player);
            Harness.Frames(5);
            Assert.Equal(new[] { "wave 0" }, reported);
            spawned[1].OnHitReceived(100f, 0f, Vector2.zero, Player);
            Harness.Frames(5);
            // The second and "all" reports come only after the second of the two units dies.
            Assert.Equal(new[] { "wave 0", "wave 1", "all" }, reported);
            // The player's stats count one completed set of waves.
            Assert.Equal(1, Harness.Field<Dictionary<string, object>>(Player, "m_PlayerStats")["waves_completed"]);
        }

        [Fact]
        public void J36_AWaveWithNoTargetSpawnsAndAnUncountedPropDoesNotEndIt()
        {
            Boot();
            var waves = Harness.Field<WaveManager>(Find<AlarmBell>("AlarmBell"), "m_GuardsToAnswerAlarm");
            // Clearing the target must not stop the wave from spawning.
            Scenes.SetField(waves, "m_Target", null);                // the target is optional
            var wave = Harness.Field<WaveManager.Wave[]>(waves, "m_Waves")[0];
            var prop = EngineLoop.BuildPrefab(() => new GameObject("Prop"));   // no Enemy on it
            // Adds a second unit made of a bare GameObject; it has no Enemy, so Reinforcements()
            // never counts it.
            wave.units = new[] { wave.units[0], new WaveManager.Wave.Unit { characters = new[] { prop }, unitObjective = new UnitObjective() } };
            var reported = new List<int>();
            waves.OnWaveComplete.AddListener(reported.Add);

            RingBell();
            Harness.Frames(40);
            var spawned = Reinforcements();
            Assert.Equal(2, spawned.Length);
            spawned[0].OnHitReceived(100f, 0f, Vector2.zero, Player);
            Harness.Frames(5);
            // With one counted guard still standing, the second report does not come.
            Assert.Equal(new[] { 0 }, reported);                     // one counted guard still stands
        }

        [Fact]
        public void J36_MobsComeOnlyForTheMonsterFormAtShrinkingIntervals()
        {
            // Three levels played through first: their guards go with them without dying and leave the count.
            Boot();
            // Each pass fires the exit cutscene's event, waits 370 frames, presses Escape, and
            // then expects the next level's scene to be active.
            for (int level = 9; level <= 11; level++)
            {
                var exit = Object.FindObjectsOfType<CutsceneTriggers>().First(t => t.name == "Exit Cutscene");
                Harness.Field<CutsceneTriggers.EnterZoneEvent>(exit, "m_OnPlayerEnterZone").Event.Invoke();
                Harness.Frames(6 * 60 + 10);
                Harness.Press(Key.Escape, 2, settle: 120);
                Assert.Equal("Level" + level, SceneManager.GetActiveScene().name);
            }
            Harness.Frames(120);
            // None of the earlier levels' reinforcements remain.
            Assert.Empty(Reinforcements());

            // What the transformation's animation event does.
            Player.SetLoadout(1);
            var spawnTimes = new List<float>();
            float start = Time.time;
            // Counts 32 seconds at 60 frames each and records a time whenever the reinforcement
            // count grows, measured from the loadout change.
            for (int i = 0; i < 60 * 32; i++)
            {
                int before = Reinforcements().Length;
                Harness.Frames(1);
                if (Reinforcements().Length > before) spawnTimes.Add(Time.time - start);
            }
            // Three spawns, at about 10 s, 20 s and 25 s: the gaps are 10, 10 and then 5, each
            // rounded to whole seconds.
            Assert.Equal(3, spawnTimes.Count);
            Assert.Equal(10f, spawnTimes[0], 0);
            Assert.Equal(10f, spawnTimes[1] - spawnTimes[0], 0);
            Assert.Equal(5f, spawnTimes[2] - spawnTimes[1], 0);
            var mob = Reinforcements()[0];
            Assert.True(mob.HasEntityData<Berserk>());
            // The mob's target is the player's entity.
            Assert.Equal(PlayerEntity, mob.GetEntityData<TargetData>().Value);
        }
    }
}
