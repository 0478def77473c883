// Stand-in for the ProCamera2D camera classes (plain): offsets held, instant moves set the camera's position, shakes counted.
using System;
using UnityEngine;

namespace Com.LuisPedroFonseca.ProCamera2D
{
    public class ProCamera2D : MonoBehaviour
    {
        private static ProCamera2D instance;

        public static ProCamera2D Instance { get { return instance; } }
        public static bool Exists { get { return instance != null; } }

        public float OffsetX;
        public float OffsetY;

        protected virtual void Awake() { instance = this; }
        protected virtual void OnDestroy() { if (instance == this) instance = null; }

        // Moves the main camera (or, without one, this object, which sits on the camera) at once; z is kept.
        public void MoveCameraInstantlyToPosition(Vector2 position)
        {
            Transform t = Camera.main != null ? Camera.main.transform : transform;
            t.position = new Vector3(position.x, position.y, t.position.z);
        }
    }

    public class ProCamera2DShake : MonoBehaviour
    {
        private static ProCamera2DShake instance;

        // Like the plug-in, asking for the shake when the scene has none throws a UnityException.
        public static ProCamera2DShake Instance
        {
            get
            {
                if (instance == null) throw new UnityException("No ProCamera2DShake in the scene.");
                return instance;
            }
        }

        public int ShakeCount { get; private set; }
        public int LastShakePreset { get; private set; } = -1;
        public bool IsShaking { get; private set; }

        protected virtual void Awake() { instance = this; }
        protected virtual void OnDestroy() { if (instance == this) instance = null; }

        public void Shake(int presetIndex)
        {
            ShakeCount++;
            LastShakePreset = presetIndex;
            IsShaking = true;
        }

        public void StopShaking() { IsShaking = false; }
    }

    public class ProCamera2DPixelPerfect : MonoBehaviour
    {
        public int Zoom { get; set; } = 1;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MinMaxSliderAttribute : Attribute
    {
        public readonly float Min, Max;

        public MinMaxSliderAttribute(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }
}
