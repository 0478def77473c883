/*
 * Drives the main menu, settings rows, input handling, key rebinding, pause and prompts, the save
 * file and translation tables as xUnit facts that run against live Unity scenes. Each fact boots a
 * scene index from Scenes, then steps frames, presses keys and submits buttons. It asserts on
 * static state such as ProgressionSelections, InputHistory and PlayerPrefs, and on files under
 * Application.persistentDataPath. The helpers at the top find menu objects by name, so facts that
 * use them depend on the MainMenu hierarchy naming its Settings and Controls children and their
 * rows exactly as written here. The facts share process-wide static state, and two of them restore
 * it in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElroMex;
using ElroMex.Example;
using ElroMex.Extensions;
using ElroMex.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace ElroMex.Tests
{
    // Front end, settings, input, save and localization: J01-J05, J19, J43.
    public class FrontEndTests
    {
        /// <summary>
        /// Builds the path of a file kept under Application.persistentDataPath, where these facts
        /// read and write playerprefs.json, save.dat and controls.ini.
        /// </summary>
        static string DataFile(string name) => Path.Combine(Application.persistentDataPath, name);

        /// <summary>
        /// Returns the first active component of type T whose GameObject name matches exactly.
        /// First throws InvalidOperationException when none matches, so a renamed object fails the
        /// fact right here.
        /// </summary>
        static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().First(c => c.name == name);

        /// <summary>
        /// Looks up the one MainMenu in the loaded scene, whose children hold every settings and
        /// controls row. With no menu loaded, FindObjectOfType gives null and reading transform
        /// throws.
        /// </summary>
        static Transform Menu => Object.FindObjectOfType<MainMenu>().transform;

        /// <summary>
        /// Submits the named Button as a keyboard or pad activation would. Button's submit handler
        /// does not read the event data, so null is passed.
        /// </summary>
        static void Click(string button) => Named<Button>(button).OnSubmit(null);

        // A settings row's left or right arrow.
        static void Arrow(string row, string arrow) => Menu.Find("Settings").Find(row).Find(arrow).GetComponent<Button>().OnSubmit(null);

        /// <summary>
        /// Reads a settings row's caption from its Label child. J02 compares it with strings such
        /// as "Master Volume [70]" after each arrow press.
        /// </summary>
        static string Label(string row) => Menu.Find("Settings").Find(row).Find("Label").GetComponent<Text>().text;

        /// <summary>
        /// Reloads the main menu from scratch. The two frames let the menu's startup code run
        /// before a fact inspects it, and J01 relies on that when it checks the values the load
        /// resets.
        /// </summary>
        static void LoadMenu()
        {
            SceneManager.LoadScene(Scenes.MainMenuScene);
            Harness.Frames(2);
        }

        [Fact]
        public void J01_NewGameLoadsTheLevelThroughScenePreviewer()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            // Points, Scene and the cursor are set away from their defaults so the asserts after
            // LoadMenu prove the menu resets them: Points to 0, Scene to GameScene and the cursor
            // back to visible.
            ProgressionSelections.Points = 7;
            ProgressionSelections.Scene = 3;
            Cursor.visible = false;
            LoadMenu();
            // Loading the menu must also leave Analytics disabled, set the InMenu music parameter
            // to 1 and have written playerprefs.json.
            Assert.False(UnityEngine.Analytics.Analytics.enabled);
            Assert.True(Cursor.visible);
            Assert.Equal(1f, MusicManager.Parameters.InMenu);
            Assert.Equal(0, ProgressionSelections.Points);
            Assert.Equal(Scenes.GameScene, ProgressionSelections.Scene);
            Assert.True(File.Exists(DataFile("playerprefs.json")));

            Harness.Press(Key.Enter, 1, settle: 2);          // New Game is selected
            // The preview image is already partly opaque right after the press, so the transition
            // shows before the level loads. Forty frames later GameScene is active and a player
            // exists.
            Assert.True(GameObject.Find("ScenePreviewer").GetComponent<Image>().color.a > 0f);
            Harness.Frames(40);
            Assert.Equal(Scenes.GameScene, SceneManager.GetActiveScene().buildIndex);
            Assert.NotNull(PlayerController.Instance);
        }

        [Fact]
        public void J01_ContinueFollowsTheSaveActResetsTheEnemyCountAndQuitEndsTheRun()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            // With the save data cleared, Continue must be disabled.
            SaveSystem.ClearData();
            LoadMenu();
            Assert.False(Named<Button>("Continue").interactable);

            // Saving scene 12 gives Continue a target, and the menu is reloaded so it reads the
            // new save.
            ProgressionSelections.Scene = 12;
            ProgressionSelections.SaveChanges();
            LoadMenu();
            Enemy.AliveCount = 4;                            // left over from an earlier level
            Click("Continue");
            // The count is checked straight after the click, before any frame runs, so the reset
            // happens within the click itself.
            Assert.Equal(0, Enemy.AliveCount);
            Harness.Frames(40);
            Assert.Equal(12, SceneManager.GetActiveScene().buildIndex);

            LoadMenu();
            Enemy.AliveCount = 4;
            // Act 3 loads ActScene rather than the saved scene, and it zeroes the enemy count the
            // same way Continue does.
            Click("Act 3");
            Assert.Equal(0, Enemy.AliveCount);
            Harness.Frames(40);
            Assert.Equal(Scenes.ActScene, SceneManager.GetActiveScene().buildIndex);

            LoadMenu();
            // A preference set just before Quit must show up in playerprefs.json afterwards, so
            // quitting writes the preferences to disk as well as setting EngineLoop.QuitRequested.
            PlayerPrefs.SetInt("Unsaved", 1);
            Click("Quit");
            Assert.True(EngineLoop.QuitRequested);
            Assert.Contains("Unsaved", File.ReadAllText(DataFile("playerprefs.json")));
        }

        [Fact]
        public void J01_ContinueWithABrokenSaveStartsFreshAtTheGameScene()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            ProgressionSelections.Scene = 12;
            ProgressionSelections.SaveChanges();
            // A valid save of scene 12 is overwritten with text that is not JSON. Continue must
            // then start at GameScene instead of scene 12, without throwing.
            File.WriteAllText(DataFile("save.dat"), "{ not json");
            LoadMenu();
            Click("Continue");
            Harness.Frames(40);
            Assert.Equal(Scenes.GameScene, SceneManager.GetActiveScene().buildIndex);
        }

        [Fact]
        public void J02_SettingsArrowsStoreTheValuesAndDriveBusesLabelsAndCamera()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(5);
            Click("Settings Button");
            // Six left presses end at 70. From a full 100 that is 5 per press (100 − 6×5 = 70).
            // The value is stored as 0.7 in PlayerPrefs and also set on the FMOD master bus.
            for (int i = 0; i < 6; i++) Arrow("Master", "<");
            Assert.Equal("Master Volume [70]", Label("Master"));
            Assert.Equal(0.7f, PlayerPrefs.GetFloat("MasterVolume"), 3);
            FMODUnity.RuntimeManager.GetBus("bus:/Master").getVolume(out float master);
            Assert.Equal(0.7f, master, 3);
            // A right press must not push music past 100.
            Arrow("Music", ">");
            Assert.Equal("Music Volume [100]", Label("Music"));
            // Twenty-one presses is one more than the twenty 5-point steps from 100 to 0, so the
            // volume must stop at 0 rather than go negative. The label pads it to two digits as
            // 00, and the Speech bus goes silent.
            for (int i = 0; i < 21; i++) Arrow("Speech", "<");
            Assert.Equal("Speech Volume [00]", Label("Speech"));
            FMODUnity.RuntimeManager.GetBus("bus:/Master/Speech").getVolume(out float speech);
            Assert.Equal(0f, speech);

            // Turning lighting off stores 0, swaps the main camera to the low-quality culling mask
            // and deactivates the first child camera. Turning it back on restores the high-quality
            // mask and the child camera.
            var quality = Camera.main.GetComponent<CameraQualitySettings>();
            Arrow("AdvancedLighting", "<");
            Assert.Equal("No Lighting", Label("AdvancedLighting"));
            Assert.Equal(0, PlayerPrefs.GetInt("AdvancedLighting"));
            Assert.Equal(quality.LowQualityLayers.value, Camera.main.cullingMask);
            Assert.False(quality.ChildCameras[0].activeSelf);
            Arrow("AdvancedLighting", ">");
            Assert.Equal("Advanced Lighting", Label("AdvancedLighting"));
            Assert.Equal(quality.HighQualityLayers.value, Camera.main.cullingMask);
            Assert.True(quality.ChildCameras[0].activeSelf);

            // The label is formatted as width x height and refresh rate, and the width is stored
            // under ResolutionX.
            Arrow("Resolution", ">");
            Assert.Equal("1920x1080 60hz", Label("Resolution"));
            Assert.Equal(1920, PlayerPrefs.GetInt("ResolutionX"));
            // Fullscreen and Vsync toggle from whatever state the machine starts in, so the
            // expected labels are derived from values read before each press. For example, with
            // vSyncCount 0 the stored value is 1 − 0 = 1 and the label reads Vsync ON. Fullscreen
            // stores the new mode as an int.
            bool windowed = Screen.fullScreenMode == FullScreenMode.Windowed;
            Arrow("Fullscreen", ">");
            Assert.Equal(windowed ? "Fullscreen" : "Windowed", Label("Fullscreen"));
            Assert.Equal((int)Screen.fullScreenMode, PlayerPrefs.GetInt("Fullscreen"));
            int vsync = QualitySettings.vSyncCount;
            Arrow("Vsync", ">");
            Assert.Equal(vsync == 0 ? "Vsync ON" : "Vsync OFF", Label("Vsync"));
            Assert.Equal(1 - vsync, PlayerPrefs.GetInt("Vsync"));
            Harness.Frames(10);                              // the changed row is selected again
            Assert.Equal("Vsync", EventSystem.current.currentSelectedGameObject.name);
        }

        [Fact]
        public void J03_KeyAndPadPressesRaiseFlagEventsAndSwitchTheDevice()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(3);
            // Booting the game scene writes controls.ini in FLAG=Type.Value form, and the default
            // jump is the space bar.
            Assert.Contains("JUMP=Key.Space", File.ReadAllLines(DataFile("controls.ini")));
            var input = InputHistory.Instance;
            var events = new List<INPUTFLAG>();
            var devices = new List<InputHistory.INPUTTYPE>();
            // Every raised flag lands in events and every device switch in devices, so later
            // asserts can check what happened across frames.
            input.Subscribe(events.Add);
            input.OnActiveDeviceChange += devices.Add;

            // Holding D raises RIGHT, sets it in CurrentState and gives a full +1 horizontal
            // movement. Releasing raises RIGHT combined with NEGATIVE and clears it from the
            // state.
            Keyboard.current.Press(Key.D);
            Harness.Frames(1);
            Assert.Contains(INPUTFLAG.RIGHT, events);
            Assert.True(input.CurrentState.HasFlag(INPUTFLAG.RIGHT));
            Assert.Equal(1f, input.Movement.x);
            Keyboard.current.Release(Key.D);
            Harness.Frames(1);
            Assert.Contains(INPUTFLAG.NEGATIVE | INPUTFLAG.RIGHT, events);
            Assert.False(input.CurrentState.HasFlag(INPUTFLAG.RIGHT));

            // A virtual gamepad exists only for this fact. The finally block removes it so later
            // facts do not see it.
            var pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                pad.Press(GamepadButton.A);
                Harness.Frames(1);
                Assert.Equal(InputHistory.INPUTTYPE.GAMEPAD, input.ActiveInputDevice);
                Assert.Contains(InputHistory.INPUTTYPE.GAMEPAD, devices);
                Assert.Contains(INPUTFLAG.JUMP, events);
                pad.Release(GamepadButton.A);
                // Half a stick to the left gives exactly -0.5, not a snapped -1, and still sets
                // LEFT.
                pad.SetLeftStick(new Vector2(-0.5f, 0f));
                Harness.Frames(1);
                Assert.Equal(-0.5f, input.Movement.x);
                Assert.True(input.CurrentState.HasFlag(INPUTFLAG.LEFT));
                pad.SetLeftStick(Vector2.zero);
                // The second call has a lower last argument and must not replace the first, so the
                // low motor keeps running at 0.5.
                input.Rumble(0.5f, 0.8f, 5);
                input.Rumble(0.1f, 0.1f, 1);                 // a lower priority waits its turn
                Assert.Equal(0.5f, pad.LowFrequencyMotorSpeed);
                Harness.Press(Key.A, 1, settle: 2);          // keyboard again: the rumble stops
                Assert.Equal(InputHistory.INPUTTYPE.KBM, input.ActiveInputDevice);
                Assert.Equal(0f, pad.LowFrequencyMotorSpeed);
            }
            finally
            {
                InputSystem.RemoveDevice(pad);
                Harness.Press(Key.A, 1, settle: 2);          // on keyboard and mouse for the next test
            }
        }

        [Fact]
        public void J03_AnOnScreenButtonIsHeldPressedAndReleasedLikeAKey()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(3);
            var input = InputHistory.Instance;
            var events = new List<INPUTFLAG>();
            input.Subscribe(events.Add);
            MobileInput button = null;
            // The on-screen button is created inside EngineLoop.Build, and Scenes.SetField sets
            // its m_InputDown field to JUMP. This gives a Jump control without a prefab.
            EngineLoop.Build(() => Scenes.SetField(button = new GameObject("Jump", typeof(RectTransform)).AddComponent<MobileInput>(), "m_InputDown", INPUTFLAG.JUMP));

            button.OnPointerDown(null);
            Harness.Frames(1);
            Assert.Contains(INPUTFLAG.JUMP, events);
            Assert.True(input.CurrentState.HasFlag(INPUTFLAG.JUMP));
            // Within one frame of the pointer going down, the player is in the JumpStart animator
            // state.
            Assert.Equal(Character.State.JumpStart, PlayerController.Instance.CurrentAnimatorStateID());
            Harness.Frames(1);
            Assert.True(input.CurrentState.HasFlag(INPUTFLAG.JUMP));       // held
            button.OnPointerUp(null);
            Harness.Frames(1);
            Assert.Contains(INPUTFLAG.NEGATIVE | INPUTFLAG.JUMP, events);
            Assert.False(input.CurrentState.HasFlag(INPUTFLAG.JUMP));
            // JUMP is raised exactly once, even though the button stays down across two frames, so
            // holding it does not repeat the event.
            Assert.Single(events, e => e == INPUTFLAG.JUMP);
        }

        [Fact]
        public void J03_ControlsIniLinesThatDoNotParseAreSkipped()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(1);
            // Of these lines, the asserts below show that the broken line, the unknown key name,
            // the unknown flag and the GamepadButton line for TRANSFORM are all skipped. The valid
            // key lines still apply.
            File.WriteAllLines(DataFile("controls.ini"), new[]
            {
                "LEFT=Key.A", "RIGHT=Key.D", "JUMP=Key.J", "this line is broken", "DODGE=Key.NoSuchKey",
                "NOSUCHFLAG=Key.K", "TRANSFORM=GamepadButton.A",
            });
            // Reloading the scene makes InputHistory read the rewritten file.
            SceneManager.LoadScene(Scenes.GameScene);
            Harness.Frames(2);
            Assert.Equal(Key.J, InputHistory.KeyControls[INPUTFLAG.JUMP]);
            Assert.False(InputHistory.KeyControls.ContainsKey(INPUTFLAG.DODGE));
            Assert.False(InputHistory.JoyControls.ContainsKey(INPUTFLAG.TRANSFORM));
            // Flags missing from the file keep their defaults, such as LOOK on the middle mouse
            // button and DPAD_LEFT on I. A partial file therefore does not clear the other
            // bindings.
            Assert.Equal(MouseButton.Middle, InputHistory.MouseControls[INPUTFLAG.LOOK]);
            Assert.Equal(Key.I, InputHistory.KeyControls[INPUTFLAG.DPAD_LEFT]);
            var events = new List<INPUTFLAG>();
            InputHistory.Instance.Subscribe(events.Add);
            Harness.Press(Key.J, 1, settle: 2);
            Assert.Contains(INPUTFLAG.JUMP, events);
        }

        [Fact]
        public void J03_LeftOnAMouseButtonLeavesTheKeysWorking()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(1);
            // LEFT is bound only to a mouse button, so the key map has no LEFT entry. Pressing J
            // must still raise JUMP.
            File.WriteAllLines(DataFile("controls.ini"), new[] { "LEFT=MouseButton.Forward", "RIGHT=Key.D", "JUMP=Key.J" });
            SceneManager.LoadScene(Scenes.GameScene);
            Harness.Frames(2);
            var events = new List<INPUTFLAG>();
            InputHistory.Instance.Subscribe(events.Add);
            Harness.Press(Key.J, 1, settle: 2);          // the keyboard is active with no key for LEFT
            // Defaults are restored before the assert, so the remapped bindings are gone even if
            // the assert fails.
            InputHistory.LoadDefaults();
            Assert.Contains(INPUTFLAG.JUMP, events);
        }

        [Fact]
        public void J04_RebindingReplacesTheBindingAndRewritesControlsIni()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            Click("Controls Button");
            var attack = Menu.Find("Controls").Find("BASICATTACK");
            var keyButton = attack.Find("Key").GetComponent<Button>();
            var keyLabel = keyButton.GetComponentInChildren<Text>();
            Assert.Equal("Light Attack", attack.Find("Label").GetComponent<Text>().text);
            Assert.Equal("F", keyLabel.text);                // the left mouse button's glyph
            // The label must be drawn in the Symbols font, since glyph characters such as F are
            // only meaningful in it.
            Assert.Equal("Symbols", keyLabel.font.name);

            // Submitting starts a capture. The button turns non-interactable, and ten frames in
            // its label shows a countdown at 10.
            keyButton.OnSubmit(null);
            Harness.Frames(10);
            Assert.False(keyButton.interactable);
            Assert.Equal("10", keyLabel.text);
            // Pressing K ends the capture. BASICATTACK moves from the mouse map to the key map, so
            // a flag is bound in only one map, and controls.ini swaps the old line for the new
            // one.
            Harness.Press(Key.K, 1, settle: 2);
            Assert.Equal("k", keyLabel.text);
            Assert.Equal(Key.K, InputHistory.KeyControls[INPUTFLAG.BASICATTACK]);
            Assert.False(InputHistory.MouseControls.ContainsKey(INPUTFLAG.BASICATTACK));
            // The button becomes interactable again only after a further delay.
            Harness.Frames(30);
            Assert.True(keyButton.interactable);
            var ini = File.ReadAllLines(DataFile("controls.ini"));
            Assert.Contains("BASICATTACK=Key.K", ini);
            Assert.DoesNotContain("BASICATTACK=MouseButton.Left", ini);

            // Reset puts back the default mouse binding in both controls.ini and the label.
            Click("Reset");
            Assert.Contains("BASICATTACK=MouseButton.Left", File.ReadAllLines(DataFile("controls.ini")));
            Assert.Equal("F", keyLabel.text);
        }

        [Fact]
        public void J04_ACaptureWithoutAPressTimesOutAndSavesNothing()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            Click("Controls Button");
            var keyButton = Menu.Find("Controls").Find("JUMP").Find("Key").GetComponent<Button>();
            var keyLabel = keyButton.GetComponentInChildren<Text>();
            Assert.Equal("_", keyLabel.text);                // the space bar's glyph
            // The file is deleted first so the last assert can prove that a timed-out capture
            // writes nothing.
            File.Delete(DataFile("controls.ini"));
            keyButton.OnSubmit(null);
            // At 330 frames the countdown shows 5. At 620 frames in all, the capture has timed
            // out, and the label, binding and button are back as they were.
            Harness.Frames(330);
            Assert.Equal("5", keyLabel.text);
            Harness.Frames(290);
            Assert.Equal("_", keyLabel.text);
            Assert.True(keyButton.interactable);
            Assert.Equal(Key.Space, InputHistory.KeyControls[INPUTFLAG.JUMP]);
            Assert.False(File.Exists(DataFile("controls.ini")));
        }

        [Fact]
        public void J04_LeavingTheControlsDuringACaptureLeavesTheButtonUsable()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            Click("Controls Button");
            var keyButton = Menu.Find("Controls").Find("JUMP").Find("Key").GetComponent<Button>();
            keyButton.OnSubmit(null);
            Harness.Frames(10);
            Assert.False(keyButton.interactable);
            Click("Settings Button");                        // the capture is cut short
            Harness.Frames(2);
            Click("Controls Button");
            Harness.Frames(2);
            // Coming back to Controls finds the button interactable and showing its old glyph, so
            // leaving mid-capture does not strand it disabled.
            Assert.True(keyButton.interactable);
            Assert.Equal("_", keyButton.GetComponentInChildren<Text>().text);
        }

        [Fact]
        public void J05_EscapePausesHHidesTheHudAndPromptsWaitForAPress()
        {
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(10);
            var player = PlayerController.Instance;
            // Escape toggles the pause menu: opening it sets timeScale to 0 and closing it sets it
            // back to 1.
            Harness.Press(Key.Escape, 1, settle: 2);
            Assert.True(PauseMenu.IsOpen);
            Assert.Equal(0f, Time.timeScale);
            Harness.Press(Key.Escape, 1, settle: 2);
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal(1f, Time.timeScale);

            // H hides the HUD and the lifebar. While they are hidden, SpawnTutorialTip returns
            // null instead of a tip.
            Harness.Press(Key.H, 1, settle: 2);
            Assert.False(player.HUDVisible);
            Assert.False(player.Lifebar.gameObject.activeSelf);
            Assert.Null(player.SpawnTutorialTip(2f, "Jump!", (int)INPUTFLAG.JUMP, 0f));
            Harness.Press(Key.H, 1, settle: 2);
            Assert.True(player.Lifebar.gameObject.activeSelf);
            // A JUMP tip is destroyed once JUMP's key, space, is pressed. The check uses == null
            // because Unity's equality treats a destroyed object as null, while Assert.Null
            // compares references only.
            var tip = player.SpawnTutorialTip(2f, "Jump!", (int)INPUTFLAG.JUMP, 0f);
            Assert.Equal("Jump!", tip.GetComponent<Text>().text);
            Harness.Press(Key.Space, 1, settle: 2);
            Assert.True(tip == null);                        // its button was pressed

            // Prompt stops time at once, before any frame runs. The TutorialPrompt exists within
            // five frames, and space both removes it and restores time.
            player.Prompt(new Sprite { name = "Tutorial" });
            Assert.Equal(0f, Time.timeScale);
            Harness.Frames(5);
            Assert.NotNull(Object.FindObjectOfType<TutorialPrompt>());
            Harness.Press(Key.Space, 1, settle: 2);
            Assert.Null(Object.FindObjectOfType<TutorialPrompt>());
            Assert.Equal(1f, Time.timeScale);

            // Escape answers a prompt too, without opening the pause menu on its release.
            player.Prompt(new Sprite { name = "Tutorial" });
            Harness.Frames(5);
            Harness.Press(Key.Escape, 1, settle: 2);
            Assert.Null(Object.FindObjectOfType<TutorialPrompt>());
            // The pause menu stays closed, so the prompt consumes that Escape press.
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void J05_TheFirstRunHintShowsOnceEver()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(1);
            // On first boot the hint shows and a View_ key, built from the Animator.StringToHash
            // of its name, is set to 1. On the next menu load that key keeps the hint hidden.
            Assert.True(Menu.Find("FirstRunHint").gameObject.activeSelf);
            Assert.Equal(1, PlayerPrefs.GetInt("View_" + Animator.StringToHash("FirstRunHint")));
            LoadMenu();
            Assert.False(Menu.Find("FirstRunHint").gameObject.activeSelf);
        }

        [Fact]
        public void J19_ProgressRoundTripsThroughSaveDat()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(1);
            // The first form's slot 0 ability is moved to slot 5, so both the saved bind arrays
            // and the reload must reflect the move.
            var human = ProgressionSelections.Abilities[0];
            var impale = human[0];
            human[0] = null;
            human[5] = impale;
            ProgressionSelections.Points = 5;
            ProgressionSelections.Scene = 11;
            ProgressionSelections.SaveChanges();

            // save.dat is JSON that JsonUtility reads into SaveData, with skills stored as stable
            // hashes of ability names. Each form has eight bind slots with -1 for empty. Human
            // slot 5 holds 0, which is Impale's position in SkillSelections.
            var data = JsonUtility.FromJson<SaveData>(File.ReadAllText(DataFile("save.dat")));
            Assert.True(data.CanContinueSave);
            Assert.Equal(11, data.Scene);
            Assert.Equal(5, data.SkillPoints);
            Assert.Equal("Prisoner_Impale".GetStableHashCode(), data.SkillSelections[0]);
            Assert.Equal(new[] { -1, 1, -1, 2, -1, 0, -1, -1 }, data.HumanBinds);
            Assert.Equal(new[] { 3, -1, -1, -1, -1, -1, -1, -1 }, data.MonsterBinds);

            // Clearing and then loading must put the very same ability objects back in the same
            // slots, checked with Assert.Same, and must restore four purchases.
            ProgressionSelections.Clear();
            ProgressionSelections.LoadSaveData();
            Assert.Equal(11, ProgressionSelections.Scene);
            Assert.Equal(5, ProgressionSelections.Points);
            Assert.Null(human[0]);
            Assert.Same(impale, human[5]);
            Assert.Equal(4, ProgressionSelections.PurchasedAbilities.Count);
        }

        [Fact]
        public void J19_ABrokenSaveLoadsAsTheStarterKit()
        {
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(1);
            // A save.dat that is not JSON makes LoadSaveData overwrite the preset points and scene
            // with 0 and GameScene.
            File.WriteAllText(DataFile("save.dat"), "{ not json");
            ProgressionSelections.Points = 9;
            ProgressionSelections.Scene = 14;
            ProgressionSelections.LoadSaveData();
            Assert.Equal(0, ProgressionSelections.Points);
            Assert.Equal(Scenes.GameScene, ProgressionSelections.Scene);
            // Each form becomes an array of ability names, with "" for an empty slot, so whole
            // rows can be compared.
            var names = ProgressionSelections.Abilities.Select(form => form.Select(a => a == null ? "" : a.name).ToArray()).ToArray();
            // The starter kit holds three human abilities in slots 0, 1 and 3 and Monster_Shove in
            // the monster form's first slot, four purchases in all.
            Assert.Equal(new[] { "Prisoner_Impale", "Prisoner_Assimilate", "", "Prisoner_Disguise", "", "", "", "" }, names[0]);
            Assert.Equal(new[] { "Monster_Shove", "", "", "", "", "", "", "" }, names[1]);
            Assert.Equal(4, ProgressionSelections.PurchasedAbilities.Count);
        }

        [Fact]
        public void J43_MenuTextFollowsTheSystemLanguage()
        {
            try
            {
                // The language is set before Boot so the menu is localized while it loads. The
                // finally block puts English back for the facts that follow.
                Application.systemLanguage = SystemLanguage.ChineseSimplified;
                Harness.Boot(Scenes.MainMenuScene);
                Harness.Frames(2);
                var label = Menu.Find("New Game").GetComponentInChildren<Text>();
                Assert.Equal("新游戏", label.text);
                Assert.Equal("退出", Menu.Find("Quit").GetComponentInChildren<Text>().text);   // menu_quit in the table
                // Ability names and passive descriptions are translated through the same lookup as
                // the menu labels.
                Assert.Equal("穿刺", ProgressionSelections.Abilities[0][0].GetName());
                Assert.Equal("提高护甲上限。", Resources.Load<PassiveData>("Passives/Prisoner_Combat_Tough_Skin_I").GetDescription());
                Application.systemLanguage = SystemLanguage.ChineseTraditional;   // a blank entry keeps the authored text
                LoadMenu();
                Assert.Equal("New Game", Menu.Find("New Game").GetComponentInChildren<Text>().text);
            }
            finally
            {
                Application.systemLanguage = SystemLanguage.English;
            }
        }

        [Fact]
        public void J43_TranslationsFallBackToEnglishThenToTheKey()
        {
            TranslationTableData table = null;
            EngineLoop.Build(() =>
            {
                table = ScriptableObject.CreateInstance<TranslationTableData>();
                // Scenes.SetField fills the m_Translations list with two keys, each in English and
                // Chinese. The Chinese quit entry is a single space.
                Scenes.SetField(table, "m_Translations", new List<TranslationTableData.SerializedTranslation>
                {
                    new TranslationTableData.SerializedTranslation("menu_play", SystemLanguage.English, "Play"),
                    new TranslationTableData.SerializedTranslation("menu_play", SystemLanguage.Chinese, "开始"),
                    new TranslationTableData.SerializedTranslation("menu_quit", SystemLanguage.English, "Quit"),
                    new TranslationTableData.SerializedTranslation("menu_quit", SystemLanguage.Chinese, " "),
                });
            });
            // Traditional Chinese has no entry and falls back to the Chinese one. Simplified also
            // falls back, but Chinese quit is only whitespace, so it falls on to English "Quit".
            // An unknown key is returned as itself.
            Assert.Equal("开始", table.Get("menu_play", SystemLanguage.ChineseTraditional));
            Assert.Equal("Quit", table.Get("menu_quit", SystemLanguage.ChineseSimplified));
            Assert.Equal("menu_back", table.Get("menu_back", SystemLanguage.Chinese));
            // The out overload reads the exact language with no fallback. For Chinese it returns
            // true with the single space as stored, and for Unknown it returns false even though
            // an English entry exists.
            Assert.True(table.Get("menu_quit", SystemLanguage.Chinese, out var blank));
            Assert.Equal(" ", blank);
            Assert.False(table.Get("menu_play", SystemLanguage.Unknown, out _));
        }
    }
}
