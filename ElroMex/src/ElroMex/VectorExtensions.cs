using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
    public static class VectorExtensions
    {
        // Rotates counterclockwise by the given degrees.
        public static Vector2 Rotate(this Vector2 v, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        // Aim angle of v against the reference direction, in [-90, 90]: -90 along the reference,
        // 0 square to it, 90 against it. A zero vector aims square (0).
        public static float IndicateAngle(this Vector2 v, float2 reference)
        {
            if (v.sqrMagnitude < 1e-8f) return 0f;
            return Vector2.Angle(v, new Vector2(reference.x, reference.y)) - 90f;
        }
    }
}
