using System;
using System.Collections.Generic;
using ElroMex.Localization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ElroMex.Example
{
    // The main menu's front-end parts: the input object, the Continue gate, the act button, the
    // settings screen's arrows and lighting camera, the control editor and a once-ever hint.
    // The menu is laid out in columns; the UI input module navigates by position.
    public static partial class Scenes
    {
        public const int ActScene = 10;                       // the "Act 3" button's PlayAct argument
        public const int VolumeStep = 5;                      // percent per volume arrow
        public static readonly INPUTFLAG[] EditedControls = { INPUTFLAG.JUMP, INPUTFLAG.BASICATTACK, INPUTFLAG.DODGE };
        const float RowHeight = 40f;

        static void BuildFrontEnd(MainMenu menu)
        {
            var canvas = menu.transform;
            // The devices and bindings are read in the menu too (InputHistory loads or writes controls.ini).
            new GameObject("Input", typeof(InputHistory));

            // Main column: New Game, Continue, Act 3, Settings, Controls, Quit.
            var settings = canvas.Find("Settings");
            var controls = NewUI<RectTransform>(canvas, "Controls");
            Place(canvas.Find("New Game"), 0f, 0f);
            var continueButton = canvas.Find("Continue").GetComponent<Button>();
            Place(continueButton.transform, 0f, -RowHeight);
            Place(NewButton(canvas, "Act 3", () => menu.PlayAct(ActScene)).transform, 0f, -2f * RowHeight);
            // Opening the settings screen fills the labels that Start does not fill.
            Place(NewButton(canvas, "Settings Button", () =>
            {
                ShowPanel(settings, controls);
                menu.SwitchFullscreen(0);
                menu.SwitchResolution(0);
                menu.SwitchVsync(0);
                menu.SwitchLighting(0);
            }).transform, 0f, -3f * RowHeight);
            Place(NewButton(canvas, "Controls Button", () => ShowPanel(controls, settings)).transform, 0f, -4f * RowHeight);
            Place(canvas.Find("Quit"), 0f, -5f * RowHeight);

            // Continue is offered only while a save can be continued.
            var gate = continueButton.gameObject.AddComponent<LimitedTimeView>();
            SetField(gate, "m_LimitType", LimitType("SAVE_GAME_AVAILABLE"));
            Event2(gate, "m_OnAllowView").AddListener(() => continueButton.interactable = true);
            Event2(gate, "m_OnRestrictView").AddListener(() => continueButton.interactable = false);

            // A hint shown the first time the game ever starts.
            var hint = NewUI<Text>(canvas, "FirstRunHint");
            hint.text = "Esc pauses the game, H hides the HUD.";
            var once = hint.gameObject.AddComponent<LimitedTimeView>();
            SetField(once, "m_LimitType", LimitType("ONCE_EVER"));
            Event2(once, "m_OnRestrictView").AddListener(() => hint.gameObject.SetActive(false));

            // The New Game label in the player's language, from its own translations.
            var label = canvas.Find("New Game").GetComponentInChildren<Text>();
            SetField(label.gameObject.AddComponent<LocalizeText>(), "m_Translations", new List<LocalizeText.Translation>
            {
                new LocalizeText.Translation { Language = SystemLanguage.English, Content = "New Game" },
                new LocalizeText.Translation { Language = SystemLanguage.ChineseSimplified, Content = "新游戏" },
                new LocalizeText.Translation { Language = SystemLanguage.ChineseTraditional, Content = " " },
            });
            // The Quit label is looked up in the translation table by key.
            SetField(canvas.Find("Quit").GetComponentInChildren<Text>().gameObject.AddComponent<TranslateText>(), "m_KeyID", "menu_quit");

            // Settings screen: each row has a left and a right arrow; the screen opens on its first row.
            Place(settings, 400f, 0f);
            var rows = new (string name, int step, Action<int> change)[]
            {
                ("Fullscreen", 1, menu.SwitchFullscreen), ("Resolution", 1, menu.SwitchResolution),
                ("Vsync", 1, menu.SwitchVsync), ("AdvancedLighting", 1, menu.SwitchLighting),
                ("Master", VolumeStep, menu.SwitchMasterVolume), ("Music", VolumeStep, menu.SwitchMusicVolume),
                ("SFX", VolumeStep, menu.SwitchSFXVolume), ("Speech", VolumeStep, menu.SwitchSpeechVolume),
            };
            for (int row = 0; row < rows.Length; row++)
            {
                var (name, step, change) = rows[row];
                var control = settings.Find(name);
                Place(control, 0f, -RowHeight * row);
                Place(NewButton(control, "<", () => change(-step)).transform, -120f, 0f);
                Place(NewButton(control, ">", () => change(step)).transform, 120f, 0f);
            }
            SetField(settings.gameObject.AddComponent<DefaultMenuOption>(), "m_DefaultOption", settings.Find("Fullscreen").GetComponent<Selectable>());

            // The lighting setting picks the menu camera's layers and its lighting camera.
            var camera = Camera.main;
            var lighting = new GameObject("Lighting Camera", typeof(Camera));
            lighting.transform.SetParent(camera.transform, false);
            var quality = camera.gameObject.AddComponent<CameraQualitySettings>();
            quality.HighQualityLayers = LayerMask.GetMask("Default", "UI", "Foreground");
            quality.LowQualityLayers = LayerMask.GetMask("Default", "UI");
            quality.ChildCameras = new[] { lighting };

            // Control editor: one row per action, a key button and a pad button each, and Reset.
            Place(controls, 800f, 0f);
            var symbols = Blank<Font>("Symbols");
            var text = Blank<Font>("Text");
            for (int i = 0; i < EditedControls.Length; i++)
            {
                var line = NewUI<RectTransform>(controls, EditedControls[i].ToString());
                Place(line, 0f, -RowHeight * i);
                var editor = line.gameObject.AddComponent<ControlEditor>();
                SetField(editor, "m_Input", EditedControls[i]);
                SetField(editor, "m_Label", NewUI<Text>(line, "Label"));
                var keyButton = NewButton(line, "Key", delegate { });
                var joyButton = NewButton(line, "Pad", delegate { });
                Place(keyButton.transform, -60f, 0f);
                Place(joyButton.transform, 60f, 0f);
                SetField(editor, "m_KeyButton", keyButton);
                SetField(editor, "m_JoyButton", joyButton);
                SetField(editor, "m_KeyLabel", keyButton.GetComponentInChildren<Text>());
                SetField(editor, "m_JoyLabel", joyButton.GetComponentInChildren<Text>());
                SetField(editor, "m_Symbols", symbols);
                SetField(editor, "m_Text", text);
                if (i == 0) SetField(controls.gameObject.AddComponent<DefaultMenuOption>(), "m_DefaultOption", keyButton);
            }
            var reset = NewButton(controls, "Reset", () =>
            {
                controls.GetComponentInChildren<ControlEditor>().ResetAll();
                controls.gameObject.SetActive(false);   // reopening refreshes the rows' labels
                controls.gameObject.SetActive(true);
            });
            Place(reset.transform, 0f, -RowHeight * EditedControls.Length);
            controls.gameObject.SetActive(false);
        }

        // The Settings and Controls buttons: one panel opens, the other closes.
        static void ShowPanel(Transform open, Transform close)
        {
            close.gameObject.SetActive(false);
            open.gameObject.SetActive(true);
        }

        static void Place(Transform t, float x, float y)
        {
            t.localPosition = new Vector3(x, y, 0f);
        }

        // LimitedTimeView's private TYPE by name.
        static object LimitType(string name) => Enum.Parse(FieldOf(typeof(LimitedTimeView), "m_LimitType").FieldType, name);

        static UnityEvent2 Event2(object target, string field)
        {
            var value = (UnityEvent2)FieldOf(target.GetType(), field).GetValue(target);
            if (value == null) SetField(target, field, value = new UnityEvent2());
            return value;
        }
    }
}
