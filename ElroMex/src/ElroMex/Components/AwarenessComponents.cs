/*
 * ECS components for the stealth and awareness state of characters: what they see or hear, how
 * suspicious or alert they are, morale, and social exchanges such as greetings and accusations.
 * Most pair a value with a duration or cooldown float. Events such as sounds and morale changes
 * are separate components carrying an owner, a team, a range and a flag set that describes the
 * event. Two dynamic buffers keep per-entity lists of greeted entities and permitted identities.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;

namespace ElroMex.Components
{
  public struct Visibility : IComponentData
  {
    public VISIBILITY Value;
  }

  public struct DurationUnseen : IComponentData
  {
    public float Value;
  }

  [System.Serializable]
  public struct HideOutOfCombat : IComponentData
  {
    public float TimeToHide;
    public float TimeToReveal;
    public float Progress;
  }

  public struct DisguiseData : IComponentData
  {
    public TEAM Team;
    public float Suspicion;
  }

  public enum SUSPICIONTYPE
  {
    UNKNOWN,
    PLAYER,
    ALLY,
    OTHER
  }

  public struct SuspicionData : IComponentData
  {
    public float Value;
    public float Cooldown;
  }

  /// <summary>
  /// Describes one suspicious event: Target and Exclude name entities, Team with Filter selects
  /// which team is meant, and Amount and Alert are 0–1 values whose Range attributes bound only the
  /// inspector sliders.
  /// </summary>
  [System.Serializable]
  public struct SuspiciousActivity : IComponentData
  {
    public Entity Exclude;
    public Entity Target;
    public TEAMFILTER Filter;
    public TEAM Team;
    [Range(0f, 1f)]
    public float Amount;
    [Range(0f, 1f)]
    public float Alert;

    public enum TEAMFILTER
    {
      NONE_BUT,
      ALL_BUT
    }
  }

  public struct Alertness : IComponentData
  {
    public float Value;
    public float Cooldown;
  }

  public struct Alerted : IComponentData
  {
    public float Duration;
  }

  public struct Terrified : IComponentData
  {
    public float Duration;
  }

  public struct LastKnownTargetLocationData : IComponentData
  {
    public float2 Position;
    public float2 Direction;
    public Location Location;
  }

  public struct SetTargetData : IComponentData
  {
    public Entity target;
    public TargetData Value;
  }

  public struct SoundNotification : IComponentData
  {
    public Entity Owner;
    public float Range;
    public TargetData Target;
    public LastKnownTargetLocationData LastKnownLocation;
    public TEAM Team;
    public FLAGS Flags;

    /// <summary>
    /// Bit flags, so several combine in one value: SUSPICIOUS | COME_HERE is 5.
    /// </summary>
    [System.Flags]
    public enum FLAGS
    {
      NONE = 0,
      SUSPICIOUS = 1,
      ALERT = 2,
      COME_HERE = 4,
      CANCELED = 8,
      WILL_ALERT = 16
    }
  }

  public struct Scent : IComponentData
  {
    public int Radius;
    public TEAM Team;
    public CharacterID ID;
    public Entity Owner;
    public Vector2Int Direction;
    public float Lifetime;
  }

  [System.Serializable]
  public struct ScentTracker : IComponentData
  {
    public int Range;
    public INPUTFLAG Input;
  }

  public struct Morale : IComponentData
  {
    public float Value;
  }

  public struct MoraleAura : IComponentData
  {
    public TEAM Team;
    public float Range;
    public float Delta;
  }

  public struct MoraleEvent : IComponentData
  {
    public Entity Owner;
    public float Delta;
    public float Range;
    public TEAM Team;
    public float2 Position;
    public CONDITION Condition;

    /// <summary>
    /// Each member is its own bit and 2 is left unassigned, so a set such as NEED_LOS | DEATH
    /// equals 257 and decodes back to exactly those two.
    /// </summary>
    [System.Flags]
    public enum CONDITION
    {
      DEFAULT = 0,
      NEED_LOS = 1,
      SHARE_TEAM = 4,
      OPPOSING_TEAM = 8,
      AFFECT_SELF = 16,
      TRIGGER_TEST = 32,
      INCITE_PANIC = 64,
      INCITE_TAUNT = 128,
      DEATH = 256,
      TRANSFORM = 512,
      COMMANDER_LOST = 1024,
      VANISH = 2048,
      SUDDENLY_APPEAR = 4096,
      RAISE_SUSPICION = 8192,
      DIRECT_LOS_TO_SOURCE = 16384,
      BELOW_33_PERCENT_HEALTH = 32768
    }
  }

  /// <summary>
  /// Dynamic-buffer element; eight entries fit inside the chunk, and a longer greeting history
  /// moves the buffer off-chunk.
  /// </summary>
  [System.Serializable]
  [InternalBufferCapacity(8)]
  public struct Greeted : IBufferElementData
  {
    public Entity Who;
    public float When;
    public int Responded;
  }

  public struct Greeting : IComponentData
  {
    public Entity To;
    public Entity From;
  }

  public struct Accuse : IComponentData
  {
    public Entity Value;
    public float Duration;
  }

  /// <summary>
  /// Internal to the assembly; sixteen identities fit in-chunk.
  /// </summary>
  [InternalBufferCapacity(16)]
  internal struct PermitPerson : IBufferElementData
  {
    public Entity Identity;
  }

  public struct VoiceCooldown : IComponentData
  {
    public float Value;
  }
}
