/*
 * Core per-character ECS data plus the enum of character kinds; only the ID field stays visible in
 * the inspector.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using Unity.Entities;
using Unity.Mathematics;
using ElroMex.Components;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Unity.Properties;
using UnityEngine.Tilemaps;


namespace ElroMex
{
  [System.Serializable]
  public struct CharacterData : IComponentData
  {
    [HideInInspector]
    public float health;
    [HideInInspector]
    public float stamina;
    [HideInInspector]
    public float combatSize;
    [HideInInspector]
    public float2 velocity;

    [HideInInspector]
    public int lowToGround;
    public CharacterID id;
  }

  [System.Serializable]
  public enum CharacterID
  {
    PRISONER,
    MONSTER,
    RAVAGER,
    IMPALER,
    BERSERKER,
    HIVELORD,
    SWARMER,
    RIFT_TENDRIL = 16,
    /// <summary>
    /// Implicit members count on from the previous explicit one, so BOUNTY_HUNTER = 7 makes HOUND 8
    /// through CAPTAIN 15, leaving 16 for RIFT_TENDRIL and 17 for GUARD with no duplicates.
    /// </summary>
    BOUNTY_HUNTER = 7,
    HOUND,
    FOOTMAN,
    ARCHER,
    PIKEMAN,
    HALBERDIER,
    KNIGHT,
    SENTRY,
    CAPTAIN,
    GUARD = 17,
    // Below zero: the IDs SpawnOverhead skips as "at or below ENEMY_TEST".
    PLAYER = -3,
    HERO = -2,
    ENEMY_TEST = -1
  }
}
