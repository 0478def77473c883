/*
 * Per-entity list of sworn enemies, kept as an ECS dynamic buffer; equality and lookup both
 * compare only the target entity.
 */
#region

using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

#endregion

namespace ElroMex.Components
{
    /// <summary>
    /// Up to 8 elements are stored inline in the chunk before the buffer moves to heap memory.
    /// </summary>
    [InternalBufferCapacity(8)]
    public struct SwornEnemy : IBufferElementData
    {
        public TargetData Target;
        public CharacterID ID;

        /// <summary>
        /// The ID field is ignored, so two elements with the same target but different IDs are
        /// equal.
        /// </summary>
        bool Equals(SwornEnemy other)
        {
            return Target.Value == other.Target.Value;
        }

        public static bool operator ==(SwornEnemy left, SwornEnemy right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SwornEnemy left, SwornEnemy right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Linear scan that returns the first matching index, or -1 when the buffer is empty or
        /// holds no such target.
        /// </summary>
        public static int IndexOf(ref DynamicBuffer<SwornEnemy> buffer, Entity target)
        {
            for (int i = 0, iMax = buffer.Length; i < iMax; i++)
                if (buffer[i].Target.Value == target)
                    return i;

            return -1;
        }

        /// <summary>
        /// Unwraps the entity and uses the same first-match scan.
        /// </summary>
        public static int IndexOf(ref DynamicBuffer<SwornEnemy> buffer, TargetData target)
        {
            return IndexOf(ref buffer, target.Value);
        }
    }
}
