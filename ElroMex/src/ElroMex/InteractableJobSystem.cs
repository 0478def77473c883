/*
 * Moves door and interactable decisions for characters onto worker jobs, then applies the results
 * on the main thread one update later. Each update with nonzero delta time first completes the two
 * jobs scheduled in the previous update. It then walks the lists those jobs filled: it opens or
 * shuts door objects, gives characters a Thinking component, ORs reaction flags into InputData and
 * updates each character's current interactable. The lists are cleared before the jobs are
 * scheduled again to refill them. The combined handle of both jobs is returned and also kept in
 * the static JobHandle.
 */
using Unity.Entities;
using UnityEngine;
using Unity.Jobs;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using ElroMex.Components;
using ElroMex.Interactables;

namespace ElroMex
{
    [UpdateInGroup(typeof(PostFixedSystemGroup))]
    public class InteractableJobSystem : JobComponentSystem
    {
        /// <summary>
        /// Container safety checks are turned off for this list and the next two. Because of that,
        /// the code itself must keep the order: OnUpdate completes m_DoorHandle before it reads or
        /// clears them, and only then schedules DoorJob to write into them again.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        NativeList<Entity> m_OpenTheseDoors;
        [NativeDisableContainerSafetyRestriction]
        NativeList<Entity> m_CloseTheseDoors;
        [NativeDisableContainerSafetyRestriction]
        NativeList<Entity> m_NeedThink;
        /// <summary>
        /// Pairs queued by InteractableScanJob: a character and its newly chosen nearest
        /// interactable. The second entity can be Entity.Null when the character has lost its
        /// interactable.
        /// </summary>
        NativeList<Entity2> m_ApplyTheseInteractions;
        /// <summary>
        /// Input reactions queued by DoorJob for non-humanoid characters that approach a shut door.
        /// </summary>
        NativeList<Reaction> m_Reaction;

        /// <summary>
        /// Living Enemy characters with position, location, facing and joystick input; DoorJob
        /// checks every door against each chunk of this query.
        /// </summary>
        EntityQuery m_AIQuery;
        EntityQuery m_DoorQuery;
        EntityQuery m_CharactersQuery;
        EntityQuery m_InteractablesQuery;

        /// <summary>
        /// Each job and its handle are kept in fields across updates so that the next OnUpdate can
        /// complete the work before it reads the lists.
        /// </summary>
        DoorJob m_DoorJob;
        JobHandle m_DoorHandle;

        InteractableScanJob m_InteractableScanJob;
        JobHandle m_InteractableScanHandle;

        protected override void OnCreate()
        {
            base.OnCreate();


            // All five lists are filled in jobs through AddNoResize, which never grows a list. The
            // initial capacity of 1024 therefore bounds how many entries one job run can add to
            // each list.
            m_ApplyTheseInteractions = new NativeList<Entity2>(1024, Allocator.Persistent);
             
            m_OpenTheseDoors = new NativeList<Entity>(1024, Allocator.Persistent);
            m_CloseTheseDoors = new NativeList<Entity>(1024, Allocator.Persistent);
            m_NeedThink = new NativeList<Entity>(1024, Allocator.Persistent);
            m_Reaction = new NativeList<Reaction>(1024, Allocator.Persistent);

            m_AIQuery = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[] { typeof(ElroMex.Components.Dead) },
                All = new ComponentType[] { ComponentType.ReadOnly<Unity.Entities.Position>(), ComponentType.ReadOnly<Location>(), ComponentType.ReadOnly<Facing>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<JoystickData>() }
            });
            
