/*
 * Polls gamepad, mouse, keyboard and on-screen buttons each frame and turns every binding into
 * bits of an INPUTFLAG mask, kept as three masks: held, pressed this frame and released this
 * frame. Bindings live in static dictionaries filled by LoadConfig from controls.ini or by
 * LoadDefaults, and InitDevices must run first so the scan arrays and the mouse button list exist;
 * the primary instance's Awake does all of this. Update merges every source, switches the active
 * device when another device shows activity, records pressed masks with a time stamp and raises
 * the serialized events. Rumble, stick-direction helpers and first-press scanners work from the
 * same shared state.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.DualShock;

/// <summary>
/// One primary instance sets the static Instance and owns the configuration; instances with
/// m_AuxiliaryPlayer set only read another gamepad, and they share the static bindings, the
/// auxiliary counter and the mobile button masks.
/// </summary>
public class InputHistory : MonoBehaviour
{
    /// <summary>
    /// One pressed mask from Update, stamped with Time.unscaledTime so the stamp keeps advancing
    /// while the time scale is zero.
    /// </summary>
    [Serializable]
    public struct Input
    {
        public Input(INPUTFLAG i, float t)
        {
            input = i;
            time = t;
        }
        public INPUTFLAG input;
        public float time;
    }
    /// <summary>
    /// Pressed history; Update keeps it at no more than 16 entries.
    /// </summary>
    private List<Input> m_RecordedInputs = new List<Input>(32);

    [Serializable] public class InputEvent : UnityEvent<INPUTFLAG>
    {
    }
    [Serializable] public class DeviceEvent : UnityEvent<INPUTTYPE>
    {
    }

    /// <summary>
    /// Receives every non-empty pressed mask, and also the released mask, which always carries
    /// INPUTFLAG.NEGATIVE on top of the released bits.
    /// </summary>
    [SerializeField]
    private InputEvent m_InputEvents = null;

    //InputEvent to be invoked when the current state changes
    [SerializeField]
    private InputEvent m_OnChange = null;

    /// <summary>
    /// Raised through OnActiveDeviceChange, which only a primary instance wires to this event in
    /// Awake.
    /// </summary>
    [SerializeField]
    private DeviceEvent m_OnDeviceChange = null;

    //Keyboard Keys and Gamepad Buttons, converted to arrays.
    private static Key[] m_KeyCodes;
    /// <summary>
    /// Every GamepadButton value, scanned in enum order by GetFirstGamepadPress; built by
    /// InitDevices.
    /// </summary>
    private static GamepadButton[] m_JoyCodes;
    /// <summary>
    /// Indexed by a MouseButton value cast to int, so its order Left, Right, Middle, Forward, Back
    /// must match that enum; InitDevices builds it only when a mouse exists.
    /// </summary>
    private static List<ButtonControl> m_MouseButtons;

    /// <summary>
    /// Set only by a primary instance's Awake; auxiliary instances read it to avoid taking the
    /// primary's gamepad.
    /// </summary>
    public static InputHistory Instance { get; set; }

    #region DevicesAndButtons
    /// <summary>
    /// Flags: each console kind also carries the GAMEPAD bit, e.g. PS is 4 | 2 = 6, so
    /// HasFlag(GAMEPAD) is true for every gamepad kind, while KBM is tested with equality.
    /// </summary>
    public enum INPUTTYPE
    {
        NONE = 0,
        KBM = 1 << 0,
        GAMEPAD = 1 << 1,
        PS = 1 << 2 | GAMEPAD,
        XBOX = 1 << 3 | GAMEPAD,
        SWITCH = 1 << 4 | GAMEPAD,
    }

    /// <summary>
    /// While true, Update still tracks and stores state but raises no events and records no
    /// history.
    /// </summary>
    public bool MuteInputEvents { get; set; }
    private INPUTTYPE m_ActiveInputDevice;
    public INPUTTYPE ActiveInputDevice => m_ActiveInputDevice;
    /// <summary>
    /// Static, so it outlives this component; a later primary Awake starts on the device last
    /// reported through OnActiveDeviceChange.
    /// </summary>
    private static INPUTTYPE LastUsedDevice = INPUTTYPE.NONE;

    public Action<INPUTTYPE> OnActiveDeviceChange { get; set; }

    public string Suffix { get; private set; }

    /// <summary>
    /// Stick deadzone for GetAnalog and GetAnalogDelta: an axis counts only at a magnitude of 0.25
    /// or more.
    /// </summary>
    private static readonly float m_Epsilon = 0.25f;
    private static readonly Tuple<INPUTFLAG, string>[] m_BaseInputLabel = new Tuple<INPUTFLAG, string>[]
    {
        //Gamepad only
        new Tuple<INPUTFLAG, string>(INPUTFLAG.BASICATTACK, "X"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.HEAVYATTACK, "Y"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.DODGE, "B"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.JUMP, "A"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.GUARD, "RB"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.SPECIAL, "LB"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.LSHIFT, "TriggersL"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.RSHIFT, "TriggersR"),
        new Tuple<INPUTFLAG, string>(INPUTFLAG.OPTIONS, "Start"),
    };

    private struct Combo
    {
        public INPUTFLAG[] inputs;
    }

#pragma warning restore
    /// <summary>
    /// Stick positions from the previous Update that GetAnalogDelta compares against. They are
    /// written only while a gamepad kind is active, so during KBM they keep the last position seen
    /// before the switch.
    /// </summary>
    private float2 m_LastAnalogLeft;
    private float2 m_LastAnalogRight;
    private float2 m_LastDPad;

    /// <summary>
    /// Masks stored at the end of Update; CurrentState ORs them, so during the next Update they
    /// describe the previous frame.
    /// </summary>
    private INPUTFLAG m_AnalogLeft;
    private INPUTFLAG m_AnalogRight;
    private INPUTFLAG m_DPad;
    private INPUTFLAG m_Buttons;

    private float2 m_Movement;
    private bool m_MovementEvaluated = false;
    /// <summary>
    /// Computed at most once per frame: Update clears m_MovementEvaluated and reads this property,
    /// and later reads in the same frame return the cached value.
    /// </summary>
    public float2 Movement
    {
        get
        {
            if (m_MovementEvaluated)
                return m_Movement;

            float2 m = Unity.Mathematics.float2.zero;
            // Keyboard and mouse give only a horizontal axis: each held LEFT binding adds -1 and
            // each RIGHT binding +1, then the sum is clamped. The LEFT key plus the RIGHT mouse
            // button gives 0, and LEFT on both devices gives -2, clamped to -1; y stays 0.
            if (m_ActiveInputDevice == INPUTTYPE.KBM)
            {
                var keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    if (m_KeyControls.ContainsKey(INPUTFLAG.LEFT))
                        m.x -= keyboard[m_KeyControls[INPUTFLAG.LEFT]].isPressed ? 1f : 0f;
                    if (m_KeyControls.ContainsKey(INPUTFLAG.RIGHT))
                        m.x += keyboard[m_KeyControls[INPUTFLAG.RIGHT]].isPressed ? 1f : 0f;
                }
                var mouse = Mouse.current;
                if (mouse != null)
                {
                    if (m_MouseControls.ContainsKey(INPUTFLAG.LEFT))
                        m.x -= m_MouseButtons[(int)m_MouseControls[INPUTFLAG.LEFT]].isPressed ? 1f : 0f;
                    if (m_MouseControls.ContainsKey(INPUTFLAG.RIGHT))
                        m.x += m_MouseButtons[(int)m_MouseControls[INPUTFLAG.RIGHT]].isPressed ? 1f : 0f;
                }
                m.x = math.clamp(m.x, -1f, 1f);
            }
            else
            {
                // The left stick is read as is, with y positive for up; Update negates y only when
                // it builds direction flags.
                if (CurrentGamepad != null)
                {
                    m.x += CurrentGamepad.leftStick.x.ReadValue();
                    m.y += CurrentGamepad.leftStick.y.ReadValue();
                }
            }

            m_MovementEvaluated = true;
            return m_Movement = m;
        }
    }

    private bool m_CameraEvaluated = false;
    private float2 m_Camera;
    /// <summary>
    /// Cached per frame like Movement. With keyboard and mouse it returns the pointer position,
    /// normalized by the axis ranges InitDevices sets; otherwise it returns the right stick. If KBM
    /// is active but no mouse exists, it falls back to the gamepad.
    /// </summary>
    public float2 Camera
    {
        get
        {
            if (m_CameraEvaluated)
                return m_Camera;

            float2 m = Unity.Mathematics.float2.zero;
            if (m_ActiveInputDevice == INPUTTYPE.KBM && Mouse.current != null)
            {
                m.x += Mouse.current.position.x.ReadValue();
                m.y += Mouse.current.position.y.ReadValue();
            }
            else if (CurrentGamepad != null)
            {
                m.x += CurrentGamepad.rightStick.x.ReadValue();
                m.y += CurrentGamepad.rightStick.y.ReadValue();
            }

            m_CameraEvaluated = true;
            return m_Camera = m;
        }
    }

	public bool HideHUD { get; private set; }
    public bool Pause { get; private set; }
    public bool ResetScene { get; private set; }

    /// <summary>
    /// Bindings from action flag to device control, shared by all instances; LoadDefaults or
    /// LoadConfig replaces them, and Update polls every entry each frame.
    /// </summary>
    private static Dictionary<INPUTFLAG, MouseButton> m_MouseControls;
    private static Dictionary<INPUTFLAG, Key> m_KeyControls;
    private static Dictionary<INPUTFLAG, GamepadButton> m_JoyControls;

    public static Dictionary<INPUTFLAG, MouseButton> MouseControls => m_MouseControls;
    public static Dictionary<INPUTFLAG, Key> KeyControls => m_KeyControls;
    public static Dictionary<INPUTFLAG, GamepadButton> JoyControls => m_JoyControls;
    /// <summary>
    /// One string per key; several keys share a string, such as both Shift keys. A key with no
    /// entry makes the indexer throw, so lookups need TryGetValue or ContainsKey.
    /// </summary>
    public static Dictionary<Key, string> KeyLabels { get; } = new Dictionary<Key, string>
    {
        //Letters
        { Key.A, "a" },
        { Key.B, "b" },
        { Key.C, "c" },
        { Key.D, "d" },
        { Key.E, "e" },
        { Key.F, "f" },
        { Key.G, "g" },
        { Key.H, "h" },
        { Key.I, "i" },
        { Key.J, "j" },
        { Key.K, "k" },
        { Key.L, "l" },
        { Key.M, "m" },
        { Key.N, "n" },
        { Key.O, "o" },
        { Key.P, "p" },
        { Key.Q, "q" },
        { Key.R, "r" },
        { Key.S, "s" },
        { Key.T, "t" },
        { Key.U, "u" },
        { Key.V, "v" },
        { Key.W, "w" },
        { Key.X, "x" },
        { Key.Y, "y" },
        { Key.Z, "z" },

        //Numbers
        { Key.Digit0, "0" },
        { Key.Digit1, "1" },
        { Key.Digit2, "2" },
        { Key.Digit3, "3" },
        { Key.Digit4, "4" },
        { Key.Digit5, "5" },
        { Key.Digit6, "6" },
        { Key.Digit7, "7" },
        { Key.Digit8, "8" },
        { Key.Digit9, "9" },
        
        //Misc Easy
        { Key.Space, "_" },
        { Key.Period, "." },
        { Key.Comma, "," },
        { Key.Tab, ")" },
        { Key.LeftBracket, "[" },
        { Key.RightBracket, "[" },
        { Key.Slash, "/" },
        { Key.Backslash, "\\" },
        { Key.Backspace, "\b" },

        //Misc Complex
        { Key.Equals, "=" },
        { Key.Semicolon, ";" },
        { Key.Quote, "'" },
        { Key.Minus, "-" },
        { Key.Backquote, "`" },

        //Modifiers
        //- Caps Lock
        { Key.CapsLock, "A" },
        //- Shift
        { Key.LeftShift, "B" },
        { Key.RightShift, "B" },
        //- Ctrl
        { Key.LeftCtrl, "C" },
        { Key.RightCtrl, "C" },
        //- Alt
        { Key.LeftAlt, "D" },
        { Key.RightAlt, "D" },
        //- Enter
        { Key.Enter, "E" },
    };
    public static Dictionary<MouseButton, string> MouseLabels { get; } = new Dictionary<MouseButton, string>
    {
        { MouseButton.Left, "F" },
        { MouseButton.Right, "G" },
        { MouseButton.Middle, "H" },
    };
    public static Dictionary<GamepadButton, string> GamepadLabels { get; } = new Dictionary<GamepadButton, string>
    {
        //Misc
        { GamepadButton.Start, "I" },
        { GamepadButton.Select, "J" },

        //DPad
        { GamepadButton.DpadUp, "K" },
        { GamepadButton.DpadLeft, "L" },
        { GamepadButton.DpadRight, "M" },
        { GamepadButton.DpadDown, "N" },

        //Sticks
        { GamepadButton.LeftStick, "O" },
        { GamepadButton.RightStick, "P" },

        //Shoulders and Triggers
        { GamepadButton.LeftShoulder, "Q" },
        { GamepadButton.LeftTrigger, "R" },
        { GamepadButton.RightShoulder, "S" },
        { GamepadButton.RightTrigger, "T" },

        //Face
        { GamepadButton.Y, "U" },
        { GamepadButton.X, "V" },
        { GamepadButton.A, "W" },
        { GamepadButton.B, "X" },
    };
    /// <summary>
    /// Same buttons as GamepadLabels with different strings for the shoulders, triggers and face
    /// buttons; the face buttons are keyed by the PlayStation-named members of GamepadButton.
    /// </summary>
    public static Dictionary<GamepadButton, string> DualshockLabels { get; } = new Dictionary<GamepadButton, string>
    {
        //Share and Options
        { GamepadButton.Start, "I" },
        { GamepadButton.Select, "J" },

        //DPad
        { GamepadButton.DpadUp, "K" },
        { GamepadButton.DpadLeft, "L" },
        { GamepadButton.DpadRight, "M" },
        { GamepadButton.DpadDown, "N" },

        //Sticks
        { GamepadButton.LeftStick, "O" },
        { GamepadButton.RightStick, "P" },

        //Shoulders and Triggers
        { GamepadButton.LeftShoulder, "Y" },
        { GamepadButton.LeftTrigger, "Z" },
        { GamepadButton.RightShoulder, "!" },
        { GamepadButton.RightTrigger, "@" },

        //Face
        { GamepadButton.Triangle, "#" },
        { GamepadButton.Square, "$" },
        { GamepadButton.Cross, "^" },
        { GamepadButton.Circle, "&" },
    };
    /// <summary>
    /// Same strings as GamepadLabels except on the face buttons, where Y and X trade strings, as do
    /// A and B.
    /// </summary>
    public static Dictionary<GamepadButton, string> JoyconLabels { get; } = new Dictionary<GamepadButton, string>
    {
        //Plus and Minus
        { GamepadButton.Start, "I" },
        { GamepadButton.Select, "J" },

        //DPad
        { GamepadButton.DpadUp, "K" },
        { GamepadButton.DpadLeft, "L" },
        { GamepadButton.DpadRight, "M" },
        { GamepadButton.DpadDown, "N" },

        //Sticks
        { GamepadButton.LeftStick, "O" },
        { GamepadButton.RightStick, "P" },

        //Shoulders and Triggers
        { GamepadButton.LeftShoulder, "Q" },
        { GamepadButton.LeftTrigger, "R" },
        { GamepadButton.RightShoulder, "S" },
        { GamepadButton.RightTrigger, "T" },

        //Face
        { GamepadButton.Y, "V" },
        { GamepadButton.X, "U" },
        { GamepadButton.A, "X" },
        { GamepadButton.B, "W" },
    };

    /// <summary>
    /// While no auxiliary instance is enabled, this follows Gamepad.current and stops rumble on the
    /// old pad before switching. Once any auxiliary is enabled, the static count freezes every
    /// instance on its assigned pad, so each player keeps its own controller.
    /// </summary>
    public Gamepad CurrentGamepad
    {
        get
        {
            if (m_NumActiveAuxiliaryInputs <= 0)
            {
                var current = Gamepad.current;
                if (m_CurrentGamepad != current)
                {
                    // Rumble reads m_CurrentGamepad, so it must run before the assignment to reach
                    // the old pad; int.MaxValue beats any active priority.
                    Rumble(0f, 0f, int.MaxValue, 0f);//Stop old rumble
                    m_CurrentGamepad = current;
                }
                return m_CurrentGamepad;
            }
            return m_CurrentGamepad;
        }
        private set
        {
            if (m_CurrentGamepad != value)
            {
                Rumble(0f, 0f, int.MaxValue, 0f);//Stop old rumble
            }
            m_CurrentGamepad = value;
        }
    }

    [SerializeField]
    private bool m_AuxiliaryPlayer;
    /// <summary>
    /// Number of enabled auxiliary instances, kept by OnEnable and OnDisable and read by
    /// CurrentGamepad.
    /// </summary>
    static int m_NumActiveAuxiliaryInputs = 0;
    Gamepad m_CurrentGamepad
        ;
    #endregion

    /// <summary>
    /// On the primary path, this picks the starting device, builds the device tables, loads
    /// bindings and takes the current pad. The device comes from LastUsedDevice first, then a
    /// connected pad (a DualShock gives PS), then keyboard and mouse.
    /// </summary>
    private void Awake()
    {
        if (m_AuxiliaryPlayer == false)
        {
            Instance = this;

            if (LastUsedDevice != INPUTTYPE.NONE)
            {
                m_ActiveInputDevice = LastUsedDevice;
            }
            else if (Gamepad.current != null)
            {
                m_ActiveInputDevice = Gamepad.current is DualShockGamepad ? INPUTTYPE.PS : INPUTTYPE.GAMEPAD;
            }
            else
            {
                m_ActiveInputDevice = INPUTTYPE.KBM;
            }

            // Builds the arrays and list that the first-press scanners and mouse polling index
            // into, so it precedes any polling.
            InitDevices();
            OnActiveDeviceChange += (type) =>
            {
                LastUsedDevice = type;
                m_OnDeviceChange?.Invoke(type);
            };
            
            // A missing or empty controls.ini returns false; the defaults are then written out so
            // the next start finds a file.
            if (!LoadConfig())
            {
                LoadDefaults();
                SaveConfig();
            }
            else
            {
                //Need to make sure these are present
                if (!m_MouseControls.ContainsKey(INPUTFLAG.LOOK))
                    m_MouseControls[INPUTFLAG.LOOK] = MouseButton.Middle;

                // These additions are kept in memory only; the file is not rewritten here.
                if (!m_JoyControls.ContainsKey(INPUTFLAG.LOOK))
                    m_JoyControls[INPUTFLAG.LOOK] = GamepadButton.RightStick;
            }

            CurrentGamepad = Gamepad.current;
        }
        else
        {
            // This needs Instance, so it works only if the primary's Awake ran first. With a
            // single pad connected, the auxiliary holds no gamepad and its Update skips gamepad
            // polling.
            if (m_AuxiliaryPlayer && Instance != null)
            {
                int gamepads = Gamepad.all.Count;
                // The auxiliary player takes the first gamepad the primary player does not hold.
                for (int i = 0; i < gamepads && m_CurrentGamepad == null; i++)
                    if (Gamepad.all[i] != Instance.m_CurrentGamepad)
                        CurrentGamepad = Gamepad.all[i];
            }
        }
    }

    /// <summary>
    /// Counting enabled auxiliaries switches CurrentGamepad from following Gamepad.current to
    /// keeping its assigned pad.
    /// </summary>
    private void OnEnable()
    {
        if (m_AuxiliaryPlayer == true)
        {
            m_NumActiveAuxiliaryInputs += 1;
        }
    }

    Coroutine ActiveRumbleCoroutine { get; set; } = null;
    private int ActiveRumblePriority { get; set; } = -1;
    /// <summary>
    /// A request wins when its priority is at least the active one. The active priority is kept
    /// only while both motors are nonzero; otherwise it resets to -1, so the next request passes
    /// unless its priority is below -1. A winning request stops the previous fade. Nothing happens
    /// unless the active device is a gamepad kind.
    /// </summary>
    public void Rumble(float lowFreq, float highFreq, int priority = 0, float fadeOutDuration = 0f)
    {
        if (m_CurrentGamepad == null)
            return;

        if (ActiveInputDevice.HasFlag(INPUTTYPE.GAMEPAD))
        {
            if (priority >= ActiveRumblePriority)
            {
                m_CurrentGamepad.SetMotorSpeeds(lowFreq, highFreq);
                ActiveRumblePriority = (lowFreq != 0f && highFreq != 0f) ? priority : -1;
                if (ActiveRumbleCoroutine != null)
                    StopCoroutine(ActiveRumbleCoroutine);

                if (fadeOutDuration > 0f)
                    ActiveRumbleCoroutine = StartCoroutine(FadeoutRumble());

                // Scales both motors by the square of the remaining fraction: with a 1 s fade,
                // after 0.5 s the factor is (0.5 / 1)^2 = 0.25. While Time.deltaTime is zero the
                // timer does not advance and the motors are held at zero; when the timer runs out
                // the motors stop and the priority resets to -1.
                IEnumerator FadeoutRumble()
                {
                    float timer = fadeOutDuration;
                    while ((timer -= Time.deltaTime) > 0f)
                    {
                        if(Time.deltaTime == 0f)
                            m_CurrentGamepad?.SetMotorSpeeds(0f, 0f);
                        else
                        {
                            float intensity = pow(timer / fadeOutDuration, 2f);
                            m_CurrentGamepad?.SetMotorSpeeds(lowFreq * intensity, highFreq * intensity);
                        }
                        yield return null;
                    }
                    m_CurrentGamepad?.SetMotorSpeeds(0f, 0f);
                    ActiveRumblePriority = -1;
                }
            }
        }
    }
    /// <summary>
    /// Only a DualShock pad gets a light bar color; any other pad, or no pad, is skipped.
    /// </summary>
    public void SetLightColor(Color color)
    {
        var dualshock = (m_CurrentGamepad as DualShockGamepad);
        dualshock?.SetLightBarColor(color);
    }

    /// <summary>
    /// Stops rumble at top priority before the auxiliary count drops.
    /// </summary>
    private void OnDisable()
    {
        Rumble(0f, 0f, int.MaxValue, 0f);
        if (m_AuxiliaryPlayer == true)
        {
            m_NumActiveAuxiliaryInputs -= 1;
        }
    }

    /// <summary>
    /// Builds the enum scan arrays and the mouse button list, and sets the mouse position axes to
    /// normalize against the screen size at the time of the call, which the Camera property then
    /// reads.
    /// </summary>
    public static void InitDevices()
    {
        m_KeyCodes = ((Key[])Enum.GetValues(typeof(Key))).Cast<Key>().ToArray();
        m_JoyCodes = ((GamepadButton[])Enum.GetValues(typeof(GamepadButton))).Cast<GamepadButton>().ToArray();
        
        if (Mouse.current != null)
        {
            Mouse.current.position.x.normalizeMax = Screen.width;
            Mouse.current.position.x.normalizeMin = 0f;
            Mouse.current.position.x.normalizeZero = Screen.width / 2f;
            Mouse.current.position.y.normalizeMax = Screen.height;
            Mouse.current.position.y.normalizeMin = 0f;
            Mouse.current.position.y.normalizeZero = Screen.height / 2f;
            Mouse.current.position.x.normalize = true;
            Mouse.current.position.y.normalize = true;
        }
        
        if (Mouse.current != null)
        {
            m_MouseButtons = new List<ButtonControl>
            {
                Mouse.current.leftButton,
                Mouse.current.rightButton,
                Mouse.current.middleButton,
                Mouse.current.forwardButton,
                Mouse.current.backButton
            };
        }
    }
    /// <summary>
    /// Replaces all three binding tables; nothing reaches the file until SaveConfig runs.
    /// </summary>
    public static void LoadDefaults()
    {
        m_MouseControls = new Dictionary<INPUTFLAG, MouseButton>
        {
            { INPUTFLAG.BASICATTACK, MouseButton.Left },
            { INPUTFLAG.HEAVYATTACK, MouseButton.Right },
            { INPUTFLAG.LOOK, MouseButton.Middle }
        };

        m_KeyControls = new Dictionary<INPUTFLAG, Key>
        {
            { INPUTFLAG.LEFT, Key.A },
            { INPUTFLAG.RIGHT, Key.D },
            { INPUTFLAG.DOWN, Key.S },
            { INPUTFLAG.JUMP, Key.Space },
            { INPUTFLAG.DODGE, Key.LeftShift },
            { INPUTFLAG.SPECIAL, Key.LeftAlt },
            { INPUTFLAG.GUARD, Key.LeftCtrl },
            { INPUTFLAG.TRANSFORM, Key.Tab },
            { INPUTFLAG.DPAD_UP, Key.F },
            { INPUTFLAG.DPAD_LEFT, Key.I },
            { INPUTFLAG.DPAD_RIGHT, Key.O },
            { INPUTFLAG.OPTIONS, Key.Escape },
            { INPUTFLAG.ABILITY1, Key.Digit1 },
            { INPUTFLAG.ABILITY2, Key.Digit2 },
            { INPUTFLAG.ABILITY3, Key.Digit3 },
            { INPUTFLAG.ABILITY4, Key.Digit4 },
            { INPUTFLAG.ABILITY5, Key.Q },
            { INPUTFLAG.ABILITY6, Key.W },
            { INPUTFLAG.ABILITY7, Key.E },
            { INPUTFLAG.ABILITY8, Key.R }
        };

        m_JoyControls = new Dictionary<INPUTFLAG, GamepadButton>
        {
            { INPUTFLAG.JUMP, GamepadButton.A },
            { INPUTFLAG.BASICATTACK, GamepadButton.X },
            { INPUTFLAG.HEAVYATTACK, GamepadButton.Y },
            { INPUTFLAG.DODGE, GamepadButton.B },
            { INPUTFLAG.SPECIAL, GamepadButton.LeftShoulder },
            { INPUTFLAG.GUARD, GamepadButton.RightShoulder },

            { INPUTFLAG.LSHIFT, GamepadButton.LeftTrigger },
            { INPUTFLAG.RSHIFT, GamepadButton.RightTrigger },
            { INPUTFLAG.DPAD_UP, GamepadButton.DpadUp },
            { INPUTFLAG.DPAD_LEFT, GamepadButton.DpadLeft},
            { INPUTFLAG.DPAD_RIGHT, GamepadButton.DpadRight },
            { INPUTFLAG.OPTIONS, GamepadButton.Start },
            { INPUTFLAG.LOOK, GamepadButton.RightStick }
        };
    }
    /// <summary>
    /// Writes one line per binding as FLAG=Type.Value, e.g. JUMP=Key.Space, the format LoadConfig
    /// splits apart; the whole file is overwritten. All three tables must be non-null.
    /// </summary>
    public static void SaveConfig()
    {
        List<string> tgt = new List<string>();

        foreach (var mouseControl in m_MouseControls)
        {
            tgt.Add($"{mouseControl.Key}=MouseButton.{mouseControl.Value}");
        }
        foreach (var keyControl in m_KeyControls)
        {
            tgt.Add($"{keyControl.Key}=Key.{keyControl.Value}");
        }
        foreach (var joyControl in m_JoyControls)
        {
            tgt.Add($"{joyControl.Key}=GamepadButton.{joyControl.Value}");
        }
        File.WriteAllLines(Path.Combine(Application.persistentDataPath, "controls.ini"), tgt);
    }
    /// <summary>
    /// Returns false without touching the tables when the file is missing or empty. Otherwise it
    /// rebuilds the tables from scratch, so a binding absent from the file is gone unless one of
    /// the additions below restores it.
    /// </summary>
    public static bool LoadConfig()
    {
        var ini = Path.Combine(Application.persistentDataPath, "controls.ini");
        if (!File.Exists(ini))
            return false;

        var lines = File.ReadAllLines(ini);
        if (lines.Length == 0)
            return false;

        m_MouseControls = new Dictionary<INPUTFLAG, MouseButton>();
        m_KeyControls = new Dictionary<INPUTFLAG, Key>();
        m_JoyControls = new Dictionary<INPUTFLAG, GamepadButton>();
        foreach (var line in lines)
        {
            // Splitting on both separators turns JUMP=Key.Space into three parts; a line with any
            // other count, such as a blank line or one with an extra '=' or '.', is ignored.
            var split = line.Split('=', '.');
            if (split.Length == 3)
            {
                // A later line for the same flag and device type overwrites an earlier one.
                AddInputFromString(split[0], split[1], split[2]);
            }
        }

        //TRANSFORM is obsolete, having been replaced by DPAD_LEFT/DPAD_RIGHT
        if (m_JoyControls.ContainsKey(INPUTFLAG.TRANSFORM))
        {
            m_JoyControls.Remove(INPUTFLAG.TRANSFORM);
        }

        //Need to add this in
        if (!m_JoyControls.ContainsKey(INPUTFLAG.DPAD_LEFT))
        {
            m_JoyControls[INPUTFLAG.DPAD_LEFT] = GamepadButton.DpadLeft;
        }
        //Need to add this in
        if (!m_JoyControls.ContainsKey(INPUTFLAG.DPAD_RIGHT))
        {
            m_JoyControls[INPUTFLAG.DPAD_RIGHT] = GamepadButton.DpadRight;
        }
        //Need to add this in
        if (!m_MouseControls.ContainsKey(INPUTFLAG.DPAD_LEFT) && !m_KeyControls.ContainsKey(INPUTFLAG.DPAD_LEFT))
        {
            // The keyboard fallback is added only when neither mouse nor keyboard binds the
            // action, so a mouse binding counts as present.
            m_KeyControls[INPUTFLAG.DPAD_LEFT] = Key.I;
        }
        //Need to add this in
        if (!m_MouseControls.ContainsKey(INPUTFLAG.DPAD_RIGHT) && !m_KeyControls.ContainsKey(INPUTFLAG.DPAD_RIGHT))
        {
            m_KeyControls[INPUTFLAG.DPAD_RIGHT] = Key.O;
        }

        return true;
    }

    /// <summary>
    /// Unknown flag names, unknown type words and control names that don't parse are dropped
    /// silently.
    /// </summary>
    private static void AddInputFromString(string strInput, string strType, string strButton)
    {
        if (!Enum.TryParse(strInput, out INPUTFLAG input))
            return;

        switch (strType)
        {
            case "MouseButton":
                if (Enum.TryParse<MouseButton>(strButton, out var mbutton))
                    m_MouseControls[input] = mbutton;
                break;

            case "Key":
                if (Enum.TryParse<Key>(strButton, out var key))
                    m_KeyControls[input] = key;
                break;

            case "GamepadButton":
                if (Enum.TryParse<GamepadButton>(strButton, out var jbutton))
                    m_JoyControls[input] = jbutton;
                break;
        }
    }

    /// <summary>
    /// Reads Gamepad.current rather than this instance's pad and returns the first GamepadButton,
    /// in enum order, pressed this frame; with none it gives 0 and false.
    /// </summary>
    public static bool GetFirstGamepadPress(out GamepadButton button)
    {
        if (Gamepad.current == null)
        {
            button = 0;
            return false;
        }

        foreach(var code in m_JoyCodes)
        {
            if (Gamepad.current[code].wasPressedThisFrame)
            {
                button = code;
                return true;
            }
        }
        button = 0;
        return false;
    }

    /// <summary>
    /// Scans every Key value in enum order; a lookup that throws is skipped, so one value the
    /// keyboard cannot index does not end the scan.
    /// </summary>
    public static bool GetFirstKeyPress(out Key key)
    {
        if (Keyboard.current == null)
        {
            key = 0;
            return false;
        }

        foreach(var code in m_KeyCodes)
        {
            try
            {
                if (Keyboard.current[code].wasPressedThisFrame)
                {
                    key = code;
                    return true;
                }
            }
            catch (Exception)
            {
            }
        }

        key = 0;
        return false;
    }

    /// <summary>
    /// The loop index is taken as the MouseButton value, so the list order set in InitDevices
    /// decides which button is reported.
    /// </summary>
    public static bool GetFirstMousePress(out MouseButton button)
    {
        for (int i = 0; i < m_MouseButtons.Count; i++)
        {
            if (m_MouseButtons[i].wasPressedThisFrame)
            {
                button = (MouseButton)i;
                return true;
            }
        }
        button = 0;
        return false;
    }

    /// <summary>
    /// Announces the starting device after every Awake has run; for the primary this also stores it
    /// in LastUsedDevice.
    /// </summary>
    private void Start()
    {
        OnActiveDeviceChange?.Invoke(m_ActiveInputDevice);
    }
    /// <summary>
    /// Order matters: gamepad, then mouse, then keyboard. If a pad and a bound key are both active
    /// in the same frame, the device switches to a gamepad kind and then back to KBM, and
    /// OnActiveDeviceChange fires twice.
    /// </summary>
    private void Update()
    {
        // Only the primary advances the Input System, so the state advances once per frame however
        // many instances run.
        if(!m_AuxiliaryPlayer)
            InputSystem.Update();

        // Clearing both flags and reading the properties refreshes their cached values for this
        // frame.
        m_CameraEvaluated = m_MovementEvaluated = false;
        var movement = Movement;
        var camera = Camera;

        // Keeps the first 15 entries and drops the rest before the new entry is appended below, so
        // the list holds at most 16: with 20 entries, RemoveRange(15, 5) leaves 15, and one is
        // added.
        if (m_RecordedInputs.Count >= 16)
            m_RecordedInputs.RemoveRange(15, m_RecordedInputs.Count - 15);

        INPUTFLAG inputs = 0;//Pressed

        // Released bits are ORed onto NEGATIVE; the mask is raised only if at least one bit was
        // added.
        INPUTFLAG released = INPUTFLAG.NEGATIVE;//Released
        float time = Time.unscaledTime;

        INPUTFLAG currentState = 0;
        INPUTFLAG left = 0;
        INPUTFLAG right = 0;

        if (CurrentGamepad != null)
        {
            bool anyJoyPress = false;
            foreach (var pair in m_JoyControls)
            {
                // Gamepad buttons feed the held, pressed and released masks even while keyboard
                // and mouse are active; only the stick flags below wait for a gamepad kind to be
                // the active device.
                anyJoyPress |= CheckInput(pair.Value, pair.Key, ref currentState, ref inputs, ref released);
            }
            // Stick y is negated so that, in GetAnalog, pushing up gives bit 1 and down bit 2. The
            // right stick's bits are shifted 12 places, e.g. 5 becomes 20480, to keep them apart
            // from the left stick's.
            INPUTFLAG analogLeft = GetAnalog(new float2(CurrentGamepad.leftStick.x.ReadValue(), -CurrentGamepad.leftStick.y.ReadValue()));
            INPUTFLAG analogRight = (INPUTFLAG)((int)GetAnalog(new float2(CurrentGamepad.rightStick.x.ReadValue(), -CurrentGamepad.rightStick.y.ReadValue())) << 12);
            anyJoyPress |= analogLeft != 0 || analogRight != 0;

            // Any binding activity or a stick past the deadzone switches away from KBM, reported
            // as PS for a DualShock and GAMEPAD otherwise.
            if (anyJoyPress && !m_ActiveInputDevice.HasFlag(INPUTTYPE.GAMEPAD))
            {
                m_ActiveInputDevice = (CurrentGamepad is DualShockGamepad) ? INPUTTYPE.PS : INPUTTYPE.GAMEPAD;
                OnActiveDeviceChange?.Invoke(m_ActiveInputDevice);
            }

            if (m_ActiveInputDevice.HasFlag(INPUTTYPE.GAMEPAD))
            {
                left = analogLeft;
                right = analogRight;

                // Delta flags join the pressed mask only on frames where GetAnalogDelta reports a
                // new direction, while left and right carry the held directions.
                INPUTFLAG analogLeftD = GetAnalogDelta(new float2(CurrentGamepad.leftStick.x.ReadValue(), -CurrentGamepad.leftStick.y.ReadValue()), ref m_LastAnalogLeft);
                INPUTFLAG analogRightD = (INPUTFLAG)((int)GetAnalogDelta(new float2(CurrentGamepad.rightStick.x.ReadValue(), -CurrentGamepad.rightStick.y.ReadValue()), ref m_LastAnalogRight) << 12);
                inputs |= analogLeftD | analogRightD;
            }
        }

        // Mouse, keyboard, on-screen buttons and the pause, HUD and reset flags are read only by
        // the primary; for auxiliaries these properties keep their previous values.
        if (m_AuxiliaryPlayer == false)
        {
            if (Mouse.current != null)
            {
                bool anyMousePress = false;

                foreach (var pair in m_MouseControls)
                {
                    anyMousePress |= CheckInput(pair.Value, pair.Key, ref currentState, ref inputs, ref released);
                }

                if (anyMousePress && m_ActiveInputDevice != INPUTTYPE.KBM)
                {
                    Rumble(0f, 0f, int.MaxValue);//Stop any active rumble if mouse input is detected
                    m_ActiveInputDevice = INPUTTYPE.KBM;
                    OnActiveDeviceChange?.Invoke(m_ActiveInputDevice);
                }
            }
            if (Keyboard.current != null)
            {
                bool anyKeyPress = false;
                
                foreach (var pair in m_KeyControls)
                {
                    anyKeyPress |= CheckInput(pair.Value, pair.Key, ref currentState, ref inputs, ref released);
                }

                if (anyKeyPress && m_ActiveInputDevice != INPUTTYPE.KBM)
                {
                    Rumble(0f, 0f, int.MaxValue);//Stop any active rumble if keyboard input is detected
                    m_ActiveInputDevice = INPUTTYPE.KBM;
                    OnActiveDeviceChange?.Invoke(m_ActiveInputDevice);
                }

                if (m_ActiveInputDevice == INPUTTYPE.KBM)
                {
                    // The 8 and 4 here mirror GetAnalog's X bits, so keyboard left and right
                    // report the same flags as a gamepad stick. LEFT or RIGHT without a key
                    // binding reads as not pressed.
                    left = (INPUTFLAG)((m_KeyControls.TryGetValue(INPUTFLAG.LEFT, out var leftKey) && Keyboard.current[leftKey].isPressed ? 8 : 0) | (m_KeyControls.TryGetValue(INPUTFLAG.RIGHT, out var rightKey) && Keyboard.current[rightKey].isPressed ? 4 : 0));
                }
            }
            // The on-screen buttons enter as a held, pressed and released button does.
            currentState |= m_MobileHeld;
            inputs |= m_MobilePressed;
            released |= m_MobileReleased;
            m_MobilePressed = m_MobileReleased = 0;
            // These react on release, not press; Pause takes the pad's Start button whatever its
            // binding, plus Escape or Enter.
            Pause = ((CurrentGamepad != null && CurrentGamepad[GamepadButton.Start].wasReleasedThisFrame) || (Keyboard.current != null && (Keyboard.current[Key.Escape].wasReleasedThisFrame || Keyboard.current[Key.Enter].wasReleasedThisFrame)));
			HideHUD = Keyboard.current != null && Keyboard.current[Key.H].wasReleasedThisFrame;
			ResetScene = Keyboard.current != null && Keyboard.current[Key.Backspace].wasReleasedThisFrame;
        }

        // A pause forces OPTIONS into both the held and the pressed masks for this frame.
        if (Pause)
		{
            currentState |= INPUTFLAG.OPTIONS;
            inputs |= INPUTFLAG.OPTIONS;
        }
        if (!MuteInputEvents)
        {
            if (inputs != 0)
            {
                m_RecordedInputs.Add(new Input(inputs, time));
                m_InputEvents?.Invoke(inputs);
            }
            if (released != INPUTFLAG.NEGATIVE)
            {
                m_InputEvents?.Invoke(released);
            }

            // CurrentState still holds last frame's masks here, because they are stored only after
            // this block; the event fires when held buttons or stick directions differ from them.
            if ((currentState | left | right) != CurrentState)
            {
                m_OnChange?.Invoke(currentState | left | right);
            }
        }

        // Stored even while muted, so a change that happens during a mute is not reported after
        // unmuting.
        m_Buttons = currentState;
        m_AnalogLeft = left;
        m_AnalogRight = right;
    }
    /// <summary>
    /// Static and shared by all instances, but only the primary's Update consumes them; the pressed
    /// and released masks reset after one Update.
    /// </summary>
    private static INPUTFLAG m_MobileHeld, m_MobilePressed, m_MobileReleased;
    /// <summary>
    /// If down and up both arrive before the next Update, that frame reports the button as pressed
    /// and released but not held.
    /// </summary>
    public static void MobileButtonDown(INPUTFLAG button)
    {
        m_MobileHeld |= button;
        m_MobilePressed |= button;
    }
    public static void MobileButtonUp(INPUTFLAG button)
    {
        m_MobileHeld &= ~button;
        m_MobileReleased |= button;
    }

    /// <summary>
    /// Last frame's combined mask: buttons, left stick bits and right stick bits shifted by 12.
    /// </summary>
    public INPUTFLAG CurrentState => m_AnalogLeft | m_AnalogRight | m_Buttons | m_DPad;

    private void CheckInput(string input, INPUTFLAG value, ref INPUTFLAG state, ref INPUTFLAG down, ref INPUTFLAG up)
    {
        if (UnityEngine.Input.GetButtonDown(input))
            down |= value;
        if (UnityEngine.Input.GetButton(input))
            state |= value;
        if (UnityEngine.Input.GetButtonUp(input))
            up |= value;
    }
    /// <summary>
    /// Returns true when the button is held, went down or came up this frame; Update treats that as
    /// activity on the device.
    /// </summary>
    private bool CheckInput(GamepadButton button, INPUTFLAG input, ref INPUTFLAG state, ref INPUTFLAG down, ref INPUTFLAG up)
    {
        bool b;
        bool assigned = (b = CurrentGamepad[button].isPressed);
        if (b)
            state |= input;
        assigned |= (b = CurrentGamepad[button].wasPressedThisFrame);
        if (b)
            down |= input;
        assigned |= (b = CurrentGamepad[button].wasReleasedThisFrame);
        if (b)
            up |= input;
        return assigned;
    }
    /// <summary>
    /// Update calls this only after checking that Keyboard.current is non-null.
    /// </summary>
    private bool CheckInput(Key key, INPUTFLAG input, ref INPUTFLAG state, ref INPUTFLAG down, ref INPUTFLAG up)
    {
        bool b;
        bool assigned = (b = Keyboard.current[key].isPressed);
        if (b)
            state |= input;
        assigned |= (b = Keyboard.current[key].wasPressedThisFrame);
        if (b)
            down |= input;
        assigned |= (b = Keyboard.current[key].wasReleasedThisFrame);
        if (b)
            up |= input;
        return assigned;
    }
    /// <summary>
    /// Indexes m_MouseButtons by the MouseButton value, relying on the list order set in
    /// InitDevices.
    /// </summary>
    private bool CheckInput(MouseButton button, INPUTFLAG input, ref INPUTFLAG state, ref INPUTFLAG down, ref INPUTFLAG up)
    {
        bool b;
        bool assigned = (b = m_MouseButtons[(int)button].isPressed);
        if (b)
            state |= input;
        assigned |= (b = m_MouseButtons[(int)button].wasPressedThisFrame);
        if (b)
            down |= input;
        assigned |= (b = m_MouseButtons[(int)button].wasReleasedThisFrame);
        if (b)
            up |= input;
        return assigned;
    }

    /// <summary>
    /// Treats magnitudes under 0.01 as zero; GetAnalogDelta uses this to detect an axis returning
    /// to rest.
    /// </summary>
    public static bool IsZero(float value)
    {
        return math.abs(value) < 0.01f;
    }
    public static bool GreaterThanZero(float value)
    {
        return value > 0.01f;
    }
    /// <summary>
    /// Each axis past the deadzone sets one bit: y below zero gives 1, above zero 2; x above zero
    /// gives 4, below zero 8. (0.5, -0.8) passes on both axes and gives 1 | 4 = 5; (0.1, 0.3) gives
    /// only 2.
    /// </summary>
    public static INPUTFLAG GetAnalog(float2 current)
    {
        INPUTFLAG a = 0;
        float2 abs = math.abs(current);
        if (abs.y >= m_Epsilon)
            a |= (INPUTFLAG)((current.y < 0f ? 1 : 2));

        if (abs.x >= m_Epsilon)
            a |= (INPUTFLAG)((current.x > 0f ? 4 : 8));

        return a;
    }
    /// <summary>
    /// Reports a direction only when it becomes new. Y is reported when it is past the deadzone and
    /// either last y was inside it, x has just crossed out of it, or x has just returned near zero;
    /// x follows the same rule with the axes swapped. From (0,0) to (0,-0.6) gives 1, holding
    /// (0,-0.6) gives 0, and moving on to (0.6,-0.6) gives 1 | 4 = 5.
    /// </summary>
    public static INPUTFLAG GetAnalogDelta(float2 current, ref float2 last)
    {
        INPUTFLAG a = 0;
        if (Mathf.Abs(current.y) >= m_Epsilon && (Mathf.Abs(last.y) <= m_Epsilon || (Mathf.Abs(last.x) <= m_Epsilon && Mathf.Abs(current.x) >= m_Epsilon || IsZero(current.x) && !IsZero(last.x))))
             a |= (INPUTFLAG)(current.y >= m_Epsilon ? 2 : current.y <= -m_Epsilon ? 1 : 0);

        if (Mathf.Abs(current.x) >= m_Epsilon && (Mathf.Abs(current.y) >= m_Epsilon && Mathf.Abs(last.y) <= m_Epsilon || IsZero(current.y) && !IsZero(last.y) || Mathf.Abs(last.x) <= m_Epsilon))
             a |= (INPUTFLAG)(current.x >= m_Epsilon ? 4 : current.x <= -m_Epsilon ? 8 : 0);

        // The position is stored on every call, so each call moves the comparison forward even
        // when nothing is reported; exactly 0.25 counts as outside for current and inside for
        // last.
        last = current;
        return a;
    }

    public void Assign(string suffix)
    {
        Suffix = suffix;
    }
    /// <summary>
    /// A null argument is skipped, so either listener can be added alone.
    /// </summary>
    public void Subscribe(UnityAction<INPUTFLAG> events = null, UnityAction<INPUTFLAG> onChange = null)
    {
        if (events != null)
            m_InputEvents.AddListener(events);
        if(onChange != null)
            m_OnChange.AddListener(onChange);
    }
    /// <summary>
    /// A null argument is skipped, so either listener can be removed alone.
    /// </summary>
    public void Unsubscribe(UnityAction<INPUTFLAG> events = null, UnityAction<INPUTFLAG> onChange = null)
    {
        if (events != null)
            m_InputEvents.RemoveListener(events);
        if(onChange != null)
            m_OnChange.RemoveListener(onChange);
    }
}
