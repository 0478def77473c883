// Stand-in for Unity.Rendering.RenderMesh (plain): the mesh, material and layer an entity is drawn with.
using Unity.Entities;
using UnityEngine;

namespace Unity.Rendering
{
    public struct RenderMesh : ISharedComponentData
    {
        public Mesh mesh;
        public Material material;
        public int layer;
    }
}
