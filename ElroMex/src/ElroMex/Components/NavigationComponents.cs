/*
 * ECS navigation data: travel and entry components describing a move between two locations or tile
 * indices with its method, platforms with an index and float4 bounds, and buffers linking
 * platforms to child entities, connections between tiles, and the tiles themselves.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Jobs;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using System;
using System.Runtime;
using static Unity.Entities.ComponentType;
using System.Runtime.CompilerServices;

namespace ElroMex.Components
{
  public struct TravelData : IComponentData
  {
    public Location origin;
    public Location dest;
    public NavigationDataGenerator.Entry.Method method;
  }

  public struct EntryData : IComponentData
  {
    public NavigationDataGenerator.Entry.Method method;
    public int originIdx;
    public int destIdx;
    public float2 destPosition;
    public float2 originPosition;
  }

  [System.Serializable]
  public struct NavPlatform : IComponentData
  {
    public int Index;
    public float4 Bounds;
  }

  [System.Serializable]
  [InternalBufferCapacity(64)]
  public struct NavChild : IBufferElementData
  {
    public Entity Value;
  }

  /// <summary>
  /// Origin and Destination are NavTile structs held by value, so each connection carries its own
  /// copy of both tiles; edits to a tile buffer entry do not reach connections already built.
  /// </summary>
  [System.Serializable]
  [InternalBufferCapacity(16)]
  public struct NavConnection : IBufferElementData
  {
    public NavigationDataGenerator.Entry.Method Method;
    public NavTile Origin;
    public NavTile Destination;
  }

  /// <summary>
  /// Sixty-four tiles fit in-chunk before the buffer moves off-chunk.
  /// </summary>
  [System.Serializable]
  [InternalBufferCapacity(64)]
  public struct NavTile : IBufferElementData
  {
    public VISIBILITY Visibility;
    public float2 Position;
    public float Height;
    public int IsSlope;
    public int IsLedge;
    public int IsPassable;
    public int Index;
    public Entity Platform;
  }

}
