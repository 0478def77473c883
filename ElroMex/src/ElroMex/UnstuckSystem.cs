/*
 * Turns idle entities around when something blocks them. It covers entities with no target,
 * objective, travel, entry, patrol or search plan that are neither dead nor terrified. Each frame
 * only entities whose Index modulo 60 matches the counter are checked, spreading the work over 60
 * frames. A 2-unit ray along facing on layer mask 1 that hits anything sets joystick x to the
 * opposite of facing.
 */
using ElroMex.Components;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;

namespace ElroMex
{
    [UpdateInGroup(typeof(PostFixedSystemGroup))]
    class UnstuckSystem : ComponentSystem
    {
        FrameCounter m_Counter = new FrameCounter( 60 );
        /// <summary>
        /// One slot is enough because only whether the ray hit is used.
        /// </summary>
        RaycastHit2D[] m_Raycast = new RaycastHit2D[1];
        protected override void OnUpdate()
        {
            int skip = m_Counter.ThrottledIncrementalCount;
            Entities
                .WithNone<Dead, Terrified, SearchPlan>()
                .WithNone<Objective, TargetData, EntryData, TravelData, PatrolData>()
                .ForEach( (Entity entity, ref Position position, ref JoystickData joystick, ref Facing facing) =>
            {
                if( skip != entity.Index % m_Counter.Throttle  )
                    return;
                int wholeRaycastCount = Physics2D.RaycastNonAlloc(position.Value.xy, new float2((float)facing.Value, 0.0f), m_Raycast, 2.0f, 1 );
                if( wholeRaycastCount > 0 )
                    joystick.Value.x = -facing.Value;
            } );
        }
    }
}
