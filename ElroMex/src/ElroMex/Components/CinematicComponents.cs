/*
 * Internal ECS components for lights and sprite effects: fade value, sheet animation frame count
 * and rate, alpha, a halo light entity link, a 4x4 light matrix and separate RGB floats.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Burst;
using UnityEngine;
using ElroMex.Components;
using UnityEngine.Tilemaps;
using Unity.Jobs;
using System.Runtime.CompilerServices;

namespace ElroMex.Components
{
  internal struct FadeLightAndDestroy : IComponentData
  {
    public float Value;
  }

  internal struct SheetAnimation : IComponentData
  {
    public int NumSprites;
    public float FPS;
  }
  internal struct Alpha : IComponentData
  {
    public float Value;
  }

  internal struct HaloLight : IComponentData
  {
    public Entity Value;
  }

  internal struct RenderLight : IComponentData
  {
    public float4x4 Matrix;
  }

  internal struct RenderColor : IComponentData
  {
    public float R;
    public float G;
    public float B;
  }
}
