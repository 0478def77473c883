/*
 * On each update with nonzero delta time, every living entity holding a MoraleAura and Position
 * shifts the Morale of living entities on the aura's team within its range. OnUpdate gathers the
 * affected chunks into an array asynchronously, then schedules a chunk job over the aura holders.
 * That job tests every aura entity against every affected entity. The change is scaled by the
 * post-fixed delta time, cut for terrified aura chunks, scaled by the target's bravery when
 * negative, and clamped to 0..100.
 */
using ElroMex.Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace ElroMex
{
    [UpdateInGroup(typeof(PostFixedSystemGroup))]
    public class MoraleAuraSystem : JobComponentSystem
    {
        /// <summary>
        /// Living aura sources; the job's Execute runs once per chunk of this query.
        /// </summary>
        EntityQuery m_Affectors;
        /// <summary>
        /// Living entities whose Morale can change; Team, Position and Personality are all read in
        /// the job's inner loop, so they are required here.
        /// </summary>
        EntityQuery m_Affected;
        MoraleAuraChunkJob m_MoraleJob;

        [BurstCompile]
        struct MoraleAuraChunkJob : IJobChunk
        {
            /// <summary>
            /// Time step applied to every aura Delta, so an aura's effect accumulates with elapsed
            /// time.
            /// </summary>
            public float Multiplier;

            [ReadOnly]
            public ArchetypeChunkComponentType<Position> PositionType;
            [ReadOnly]
            public ArchetypeChunkComponentType<MoraleAura> MoraleAuraType;

            public ArchetypeChunkComponentType<Morale> MoraleType;
            [ReadOnly]
            public ArchetypeChunkComponentType<Team> TeamType;
            [ReadOnly]
            public ArchetypeChunkComponentType<Personality> PersonalityType;
            [ReadOnly]
            public ArchetypeChunkComponentType<Terrified> TerrifiedType;

            /// <summary>
            /// Every Execute call reads all affected chunks and may write morale into any of them,
            /// so the parallel restriction is lifted; the array is freed when the job completes.
            /// </summary>
            [DeallocateOnJobCompletion]
            [NativeDisableParallelForRestriction]
            public NativeArray<ArchetypeChunk> AffectedChunks;

            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                // Auras from a terrified chunk work at a quarter strength: Multiplier 0.02 becomes
                // 0.005.
                float effectiveMultiplier = chunk.Has(TerrifiedType) ? Multiplier * 0.25f : Multiplier;
                var auras = chunk.GetNativeArray<MoraleAura>(MoraleAuraType);
                var positions = chunk.GetNativeArray<Position>(PositionType);

                // Each aura entity in this chunk is checked against each entity of each affected
                // chunk, so the cost grows with auras times affected entities.
                for (int i = 0, max = chunk.Count; i < max; i++)
                {
                    for (int j = 0, other_max = AffectedChunks.Length; j < other_max; j++)
                    {
                        var teams = AffectedChunks[j].GetNativeArray<Team>(TeamType);
                        var other_positions = AffectedChunks[j].GetNativeArray<Position>(PositionType);
                        var morale = AffectedChunks[j].GetNativeArray<Morale>(MoraleType);
                        var personalities = AffectedChunks[j].GetNativeArray<Personality>(PersonalityType);

                        for (int k = 0, num = AffectedChunks[j].Count; k < num; k++)
                        {
                            // Only matching teams are affected; distance is measured on xy only,
                            // so z is ignored, and an entity exactly at Range still counts.
                            if (auras[i].Team == teams[k].Value && math.distance(positions[i].Value.xy, other_positions[k].Value.xy) <= auras[i].Range)
                            {
                                var deltaMorale = auras[i].Delta * effectiveMultiplier;
                                // Only losses depend on bravery, through lerp(2, 0, Bravery):
                                // Bravery 0 doubles a loss, 0.5 leaves it, 1 cancels it. Example:
                                // Delta -10 times 0.02 gives -0.2; Bravery 0.25 gives factor 1.5,
                                // so -0.3.
                                if (deltaMorale < 0)
                                    deltaMorale *= math.lerp(2, 0, personalities[k].Bravery);

                                // Each hit is written at once, so overlapping auras stack within
                                // one update.
                                morale[k] = new Morale { Value = math.clamp(morale[k].Value + deltaMorale, 0, 100) };
                            }
                        }
                    }
                }
            }
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Dead entities are excluded from both queries, so they neither emit nor receive
            // morale.
            m_Affectors = GetEntityQuery(new EntityQueryDesc()
            {
                All = new[] { ComponentType.ReadOnly<MoraleAura>(), ComponentType.ReadOnly<Position>() },
                None = new[] { ComponentType.ReadOnly<Dead>() }
            });

            m_Affected = GetEntityQuery(new EntityQueryDesc()
            {
                All = new[] { ComponentType.ReadWrite<Morale>(), ComponentType.ReadOnly<Team>(), ComponentType.ReadOnly<Position>(), ComponentType.ReadOnly<Personality>() },
                None = new[] { ComponentType.ReadOnly<Dead>() }
            });
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            // With zero delta time no job is scheduled and the incoming dependency passes through
            // unchanged.
            if (Time.DeltaTime == 0)
                return inputDeps;

            // The chunk array is filled by a gather job; its handle is combined with inputDeps
            // before scheduling, so the morale job never reads it early.
            var m_AffectedArray = m_Affected.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out var combinedDeps);

            // Morale is fetched writable (false) and the rest read-only, matching the job's
            // ReadOnly attributes.
            m_MoraleJob = new MoraleAuraChunkJob()
            {
                Multiplier = UpdateManager.PostFixedDeltaTime,
                AffectedChunks = m_AffectedArray,

                MoraleType = GetArchetypeChunkComponentType<Morale>(false),
                PersonalityType = GetArchetypeChunkComponentType<Personality>(true),
                PositionType = GetArchetypeChunkComponentType<Position>(true),
                TeamType = GetArchetypeChunkComponentType<Team>(true),
                TerrifiedType = GetArchetypeChunkComponentType<Terrified>(true),
                MoraleAuraType = GetArchetypeChunkComponentType<MoraleAura>(true),
            };

            // The returned handle lets later systems wait for the morale writes.
            var outputDeps = m_MoraleJob.Schedule(m_Affectors, JobHandle.CombineDependencies(combinedDeps, inputDeps));

            return outputDeps;
        }
    }
}
