/*
 * Pairs a warning rectangle and a restricted rectangle with a bitmask of permitted CharacterIDs.
 * Each permitted id sets bit 1 << id, so ids 0 and 3 give 9, and IsPermitted tests that bit. C#
 * masks int shift counts to five bits, so ids must stay below 32.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Components
{
    struct RestrictArea : IComponentData
    {
        public Area Warn;
        public Area Restrict;
        public int PermittedRanks;

        public RestrictArea(Area warn, Area restrict, params CharacterID[] permits)
        {
            this.Warn = warn;
            this.Restrict = restrict;
            PermittedRanks = 0;
            foreach (CharacterID rank in permits)
            {
                PermittedRanks |= 1 << (int) rank;
            }
        }

        [BurstCompile]
        public bool IsPermitted(CharacterID target)
        {
            return ((PermittedRanks >> (int) target) & 1) != 0;
        }
    }

    struct Area
    {
        public float2 Min;
        public float2 Max;

        /// <summary>
        /// Keeps only the x and y of the Bounds corners.
        /// </summary>
        public Area(Bounds bounds)
        {
            Min = (Vector2) bounds.min;
            Max = (Vector2) bounds.max;
        }

        [BurstCompile]
        public bool Contains(float2 point)
        {
            return point.x >= Min.x && point.x <= Max.x
                && point.y >= Min.y && point.y <= Max.y; 
        }
    }
}
