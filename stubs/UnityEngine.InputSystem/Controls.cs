// Stand-in for Input System controls (working): values the host sets are taken in at InputSystem.Update, with pressed/released-this-frame.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        // Takes in what the host set since the last update; newFrame clears the this-frame flags.
        internal virtual void Latch(bool newFrame) { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Raw;
        internal float m_Value;
        public bool normalize;
        public float normalizeMin, normalizeMax, normalizeZero;

        // With normalize, min..max maps onto 0..1, or onto -1..1 around normalizeZero when zero lies above min.
        public override float ReadValue()
        {
            if (!normalize) return m_Value;
            if (normalizeMin >= normalizeZero)
                return normalizeMax == normalizeMin ? 0f : (m_Value - normalizeMin) / (normalizeMax - normalizeMin);
            float range = m_Value >= normalizeZero ? normalizeMax - normalizeZero : normalizeZero - normalizeMin;
            return range == 0f ? 0f : (m_Value - normalizeZero) / range;
        }

        internal override void Latch(bool newFrame) { m_Value = m_Raw; }
    }

    public class ButtonControl : AxisControl
    {
        bool m_DownQueued, m_UpQueued, m_PressedThisFrame, m_ReleasedThisFrame;

        /// <summary>
        /// Uses a fixed 0.5 threshold, where Unity takes the control's pressPoint or the default
        /// button press point from the input settings.
        /// </summary>
        public bool isPressed => m_Value >= 0.5f;
        public bool wasPressedThisFrame => m_PressedThisFrame;
        public bool wasReleasedThisFrame => m_ReleasedThisFrame;

        internal void Set(float value)
        {
            bool was = m_Raw >= 0.5f, now = value >= 0.5f;
            m_Raw = value;
            if (!was && now) m_DownQueued = true;
            if (was && !now) m_UpQueued = true;
        }

        internal override void Latch(bool newFrame)
        {
            if (newFrame) m_PressedThisFrame = m_ReleasedThisFrame = false;
            if (m_DownQueued) m_PressedThisFrame = true;
            if (m_UpQueued) m_ReleasedThisFrame = true;
            m_DownQueued = m_UpQueued = false;
            base.Latch(newFrame);
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();

        public override Vector2 ReadValue() { return new Vector2(x.ReadValue(), y.ReadValue()); }

        internal void Set(Vector2 value) { x.m_Raw = value.x; y.m_Raw = value.y; }

        internal override void Latch(bool newFrame) { x.Latch(newFrame); y.Latch(newFrame); }
    }

    public class StickControl : Vector2Control { }
}
