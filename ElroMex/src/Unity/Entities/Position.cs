using System;
using Unity.Mathematics;

namespace Unity.Entities
{
    // The game's world position of an entity, kept in Unity's namespace. z is 0 when made from a
    // 2D point.
    [Serializable]
    public struct Position : IComponentData
    {
        public float3 Value;

        public Position(float3 value)
        {
            Value = value;
        }

        public Position(float2 value)
        {
            Value = new float3(value.x, value.y, 0f);
        }
    }
}
