/*
 * Copies override values from OverrideData onto each living character's Enemy component, one
 * property at a time. Only the properties whose flag is set in the override type are copied. It
 * runs last in the simulation group and skips frames with zero delta time.
 */
using ElroMex.Components;
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    class OverrideSystem : ComponentSystem
    {
        protected override void OnUpdate()
        {
            if (Time.DeltaTime == 0.0f)
                return;

            Entities.WithNone<Dead>().ForEach((Entity entity, ref OverrideData overrides, Enemy enemy) =>
            {
                // Shuffle, FlipX and Mirror are stored as numbers, and only a value of exactly 1
                // turns them on.
                if (overrides.Type.HasFlag(OVERRIDETYPE.SHUFFLE))
                    enemy.Shuffle = overrides.Shuffle == 1;

                if (overrides.Type.HasFlag(OVERRIDETYPE.FLIPX))
                    enemy.FlipX = overrides.FlipX == 1;

                if (overrides.Type.HasFlag(OVERRIDETYPE.MIRROR))
                    enemy.Mirror = overrides.Mirror == 1;

                if (overrides.Type.HasFlag(OVERRIDETYPE.FOOTING))
                    enemy.Footing = overrides.Footing;

                if (overrides.Type.HasFlag(OVERRIDETYPE.SORTORDER))
                    enemy.SortingOrder = overrides.SortOrder;
            });
        }
    }    
}
