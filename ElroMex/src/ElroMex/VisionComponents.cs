/*
 * Vision, team and visibility definitions: dodge types, two line-of-sight components with angle
 * and distance, disguise detection range, team and team-layer enums, visibility levels with
 * modifier conditions, and minion-to-master links.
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
  public enum DODGETYPE
  {
    NONE,
    CLUMSY,
    NORMAL,
    PREFERRED
  }

  [System.Serializable]
  public struct SimpleLineOfSightData : IComponentData
  {
    public float angle;
    public float distance;
  }

  [System.Serializable]
  public struct LineOfSightData : IComponentData
  {
    public float angle;
    public float distance;
  }

  [System.Serializable]
  public struct DisguiseDetection : IComponentData
  {
    public float Range;
  }

  /// <summary>
  /// INVALID is -1, so NEUTRAL, MONSTER and HUNTER take 0, 1 and 2, and LENGTH equals 3, the count
  /// of real teams.
  /// </summary>
  [System.Serializable]
  public enum TEAM
  {
    INVALID = -1,
    NEUTRAL,
    MONSTER,
    HUNTER,
    LENGTH
  }

  /// <summary>
  /// A TEAM value does not equal its TEAMLAYER value: MONSTER is 1 in TEAM but 8 here.
  /// </summary>
  [System.Serializable]
  public enum TEAMLAYER
  {
    NEUTRAL = 12,
    MONSTER = 8,
    HUNTER = 9,
  }

  [System.Serializable]
  public enum VISIBILITY
  {
    INVALID = -1,
    NONE,
    NEAR,
    NORMAL,
    FAR
  }

  [System.Serializable, System.Flags]
  public enum VISIBILITYMODIFIERCONDITIONS
  {
    NONE = 0,
    LINE_OF_SIGHT = 1,
    FACING = 1 << 1,
    /// <summary>
    /// IN_SIGHT is 3, with both LINE_OF_SIGHT and FACING set.
    /// </summary>
    IN_SIGHT = LINE_OF_SIGHT | FACING,
    NEGATIVE = 1 << 2
  }

  [System.Serializable]
  public struct VisibilityModifierData : IComponentData
  {
    public float FarVisiblityDistance;
    public float NormalVisibilityDistance;
    public float NearVisibilityDistance;
    public VISIBILITYMODIFIERCONDITIONS Conditions;
  }

  [System.Serializable]
  public struct MinionData : IComponentData
  {
    public Entity Master;
    public float MaxRange;
  }
}
