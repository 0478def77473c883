/*
 * Buffer element storing position, velocity, facing and joystick samples, with 60 kept inline.
 * Readers map a time offset to an index with one sample per 0.0333 seconds, and index 0 stands for
 * an offset of zero. Get and Get_BurstSafe return one sample, while GetAverage blends samples from
 * index 0 onward.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Components
{
    [Serializable, InternalBufferCapacity(60)]
    public struct History : IBufferElementData
    {
        public float2 Position;
        public float2 Velocity;
        public Facing Facing;
        public JoystickData Joystick;

        /// <summary>
        /// Returns default when the buffer is missing or empty, and also logs and returns default
        /// if that check throws. Delta 0.1 gives round(3.003) = 3, a negative delta gives index 0,
        /// and an index past the end returns the last element.
        /// </summary>
        public static History Get(ref DynamicBuffer<History> buffer, float delta)
        {
            try
            {
                if (!buffer.IsCreated || buffer.Length <= 0)
                {
                    return default;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.Message);
                return default;
            }

            int index = math.max(0, (int) math.round(delta / 0.0333f));
            
            if (index < buffer.Length)
            {
                return buffer[index];
            }
            
            return buffer[buffer.Length - 1];
        }
        
        /// <summary>
        /// Same lookup as Get without the try/catch.
        /// </summary>
        public static History Get_BurstSafe(ref DynamicBuffer<History> buffer, float delta)
        {
            if (!buffer.IsCreated || buffer.Length <= 0)
            {
                return default;
            }
            
            int index = math.max(0, (int) math.round(delta / 0.0333f));
            
            if (index < buffer.Length)
            {
                return buffer[index];
            }
            
            return buffer[buffer.Length - 1];
        }

        /// <summary>
        /// Sums samples from index 0 while duration stays positive, taking 0.0333 per sample.
        /// Duration 0.1 takes indices 0 to 3 (0.1 − 3 × 0.0333 = 0.0001 is still above zero). The
        /// default duration averages the whole buffer.
        /// </summary>
        public static History GetAverage(ref DynamicBuffer<History> buffer, float duration = float.MaxValue)
        {
            if (!buffer.IsCreated || buffer.Length <= 0)
            {
                return default;
            }

            History past = default;

            int length;
            for (length = 0; length < buffer.Length && duration > 0; length++, duration -= 0.0333f)
            {
                past.Position += buffer[length].Position;
                past.Velocity += buffer[length].Velocity;
                past.Facing.Value += buffer[length].Facing.Value;
                past.Joystick.Value += buffer[length].Joystick.Value;
            }

            past.Position /= length;
            past.Velocity /= length;
            // Facing is averaged, rounded and clamped back to −1, 0 or 1.
            past.Facing.Value = math.clamp(Mathf.RoundToInt((float) past.Facing.Value / length), -1, 1);
            past.Joystick.Value /= length;

            return past;
        }
    }
}
