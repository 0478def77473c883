using UnityEngine;

namespace ElroMex
{
    // The world rectangle the orthographic camera it sits on shows, for on-screen tests. The
    // enabled one is Instance.
    [RequireComponent(typeof(Camera))]
    public class CameraBounds : MonoBehaviour
    {
        public static CameraBounds Instance { get; private set; }

        Camera m_Camera;

        void Awake()
        {
            m_Camera = GetComponent<Camera>();
        }

        void OnEnable()
        {
            Instance = this;
        }

        void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // True when the bounds overlap the view on the XY plane.
        public bool Intersects(Bounds bounds)
        {
            GetView(out var min, out var max);
            Vector3 bmin = bounds.min, bmax = bounds.max;
            return bmin.x <= max.x && bmax.x >= min.x && bmin.y <= max.y && bmax.y >= min.y;
        }

        // True when the point lies within the view grown by margin on every side.
        public bool Contains(Vector2 point, float margin = 0f)
        {
            GetView(out var min, out var max);
            return point.x >= min.x - margin && point.x <= max.x + margin &&
                   point.y >= min.y - margin && point.y <= max.y + margin;
        }

        // The view is 2 * orthographicSize high and as wide as the screen's aspect makes it.
        void GetView(out Vector2 min, out Vector2 max)
        {
            float halfHeight = m_Camera.orthographicSize;
            float halfWidth = Screen.height > 0 ? halfHeight * Screen.width / Screen.height : halfHeight;
            Vector2 center = transform.position;
            min = new Vector2(center.x - halfWidth, center.y - halfHeight);
            max = new Vector2(center.x + halfWidth, center.y + halfHeight);
        }
    }
}