            // Doors without CooldownData; DoorJob runs once per chunk of this query.
            m_DoorQuery = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[] { typeof(CooldownData) },
                All = new ComponentType[] { ComponentType.ReadOnly<Unity.Entities.Position>(), ComponentType.ReadOnly<Location>(), ComponentType.ReadOnly<ElroMex.Interactables.Door>() }
            });
            
            // Living characters that are either an Enemy or a PlayerController;
            // InteractableScanJob runs per chunk of these, so players also get a nearest
            // interactable.
            m_CharactersQuery = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[] { typeof(ElroMex.Components.Dead) },
                Any = new ComponentType[] { typeof(Enemy), typeof(PlayerController) },
                All = new ComponentType[] { ComponentType.ReadOnly<Unity.Entities.Position>(), ComponentType.ReadOnly<Location>() }
            });
            
            // Candidate interactables without CooldownData; InteractableScanJob reads every chunk
            // of this query for each character.
            m_InteractablesQuery = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[] { typeof(CooldownData) },
                All = new ComponentType[] { ComponentType.ReadOnly<Unity.Entities.Position>(), ComponentType.ReadOnly<ElroMex.Components.Interactable>() }
            });
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Disposes the persistent lists allocated in OnCreate.
            m_OpenTheseDoors.Dispose();
            m_CloseTheseDoors.Dispose();
            m_NeedThink.Dispose();
            m_Reaction.Dispose();
            m_ApplyTheseInteractions.Dispose();
        }

        /// <summary>
        /// Set at the end of each OnUpdate to the combined handle of the door and interactable
        /// jobs.
        /// </summary>
        public static JobHandle JobHandle { get; private set; }
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            // With zero delta time nothing happens: the previous jobs stay pending, and their
            // queued results wait in the lists until the next update with nonzero delta time.
            if (Time.DeltaTime == 0)
            {
                return inputDeps;
            }

            // Both jobs were scheduled in the previous update, so they must be finished before
            // their lists are read. On the first update both handles are default, and Complete
            // returns at once.
            m_DoorHandle.Complete();
            m_InteractableScanHandle.Complete();

            // Entities were captured when the job ran, so each one is checked for existence and
            // for a Door object before it is used. Door is a managed component object, so the call
            // runs on the main thread.
            for (int i = 0; i < m_OpenTheseDoors.Length; i++)
            {
                if (EntityManager.Exists(m_OpenTheseDoors[i]))
                {
                    if (EntityManager.HasComponent<Interactables.Door>(m_OpenTheseDoors[i]))
                    {
                        EntityManager.GetComponentObject<Interactables.Door>(m_OpenTheseDoors[i]).Open();
                    }
                }
            }
            for (int i = 0; i < m_CloseTheseDoors.Length; i++)
            {
                if (EntityManager.Exists(m_CloseTheseDoors[i]))
                {
                    if (EntityManager.HasComponent<Interactables.Door>(m_CloseTheseDoors[i]))
                    {
                        EntityManager.GetComponentObject<Interactables.Door>(m_CloseTheseDoors[i]).Shut();
                    }
                }
            }
            
            // Characters that DoorJob picked as nearest to a door it is opening or closing get a
            // fresh Thinking duration. The component is overwritten if present and added
            // otherwise.
            for (int i = 0; i < m_NeedThink.Length; i++)
            {
                if (EntityManager.Exists(m_NeedThink[i]))
                {
                    if (EntityManager.HasComponent<Thinking>(m_NeedThink[i]))
                    {
                        EntityManager.SetComponentData(m_NeedThink[i], new Thinking()
                        {
                            Duration = BaseEnemyAIBrain.ThinkingDuration
                        });
                    }
                    else
                    {
                        EntityManager.AddComponentData(m_NeedThink[i], new Thinking()
                        {
                            Duration = BaseEnemyAIBrain.ThinkingDuration
                        });
                    }
                }
            }

            for (int i = 0; i < m_Reaction.Length; i++)
            {
                if (EntityManager.Exists(m_Reaction[i].entity))
                {
                    // The THINK flag is turned into a Thinking component instead of input. Any
                    // other flag is ORed into InputData.Value, so reactions from several doors in
                    // one frame combine bit by bit rather than overwrite each other. This branch
                    // reads InputData with GetComponentData, so the entity needs that component.
                    if (m_Reaction[i].input == INPUTFLAG.THINK)
                    {
                        if (EntityManager.HasComponent<Thinking>(m_Reaction[i].entity))
                        {
                            EntityManager.SetComponentData(m_Reaction[i].entity, new Thinking()
                            {
                                Duration = BaseEnemyAIBrain.ThinkingDuration
                            });
                        }
                        else
                        {
                            EntityManager.AddComponentData(m_Reaction[i].entity, new Thinking()
                            {
                                Duration = BaseEnemyAIBrain.ThinkingDuration
                            });
                        }
                    }
                    else
                    {
                        var feh = EntityManager.GetComponentData<InputData>(m_Reaction[i].entity);
                        feh.Value |= m_Reaction[i].input;
                        EntityManager.SetComponentData(m_Reaction[i].entity, feh);
                    }
                }
            }

            // The four door lists are cleared after their entries are applied and before DoorJob
            // is scheduled, so each job run starts from empty lists. The interaction list is
            // cleared separately below.
            m_OpenTheseDoors.Clear();
            m_CloseTheseDoors.Clear();
            m_NeedThink.Clear();
            m_Reaction.Clear();
            
            for (int i = 0; i < m_ApplyTheseInteractions.Length; i++)
            {
                if (EntityManager.Exists(m_ApplyTheseInteractions[i].a))
                {
                    // The interactable entity is resolved to a managed IInteractable through its
                    // Transform. The result is null when the second entity is Entity.Null, no
                    // longer exists, or has no such component.
                    IInteractable check = EntityManager.Exists(m_ApplyTheseInteractions[i].b) ? EntityManager.GetComponentObject<Transform>(m_ApplyTheseInteractions[i].b)?.GetComponent<IInteractable>() : null;

                    // The managed character object, Enemy first and PlayerController otherwise,
                    // gets the same interactable as the ECS data, even when it is null.
                    if (EntityManager.HasComponent<Enemy>(m_ApplyTheseInteractions[i].a))
                    {
                        EntityManager.GetComponentObject<Enemy>(m_ApplyTheseInteractions[i].a).CurrentInteractable = check;
                    }
                    else if (EntityManager.HasComponent<PlayerController>(m_ApplyTheseInteractions[i].a))
                    {
                        EntityManager.GetComponentObject<PlayerController>(m_ApplyTheseInteractions[i].a).CurrentInteractable = check;
                    }

                    // Losing the interactable removes the CurrentInteractable component. Without
                    // that component, InteractableScanJob starts from float.MaxValue and only
                    // queues a pair once it finds something.
                    if (check == null && EntityManager.HasComponent<CurrentInteractable>(m_ApplyTheseInteractions[i].a))
                    {
                        EntityManager.RemoveComponent<CurrentInteractable>(m_ApplyTheseInteractions[i].a);
                        continue;
                    }

                    // A found interactable is stored in CurrentInteractable. The component is
                    // overwritten if present and added otherwise, so the next scan measures
                    // against this entity.
                    if (check != null)
                    {
                        if (EntityManager.HasComponent<CurrentInteractable>(m_ApplyTheseInteractions[i].a))
                        {
                            EntityManager.SetComponentData(m_ApplyTheseInteractions[i].a, new CurrentInteractable()
                            {
                                Entity = m_ApplyTheseInteractions[i].b
                            });
                        }
                        else
                        {
                            EntityManager.AddComponentData(m_ApplyTheseInteractions[i].a, new CurrentInteractable()
                            {
                                Entity = m_ApplyTheseInteractions[i].b
                            });
                        }
                    }
                }
            }
            m_ApplyTheseInteractions.Clear();

            // The door job is scheduled only when both AI characters and doors exist. Otherwise
            // the field keeps its previous, already completed handle, which the final combine
            // accepts harmlessly.
            if(m_AIQuery.CalculateChunkCount() > 0 && m_DoorQuery.CalculateChunkCount() > 0)
            {          
                m_DoorJob = new DoorJob()
                {
                    EntityType = EntityManager.GetArchetypeChunkEntityType(),
                    LocationType = EntityManager.GetArchetypeChunkComponentType<Location>(true),
                    PositionType = EntityManager.GetArchetypeChunkComponentType<Unity.Entities.Position>(true),
                    FacingType = EntityManager.GetArchetypeChunkComponentType<Facing>(true),
                    OpenType = EntityManager.GetArchetypeChunkComponentType<Open>(true),
                    ShutType = EntityManager.GetArchetypeChunkComponentType<Shut>(true),
                    LockedType = EntityManager.GetArchetypeChunkComponentType<Locked>(true),
                    TargetDataType = EntityManager.GetArchetypeChunkComponentType<TargetData>(true),
                    OverrideControlsType = EntityManager.GetArchetypeChunkComponentType<OverrideControls>(true),
                    CharacterDataType = EntityManager.GetArchetypeChunkComponentType<CharacterData>(true),
                    NonHumanoidType = EntityManager.GetArchetypeChunkComponentType<NonHumanoid>(true),
                    JoystickDataType = EntityManager.GetArchetypeChunkComponentType<JoystickData>(true),
                    AIChunks = m_AIQuery.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out JobHandle dependency),
                    OpenDoors = m_OpenTheseDoors.AsParallelWriter(),
                    CloseDoors = m_CloseTheseDoors.AsParallelWriter(),
                    NeedThink = m_NeedThink.AsParallelWriter(),
                    Reactions = m_Reaction.AsParallelWriter()
                };
                // Runs one Execute per door chunk. It waits for the incoming dependencies and for
                // the async build of the AI chunk array.
                m_DoorHandle = m_DoorJob.ScheduleParallel(m_DoorQuery, JobHandle.CombineDependencies(inputDeps, dependency));
            }

            // The same guard applies to the scan job: it needs at least one interactable chunk and
            // one character chunk.
            if(m_InteractablesQuery.CalculateChunkCount() > 0 && m_CharactersQuery.CalculateChunkCount() > 0)
            {
                m_InteractableScanJob = new InteractableScanJob()
                {
                    EntityType = EntityManager.GetArchetypeChunkEntityType(),
                    EntityPosition = GetComponentDataFromEntity<Unity.Entities.Position>(true),
                    InteractableType = EntityManager.GetArchetypeChunkComponentType<ElroMex.Components.Interactable>(true),
                    LocationType = EntityManager.GetArchetypeChunkComponentType<Location>(true),
                    PositionType = EntityManager.GetArchetypeChunkComponentType<Unity.Entities.Position>(true),
                    CurrentInteractableType = EntityManager.GetArchetypeChunkComponentType<CurrentInteractable>(true),
                    HasShieldType = EntityManager.GetArchetypeChunkComponentType<HasShield>(true),
                    WantShieldType = EntityManager.GetArchetypeChunkComponentType<WantShield>(true),
                    InteractableChunks = m_InteractablesQuery.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out JobHandle dependency),
                    Apply = m_ApplyTheseInteractions.AsParallelWriter()
                };
                m_InteractableScanHandle = m_InteractableScanJob.ScheduleParallel(m_CharactersQuery, JobHandle.CombineDependencies(inputDeps, dependency));
            }

            // Both handles are combined, stored in the static property and returned to the
            // scheduler.
            return JobHandle = JobHandle.CombineDependencies(m_DoorHandle, m_InteractableScanHandle);
        }
        /// <summary>
        /// One queued interaction: a is the character and b is the interactable it should now use,
        /// or Entity.Null.
        /// </summary>
        private struct Entity2
        {
            public Entity a;
            public Entity b;
        }

        /// <summary>
        /// For each door, scans all AI characters and decides whether the door should open, close
        /// or stay as it is. Decisions only go into parallel lists, which OnUpdate applies in the
        /// next update.
        /// </summary>
        [BurstCompile]
        private struct DoorJob : IJobChunk
        {

            [ReadOnly]
            public ArchetypeChunkEntityType EntityType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Unity.Entities.Position> PositionType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Location> LocationType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Facing> FacingType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Open> OpenType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Shut> ShutType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Locked> LockedType;

            [ReadOnly]
            public ArchetypeChunkComponentType<TargetData> TargetDataType;

            [ReadOnly]
            public ArchetypeChunkComponentType<CharacterData> CharacterDataType;

            [ReadOnly]
            public ArchetypeChunkComponentType<NonHumanoid> NonHumanoidType;

            [ReadOnly]
            public ArchetypeChunkComponentType<JoystickData> JoystickDataType;

            /// <summary>
            /// Every parallel Execute reads the whole chunk array, so the parallel-for restriction
            /// is lifted. The array is freed when the job completes.
            /// </summary>
            [NativeDisableParallelForRestriction]
            [DeallocateOnJobCompletion]
            public NativeArray<ArchetypeChunk> AIChunks;

            public NativeList<Entity>.ParallelWriter NeedThink;

            [ReadOnly]
            public ArchetypeChunkComponentType<OverrideControls> OverrideControlsType;

            public NativeList<Entity>.ParallelWriter OpenDoors;

            public NativeList<Entity>.ParallelWriter CloseDoors;

            public NativeList<Reaction>.ParallelWriter Reactions;
            
            /// <summary>
            /// Open, Shut and Locked are tags checked once per chunk, because every door in the
            /// chunk shares them.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(EntityType);
                bool open = chunk.Has(OpenType);
                bool shut = chunk.Has(ShutType);
                bool locked = chunk.Has(LockedType);

                var positions = chunk.GetNativeArray(PositionType);
                var locations = chunk.GetNativeArray(LocationType);

                for (int i = 0, count = chunk.Count; i < count; i++)
                {
                    // Per-door tallies of characters within 5 units on the door's platform. count2
                    // counts those within 5 and count1 those within 2.5, and both skip characters
                    // with TargetData. bias counts everyone within 2.25. pos and neg count
                    // characters facing away from or toward the door.
                    int count1 = 0;
                    int count2 = 0;
                    int bias = 0;
                    int neg = 0;
                    int pos = 0;

                    var pos1 = positions[i].Value.xy;
                    var location1 = locations[i].platformId;
                    // smol starts at 10, but only characters within 5 are counted. That makes
                    // closest the nearest of those, or Entity.Null if none are within 5.
                    var smol = 10f;
                    Entity closest = Entity.Null;
                    // check if character is near this door
                    for (int j = 0, other_count = AIChunks.Length; j < other_count; j++)
                    {
                        NativeArray<Entity> otherEntities = AIChunks[j].GetNativeArray(EntityType);
                        var otherPositions = AIChunks[j].GetNativeArray(PositionType);
                        var otherLocations = AIChunks[j].GetNativeArray(LocationType);
                        var facings = AIChunks[j].GetNativeArray(FacingType);
                        var characterDatas = AIChunks[j].GetNativeArray(CharacterDataType);
                        var hasTargetData = AIChunks[j].Has(TargetDataType);

                        // Characters with OverrideControls are ignored entirely: no reactions, no
                        // votes and no nearest pick.
                        if (AIChunks[j].Has(OverrideControlsType))
                        {
                            continue;
                        }

                        // At a shut door, non-humanoid chunks only get reactions and are then
                        // skipped, so animals never open or close doors. An animal reacts when it
                        // is within 3 units and its joystick x has the same sign as door.x minus
                        // animal.x. For example, a door at x=10 and an animal at x=8 give
                        // sign(2)=1, so pushing right triggers its DoorClosedReaction.
                        if (shut)
                        {
                            if (AIChunks[j].Has(NonHumanoidType))
                            {
                                var nonHumanoidDatas = AIChunks[j].GetNativeArray(NonHumanoidType);
                                var inputs = AIChunks[j].GetNativeArray(JoystickDataType);
                                // Animals
                                for (int k = 0, other_count1 = AIChunks[j].Count; k < other_count1; k++)
                                {
                                    // A door whose platformId is -1 matches characters on any
                                    // platform.
                                    if (locations[i].platformId == otherLocations[k].platformId || location1 == -1)
                                    {
                                        var locationSign = math.sign(pos1.x - otherPositions[k].Value.x);
                                        var inputSign = math.sign(inputs[k].Value.x);
                                        if (math.distance(pos1, otherPositions[k].Value.xy) < 3f && locationSign == inputSign)
                                        {
                                            Reactions.AddNoResize(new Reaction()
                                            {
                                                entity = otherEntities[k],
                                                input = nonHumanoidDatas[k].DoorClosedReaction
                                            });
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                        for (int k = 0, other_count1 = AIChunks[j].Count; k < other_count1; k++)
                        {
                            var pos2 = otherPositions[k].Value.xy;
                            // Characters with TargetData add 0 to count1 and count2 but still
                            // count toward bias, pos, neg and closest.
                            int bonusBias = hasTargetData ? 0 : 1;
                            if (locations[i].platformId == otherLocations[k].platformId || location1 == -1)
                            {
                                var distance = math.distance(pos1, pos2);
                                // Only characters with lowToGround equal to 0 are counted.
                                if (distance <= 5f && (characterDatas[k].lowToGround == 0))
                                {
                                    count2 += bonusBias;

                                    if (distance <= 2.5f)
                                    {
                                        count1 += bonusBias;
                                    }

                                    if (distance <= 2.25f)
                                    {
                                        bias++;
                                    }

                                    // The facing is compared with the side the character is on. A
                                    // character at x=12 next to a door at x=10 gives sign(2)=1;
                                    // facing +1 means looking away from the door, which counts as
                                    // pos.
                                    if (facings[k].Value == math.sign(pos2.x - pos1.x))
                                    {
                                        pos++;
                                    }
                                    else
                                    {
                                        neg++;
                                    }

                                    if (distance < smol)
                                    {
                                        smol = distance;
                                        closest = otherEntities[k];
                                    }
                                }
                            }
                        }
                    }
                    // Any character within 2.25 opens an unlocked door. If the door was shut, the
                    // nearest character is also queued to think.
                    if (bias > 0)
                    {
                        if (!locked)
                        {
                            if (shut && closest != Entity.Null && smol <= 5f)
                            {
                                NeedThink.AddNoResize(closest);
                            }
                            OpenDoors.AddNoResize(entities[i]);
                        }
                    }
                    else if (count2 <= count1 || (neg == 0 && pos > 0))
                    {
                        if (count1 > 0)
                        {
                            if (open && closest != Entity.Null && smol <= 5f)
                            {
                                NeedThink.AddNoResize(closest);
                            }
                            CloseDoors.AddNoResize(entities[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each character, finds the nearest interactable within that interactable's own Range.
        /// It queues a pair only when the choice differs from the current one.
        /// </summary>
        [BurstCompile]
        private struct InteractableScanJob : IJobChunk
        {

            [ReadOnly]
            public ArchetypeChunkEntityType EntityType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Unity.Entities.Position> PositionType;

            [ReadOnly]
            public ArchetypeChunkComponentType<Location> LocationType;


            [ReadOnly]
            public ArchetypeChunkComponentType<ElroMex.Components.Interactable> InteractableType;



            [ReadOnly]
            public ArchetypeChunkComponentType<HasShield> HasShieldType;

            [ReadOnly]
            public ArchetypeChunkComponentType<WantShield> WantShieldType;

            [ReadOnly]
            public ArchetypeChunkComponentType<CurrentInteractable> CurrentInteractableType;

            [ReadOnly]
            public ComponentDataFromEntity<Unity.Entities.Position> EntityPosition;

            [DeallocateOnJobCompletion]
            [NativeDisableParallelForRestriction]
            public NativeArray<ArchetypeChunk> InteractableChunks;

            public NativeList<Entity2>.ParallelWriter Apply;
            /*get closest Interactable write to Enemy component*/
            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(EntityType);

                var positions = chunk.GetNativeArray(PositionType);
                var locations = chunk.GetNativeArray(LocationType);

                var wantsShield = chunk.Has(WantShieldType);
                // Distances are measured with y scaled by 0.5, so vertical gaps count half. For
                // example, dx=2 and dy=2 give a weighted squared distance of 4 + 1 = 5.
                var weight = new float2(1f, 0.5f);

                bool interactable = chunk.Has(CurrentInteractableType);

                // When the chunk lacks CurrentInteractable, a default array is used, and it is
                // only indexed when interactable is true.
                var current_interactables = interactable ? chunk.GetNativeArray(CurrentInteractableType) : default;
                for (int i = 0, count = chunk.Count; i < count; i++)
                {
                    var closest = Entity.Null;
                    var pos1 = positions[i].Value.xy;
                    var location1 = locations[i].platformId;
                    // The starting threshold is the weighted squared distance to the current
                    // interactable plus 5, so candidates at or beyond that are ignored. The
                    // current one, if still in the query, passes its own threshold (d < d+5), so
                    // the loop still ends on the nearest in range. If the current entity has no
                    // Position, the threshold is float.MaxValue.
                    float smol = interactable && EntityPosition.Exists(current_interactables[i].Entity) ?
                        math.distancesq(pos1 * weight, EntityPosition[current_interactables[i].Entity].Value.xy * weight) + 5 : float.MaxValue;
                    for (int j = 0, other_count = InteractableChunks.Length; j < other_count; j++)
                    {
                        // Characters without WantShield skip interactable chunks that carry
                        // HasShield.
                        if(!wantsShield)
                        {
                            if(InteractableChunks[j].Has(HasShieldType))
                            {
                                continue;
                            }
                        }
                        var device_entities = InteractableChunks[j].GetNativeArray(EntityType);

                        var device_locations = InteractableChunks[j].GetNativeArray(LocationType);
                        var device_positions = InteractableChunks[j].GetNativeArray(PositionType);
                        var device_interactables = InteractableChunks[j].GetNativeArray(InteractableType);
                        for (int k = 0, otherCount = InteractableChunks[j].Count; k < otherCount; k++)
                        {

                            var device_location = device_locations[k];
                            var device_position = device_positions[k];
                            var device_interactable = device_interactables[k];

                            // A platformId of -1 on either the character or the device matches any
                            // platform.
                            if (location1 == device_location.platformId || device_location.platformId == -1 || location1 == -1)
                            {
                                var distanceSq = math.distancesq(pos1 * weight, device_position.Value.xy * weight);
                                // The weighted squared distance is compared with the squared
                                // Range. A character that is also an interactable never picks
                                // itself.
                                if (distanceSq <= (device_interactable.Range * device_interactable.Range) && distanceSq < smol && device_entities[k] != entities[i])
                                {
                                    smol = distanceSq;
                                    closest = device_entities[k];
                                }

                            }

                        }
                    }
                    {
                        // && binds tighter than ||. With CurrentInteractable, any change is
                        // queued, including a drop to Entity.Null. Without it, a pair is queued
                        // only when something was found.
                        if(interactable && closest != current_interactables[i].Entity || (!interactable && closest != Entity.Null))
                        {
                            Apply.AddNoResize(new Entity2()
                            {
                                a = entities[i],
                                b = closest
                            });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// One queued input reaction: the character entity and the flag to apply to it.
        /// </summary>
        private struct Reaction
        {
            public Entity entity;
            public INPUTFLAG input;
        }
    }
}
