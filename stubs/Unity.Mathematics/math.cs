// Stand-in for Unity.Mathematics.math (working): the scalar/vector functions and constructors the game calls.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float EPSILON = 1.1920929e-7f;

        public static float2 float2(float x, float y) => new float2(x, y);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float3 float3(float2 xy, float z) => new float3(xy, z);
        public static float4x4 float4x4(float4 c0, float4 c1, float4 c2, float4 c3) => new float4x4(c0, c1, c2, c3);
        public static quaternion quaternion(float x, float y, float z, float w) => new quaternion(x, y, z, w);

        public static float abs(float x) => Math.Abs(x);
        /// <summary>
        /// Math.Abs throws OverflowException for int.MinValue, where Unity's math.abs returns
        /// int.MinValue.
        /// </summary>
        public static int abs(int x) => Math.Abs(x);
        public static float2 abs(float2 v) => new float2(Math.Abs(v.x), Math.Abs(v.y));
        public static bool all(bool2 b) => b.x && b.y;
        public static float acos(float x) => MathF.Acos(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float2 pow(float2 x, float2 y) => new float2(MathF.Pow(x.x, y.x), MathF.Pow(x.y, y.y));
        public static float degrees(float radians) => radians * (180f / MathF.PI);

        public static float ceil(float x) => MathF.Ceiling(x);
        public static float floor(float x) => MathF.Floor(x);
        public static float frac(float x) => x - MathF.Floor(x);
        public static double frac(double x) => x - Math.Floor(x);
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float2 round(float2 v) => new float2(round(v.x), round(v.y));
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static int sign(int x) => x > 0 ? 1 : x < 0 ? -1 : 0;

        /// <summary>
        /// When the second argument is NaN, min and max here return NaN, where Unity's return the
        /// first argument; the float clamp inherits this.
        /// </summary>
        public static float min(float a, float b) => a < b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float2 clamp(float2 x, float2 a, float2 b) => new float2(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y));
        public static int select(int a, int b, bool c) => c ? b : a;

        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float2 lerp(float2 a, float2 b, float t) => a + t * (b - a);
        public static float3 lerp(float3 a, float3 b, float t) => new float3(lerp(a.x, b.x, t), lerp(a.y, b.y, t), lerp(a.z, b.z, t));

        public static float dot(float a, float b) => a * b;
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float distancesq(float a, float b) => (b - a) * (b - a);
        public static float distancesq(float2 a, float2 b) => dot(b - a, b - a);
        public static float distancesq(float3 a, float3 b) => distancesq(a.x, b.x) + distancesq(a.y, b.y) + distancesq(a.z, b.z);
        public static float distance(float a, float b) => Math.Abs(b - a);
        public static float distance(float2 a, float2 b) => MathF.Sqrt(distancesq(a, b));
        public static float3 normalize(float3 v)
        {
            float k = 1f / MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            return new float3(v.x * k, v.y * k, v.z * k);
        }
    }
}
