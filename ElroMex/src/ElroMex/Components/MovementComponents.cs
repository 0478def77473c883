/*
 * Movement-related ECS components: facing, a bounding position with size values, platform index,
 * snare strength and modifier, and visual overrides selected by a flag set.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace ElroMex.Components
{
  public struct Facing : IComponentData
  {
    public int Value;
  }

  public struct Bounding : IComponentData
  {
    public float3 Position;
    public float Size;
    public float SizeSq;
  }

  public struct PlatformData : IComponentData
  {
    public int platformIdx;
  }

  public struct Snare : IComponentData
  {
    public float Strength;
  }

  public struct SnareModifier : IComponentData
  {
    public float2 Value;
  }

  /// <summary>
  /// Flags combine, e.g. SORTORDER | FLIPX is 12, and each flag shares its name with one
  /// OverrideData field.
  /// </summary>
  [System.Flags]
  public enum OVERRIDETYPE
  {
    SHUFFLE = 1,
    MIRROR = 2,
    SORTORDER = 4,
    FLIPX = 8,
    FOOTING = 16
  }

  public struct OverrideData : IComponentData
  {
    public OVERRIDETYPE Type;
    public int Shuffle;
    public int Mirror;
    public int SortOrder;
    public int FlipX;
    public float Footing;
  }
}
