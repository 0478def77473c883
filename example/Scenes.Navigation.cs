using System;
using ElroMex.Behaviours;
using ElroMex.Components;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElroMex.Example
{
    public static partial class Scenes
    {
        // Level 12 also holds a footman lieutenant who summons and orders his guards.
        public const int LieutenantScene = 12;

        static void BuildNavigation()
        {
            NewLedge();
            if (SceneManager.GetActiveScene().buildIndex == LieutenantScene)
                NewLieutenant(-4f);
        }

        // ---- a ledge over the left of the level (x -15.5..-10.5, top y 5) as the second platform ----
        // The navigation data holds it as the editor bakes it: tiles one unit apart, a ledge at each end,
        // and, of the links FindEntryTiles makes between it and the ground, a jump up from four tiles out
        // and a fall down to two tiles out at each end (the generator's Awake calculates the paths).
        static void NewLedge()
        {
            NewBlock("Ledge", new Vector2(-13f, 4.75f), new Vector2(5f, 0.5f));

            var nav = UnityEngine.Object.FindObjectOfType<NavigationDataGenerator>();
            var ground = nav.Platforms[0];
            var ledge = new NavigationDataGenerator.Platform { bounds = new Bounds(new Vector2(-15f, 5f), Vector3.zero) };
            for (int x = -15; x <= -11; x++)
            {
                ledge.tiles.Add(new NavigationDataGenerator.Tile
                {
                    point = new Vector2(x, 5f),
                    origin = new Vector2(x, 6f),
                    index = x + 15,
                    visibility = VISIBILITY.NORMAL,
                    height = NavigationDataGenerator.TILE_HEIGHT,
                    ledge = x == -15 || x == -11,
                });
                ledge.bounds.Encapsulate(new Vector2(x - 0.5f, 5f));
                ledge.bounds.Encapsulate(new Vector2(x + 0.5f, 5f + NavigationDataGenerator.TILE_HEIGHT));
            }
            ledge.bounds.size = new Vector3(ledge.bounds.size.x, ledge.bounds.size.y, 100f);
            nav.Platforms.Add(ledge);

            NavigationDataGenerator.Tile Ground(int x) => ground.tiles.Find(t => Mathf.RoundToInt(t.point.x) == x);
            void Link(NavigationDataGenerator.Platform from, NavigationDataGenerator.Tile origin, int to, NavigationDataGenerator.Tile destination, NavigationDataGenerator.Entry.Method method)
            {
                from.adjacent.Add(new NavigationDataGenerator.Entry { originIdx = nav.Platforms.IndexOf(from), origin = origin, platformIdx = to, destination = destination, method = method });
            }
            Link(ground, Ground(-19), 1, ledge.tiles[0], NavigationDataGenerator.Entry.Method.JUMP);
            Link(ground, Ground(-7), 1, ledge.tiles[4], NavigationDataGenerator.Entry.Method.JUMP);
            Link(ledge, ledge.tiles[0], 0, Ground(-17), NavigationDataGenerator.Entry.Method.FALL);
            Link(ledge, ledge.tiles[4], 0, Ground(-9), NavigationDataGenerator.Entry.Method.FALL);
        }

        // ---- a footman lieutenant as his prefab holds him: sight, the rally ability, and the guard
        // prefab he summons (two of them) at his own position; his replacements come from the level's spawners.
        static Enemy NewLieutenant(float x)
        {
            var lieutenant = NewCharacter<Enemy>("Lieutenant", new Vector2(x, 0f), HunterLayer, TEAM.HUNTER, CharacterID.GUARD, new Type[0], NewLoadout("Lieutenant", false));
            SetField(lieutenant.gameObject.AddComponent<SimpleLineOfSightComponent>(), "m_SerializedData", new SimpleLineOfSightData { angle = 180f, distance = 10f });
            var footman = EngineLoop.BuildPrefab(() => NewGuard("Footman", 0f, new PatrolData(new Unity.Mathematics.float2(0f, 1f), 0f, 1f)).transform.parent.gameObject);
            var controller = lieutenant.gameObject.AddComponent<FootmanLieutenantController>();
            SetField(controller, "m_NumGuards", 2);
            SetField(controller, "m_FootmanShield", footman);
            SetField(controller, "m_Footman", footman);
            SetField(controller, "m_Rally", NewAbility("Lieutenant_Rally", "Rally"));
            return lieutenant;
        }

        // ---- player two as the scene holds them: an auxiliary InputHistory over an enemy who
        // carries the AuxiliaryPlayerOverride. Tests add it over a living enemy.
        public static InputHistory NewPlayerTwo(Enemy enemy)
        {
            var root = new GameObject("Player2");
            root.SetActive(false);
            var input = root.AddComponent<InputHistory>();
            SetField(input, "m_AuxiliaryPlayer", true);
            root.SetActive(true);
            enemy.Transform.SetParent(root.transform, true);
            enemy.gameObject.AddComponent<AuxiliaryPlayerOverride>();
            return input;
        }
    }
}
