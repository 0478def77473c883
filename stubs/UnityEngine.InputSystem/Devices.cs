// Stand-in for Input System devices (working): virtual Keyboard, Mouse, Gamepad and DualShockGamepad that the host or a test presses.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        internal readonly List<InputControl> m_Controls = new List<InputControl>();

        internal T Add<T>(T control) where T : InputControl { m_Controls.Add(control); return control; }
        internal override void Latch(bool newFrame) { foreach (var control in m_Controls) control.Latch(newFrame); }
        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None && key != Key.IMESelected && !m_Keys.ContainsKey(key)) m_Keys[key] = Add(new KeyControl(key));
            anyKey = Add(new ButtonControl());
        }

        public static Keyboard current { get { InputSystem.EnsureDefaults(); return s_Current; } }
        public ButtonControl anyKey { get; }

        // Key.None and Key.IMESelected have no control and throw, as in Unity.
        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out var control)) throw new ArgumentOutOfRangeException(nameof(key));
                return control;
            }
        }

        // Host API: press and release keys; seen by the game at the next InputSystem.Update.
        public void Press(Key key) { this[key].Set(1f); UpdateAnyKey(); }
        public void Release(Key key) { this[key].Set(0f); UpdateAnyKey(); }

        void UpdateAnyKey()
        {
            bool any = false;
            foreach (var control in m_Keys.Values) any |= control.m_Raw >= 0.5f;
            anyKey.Set(any ? 1f : 0f);
        }

        internal override void MakeCurrent() { s_Current = this; }
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }
    }

    public class Pointer : InputDevice
    {
        public Pointer() { position = Add(new Vector2Control()); }
        public Vector2Control position { get; }

        // Host API: the pointer position in pixels.
        public void SetPosition(Vector2 pixels) { position.Set(pixels); }
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;
        readonly ButtonControl[] m_Buttons;

        public Mouse()
        {
            m_Buttons = new ButtonControl[5];
            for (int i = 0; i < m_Buttons.Length; i++) m_Buttons[i] = Add(new ButtonControl());
        }

        public static Mouse current { get { InputSystem.EnsureDefaults(); return s_Current; } }
        public ButtonControl leftButton => m_Buttons[(int)MouseButton.Left];
        public ButtonControl rightButton => m_Buttons[(int)MouseButton.Right];
        public ButtonControl middleButton => m_Buttons[(int)MouseButton.Middle];
        public ButtonControl forwardButton => m_Buttons[(int)MouseButton.Forward];
        public ButtonControl backButton => m_Buttons[(int)MouseButton.Back];

        // Host API.
        public void Press(MouseButton button) { m_Buttons[(int)button].Set(1f); }
        public void Release(MouseButton button) { m_Buttons[(int)button].Set(0f); }

        internal override void MakeCurrent() { s_Current = this; }
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }
    }

    public class Gamepad : InputDevice
    {
        static Gamepad s_Current;
        internal static readonly List<Gamepad> s_All = new List<Gamepad>();
        readonly Dictionary<GamepadButton, ButtonControl> m_Buttons = new Dictionary<GamepadButton, ButtonControl>();

        public Gamepad()
        {
            foreach (GamepadButton button in Enum.GetValues(typeof(GamepadButton)))
                if (!m_Buttons.ContainsKey(button)) m_Buttons[button] = Add(new ButtonControl());
            leftStick = Add(new StickControl());
            rightStick = Add(new StickControl());
        }

        public static Gamepad current { get { InputSystem.EnsureDefaults(); return s_Current; } }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(s_All.ToArray());
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl this[GamepadButton button] => m_Buttons[button];

        // Host-readable record of the last SetMotorSpeeds.
        public float LowFrequencyMotorSpeed { get; private set; }
        public float HighFrequencyMotorSpeed { get; private set; }

        /// <summary>
        /// Only stores the two speeds, where Unity sends a haptics command to the device.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            LowFrequencyMotorSpeed = lowFrequency;
            HighFrequencyMotorSpeed = highFrequency;
        }

        // Host API: buttons (triggers too, as 0/1 or an analog value) and sticks.
        public void Press(GamepadButton button, float value = 1f) { m_Buttons[button].Set(value); }
        public void Release(GamepadButton button) { m_Buttons[button].Set(0f); }
        public void SetLeftStick(Vector2 value) { leftStick.Set(value); }
        public void SetRightStick(Vector2 value) { rightStick.Set(value); }

        internal override void MakeCurrent() { s_Current = this; if (!s_All.Contains(this)) s_All.Add(this); }
        internal override void OnRemoved()
        {
            s_All.Remove(this);
            // Falls back to the last remaining gamepad, where Unity clears current when the
            // current gamepad is removed.
            if (s_Current == this) s_Current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
        public IEnumerator<TValue> GetEnumerator() { return ((IEnumerable<TValue>)(m_Array ?? new TValue[0])).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
        // Host-readable record of the last SetLightBarColor.
        public Color LightBarColor { get; private set; }
        /// <summary>
        /// Only stores the colour, where Unity sends it to the controller's light bar.
        /// </summary>
        public void SetLightBarColor(Color color) { LightBarColor = color; }
    }
}
