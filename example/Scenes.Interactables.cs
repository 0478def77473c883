/*
 * Builds the level's interactables and the enemies that answer them. BuildInteractables places a
 * lever, key, gate and warp door, makes two spawners and a guard prefab, and wires the bell to a
 * dormant wave and the player's transform to a mob spawner. Both spawners go to the lieutenant if
 * the scene has one, to the wave and to the mob spawner, and the same reinforcement prefab fills
 * both the wave and the mob list. AddPosition copies the transform's position when it is called,
 * so every object is placed before it runs.
 */
using System;
using ElroMex.Components;
using ElroMex.Interactables;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Example
{
    public static partial class Scenes
    {
        // The level's interactables and spawning, around the player and behind the door:
        //   wall -20 | gate (1 key) -19 | bell -16 | key -14 | player -12 | lever -8 | warp door -4 | ... | door 15 | warp exit 17.5 | wall 20
        // Spawners stand at -19 and 19: the bell wakes a wave of reinforcements, mobs come for the monster form, and the
        // lieutenant (level 12) summons replacements there.
        // Every interactable carries the Position authoring component the scene holds for it.
        static void BuildInteractables(GameObject door, GameObject bell, PlayerController player)
        {
            // The door and bell arrive already placed, so their components record where the scene
            // put them.
            AddPosition(door);
            AddPosition(bell);

            var lever = NewInteractable<Toggleable>("Lever", -8f);
            SetField(lever, "m_Label", "Pull Lever");
            SetField(lever, "m_OnInteraction", new UnityEvent());
            SetField(lever, "m_ToggledOn", new UnityEvent());
            SetField(lever, "m_ToggledOff", new UnityEvent());
            SetField(lever, "m_Suspicious", new ElroMex.Interactables.Interactable.SuspiciousData { Filter = SuspiciousActivity.TEAMFILTER.ALL_BUT, Team = TEAM.MONSTER, Amount = 0.25f });

            var key = new GameObject("Key", typeof(SpriteRenderer), typeof(GameObjectEntity));
            // Set before AddPosition, so the key's component records (-14, 0.5).
            key.transform.position = new Vector3(-14f, 0.5f, 0f);
            AddPosition(key);
            var keyScript = key.AddComponent<Pickup>();
            SetField(keyScript, "m_OnPickup", new UnityEvent());
            keyScript.pickupSound = "event:/SFX/Key_Pickup";

            var gate = new GameObject("Gate", typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(GameObjectEntity));
            gate.transform.position = new Vector3(-19f, 0f, 0f);
            var gateCollider = gate.GetComponent<BoxCollider2D>();
            // With the offset at half the 4.5 height, the collider spans y 0 to 4.5 above the
            // gate's base at y 0.
            gateCollider.size = new Vector2(0.5f, 4.5f);
            gateCollider.offset = new Vector2(0f, 2.25f);
            AddPosition(gate);
            var gateScript = gate.AddComponent<Door>();
            SetField(gateScript, "m_OpenSprite", Blank<Sprite>("Gate_Open"));
            SetField(gateScript, "m_ShutSprite", Blank<Sprite>("Gate_Shut"));
            SetField(gateScript, "m_RequiredKeys", 1);
            gateScript.openDoor = "event:/SFX/Gate_Open";
            gateScript.closeDoor = "event:/SFX/Gate_Close";

            // The exit is a bare transform with no PositionComponent; it only serves as the warp
            // door's destination.
            var exit = new GameObject("WarpExit").transform;
            exit.position = new Vector3(17.5f, 1f, 0f);
            var warp = NewInteractable<WarpDoor>("WarpDoor", -4f);
            SetField(warp, "m_Label", "Enter");
            SetField(warp, "m_MaxOccupants", 1);
            SetField(warp, "m_Destination", exit);

            // Spawners stand at y 1 and carry no PositionComponent.
            var spawners = new[] { NewSpawner("SpawnerLeft", -19f), NewSpawner("SpawnerRight", 19f) };
            var lieutenant = UnityEngine.Object.FindObjectOfType<FootmanLieutenantController>();
            // FindObjectOfType returns null when the scene has no lieutenant, and then his spawn
            // locations are left as they are.
            if (lieutenant != null) SetField(lieutenant, "m_SpawnLocations", spawners);
            var reinforcement = EngineLoop.BuildPrefab(() =>
            {
                // BuildPrefab builds the guard once, and the wave and the mob spawner share the
                // result.
                var guard = NewCharacter<Enemy>("Reinforcement", Vector2.zero, HunterLayer, TEAM.HUNTER, CharacterID.GUARD, new Type[0], NewLoadout("Guard", false));
                SetField(guard.gameObject.AddComponent<SimpleLineOfSightComponent>(), "m_SerializedData", new SimpleLineOfSightData { angle = 60f, distance = 10f });
                // The prefab is the guard's parent object, not the guard itself.
                return guard.transform.parent.gameObject;
            });

            // The bell's responders: a wave that waits, inactive, until the bell wakes it.
            var waves = new GameObject("Reinforcements");
            // Deactivated before WaveManager is added, so Unity holds back its Awake until the
            // bell activates the object.
            waves.SetActive(false);
            var waveManager = waves.AddComponent<WaveManager>();
            SetField(waveManager, "m_Target", player);
            SetField(waveManager, "m_SpawnLocation", spawners);
            SetField(waveManager, "m_StartImmedietely", false);
            // One unit of two reinforcements, both counted, so the wave completes only when both
            // are dealt with.
            var unit = new WaveManager.Wave.Unit { characters = new[] { reinforcement, reinforcement }, alert = 30f, countedTowardsWaveCompletion = true, unitObjective = new UnitObjective() };
            SetField(waveManager, "m_Waves", new[] { new WaveManager.Wave { units = new[] { unit } } });
            var waveComplete = new WaveManager.WaveCompleteEvent();
            // Each finished wave reports to the player.
            waveComplete.AddListener(player.WaveComplete);
            SetField(waveManager, "m_OnWaveComplete", waveComplete);
            // The all-waves event is created with no listeners.
            SetField(waveManager, "m_OnAllWavesComplete", new WaveManager.CompleteEvent());
            // The bell must already carry an AlarmBell; otherwise GetComponent returns null here.
            SetField(bell.GetComponent<AlarmBell>(), "m_GuardsToAnswerAlarm", waveManager);

            // Mobs that hunt the monster form: the first 10 s after the player transforms, then 10 s and 5 s later.
            var mobs = new GameObject("MobSpawns").AddComponent<SpawnManager>();
            // At most six mobs are alive at once, whatever the timers ask for.
            mobs.m_MaxLiveEnemies = 6;
            mobs.m_Target = player;
            mobs.m_SpawnLocation = spawners;
            mobs.m_MobSpawner = new[]
            {
                new SpawnManager.MobSpawner
                {
                    enemies = new[] { reinforcement },
                    options = SpawnManager.SPAWN_OPTIONS.ON_TRANSFORM | SpawnManager.SPAWN_OPTIONS.START_TIME | SpawnManager.SPAWN_OPTIONS.REPEAT_TIME,
                    timeUntilStart = 10f,
                    repeatTime = 10f,
                    repeatDecay = 5f,
                },
            };
        }

        /// <summary>
        /// The object is placed and given its PositionComponent before T is added, so T is the last
        /// component on it.
        /// </summary>
        static T NewInteractable<T>(string name, float x) where T : ElroMex.Interactables.Interactable
        {
            var go = new GameObject(name, typeof(SpriteRenderer), typeof(GameObjectEntity));
            go.transform.position = new Vector3(x, 0f, 0f);
            AddPosition(go);
            return go.AddComponent<T>();
        }

        static Spawner NewSpawner(string name, float x)
        {
            var spawner = new GameObject(name).AddComponent<Spawner>();
            spawner.transform.position = new Vector3(x, 1f, 0f);
            return spawner;
        }

        static void AddPosition(GameObject go)
        {
            // Vector3 to Vector2 drops z, so only x and y are stored, as a snapshot that later
            // moves do not update.
            SetField(go.AddComponent<PositionComponent>(), "m_SerializedData", new Position((float2)(Vector2)go.transform.position));
        }
    }
}
