/*
 * Buffer element pairing an attack ID with a count; sixteen elements fit in the entity's chunk
 * before storage moves off-chunk.
 */
using System;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Collections;
using Unity.Rendering;
using Unity.Jobs;
using Unity.Burst;
using ElroMex.Components;
using ElroMex.Passives;

namespace ElroMex.Components
{
  [System.Serializable]
  [InternalBufferCapacity(16)]
  public struct AttackMemory : IBufferElementData
  {
    public int AttackID;
    public int Count;
  }

}
