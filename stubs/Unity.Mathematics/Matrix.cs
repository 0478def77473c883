// Stand-in for Unity.Mathematics float4x4 and quaternion (working): columns, TRS, Scale, conversion to Matrix4x4.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct quaternion
    {
        public float4 value;
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
    }

    public struct float4x4
    {
        public float4 c0, c1, c2, c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        public static float4x4 Scale(float3 s) =>
            new float4x4(new float4(s.x, 0f, 0f, 0f), new float4(0f, s.y, 0f, 0f), new float4(0f, 0f, s.z, 0f), new float4(0f, 0f, 0f, 1f));

        public static float4x4 TRS(float3 t, quaternion r, float3 s)
        {
            float4 q = r.value;
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            return new float4x4(
                new float4((1f - 2f * (yy + zz)) * s.x, 2f * (xy + wz) * s.x, 2f * (xz - wy) * s.x, 0f),
                new float4(2f * (xy - wz) * s.y, (1f - 2f * (xx + zz)) * s.y, 2f * (yz + wx) * s.y, 0f),
                new float4(2f * (xz + wy) * s.z, 2f * (yz - wx) * s.z, (1f - 2f * (xx + yy)) * s.z, 0f),
                new float4(t, 1f));
        }

        // Matrix4x4 field mRC is row R, column C; float4x4 column cC holds (m0C, m1C, m2C, m3C).
        public static implicit operator Matrix4x4(float4x4 f)
        {
            Matrix4x4 m = default;
            m.m00 = f.c0.x; m.m10 = f.c0.y; m.m20 = f.c0.z; m.m30 = f.c0.w;
            m.m01 = f.c1.x; m.m11 = f.c1.y; m.m21 = f.c1.z; m.m31 = f.c1.w;
            m.m02 = f.c2.x; m.m12 = f.c2.y; m.m22 = f.c2.z; m.m32 = f.c2.w;
            m.m03 = f.c3.x; m.m13 = f.c3.y; m.m23 = f.c3.z; m.m33 = f.c3.w;
            return m;
        }
    }
}
