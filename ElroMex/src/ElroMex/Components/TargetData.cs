using Unity.Entities;

namespace ElroMex.Components
{
    /// <summary>
    /// An entity with this component targets another entity
    /// </summary>
    public struct TargetData : IComponentData
    {
        /// <summary>
        /// Entity being targeted
        /// </summary>
        public Entity Value;

        /// <summary>
        /// Wraps the target entity so it can be written as TargetData in one call.
        /// </summary>
        public TargetData(Entity target)
        {
            Value = target;
        }
    }
}
