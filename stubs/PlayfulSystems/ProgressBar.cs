// Stand-in for PlayfulSystems.ProgressBar (plain): the bar and its views hold the value, colour and steps set.
using UnityEngine;

namespace PlayfulSystems.ProgressBar
{
    public class ProgressBarPro : MonoBehaviour
    {
        [SerializeField] private float m_Value = 1f;
        [SerializeField] private Color m_BarColor = Color.white;

        // The fill, 0..1.
        public float Value { get { return m_Value; } }

        /// <summary>
        /// skipAnimation is ignored and the value is set at once, where the plug-in can animate the
        /// bar toward it.
        /// </summary>
        public void SetValue(float value, float maxValue, bool skipAnimation = false)
        {
            m_Value = maxValue > 0f ? Mathf.Clamp01(value / maxValue) : 0f;
        }

        public void SetValue(int value, int maxValue, bool skipAnimation = false)
        {
            SetValue((float)value, (float)maxValue, skipAnimation);
        }

        public Color GetBarColor() { return m_BarColor; }
        public void SetBarColor(Color color) { m_BarColor = color; }
    }

    public class ViewColor : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;

        public Color GetColor() { return m_Color; }
        public void SetBarColor(Color color) { m_Color = color; }
    }

    public class ViewSizeAnchors : MonoBehaviour
    {
        public int numSteps;
    }
}
