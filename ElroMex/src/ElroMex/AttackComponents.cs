/*
 * Two ECS components, each holding a single input flag: one for taunts, one for non-lethal
 * attacks.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Entities;
using Unity.Transforms;
using Unity.Jobs;
using Unity.Burst;
using System.Runtime.CompilerServices;

namespace ElroMex
{
  [System.Serializable]
  public struct Taunt : IComponentData
  {
    /// <summary>
    /// Hidden in the inspector but still serialized with the struct.
    /// </summary>
    [HideInInspector]
    public INPUTFLAG Input;
  }
}

namespace ElroMex.Components
{
  [System.Serializable]
  public struct NonLethalAttack : IComponentData
  {
    public INPUTFLAG Input;
  }
}
