/*
 * ECS components for interaction and aiming: an interaction range, the entity currently chosen for
 * interaction, and internal active and passive reticle links, the active one also carrying angle,
 * offset, range, layer mask and raycast mode.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Burst;
using UnityEngine.Tilemaps;
using Unity.Jobs;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Rendering;
using ElroMex.Components;
using Unity.Collections.LowLevel.Unsafe;

namespace ElroMex.Components
{
  public struct Interactable : IComponentData
  {
    public float Range;
  }

  public struct CurrentInteractable : IComponentData
  {
    public Entity Entity;
  }

  public enum ACTIVERETICLERAYCAST
  {
    NONE,
    FIRST,
    LAST
  }

  internal struct ActiveReticle : IComponentData
  {
    public Entity Value;
    public float2 Angle;
    public float2 Offset;
    public float Range;
    public ACTIVERETICLERAYCAST RaycastType;
    public int Layermask;
    public int RaycastHitTriggers;
  }

  internal struct PassiveReticle : IComponentData
  {
    public Entity Value;
  }

}
