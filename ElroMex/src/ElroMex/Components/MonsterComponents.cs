/*
 * A component giving non-humanoid characters the input flag named as their reaction to a closed
 * door, and an enum of fire group patterns.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Unity.Jobs;
using Unity.Burst;
using Unity.Rendering;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using ElroMex.Components;


namespace ElroMex.Components
{
  [System.Serializable]
  public struct NonHumanoid : IComponentData
  {
    public INPUTFLAG DoorClosedReaction;
  }
}

namespace ElroMex
{
  public enum FireGroupType
  {
    NONE,
    VOLLEY,
    STAGGER_BY_COLUMN,
    STAGGER_BY_ROW,
    ONE_AT_A_TIME,
    STATIC
  }
}
