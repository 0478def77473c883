using System;
using Unity.Entities;

namespace ElroMex.Components
{
  // Marker components: an entity has the state while it carries the component.

  // Character state
  public struct Dead : IComponentData { }
  public struct Invisible : IComponentData { }
  public struct Ranged : IComponentData { }
  public struct Silent : IComponentData { }
  public struct Ethereal : IComponentData { }
  public struct Grounded : IComponentData { }
  public struct OffMap : IComponentData { }
  public struct OverrideControls : IComponentData { }
  public struct AssimilateTarget : IComponentData { }
  [Serializable] public struct Indigestible : IComponentData { }
  [Serializable] public struct Stench : IComponentData { }

  // AI awareness and morale
  public struct SightedEnemy : IComponentData { }
  public struct WitnessedDead : IComponentData { }
  public struct Fearless : IComponentData { }

  // Alarms and guard posts
  public struct AlarmBellAlert : IComponentData { }
  public struct AlarmBellData : IComponentData { }
  [Serializable] public struct AlarmBellUser : IComponentData { }
  public struct AlarmResponder : IComponentData { }
  public struct GuardPlatform : IComponentData { }

  // Doors and shields
  public struct Open : IComponentData { }
  public struct Shut : IComponentData { }
  public struct Locked : IComponentData { }
  public struct HasShield : IComponentData { }
  [Serializable] public struct WantShield : IComponentData { }

  // Rendering
  public struct IsReticle : IComponentData { }

  // Imported with `using static`; the components above are reached through the namespace.
  public static class EntityComponents { }
}
