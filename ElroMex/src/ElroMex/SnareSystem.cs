/*
 * Builds, once at creation, a query for entities that have position, snare and team data and are
 * not Dead; the system runs in the fixed group after CopyPositionSystem.
 */
using ElroMex.Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;


namespace ElroMex
{
    [UpdateAfter(typeof(CopyPositionSystem))]
    [UpdateInGroup(typeof(FixedSystemGroup))]
    public partial class SnareSystem : JobComponentSystem
    {
        private EntityQuery query;
        private FrameCounter m_Counter = new FrameCounter(2);
        /// <summary>
        /// Read-only access to all three components lets this query's readers run alongside other
        /// read-only readers.
        /// </summary>
        private EntityQueryDesc desc = new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Position>(),
                 ComponentType.ReadOnly<Components.Snare>(),
                ComponentType.ReadOnly<Team>(),
            },
            None = new ComponentType[] { typeof(Dead) }
        };

        protected override void OnCreate()
        {
            base.OnCreate();
            query = GetEntityQuery(desc);
        }
    }
}
