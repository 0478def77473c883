using ElroMex.Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace ElroMex
{
    public partial class SnareSystem : JobComponentSystem
    {
        /// <summary>
        /// A snare reaches this far to either side, and this far up or down.
        /// </summary>
        const float SNARE_RANGE = 1.5f;
        const float SNARE_HEIGHT = 1f;
        /// <summary>
        /// However many snares pile up, some movement is always left.
        /// </summary>
        const float MAX_SNARE = 0.9f;

        /// <summary>
        /// Characters of other teams standing close by hold a character back: each one adds its
        /// snare strength against moving toward it, x for moving left and y for moving right. For
        /// example one guard with strength 0.15 on the left gives (0.15, 0). The result is written
        /// to the SnareModifier component and to the character, whose movement reads it. Dead
        /// characters neither snare nor are snared. Refreshed every second fixed step.
        /// </summary>
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            if (m_Counter.ThrottledIncrementalCount != 0)
                return inputDeps;

            var entities = query.ToEntityArray(Allocator.TempJob);
            var positions = query.ToComponentDataArray<Position>(Allocator.TempJob);
            var snares = query.ToComponentDataArray<Components.Snare>(Allocator.TempJob);
            var teams = query.ToComponentDataArray<Team>(Allocator.TempJob);

            foreach (var character in Character.Instances.Values)
            {
                if (character == null || !character.GetEntity(out var entity, out var manager) || !manager.HasComponent<SnareModifier>(entity))
                    continue;

                float2 modifier = float2.zero;
                if (!manager.HasComponent<Dead>(entity) && manager.HasComponent<Position>(entity) && manager.HasComponent<Team>(entity))
                {
                    float2 position = manager.GetComponentData<Position>(entity).Value.xy;
                    TEAM team = manager.GetComponentData<Team>(entity).Value;

                    for (int i = 0; i < entities.Length; i++)
                    {
                        if (entities[i] == entity || teams[i].Value == team)
                            continue;

                        float2 offset = positions[i].Value.xy - position;
                        if (math.abs(offset.x) > SNARE_RANGE || math.abs(offset.y) > SNARE_HEIGHT)
                            continue;

                        if (offset.x < 0f)
                            modifier.x += snares[i].Strength;
                        else
                            modifier.y += snares[i].Strength;
                    }

                    modifier = math.clamp(modifier, 0f, MAX_SNARE);
                }

                manager.SetComponentData(entity, new SnareModifier { Value = modifier });
                character.SnareData = modifier;
            }

            entities.Dispose();
            positions.Dispose();
            snares.Dispose();
            teams.Dispose();

            return inputDeps;
        }
    }
}
