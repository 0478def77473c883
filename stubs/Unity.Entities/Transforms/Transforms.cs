// Stand-in for Unity.Transforms (plain): the transform components the game stores on entities.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct Translation : IComponentData
    {
        public float3 Value;
    }

    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    public struct NonUniformScale : IComponentData
    {
        public float3 Value;
    }
}
