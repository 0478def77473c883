/*
 * A shared component, so entities with equal settings are grouped into the same chunks; holds
 * submesh, order and shadow options.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine.Rendering;

namespace ElroMex
{
  [System.Serializable]
  public struct EntityInstanceRenderer : ISharedComponentData
  {
    public int subMesh;
    public int order;
    public ShadowCastingMode castShadows;
    public bool receiveShadows;
  }

}
