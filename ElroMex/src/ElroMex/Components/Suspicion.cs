/*
 * Per-entity list of suspicion entries keyed by target, 8 inline. The lookups scan linearly and
 * take the first match. A miss yields a fresh UNKNOWN entry and index −1, which Save then appends,
 * so Get(out index) followed by Save(index) updates or inserts.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace ElroMex.Components
{
    [Serializable, InternalBufferCapacity(8)]
    public struct Suspicion : IBufferElementData
    {
        public Entity Target;
        public SUSPICIONTYPE Type;
        public float Value;
        public float Cooldown;

        public static int IndexOf(ref DynamicBuffer<Suspicion> buffer, Entity target)
        {
            for (int x = 0, length = buffer.Length; x < length; x++)
            {
                if (buffer[x].Target == target)
                {
                    return x;
                }
            }

            return -1;
        }

        public static Suspicion Get(ref DynamicBuffer<Suspicion> buffer, Entity target)
        {
            for (int x = 0, length = buffer.Length; x < length; x++)
            {
                if (buffer[x].Target == target)
                {
                    return buffer[x];
                }
            }

            return new Suspicion {Target = target, Type = SUSPICIONTYPE.UNKNOWN};
        }

        public static Suspicion Get(ref DynamicBuffer<Suspicion> buffer, Entity target, out int index)
        {
            for (int x = 0, length = buffer.Length; x < length; x++)
            {
                if (buffer[x].Target == target)
                {
                    index = x;
                    return buffer[x];
                }
            }

            index = -1;
            return new Suspicion {Target = target, Type = SUSPICIONTYPE.UNKNOWN};
        }

        /// <summary>
        /// Each entry above 1.1 that is not ALLY is clamped to 1, and its cooldown does not tick on
        /// that call. Otherwise the cooldown drops by cooldownDelta, and once it reaches zero or
        /// below the value decays by suspicionDelta, floored at 0. For example, value 0.5, cooldown
        /// 0.1 and deltas 0.2 and 0.1 give cooldown −0.1 and value 0.4. Returns the largest value
        /// after updating.
        /// </summary>
        public static float CooldownElements(ref DynamicBuffer<Suspicion> buffer, float cooldownDelta, float suspicionDelta)
        {
            float largest = 0;
            
            for (int x = 0, length = buffer.Length; x < length; x++)
            {
                Suspicion suspicion = buffer[x];
                if (suspicion.Value > 1.1f && suspicion.Type != SUSPICIONTYPE.ALLY)
                {
                    suspicion.Value = 1;
                }
                else if ((suspicion.Cooldown -= cooldownDelta) <= 0)
                {
                    suspicion.Value = math.max(suspicion.Value - suspicionDelta, 0);
                }

                largest = math.max(largest, suspicion.Value);
                buffer[x] = suspicion;
            }

            return largest;
        }

        public static int Save(ref DynamicBuffer<Suspicion> buffer, int index, Suspicion data)
        {
            if (index < 0)
            {
                return buffer.Add(data);
            } 
            
            buffer[index] = data;
            return index;
        }
    }
}
