/*
 * Declares entity components: a team value, a Berserk marker, and a shared render component whose
 * equality and hash use only its mesh and material, so entities with the same pair group together.
 */
using System;
using Unity.Entities;
using UnityEngine;

namespace ElroMex
{
    [Serializable]
    public struct Team : IComponentData
    {
        public TEAM Value;
    }

    [Serializable]
    public struct Berserk : IComponentData { }

    // The mesh and material that draw a line-of-sight target; entities with equal data share a chunk.
    [Serializable]
    public struct LoSRenderData : ISharedComponentData, IEquatable<LoSRenderData>
    {
        public Mesh mesh;
        public Material material;

        public bool Equals(LoSRenderData other)
        {
            return mesh == other.mesh && material == other.material;
        }

        public override bool Equals(object obj)
        {
            return obj is LoSRenderData other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = mesh != null ? mesh.GetHashCode() : 0;
                // A null mesh or material counts as 0, and unchecked lets the multiply wrap; a
                // mesh hash of 1 with no material gives 1 * 397 ^ 0 = 397.
                return (hash * 397) ^ (material != null ? material.GetHashCode() : 0);
            }
        }
    }
}
