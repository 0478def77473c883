/*
 * Boots the game's scenes and checks world, lighting, audio, camera, cutscene, entity and
 * networking behaviour by stepping frames and then reading engine and ECS state. Most tests start
 * with Harness.Boot and read state only after stepping with Harness.Frames. The static helpers at
 * the top are shared by every test. Find and Id wrap scene lookup and shader property ids. Manager
 * reaches the default ECS world. Get reads component data whose type is known only by name, and
 * With snapshots the entities matching a query. Tests change global state such as time scale,
 * settings, input devices and console output; console output is put back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using BeardedManStudios.Forge.Networking;
using BeardedManStudios.Forge.Networking.Frame;
using BeardedManStudios.Forge.Networking.Generated;
using Com.LuisPedroFonseca.ProCamera2D;
using ElroMex.Components;
using ElroMex.Example;
using FMOD.Studio;
using FMODUnity;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using Xunit;

namespace ElroMex.Tests
{
    // World, presentation and housekeeping jobs (J37-J42, J44, J45), from the start.
    public class WorldTests
    {
        static GameObject Find(string path) => GameObject.Find(path);
        /// <summary>
        /// Shader.PropertyToID turns a property name into the int key that MaterialPropertyBlock
        /// and Material getters accept; the same name always maps to the same id.
        /// </summary>
        static int Id(string property) => Shader.PropertyToID(property);
        /// <summary>
        /// An expression-bodied property, so the default world is fetched again on each access and
        /// follows whatever world exists after a boot or scene load.
        /// </summary>
        static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
        /// <summary>
        /// Looked up again on each use. Once the guard object is destroyed, GameObject.Find returns
        /// null and the GetComponent call throws.
        /// </summary>
        static Enemy Guard => Find("Guard/Sprite").GetComponent<Enemy>();

        // The game's internal ECS data, read by name.
        static Type Data(string name) => typeof(Character).Assembly.GetType("ElroMex.Components." + name);
        /// <summary>
        /// GetComponentData&lt;T&gt; is generic, so for a type known only by name it is closed over
        /// Data(type) at run time and invoked on Manager. The component comes back boxed, which is
        /// why callers read its fields through Harness.Field. An unknown name makes Data return
        /// null, and MakeGenericMethod then throws.
        /// </summary>
        static object Get(Entity e, string type) => typeof(EntityManager).GetMethod("GetComponentData").MakeGenericMethod(Data(type)).Invoke(Manager, new object[] { e });
        static Entity[] With(Type type)
        {
            // The Allocator.Temp native array is copied element by element into a managed array,
            // so callers can use LINQ and xUnit collection asserts on it.
            var all = Manager.CreateEntityQuery(type).ToEntityArray(Unity.Collections.Allocator.Temp);
            var result = new Entity[all.Length];
            for (int i = 0; i < result.Length; i++) result[i] = all[i];
            return result;
        }

        static MaterialPropertyBlock Block(Renderer renderer)
        {
            // A fresh block on each call, so values left over from an earlier read cannot show
            // through. GetPropertyBlock fills it with the renderer's current overrides.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block;
        }

        // ---- J37 ----
        [Fact]
        public void J37_TilesTakeTheSpriteOfTheSceneEnvironmentAndTheirShape()
        {
            Harness.Boot(Scenes.GameScene);
            // One frame is all the test waits before expecting the environment to be set and the
            // tiles to carry their themed sprites.
            Harness.Frames(1);

            Assert.Equal(ThemeTileConfig.ENVIRONMENT.PRISON, RefreshTilemapsOnAwake.CurrentEnvironment);
            var terrain = Find("Tilemap Grid/Terrain Layer").GetComponent<Tilemap>();
            // Offsets from the block's origin cell, e.g. Cell(1, 0) is one cell right of
            // Scenes.TerrainCells on the bottom row.
            Vector3Int Cell(int x, int y) => new Vector3Int(Scenes.TerrainCells.x + x, Scenes.TerrainCells.y + y, 0);
            // The 3x2 block by its neighbours: bottom row shapes 3, 8, 4; top row 2, 0, 1.
            int[,] shape = { { 3, 8, 4 }, { 2, 0, 1 } };
            // The shape table is indexed [y, x] with y = 0 as the bottom row, so Cell(0, 0) must
            // start with "Wall_3_PRISON_" and Cell(1, 1) with "Wall_0_PRISON_". The table is 2x3,
            // so a larger TerrainWidth or TerrainHeight would index past it and throw.
            for (int y = 0; y < Scenes.TerrainHeight; y++)
                for (int x = 0; x < Scenes.TerrainWidth; x++)
                    Assert.StartsWith("Wall_" + shape[y, x] + "_PRISON_", terrain.GetSprite(Cell(x, y)).name);

            // The terrain layer's composite holds the block.
            var composite = terrain.GetComponent<CompositeCollider2D>();
            // The composite bounds below only reflect the tiles when the tilemap collider feeds
            // the composite.
            Assert.True(terrain.GetComponent<TilemapCollider2D>().usedByComposite);
            // Centre (31.5, -2) with size (3, 2) spans x 30 to 33 and y -3 to -1, the 3x2 block
            // and nothing else.
            Assert.Equal(new Bounds(new Vector3(31.5f, -2f, 0f), new Vector3(3f, 2f, 0f)), composite.bounds);
            // GetComponentsInChildren returns renderers in hierarchy order and Assert.Equal
            // compares sequences in order, so reordering the grid's children breaks this even with
            // the same sorting values.
            Assert.Equal(new[] { 1, 5, 2, 2, 2 }, Find("Tilemap Grid").GetComponentsInChildren<TilemapRenderer>().Select(r => r.sortingOrder));

            // An environment without variants keeps each shape's template sprite.
            RefreshTilemapsOnAwake.CurrentEnvironment = ThemeTileConfig.ENVIRONMENT.QUEENSWOOD;
            // Tiles resolve their sprite when refreshed, so without this the cells would keep
            // their prison sprites after the environment changes.
            terrain.RefreshAllTiles();
            // The middle bottom cell has shape 8, and with no variant it must be named exactly
            // "Wall_8", with no environment suffix.
            Assert.Equal("Wall_8", terrain.GetSprite(Cell(1, 0)).name);
        }

        // ---- J38 ----
        [Fact]
        public void J38_BlocksCarryPaletteAndMaps_TheZoneTints_TheHaloFollowsTheShade()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(10);
            var player = PlayerController.Instance;

            var palette = player.ActivePalette.Texture;
            // The palette is one row of 256 entries with point filtering; its entry at x = 2 must
            // be exactly gray.
            Assert.Equal((256, 1, FilterMode.Point), (palette.width, palette.height, palette.filterMode));
            Assert.Equal(Color.gray, palette.GetPixel(2, 0));
            var own = Block(player.GetComponent<SpriteRenderer>());
            // Assert.Same checks that the renderer's block holds the very same Texture2D instance
            // as the active palette, not an equal one.
            Assert.Same(palette, own.GetTexture(Id("_SwapTex")));
            Assert.NotNull(own.GetTexture(Id("_NormalTex")));
            var banner = Find("Banner").GetComponent<AssignNormalMap>();
            var bannerBlock = Block(banner.GetComponent<Renderer>());
            Assert.Same(palette, bannerBlock.GetTexture(Id("_SwapTex")));
            Assert.Same(banner.NormalMap, bannerBlock.GetTexture(Id("_NormalTex")));
            // The banner is expected to carry Unity's built-in black texture in its emission slot.
            Assert.Same(Texture2D.blackTexture, bannerBlock.GetTexture(Id("_EmissionTex")));

            // The player starts in the torch-lit zone.
            Assert.Equal(Find("Lighting Zone").GetComponent<CharacterLightingZone>().Color, player.DefaultColor);

            // In plain sight the halo stays dark; in a patch of shade it comes up, and fades when the shade goes.
            var halo = Harness.Field<Entity>(Get(Harness.EntityOf(player), "HaloLight"), "Value");
            // A local function, so every call reads the halo's Alpha component afresh instead of
            // the value at the time it was defined.
            float Alpha() => Harness.Field<float>(Get(halo, "Alpha"), "Value");
            Assert.Equal(0f, Alpha());
            GameObject shade = null;
            EngineLoop.Build(() =>
            {
                // The shade is built inside EngineLoop.Build as a GameObjectEntity, so its
                // components become ECS data of an entity at the player's spot.
                shade = new GameObject("Shade", typeof(GameObjectEntity));
                shade.transform.position = player.Transform.position;
                // The wrapper components keep their data in a private m_SerializedData field, so
                // it is set by reflection. The cast chain goes Vector3 to Vector2 to float2,
                // dropping z.
                Scenes.SetField(shade.AddComponent<PositionComponent>(), "m_SerializedData", new Position((Unity.Mathematics.float2)(Vector2)shade.transform.position));
                // A NEGATIVE modifier with near, normal and far distances of 3, 5 and 7 is what
                // the test uses to push the player's visibility down to NEAR.
                Scenes.SetField(shade.AddComponent<VisibilityModifierComponent>(), "m_SerializedData", new VisibilityModifierData { NearVisibilityDistance = 3f, NormalVisibilityDistance = 5f, FarVisiblityDistance = 7f, Conditions = VISIBILITYMODIFIERCONDITIONS.NEGATIVE });
            });
            // Seventy frames are given for visibility to drop and the halo to reach full alpha;
            // the next two asserts expect both.
            Harness.Frames(70);
            Assert.Equal(VISIBILITY.NEAR, Manager.GetComponentData<Visibility>(Harness.EntityOf(player)).Value);
            Assert.Equal(1f, Alpha());
            // Unity's Destroy takes effect at the end of the frame, so the following 70 frames
            // cover both the removal and the fade back to 0.
            UnityEngine.Object.Destroy(shade);
            Harness.Frames(70);
            Assert.Equal(0f, Alpha());
        }

        [Fact]
        public void J38_LampsLightSpritesInView_MusicCountsGuardsOnScreen_TorchesFlicker_LightningStrikes()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(8);
            var lamp = Find("Lamp").GetComponent<PerPixelLight2D>();
            // Before the camera moves, the lamp has no targets and the unalert music parameter is
            // 0.
            Assert.False(lamp.HasTargets);
            Assert.Equal(0f, MusicManager.Parameters.EosUnalert);

            // The camera over the guards' beat, as ProCamera2D would take it.
            Camera.main.transform.position = new Vector3(6f, 3f, -10f);
            Harness.Frames(8);
            Assert.True(lamp.HasTargets);
            Assert.True(MusicManager.Parameters.EosUnalert >= 1f);
            Assert.Equal(0f, MusicManager.Parameters.EosAlert);

            var torch = Find("Torch/Torch Add").GetComponent<Renderer>();
            float lightning = 0f, strength = 0f;
            var seen = new System.Collections.Generic.HashSet<float>();
            // Over 900 frames the test keeps the highest lightning value seen and every distinct
            // torch strength. More than 100 distinct strengths shows the flicker changes
            // continuously, and the last sample must lie in [0, 0.8].
            for (int i = 0; i < 900; i++)
            {
                Harness.Frames(1);
                lightning = Math.Max(lightning, Find("Lightning Window/Lightning Add").GetComponent<Renderer>().sharedMaterial.GetFloat(Id("_Lightning")));
                seen.Add(strength = torch.sharedMaterial.GetFloat(Id("_Strength")));
            }
            // Exact equality, so the strike's peak must be written as exactly 0.75 on at least one
            // frame.
            Assert.Equal(0.75f, lightning);
            Assert.True(seen.Count > 100);
            Assert.InRange(strength, 0f, 0.8f);

            // The light mask follows the pixel-perfect zoom.
            var mask = (Material)typeof(ZoomMaterialWithCamera).GetField("m_Material", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Camera.main.GetComponent<ZoomMaterialWithCamera>());
            Assert.Equal(4f, mask.GetFloat(Id("_MaskZoom")));
            Camera.main.GetComponent<ProCamera2DPixelPerfect>().Zoom = 2;
            Harness.Frames(1);
            // After the pixel-perfect zoom is set to 2, one frame is enough for the mask zoom to
            // follow it from 4 to 2.
            Assert.Equal(2f, mask.GetFloat(Id("_MaskZoom")));
        }

        // ---- J39 ----
        [Fact]
        public void J39_TentacleDefenseSpawnsPooledWhipsWithHitboxes_AttachTargetConnects()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            var player = PlayerController.Instance;
            var tendrils = Find("Player_Monster/Tendrils").GetComponent<TentacleManager>();

            // SendMessage calls the method by name on the player's components, as an animation
            // event would.
            player.SendMessage("EVENT_SUMMON_TENTACLE_DEFENSE");
            // Single throws if the player owns no morale event or more than one, so summoning must
            // create exactly one, with a delta of -10.
            var morale = With(typeof(MoraleEvent)).Select(e => Manager.GetComponentData<MoraleEvent>(e)).Single(m => m.Owner == Harness.EntityOf(player));
            Assert.Equal(-10f, morale.Delta);
            Harness.Frames(32);
            var whips = tendrils.GetComponentsInChildren<LineRenderer>();
            Assert.Equal(3, whips.Length);
            // After 32 frames there must be three whips, each a LineRenderer of 96 points whose
            // hitbox feeder names the player as owner.
            Assert.All(whips, w => Assert.Equal(96, w.positionCount));
            Assert.All(whips, w => Assert.Same(player, w.GetComponentInChildren<HitboxFeeder>().Owner));

            // The prisoner is no monster, so the whips draw back at once.
            Harness.Frames(90);
            // Ninety frames later no LineRenderer is left under the tendrils.
            Assert.Empty(tendrils.GetComponentsInChildren<LineRenderer>());

            bool connected = false;
            // The callback flips connected, so the assert below proves AttachTarget reached the
            // guard within ten frames. Three children remain under the tendrils afterwards.
            tendrils.AttachTarget(Guard.transform, 3, () => connected = true);
            Harness.Frames(10);
            Assert.True(connected);
            Assert.Equal(3, tendrils.transform.childCount);
        }

        // ---- J40 ----
        [Fact]
        public void J40_StickLooksAhead_ShakeRumbles_CameraHelpersFollow()
        {
            Harness.Boot(Scenes.GameScene);
            // Gamepad.current is null until a gamepad device exists, so one is added when missing.
            if (Gamepad.current == null) InputSystem.AddDevice<Gamepad>();
            Gamepad.current.SetLeftStick(Vector2.right);
            Harness.Frames(90);
            Gamepad.current.SetLeftStick(Vector2.zero);
            // Ninety frames of full right stick must push the camera's X offset into [1.5, 2.5].
            // The stick is released first, so the offset is read just after release.
            Assert.InRange(ProCamera2D.Instance.OffsetX, 1.5f, 2.5f);

            var player = PlayerController.Instance;
            var shake = Camera.main.GetComponent<ProCamera2DShake>();
            player.EVENT_SHAKE_CAMERA(2);
            // One shake with preset 2 is recorded, and the gamepad rumbles at a low-frequency
            // speed in [0.1, 0.25] at once, back to 0 within ten frames.
            Assert.Equal((1, 2), (shake.ShakeCount, shake.LastShakePreset));
            Assert.InRange(Gamepad.current.LowFrequencyMotorSpeed, 0.1f, 0.25f);
            Harness.Frames(10);
            Assert.Equal(0f, Gamepad.current.LowFrequencyMotorSpeed);

            var camera = Camera.main;
            camera.transform.position = new Vector3(0f, -4f, -10f);
            camera.orthographicSize = 7f;
            Harness.Frames(1);
            // The camera was placed at y = -4, but one frame later its y reads 1, so something
            // repositions it. The child cameras copy its orthographic size of 7.
            Assert.Equal(1f, camera.transform.position.y);
            Assert.All(camera.GetComponentsInChildren<ChildCamera>(), c => Assert.Equal(7f, c.GetComponent<Camera>().orthographicSize));

            // Lighting turned off in the settings: the helper cameras go and the camera draws the low-quality layers.
            MainMenu.Settings.AdvancedLighting = false;
            // UpdateSetting is called directly rather than waiting for the settings to be picked
            // up.
            camera.GetComponent<CameraQualitySettings>().UpdateSetting();
            Assert.Empty(camera.GetComponentsInChildren<ChildCamera>());
            // GetMask ORs the bits of both layers, so the culling mask must be exactly Default
            // plus Foreground and nothing else.
            Assert.Equal(LayerMask.GetMask("Default", "Foreground"), camera.cullingMask);

            // Without a shake in the scene the event only warns: no shake, no rumble.
            UnityEngine.Object.Destroy(shake);
            // Destroy is deferred, so a frame must pass before the shake is really gone.
            Harness.Frames(1);
            player.EVENT_SHAKE_CAMERA(1);
            Assert.Equal(0f, Gamepad.current.LowFrequencyMotorSpeed);
        }

        [Fact]
        public void J40_MenuShowcaseCameraPansOverAZoomingBackdrop()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(120);
            // Compared to three decimal places after 120 frames in the menu scene.
            Assert.Equal(1f, Camera.main.transform.position.x, 3);
            var zoom = UnityEngine.Object.FindObjectOfType<OscillateZoom>();
            Assert.Equal((Screen.width, Screen.height), (zoom.m_Texture.width, zoom.m_Texture.height));
            // The expected scale is |sin(t / 4)| + 1 with t the previous frame's time. For t = 2
            // that is |sin 0.5| + 1, about 1.479, and the scale always stays within [1, 2].
            Assert.Equal(Mathf.Abs(Mathf.Sin((Time.time - Time.deltaTime) / 4f)) + 1f, zoom.m_Transform.localScale.x, 3);
        }

        // ---- J41 ----
        static FMODAudioEvent Sound(string name, FMODAudioEvent.Data.AudioCategory category, int priority, params string[] dynamicParameters)
        {
            var sound = ScriptableObject.CreateInstance<FMODAudioEvent>();
            // With no dynamic parameters the list is set to null, not empty, so the no-parameter
            // case exercises a null list.
            sound.fmodParameters = new FMODAudioEvent.Data { eventName = name, audioCategory = category, audioPriority = priority, dynamicParameters = dynamicParameters.Length > 0 ? dynamicParameters : null };
            return sound;
        }

        [Fact]
        public void J41_SpeechGivesWayByPriority_FootstepsTakeTheGround_SoundsAlertUnlessSilent()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            var player = PlayerController.Instance;
            const FMODAudioEvent.Data.AudioCategory Speech = FMODAudioEvent.Data.AudioCategory.SPEECH;

            var taunt = player.EVENT_PLAY_AUDIO(Sound("event:/VO/Taunt", Speech, 3));
            Assert.True(taunt.isValid());
            // A priority-1 line is refused while the priority-3 taunt plays, and the refusal comes
            // back as an invalid instance.
            Assert.False(player.EVENT_PLAY_AUDIO(Sound("event:/VO/Grunt", Speech, 1)).isValid());
            Harness.Frames(60);                                     // the taunt's (nominal) second runs out
            var grunt = player.EVENT_PLAY_AUDIO(Sound("event:/VO/Grunt", Speech, 1));
            Assert.True(grunt.isValid());
            // A speech sound of equal priority takes over: the scream plays and the grunt's
            // instance stops being valid.
            var scream = player.EVENT_PLAY_AUDIO(Sound("event:/VO/Scream", Speech, 1));
            Assert.True(scream.isValid());
            Assert.False(grunt.isValid());

            // Walking onto the stone floor: footsteps carry its ground type.
            Harness.Press(Key.D, 50, settle: 10);
            var step = player.EVENT_PLAY_AUDIO(Sound("event:/SFX/Footstep", FMODAudioEvent.Data.AudioCategory.NONE, 0, "GroundType"));
            step.getParameterByName("GroundType", out float ground);
            Assert.Equal((float)FootstepTypeZone.GROUNDTYPE.STONE, ground);

            // A noise the guards can hear, unless the player is silent.
            var noise = Sound("event:/SFX/Clatter", FMODAudioEvent.Data.AudioCategory.NONE, 0);
            noise.fmodParameters.alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE;
            noise.fmodParameters.staticAlertRange = 8f;
            noise.fmodParameters.estimatedDuration = 1f;
            // Sent through an AnimationEvent, as an animation clip would send it, with the sound
            // as its object parameter.
            player.SendMessage("EVENT_PLAY_AUDIO", new AnimationEvent { objectReferenceParameter = noise });
            var heard = With(typeof(SoundNotification)).Single();
            Assert.Equal(8f, Manager.GetComponentData<SoundNotification>(heard).Range);
            // The notification's cooldown is 1.3 with an estimated duration of 1, i.e. 0.3 longer
            // than the sound, compared to three decimals.
            Assert.Equal(1.3f, Manager.GetComponentData<CooldownData>(heard).Duration, 3);
            Manager.AddComponentData(Harness.EntityOf(player), new Silent());
            // A silent player's noise does not play, and no second notification is made: the count
            // stays at one.
            Assert.False(player.EVENT_PLAY_AUDIO(noise).isValid());
            Assert.Single(With(typeof(SoundNotification)));

            Assert.Equal(0f, MusicManager.Parameters.InMenu);
        }

        [Fact]
        public void J41_AnUnknownDynamicParameterIsReportedAndTheRestPlays_FootstepAndOneShotClips()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            var player = PlayerController.Instance;
            var log = new StringWriter();
            var console = Console.Out;
            // The missing-parameter report goes to the console, so output is captured here and put
            // back in finally even if playing throws.
            Console.SetOut(log);
            EventInstance sound;
            try { sound = player.EVENT_PLAY_AUDIO(Sound("event:/SFX/Breath", FMODAudioEvent.Data.AudioCategory.NONE, 0, "Breath", "GroundType")); }
            finally { Console.SetOut(console); }
            Assert.Contains("PARAMETER \"Breath\" DOES NOT EXIST", log.ToString());
            sound.getPlaybackState(out var state);
            // The unknown "Breath" parameter is only reported; the event still plays and its valid
            // GroundType parameter is still set.
            Assert.Equal(PLAYBACK_STATE.PLAYING, state);
            Assert.Equal(FMOD.RESULT.OK, sound.getParameterByName("GroundType", out _));

            // A noise played after a delay reaches the guards only then.
            var noise = Sound("", FMODAudioEvent.Data.AudioCategory.NONE, 0);
            noise.fmodParameters.alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE;
            noise.fmodParameters.staticAlertRange = 5f;
            player.PlayAudioAfterDelay(noise.fmodParameters, 0.5f);
            // Taking 60 frames as a second, as the taunt test does, 20 frames is about 0.33 s,
            // short of the 0.5 s delay. After 12 more, about 0.53 s, the single notification
            // exists.
            Harness.Frames(20);
            Assert.Empty(With(typeof(SoundNotification)));
            Harness.Frames(12);
            Assert.Single(With(typeof(SoundNotification)));

            // PlayedClips collects every clip played, so it is cleared to make the footstep the
            // first entry.
            AudioSource.PlayedClips.Clear();
            player.SendMessage("PlayFootstep");
            Assert.StartsWith("Footstep_", AudioSource.PlayedClips.Single().Clip.name);
            EngineLoop.Build(() =>
            {
                var bang = new GameObject("Bang").AddComponent<PlayAudio>();
                bang.clips = new[] { new AudioClip { name = "Bang_0" }, new AudioClip { name = "Bang_1" } };
                // With the ALL state, both clips are expected to play as soon as the object is
                // built, in array order after the footstep.
                bang.type = HitboxManager.AudioState.ALL;
            });
            // Footstep clip names vary after the underscore, so they are reduced to "Footstep"
            // while the bang clips must match exactly.
            Assert.Equal(new[] { "Footstep", "Bang_0", "Bang_1" }, AudioSource.PlayedClips.Select(c => c.Clip.name.Split('_')[0] == "Footstep" ? "Footstep" : c.Clip.name));
        }

        // ---- J42 ----
        [Fact]
        public void J42_HooksFireOnSightDeathAndTheExitZone_HolidayDressingFollowsTheDate()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(3);
            Assert.Equal(Scenes.SignObjective, Lifebar.PrimaryObjective);
            // Garland and plain banner depend on the month: in December only the garland exists,
            // otherwise only the plain banner, so both asserts hold in any month.
            Assert.Equal(DateTime.Today.Month == 12, Find("Garland") != null);
            Assert.Equal(DateTime.Today.Month != 12, Find("Plain Banner") != null);

            // The guard's death slides the gate up and shows the key half a second of game time later: not while
            // the game is paused.
            var player = PlayerController.Instance;
            Guard.OnHitReceived(9999f, 0f, Vector2.zero, player);
            Harness.Frames(20);
            // Twenty frames run first. With time scale 0, the 50 frames add no game time, so the
            // key must still be absent. After time resumes, the next 50 frames carry it past half
            // a second.
            Time.timeScale = 0f;
            Harness.Frames(50);
            Assert.Null(Find("Gate Frame/Key"));
            Time.timeScale = 1f;
            Harness.Frames(50);
            Assert.NotNull(Find("Gate Frame/Key"));
            Assert.Equal(new Vector3(10f, 3f, 0f), Find("Gate Frame/Gate").transform.position);

            // Through the warp door and on to the exit: the level ends and the skill screen loads over it.
            Harness.Press(Key.D, 60, settle: 10);
            // F is held for two frames to use the warp door, then 60 frames let the move finish
            // before walking on to the exit.
            Keyboard.current.Press(Key.F); Harness.Frames(2); Keyboard.current.Release(Key.F);
            Harness.Frames(60);
            Harness.Press(Key.D, 40, settle: 10);
            // Reaching the exit stops time, sets the level-complete music parameter and
            // deactivates the player.
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(1f, MusicManager.Parameters.LevelComplete);
            Assert.False(player.Transform.gameObject.activeSelf);
            // 6 * 60 + 10 = 370 frames: six 60-frame seconds plus ten spare for the skill screen
            // to load.
            Harness.Frames(6 * 60 + 10);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<LevelUpMenu>());
            Assert.Equal(0f, Find("Exit Cutscene").GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void J42_AmbushEndsInAScriptedHit_AnimationEndHelpers_AnImpossibleHolidayDateIsReported()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            var guard = Guard;
            GameObject dialog = null, effect = null, spark = null;
            // Seeded with the guard, so the null check below proves the hook ran and passed a null
            // victim.
            Character victim = guard;
            bool hit = false;
            guard.Hooks.OnAttackHit += v => { hit = true; victim = v; };

            // The ambush: loadout, the dialog shows, the attack, then the hit.
            EngineLoop.Build(() => { dialog = new GameObject("Dialog"); dialog.SetActive(false); });
            Find("Gate Frame").GetComponent<CutsceneTriggers>().HunterCutscene(guard.gameObject, dialog, 0.1f);
            // Up to 900 frames, stopping as soon as the hit hook fires.
            for (int i = 0; i < 900 && !hit; i++) Harness.Frames(1);
            Assert.True(dialog.activeSelf);
            Assert.True(hit);
            Assert.Null(victim);

            // What animation events call at the end of an effect's clip.
            int calls = 0;
            EngineLoop.Build(() =>
            {
                effect = new GameObject("Effect", typeof(Animator), typeof(DisableOnAnimEnd), typeof(ScriptableAnimationAction));
                spark = new GameObject("Spark", typeof(DestroyOnAnimEnd));
                var onAction = new UnityEngine.Events.UnityEvent();
                onAction.AddListener(() => calls += 10);
                Scenes.SetField(effect.GetComponent<ScriptableAnimationAction>(), "m_Event", onAction);
            });
            var action = effect.GetComponent<ScriptableAnimationAction>();
            // Action sets calls to 1 and the UnityEvent adds 10. A result of 11 shows Action ran
            // first: event first would give 10 and then 1.
            action.Action = () => calls = 1;
            effect.SendMessage("InvokeAction");
            Assert.Equal(11, calls);
            // EndOfAnim disables the effect's Animator but destroys the spark; the destroy is only
            // seen after a frame.
            effect.SendMessage("EndOfAnim");
            spark.SendMessage("EndOfAnim");
            Harness.Frames(1);
            Assert.False(effect.GetComponent<Animator>().enabled);
            Assert.Null(Find("Spark"));
            action.DestroyGameObject();
            Harness.Frames(1);
            Assert.Null(Find("Effect"));

            // A date the month lacks stops the toggle: the decorations keep their scene state.
            GameObject lights = null;
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                EngineLoop.Build(() =>
                {
                    lights = new GameObject("Lights");
                    var toggle = lights.AddComponent<HolidayToggle>();
                    var date = typeof(HolidayToggle).GetField("m_Start", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // The start date's field type is created by Activator and filled while boxed,
                    // then written back with SetValue, so the day and month land in the field
                    // rather than in a copy.
                    object start = Activator.CreateInstance(date.FieldType);
                    // February 30 does not exist, so building a date from it throws
                    // ArgumentOutOfRangeException, which is expected in the captured log.
                    Scenes.SetField(start, "Day", 30);
                    Scenes.SetField(start, "Month", 2);
                    date.SetValue(toggle, start);
                    Scenes.SetField(toggle, "m_DisableIfTrue", new[] { lights });
                });
            }
            finally { Console.SetOut(console); }
            Assert.Contains("ArgumentOutOfRangeException", log.ToString());
            // The toggle stopped at the bad date, so the lights were never disabled and keep their
            // active state.
            Assert.True(lights.activeSelf);
        }

        [Fact]
        public void J42_TheDisableHookFiresOncePerDisable()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            int calls = 0;
            Find("Sign").GetComponent<CutsceneTriggers>().OnDisableListener.AddListener(() => calls++);
            Find("Sign").SetActive(false);
            Harness.Frames(1);
            // One disable, one frame, and the listener must have run exactly once.
            Assert.Equal(1, calls);
        }

        // ---- J44 ----
        [Fact]
        public void J44_CharacterDataMirrorsThePlayer_ArmorRegenerates_EntitiesGoWithTheScene()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            var player = PlayerController.Instance;
            var entity = Harness.EntityOf(player);

            player.OnHitReceived(5f, 0f, Vector2.zero, Guard);
            Harness.Frames(1);
            var data = Manager.GetComponentData<CharacterData>(entity);
            // After the hit and one frame, the entity's CharacterData must match the player's
            // health, stamina and the prisoner id.
            Assert.Equal((player.Health, player.Stamina, CharacterID.PRISONER), (data.health, data.stamina, data.id));
            Assert.True(player.Health < player.MaxHealth);

            // 7.5 armour over 2.5 s: 3 each time the time left crosses a whole second, then the regen is gone.
            player.m_MaxArmor = 10;
            Manager.AddComponentData(entity, new ArmorRegen(7.5f, 2.5f));
            Harness.Frames(100);
            // Taking 60 frames as a second, 100 frames is about 1.67 s: the time left falls from
            // 2.5 to about 0.83, crossing 2 and 1, so 2 × 3 = 6.
            Assert.Equal(6, player.Armor);
            Harness.Frames(60);
            // Sixty more frames cross 0 for a third gain of 3, and the regen component is removed.
            Assert.Equal(9, player.Armor);
            Assert.False(Manager.HasComponent<ArmorRegen>(entity));

            // Leaving the level destroys every entity it had.
            var guard = Harness.EntityOf(Guard);
            // The guard's entity is taken before the scene goes, since the Guard lookup would
            // throw once the scene is unloaded.
            SceneManager.LoadScene(Scenes.MainMenuScene);
            Harness.Frames(2);
            Assert.False(Manager.Exists(entity));
            Assert.False(Manager.Exists(guard));
        }

        [Fact]
        public void J44_OutOfCombatUnitsHideAndReveal_AlertsCooldownsAndOrphansExpire()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            GameObject lurker = null;
            EngineLoop.Build(() =>
            {
                lurker = new GameObject("Lurker", typeof(GameObjectEntity));
                Scenes.SetField(lurker.AddComponent<HideOutOfCombatComponent>(), "m_SerializedData", new HideOutOfCombat { TimeToHide = 1f, TimeToReveal = 0.5f });
            });
            var entity = lurker.GetComponent<GameObjectEntity>().Entity;
            // Sixty-two frames pass the one-second TimeToHide, so the lurker must be Invisible.
            Harness.Frames(62);
            Assert.True(Manager.HasComponent<Invisible>(entity));

            // A one-shot request gives it a target: it shows itself again and the request is gone.
            var request = Manager.CreateEntity();
            Manager.AddComponentData(request, new SetTargetData { target = entity, Value = new TargetData(Harness.EntityOf(PlayerController.Instance)) });
            // Thirty-two frames pass the half-second TimeToReveal. The request entity must be
            // destroyed after its target is applied.
            Harness.Frames(32);
            Assert.False(Manager.Exists(request));
            Assert.True(Manager.HasComponent<TargetData>(entity));
            Assert.False(Manager.HasComponent<Invisible>(entity));

            // An alertness past 1.1 turns into a 30 s alert; a cooldown runs out.
            var guard = Harness.EntityOf(Guard);
            // 1.2 is past the 1.1 threshold, so an Alerted component of 30 s is expected.
            Manager.SetComponentData(guard, new Alertness { Value = 1.2f });
            Manager.AddComponentData(entity, new CooldownData(0.1f));
            Harness.Frames(10);
            // Precision 0 rounds both values to whole units, so a countdown of a few frames since
            // the alert began still passes.
            Assert.Equal(30f, Manager.GetComponentData<Alerted>(guard).Duration, 0);
            Assert.False(Manager.HasComponent<CooldownData>(entity));

            // The guard gone, its halo light is an orphan and goes within 60 frames.
            var halo = Harness.Field<Entity>(Get(guard, "HaloLight"), "Value");
            // The guard's sprite lives under a parent, and destroying the parent takes the whole
            // guard with its entity link.
            UnityEngine.Object.Destroy(Guard.transform.parent.gameObject);
            Harness.Frames(61);
            Assert.False(Manager.Exists(halo));
        }

        // ---- J45 ----
        sealed class Peer : NetWorker { public Peer() { Me = new NetworkingPlayer(); } }
        /// <summary>
        /// Sender is set so a frame can appear to come from another peer.
        /// </summary>
        sealed class FrameFrom : FrameStream { public FrameFrom(NetworkingPlayer sender) { Sender = sender; } }

        [Theory]
        [InlineData(1, typeof(ChatManagerNetworkObject))]
        [InlineData(6, typeof(global::PlayerControllerNetworkObject))]
        [InlineData(7, typeof(TestNetworkObject))]
        [InlineData(-50, typeof(BeardedManStudios.Forge.Networking.Lobby.LobbyService.LobbyServiceNetworkObject))]
        [InlineData(99, null)]
        public void J45_TheFactoryBuildsTheNetworkObjectOfEachIdentity(int identity, Type expected)
        {
            NetworkObject made = null;
            bool called = false;
            // The callback sets called, so identity 99 must still invoke it, just with null. Each
            // known identity must yield its type with network id 42.
            new NetworkObjectFactory().NetworkCreateObject(new Peer(), identity, 42u, null, obj => { called = true; made = obj; });
            Assert.True(called);
            Assert.Equal(expected, made?.GetType());
            if (made != null) Assert.Equal(42u, made.NetworkId);
        }

        [Fact]
        public void J45_OfflineHitsRunTheLocalHandlers_TheOwnerWritesTheSyncedFlags()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(2);
            var player = PlayerController.Instance;
            var guard = Guard;

            float health = player.Health;
            player.OnHitReceived(3f, 0f, Vector2.zero, guard);
            Assert.True(player.Health < health);
            float stamina = guard.Stamina;
            // OnAttackHit is expected to raise the attacker's stamina by exactly its second
            // argument, 0.5.
            guard.OnAttackHit(1f, 0.5f, player);
            Assert.Equal(stamina + 0.5f, guard.Stamina);

            // With the network object the factory made for it, the player (its owner) writes its guard flag.
            var peer = new Peer();
            var factory = new NetworkObjectFactory();
            // Identity 6 gives a PlayerControllerNetworkObject, as in the theory rows. With no
            // frame the object is expected to be owned locally, so the player writes its own
            // flags.
            factory.NetworkCreateObject(peer, 6, 7u, null, obj => player.networkObject = (PlayerControllerNetworkObject)obj);
            Keyboard.current.Press(Key.LeftCtrl);
            Harness.Frames(3);
            Keyboard.current.Release(Key.LeftCtrl);
            Assert.True(player.IsGuarding);
            Assert.True(player.networkObject.guard);

            // The guard's copy comes from another peer: it writes nothing and takes that peer's flags.
            factory.NetworkCreateObject(peer, 6, 8u, new FrameFrom(new NetworkingPlayer()), obj => guard.networkObject = (PlayerControllerNetworkObject)obj);
            Assert.False(guard.networkObject.IsOwner);
            guard.IsGuarding = true;
            Assert.False(guard.networkObject.guard);
            // The ledge flag is written on the network object as if it came from the other peer,
            // and two frames later the guard must show LedgeCaught.
            guard.networkObject.ledge = true;
            Harness.Frames(2);
            Assert.True(guard.LedgeCaught);
        }
    }
}
