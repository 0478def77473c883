// Stand-in for Unity.Entities basics (working): Entity, ComponentType, EntityArchetype, EntityQueryDesc, TimeData, component interfaces, system attributes.
using System;

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface ISharedComponentData { }
    public interface IBufferElementData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    public struct ComponentType
    {
        internal Type Type;
        internal bool IsExcluded;
        /// <summary>
        /// ReadOnly and ReadWrite build the same value, dropping the access mode that Unity's
        /// ComponentType keeps.
        /// </summary>
        public static ComponentType ReadOnly<T>() => new ComponentType { Type = typeof(T) };
        public static ComponentType ReadWrite<T>() => new ComponentType { Type = typeof(T) };
        public static ComponentType Exclude<T>() => new ComponentType { Type = typeof(T), IsExcluded = true };
        public static implicit operator ComponentType(Type type) => new ComponentType { Type = type };
    }

    public struct EntityArchetype
    {
        internal Archetype Archetype;
    }

    public class EntityQueryDesc
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public ComponentType[] Any = Array.Empty<ComponentType>();
        public ComponentType[] None = Array.Empty<ComponentType>();
    }

    public readonly struct TimeData
    {
        public TimeData(double elapsedTime, float deltaTime) { ElapsedTime = elapsedTime; DeltaTime = deltaTime; }
        public double ElapsedTime { get; }
        public float DeltaTime { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType) { GroupType = groupType; }
        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType) { SystemType = systemType; }
        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public UpdateAfterAttribute(Type systemType) { SystemType = systemType; }
        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AlwaysUpdateSystemAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class InternalBufferCapacityAttribute : Attribute
    {
        /// <summary>
        /// The capacity is discarded, unlike Unity, which stores it in the attribute's Capacity
        /// field.
        /// </summary>
        public InternalBufferCapacityAttribute(int capacity) { }
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class EntitiesForEachCompatibleAttribute : Attribute { }
}
