/*
 * Holds the data that AI objective logic reads and writes: a thinking timer, who issued an
 * objective, a 64-bit set of objective flags, a buffer of search plans with their context, a
 * request for a new plan, search progress toward a target and patrol settings. NeedPlan and
 * SearchPlan share the same CONTEXT flags, and search progress keeps the target's last known
 * location.
 */
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Entities;
using Unity.Transforms;
using Unity.Jobs;
using Unity.Burst;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace ElroMex.Components
{
  public struct Thinking : IComponentData
  {
    public float Duration;
  }

  /// <summary>
  /// Plain sequential values 0 to 3, not flags, so only one issuer is held at a time.
  /// </summary>
  public enum OBJECTIVEISSUER
  {
    UNKNOWN,
    SCENT_TRACKER,
    SEARCHING,
    GREETINGS
  }

  /// <summary>
  /// Bits can be combined. The values are not in numeric order: CANCEL_AUDIO_IF_BROKEN (2097152)
  /// sits among smaller ones. Check every existing value before adding a new one.
  /// </summary>
  [System.Flags]
  public enum OBJECTIVETYPE : long
  {
    NONE = 0,
    GOTO = 1,
    USE_INPUTS = 2,
    THINK = 4,
    RAISE_ALARM = 8,
    BECOME_TERRIFIED = 16,
    CLEAR_TERROR = 32,
    SPAWN_OVERHEAD = 64,
    BECOME_ALERT = 128,
    CLEAR_ALERT = 256,
    PATROL_POSITION = 512,
    BREAK_IF_AGGRO = 1024,
    BREAK_IF_MORALE_RESTORED = 2048,
    PROGRESSIVE = 4096,
    STRICT = 8192,
    PLAY_AUDIO = 16384,
    CANCEL_AUDIO_IF_BROKEN = 2097152,
    FOLLOW_FOR_DURATION = 32768,
    /// <summary>
    /// WAIT_FOR_DURATION is 2^20, placed before RUN (2^16). Every power of two from 2^0 to 2^42 is
    /// used exactly once, so the next free bit is 2^43.
    /// </summary>
    WAIT_FOR_DURATION = 1048576,
    RUN = 65536,
    WITH_HASTE = 131072,
    DANGER_RESPONSE = 262144,
    GUARD_PLATFORM = 524288,
    SEARCH_AREA = 4194304,
    AUDIO_USES_VOICE_COOLDOWNS = 8388608,
    MUST_BE_READY = 16777216,
    BECOME_RESPONDER = 33554432,
    BREAK_IF_TERRIFIED = 67108864,
    WAIT_FOR_THINK = 134217728,
    HOLD_INPUTS = 268435456,
    WATCH_LOCATION = 536870912,
    WARN = 1073741824,
    /// <summary>
    /// 2147483648 is 2^31, one past int's maximum, which is why the enum is backed by long. This
    /// member and every one after it need the 64-bit range.
    /// </summary>
    LIGHT_ALARM = 2147483648,
    WITNESS = 4294967296,
    IGNORE_VISIBILITY = 8589934592,
    ART = 17179869184,
    CHAIN = 34359738368,
    BREAK_IF_HOSTILE = 68719476736,
    BREAK_IF_SPOTS = 137438953472,
    BREAK_IF_SEARCHING = 274877906944,
    BREAK_IF_INVESTIGATING = 549755813888,
    BREAK_IF_BERSERK = 1099511627776,
    BREAK_IF_TARGETS = 2199023255552,
    WAIT_FOR_OVERRIDE = 4398046511104
  }

  [System.Serializable]
  [InternalBufferCapacity(8)]
  public struct SearchPlan : IBufferElementData
  {
    public Objective Objective;
    public int Repeat;
    public CONTEXT Context;

    /// <summary>
    /// Why a search plan was made. The bits combine, for example RELOCATING_TARGET |
    /// INVISIBLE_TARGET = 6.
    /// </summary>
    [System.Flags]
    public enum CONTEXT
    {
      NONE = 0,
      INITIAL_SEARCH = 1,
      RELOCATING_TARGET = 2,
      INVISIBLE_TARGET = 4
    }
  }

  public struct NeedPlan : IComponentData
  {
    /// <summary>
    /// Uses the same CONTEXT flags as SearchPlan, so a request carries the same reasons as a stored
    /// plan.
    /// </summary>
    public SearchPlan.CONTEXT Context;
  }

  public struct SearchProgressData : IComponentData
  {
    public Entity Target;
    public int PlatformsSearched;
    public LastKnownTargetLocationData LastSeenAt;
  }

  [System.Serializable]
  public struct PatrolLoadout : IComponentData
  {
    public int Value;
  }

  public struct PatrolOriginData : IComponentData
  {
    public Location Value;
  }
}
