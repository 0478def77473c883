using System;
using System.Reflection;
using Com.LuisPedroFonseca.ProCamera2D;
using ElroMex.Components;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace ElroMex.Example
{
    // The level's world and presentation parts: the themed tilemap, the lights and camera helpers,
    // the audio zones, the player's tendrils and the scripted scene hooks; and the main menu's
    // showcase camera.
    public static partial class Scenes
    {
        public static readonly Vector2Int TerrainCells = new Vector2Int(30, -3);   // lower-left cell of the themed block, past the right wall
        public const int TerrainWidth = 3, TerrainHeight = 2, ShapeCount = 11;
        public const string SignObjective = "FIND THE EXIT";

        static void BuildWorld(GameObject camera, PlayerController player, Enemy guard)
        {
            // The player prefab's name; CutsceneTriggers looks the player up as "Player_Monster/Sprite".
            var playerRoot = player.transform.parent;
            playerRoot.name = "Player_Monster";

            NewThemedTerrain();
            NewLighting(camera, player);
            NewAudio();
            NewTendrils(playerRoot);
            NewCutscenes(playerRoot, guard);
        }

        // ---- the tilemap grid with its layers and a block of themed wall/floor tiles ----
        static void NewThemedTerrain()
        {
            var grid = new GameObject("Tilemap Grid", typeof(Grid));
            var config = grid.AddComponent<TilemapSceneConfig>();
            SetField(grid.GetComponent<RefreshTilemapsOnAwake>(), "m_Environment", ThemeTileConfig.ENVIRONMENT.PRISON);
            SetField(config, "m_TilemapRendererMaterial", new Material((Shader)null) { name = "Tilemap" });
            // The editor step that made the scene's layers.
            config.Initialize();

            var shapes = new ThemedTile[ShapeCount];
            for (int i = 0; i < shapes.Length; i++) shapes[i] = NewThemedTile<ThemedTile>("Wall_" + i);
            var wallFloor = NewThemedTile<ThemedTileWallFloor>("WallFloor");
            wallFloor.m_Tiles = shapes;

            var terrain = grid.transform.Find("Terrain Layer").GetComponent<Tilemap>();
            for (int y = 0; y < TerrainHeight; y++)
                for (int x = 0; x < TerrainWidth; x++)
                    terrain.SetTile(new Vector3Int(TerrainCells.x + x, TerrainCells.y + y, 0), wallFloor);
        }

        // A tile with a template sprite and a theme: one entry per ENVIRONMENT in enum order; the
        // prison and the cathedral have two variants each, the rest keep the template.
        static T NewThemedTile<T>(string name) where T : ThemedTile
        {
            var tile = ScriptableObject.CreateInstance<T>();
            tile.name = name;
            SetField(tile, "m_TemplateSprite", Blank<Sprite>(name));

            var theme = ScriptableObject.CreateInstance<ThemeTileConfig>();
            theme.name = name + "_Theme";
            var entryType = typeof(ThemeTileConfig).GetNestedType("EnvironmentConfig", BindingFlags.NonPublic);
            var values = (ThemeTileConfig.ENVIRONMENT[])Enum.GetValues(typeof(ThemeTileConfig.ENVIRONMENT));
            var entries = Array.CreateInstance(entryType, values.Length);
            foreach (var environment in values)
            {
                object entry = Activator.CreateInstance(entryType);
                SetField(entry, "Environment", environment);
                if (environment == ThemeTileConfig.ENVIRONMENT.PRISON || environment == ThemeTileConfig.ENVIRONMENT.CATHEDRAL)
                    SetField(entry, "Variants", new[] { Blank<Sprite>(name + "_" + environment + "_0"), Blank<Sprite>(name + "_" + environment + "_1") });
                entries.SetValue(entry, (int)environment);
            }
            SetField(theme, "m_Environments", entries);
            SetField(tile, "m_ThemeConfiguration", theme);
            return tile;
        }

        // ---- lights, lighting passes and the camera's helpers ----
        static void NewLighting(GameObject camera, PlayerController player)
        {
            var mainCamera = camera.GetComponent<Camera>();
            var lock_ = camera.AddComponent<CameraLock>();
            lock_.MinimumYPosition = 1f;
            lock_.MaximumYPosition = 8f;

            // The normals pass and the layered pass render from child cameras of the main one.
            var normals = NewChild(camera.transform, "Normals Camera", typeof(Camera), typeof(ChildCamera), typeof(OutputNormals));
            normals.GetComponent<OutputNormals>().Shader = Blank<Shader>("OutputNormals");
            var layers = NewChild(camera.transform, "Layers Camera", typeof(Camera), typeof(ChildCamera), typeof(LayeredRenderer));
            layers.GetComponent<LayeredRenderer>().Layers = new[]
            {
                new LayeredRenderer.LayerRender { LayerMask = LayerMask.GetMask("Default"), RenderTexture = Blank<RenderTexture>("Background"), BackgroundColor = Color.black },
                new LayeredRenderer.LayerRender { LayerMask = LayerMask.GetMask("Foreground"), RenderTexture = Blank<RenderTexture>("Foreground"), BackgroundColor = new Color(0f, 0f, 0f, 0f), Shader = Blank<Shader>("Emission") },
            };
            var quality = camera.AddComponent<CameraQualitySettings>();
            quality.HighQualityLayers = -1;
            quality.LowQualityLayers = LayerMask.GetMask("Default", "Foreground");
            quality.ChildCameras = new[] { normals, layers };

            // The light mask's material scales with the pixel-perfect zoom.
            var zoomMask = camera.AddComponent<ZoomMaterialWithCamera>();
            SetField(zoomMask, "m_Camera", camera.AddComponent<ProCamera2DPixelPerfect>());
            SetField(zoomMask, "m_Material", new Material((Shader)null) { name = "LightMask" });

            var runner = new GameObject("Lighting Systems").AddComponent<LightingSystemsRunner>();
            SetField(runner, "m_Camera", mainCamera);
            SetField(runner, "m_ReticleCamera", mainCamera);

            // A lamp over the guard's beat: its per-pixel light reports when a sprite is in reach.
            var lamp = new GameObject("Lamp", typeof(GameObjectEntity), typeof(PerPixelLight2D));
            lamp.transform.position = new Vector3(6f, 1.5f, 0f);

            // A flickering torch (its lights share an instanced material) and a lightning window.
            var torch = new GameObject("Torch", typeof(SharedLightMaterial));
            torch.transform.position = new Vector3(-6f, 2f, 0f);
            var flicker = torch.AddComponent<FlickerEffect>();
            SetField(flicker, "m_LightRenderer", new Renderer[] { NewLight(torch.transform, "Torch Add", "_Strength", 0.8f), NewLight(torch.transform, "Torch Mul", "_Strength", 0.6f) });
            var window = new GameObject("Lightning Window");
            var lightning = window.AddComponent<LightningEffect>();
            SetField(lightning, "m_MultiplyLightRenderer", NewLight(window.transform, "Lightning Mul", "_Lightning", 0f));
            SetField(lightning, "m_AdditiveLightRenderer", NewLight(window.transform, "Lightning Add", "_Lightning", 0f));

            // The torch-lit cell the player starts in tints characters inside it.
            var zone = new GameObject("Lighting Zone", typeof(BoxCollider2D));
            zone.transform.position = new Vector3(-12f, 2f, 0f);
            zone.GetComponent<BoxCollider2D>().size = new Vector2(4f, 4f);
            zone.GetComponent<BoxCollider2D>().isTrigger = true;
            SetField(zone.AddComponent<CharacterLightingZone>(), "m_Color", new Color(1f, 0.8f, 0.6f, 1f));

            // A banner in the player's colours with its own normal map.
            var banner = new GameObject("Banner", typeof(SpriteRenderer));
            banner.transform.position = new Vector3(-4f, 3f, 0f);
            banner.GetComponent<SpriteRenderer>().sprite = Blank<Sprite>("Banner");
            banner.AddComponent<AssignPalette>().Palette = (SpritePalette)FieldOf(typeof(Character), "m_ActivePalette").GetValue(player);
            banner.AddComponent<AssignNormalMap>().NormalMap = new Texture2D(1, 1) { name = "Banner_Normal" };
        }

        static Renderer NewLight(Transform parent, string name, string property, float value)
        {
            var light = NewChild(parent, name, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            light.sprite = Blank<Sprite>(name);
            var material = new Material((Shader)null) { name = name };
            material.SetFloat(Shader.PropertyToID(property), value);
            light.sharedMaterial = material;
            return light;
        }

        // ---- the footstep clips and a stone floor the player walks onto ----
        static void NewAudio()
        {
            var audio = new GameObject("Audio").AddComponent<AudioManager>();
            audio.m_SFX_Footsteps = new[] { Blank<AudioClip>("Footstep_0"), Blank<AudioClip>("Footstep_1"), Blank<AudioClip>("Footstep_2") };

            var stone = new GameObject("Stone Floor", typeof(BoxCollider2D));
            stone.transform.position = new Vector3(-6f, 1f, 0f);
            stone.GetComponent<BoxCollider2D>().size = new Vector2(4f, 2f);
            stone.GetComponent<BoxCollider2D>().isTrigger = true;
            SetField(stone.AddComponent<FootstepTypeZone>(), "m_Type", FootstepTypeZone.GROUNDTYPE.STONE);
        }

        // ---- the player's tendrils, beside its sprite ----
        static void NewTendrils(Transform playerRoot)
        {
            var tendrils = NewChild(playerRoot, "Tendrils");
            var manager = tendrils.AddComponent<TentacleManager>();
            SetField(manager, "m_Material", new Material((Shader)null) { name = "Tendril" });
            SetField(manager, "m_Texture", new Texture2D(1, 1) { name = "Tendril" });
            SetField(manager, "m_TendrilCurves", new[] { new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)) });
        }

        // ---- scripted scene hooks ----
        static void NewCutscenes(Transform playerRoot, Enemy guard)
        {
            // A sign in view at the start: seeing it sets the objective.
            var sign = new GameObject("Sign", typeof(SpriteRenderer));
            sign.transform.position = new Vector3(-9f, 2f, 0f);
            sign.GetComponent<SpriteRenderer>().sprite = Blank<Sprite>("Sign");
            var signHooks = sign.AddComponent<CutsceneTriggers>();
            ((UnityEngine.Events.UnityEvent)FieldOf(typeof(CutsceneTriggers), "m_OnSight").GetValue(signHooks)).AddListener(() => signHooks.Common_SetPrimaryObjective(SignObjective));

            // The guard's death opens the gate (it slides up) and shows the key after half a second.
            var gateFrame = new GameObject("Gate Frame");
            gateFrame.transform.position = new Vector3(10f, 0f, 0f);
            var gate = NewChild(gateFrame.transform, "Gate", typeof(SpriteRenderer));
            var key = NewChild(gateFrame.transform, "Key", typeof(SpriteRenderer));
            key.SetActive(false);
            var gateHooks = gateFrame.AddComponent<CutsceneTriggers>();
            var onDeath = new UnityEngine.Events.UnityEvent();
            onDeath.AddListener(() => gateHooks.SlideTransformTo(gate.transform, Vector2.zero, new Vector2(0f, 3f), 1f, Vector2.zero));
            onDeath.AddListener(() => gateHooks.Common_SetActiveAfterDelay(key, true, 0.5f));
            SetField(gateHooks, "m_OnCharacterDeath", new CutsceneTriggers.CharacterDeathEvent { Target = guard, Event = onDeath });

            // The way out at the far right, past the warp exit: entering it completes the level for the player
            // and brings up the skill screen.
            var exit = new GameObject("Exit Cutscene", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            exit.transform.position = new Vector3(19.4f, 1f, 0f);
            var exitHooks = exit.AddComponent<CutsceneTriggers>();
            var onEnter = new UnityEngine.Events.UnityEvent();
            onEnter.AddListener(playerRoot.GetComponentInChildren<PlayerController>().LevelComplete);
            onEnter.AddListener(exitHooks.ExitLevelToSkillSelection);
            SetField(exitHooks, "m_OnPlayerEnterZone", new CutsceneTriggers.EnterZoneEvent { Target = playerRoot, Event = onEnter, Size = new Vector2(1.2f, 4f), Active = true, OneTime = true });

            // Seasonal dressing: the garland replaces the plain banner through December.
            var garland = new GameObject("Garland", typeof(SpriteRenderer));
            garland.SetActive(false);
            var plain = new GameObject("Plain Banner", typeof(SpriteRenderer));
            var holiday = new GameObject("Holiday").AddComponent<HolidayToggle>();
            SetDate(holiday, "m_Start", 1, 12);
            SetDate(holiday, "m_End", 31, 12);
            SetField(holiday, "m_EnableIfTrue", new[] { garland });
            SetField(holiday, "m_DisableIfTrue", new[] { plain });
        }

        static void SetDate(HolidayToggle toggle, string field, int day, int month)
        {
            object date = Activator.CreateInstance(FieldOf(typeof(HolidayToggle), field).FieldType);
            SetField(date, "Day", day);
            SetField(date, "Month", month);
            SetField(toggle, field, date);
        }

        // ---- the main menu's showcase camera pans over a slowly zooming backdrop ----
        static void BuildMenuCameras()
        {
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(PanCamera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 0f, -10f);
            camera.GetComponent<PanCamera>().Velocity = new Vector2(0.5f, 0f);
            var zoom = new GameObject("Backdrop Zoom").AddComponent<OscillateZoom>();
            zoom.m_Texture = Blank<RenderTexture>("Backdrop");
            zoom.m_Transform = new GameObject("Backdrop").transform;
        }

        static GameObject NewChild(Transform parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
