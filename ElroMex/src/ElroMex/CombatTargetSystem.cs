/*
 * Chooses and triggers attacks for grounded, idle characters each frame. Attackers outside any
 * fire group are handled by one job, and each distinct FireGroup value gets its own job, filtered
 * by the shared component. Each job predicts where the target will be, keeps the attacks whose
 * distance window and cooldown allow firing, and picks one at random. It then sets the input flag
 * and joystick direction, rolls a new cooldown and queues cooldown components through the
 * end-of-simulation command buffer. The modified input and joystick arrays are copied back to the
 * entities by follow-up jobs chained after each combat job.
 */
using ElroMex.Player;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using ElroMex;
using ElroMex.Components;
using FMODUnity;

namespace ElroMex
{
    class CombatTargetSystem : JobComponentSystem
    {
        /// <summary>
        /// Attackers that belong to a fire group; OnUpdate narrows it to one FireGroup value at a
        /// time with a shared component filter.
        /// </summary>
        private EntityQuery m_CombatGroupQuery;
        /// <summary>
        /// Same requirements as the group query, but only for characters without a FireGroup, so no
        /// character is handled by both queries.
        /// </summary>
        private EntityQuery m_CombatQuery;
        /// <summary>
        /// Reused list of distinct FireGroup values, cleared and refilled every update.
        /// </summary>
        private List<FireGroup> m_FireGroupFilter;
        private EndSimulationEntityCommandBufferSystem m_CommandBuffer;
        private ComponentDataFromEntity<CharacterData> m_CharacterData;
        private ComponentDataFromEntity<Position> m_PositionData;
        private ComponentDataFromEntity<Personality> m_PersonalityData;
        private BufferFromEntity<AttackData> m_AttackData;
        private BufferFromEntity<Components.History> m_HistoryData;

        /// <summary>
        /// Lets the lookups below be fetched once per update and shared by every job scheduled in
        /// that update.
        /// </summary>
        private bool DataGatheredThisFrame { get; set; }
        /// <summary>
        /// Handle of the last copy job scheduled in the latest update, exposed through a static
        /// property.
        /// </summary>
        public static JobHandle Job { get; private set; }

        protected override void OnCreate()
        {
            base.OnCreate();
            // The exclusions skip characters that are cooling down, travelling, spawning,
            // terrified or dead, so only idle grounded attackers are picked up.
            m_CombatGroupQuery = GetEntityQuery(ComponentType.ReadOnly<Components.TargetData>(), // Target
                ComponentType.ReadOnly<Position>(),                                              // Position
                ComponentType.ReadOnly<FireGroup>(),                                             // For shared component data access
                ComponentType.ReadOnly<Grounded>(),                                              // Only grounded ones need apply
                ComponentType.ReadWrite<InputData>(),                                            // Modify the action flags
                ComponentType.ReadWrite<JoystickData>(),                                         // Modify the directional data
                ComponentType.ReadWrite<AttackData>(),                                           // This is the meaty bit
                ComponentType.Exclude<CooldownData>(),
                ComponentType.Exclude<AttackCooldown>(),
                ComponentType.Exclude<TravelData>(),                                             // Busy moving mans don't gotta fight
                ComponentType.Exclude<EntryData>(),                                              // Spawning peeps don't gotta fight
                ComponentType.Exclude<Terrified>(),                                              // Too scared to fight
                ComponentType.Exclude<Dead>());                                                  // Go to hell

            m_CombatQuery = GetEntityQuery(ComponentType.ReadOnly<Components.TargetData>(), // Target
                ComponentType.ReadOnly<Position>(),                                          // Position
                ComponentType.ReadOnly<Grounded>(),                                          // Only grounded ones need apply
                ComponentType.ReadWrite<InputData>(),                                        // Modify the action flags
                ComponentType.ReadWrite<JoystickData>(),                                     // Modify the directional data
                ComponentType.ReadWrite<AttackData>(),                                       // This is the meaty bit
                ComponentType.Exclude<CooldownData>(),
                ComponentType.Exclude<AttackCooldown>(),
                ComponentType.Exclude<TravelData>(),                                         // Busy moving mans don't gotta fight
                ComponentType.Exclude<FireGroup>(),                                          // Fire group characters are handled separately 
                ComponentType.Exclude<EntryData>(),                                          // Spawning peeps don't gotta fight
                ComponentType.Exclude<Terrified>(),                                          // Too scared to fight
                ComponentType.Exclude<Dead>());                                              // Go to hell

            m_FireGroupFilter = new List<FireGroup>(32);
            m_CommandBuffer = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            // A zero delta time means no simulation step, so nothing is scheduled.
            if (Time.DeltaTime == 0.0f)
                return inputDeps;

            // Forces ScheduleCombatJob to refresh its lookups on the first job of this update.
            DataGatheredThisFrame = false;
            // Every attacker that is not part of a fire group
            var job = m_CombatQuery.CalculateEntityCount() > 0 ? ScheduleCombatJob(m_CombatQuery, FireGroupType.NONE, inputDeps, inputDeps) : inputDeps;

            // Disjoined fire groups
            m_FireGroupFilter.Clear();
            EntityManager.GetAllUniqueSharedComponentData(m_FireGroupFilter);
            if (m_FireGroupFilter.Count > 0)
            {
                for (int i = 0; i < m_FireGroupFilter.Count; i++)
                {
                    FireGroup groupFilter = m_FireGroupFilter[i];
                    m_CombatGroupQuery.SetSharedComponentFilter(groupFilter);
                    // A volley group fires only when the filter matches at least its full length,
                    // for example length 4 with 3 matching members is skipped this frame.
                    int count = m_CombatGroupQuery.CalculateEntityCount();

                    // Volleys require the full length of the group to attack
                    if (groupFilter.type == FireGroupType.VOLLEY && count < groupFilter.length)
                        continue;

                    // Every group job depends only on inputDeps, but its copy-back waits on the
                    // previous job's copies, so write-backs happen one after another.
                    job = ScheduleCombatJob(m_CombatGroupQuery, groupFilter.type, inputDeps, job);
                }
                // Clears the shared filter so the query is unfiltered again before the next
                // update.
                m_CombatGroupQuery.ResetFilter();
            }

            Job = job;
            return job;
        }

        /// <summary>
        /// Builds one CombatJob over the query's current matches, schedules it, and returns the
        /// handle of the input and joystick copy-back.
        /// </summary>
        private JobHandle ScheduleCombatJob(EntityQuery query, FireGroupType type, JobHandle inputDeps, JobHandle copyDeps)
        {
            // The lookups are the same for every job in one update, so they are gathered only for
            // the first call.
            if (!DataGatheredThisFrame)
            {
                m_CharacterData = GetComponentDataFromEntity<CharacterData>(true);
                m_PositionData = GetComponentDataFromEntity<Position>(true);
                m_PersonalityData = GetComponentDataFromEntity<Personality>(true);
                m_AttackData = GetBufferFromEntity<AttackData>(false);
                m_HistoryData = GetBufferFromEntity<Components.History>(true);
                DataGatheredThisFrame = true;
            }

            // Entity, target, input and joystick arrays are gathered asynchronously, and their
            // handles are combined into the job's dependency. Entities and targets are freed when
            // the job finishes, while inputs and joysticks stay alive for the copy-back jobs.
            var combatJob = new CombatJob()
            {
                entities = query.ToEntityArrayAsync(Allocator.TempJob, out var entityHandle),
                targets = query.ToComponentDataArrayAsync<TargetData>(Allocator.TempJob, out var targetHandle),
                inputs = query.ToComponentDataArrayAsync<InputData>(Allocator.TempJob, out var inputHandle),
                joysticks = query.ToComponentDataArrayAsync<JoystickData>(Allocator.TempJob, out var joyHandle),
                positions = m_PositionData,
                characterData = m_CharacterData,
                attacks = m_AttackData,
                history = m_HistoryData,
                personalities = m_PersonalityData,
                validAttackIndices = new NativeList<int>(3, Allocator.TempJob),
                validAttackDirections = new NativeList<int>(3, Allocator.TempJob),
                groupType = type,
                random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue)),
                buffer = m_CommandBuffer.CreateCommandBuffer().ToConcurrent(),
            };

            // The job waits for the caller's dependencies and for all four gather jobs.
            var job = combatJob.Schedule(JobHandle.CombineDependencies(inputDeps, JobHandle.CombineDependencies(entityHandle, targetHandle, JobHandle.CombineDependencies(inputHandle, joyHandle))));

            // The scratch lists are disposed only after the job that uses them completes.
            combatJob.validAttackIndices.Dispose(job);
            combatJob.validAttackDirections.Dispose(job);
            // Registers the job so the command buffer system waits for it before playing back the
            // queued cooldown components.
            m_CommandBuffer.AddJobHandleForProducer(job);

            // Writes the modified inputs, then the joysticks, back to the query's entities. This
            // runs after both this combat job and the earlier copy chain.
            var inputDataHandle = query.CopyInputFromComponentDataArrayJob(combatJob.inputs, JobHandle.CombineDependencies(copyDeps, job));
            var copyHandle = query.CopyJoystickFromComponentDataArrayJob(combatJob.joysticks, inputDataHandle);

            return copyHandle;
        }

        /// <summary>
        /// Single-threaded job that evaluates every attacker in order, so the attack buffers and
        /// scratch lists are only touched sequentially within one job.
        /// </summary>
        [BurstCompile]
        struct CombatJob : IJob
        {
            [ReadOnly, DeallocateOnJobCompletion] public NativeArray<Entity> entities;
            [ReadOnly, DeallocateOnJobCompletion] public NativeArray<TargetData> targets;

            /// <summary>
            /// Written in place per attacker and copied back to the entities by the jobs scheduled
            /// after this one.
            /// </summary>
            public NativeArray<InputData> inputs;
            public NativeArray<JoystickData> joysticks;

            [ReadOnly] public ComponentDataFromEntity<CharacterData> characterData;
            [ReadOnly] public ComponentDataFromEntity<Position> positions;
            [ReadOnly] public ComponentDataFromEntity<Personality> personalities;

            // Highly dynamically updated, safety checks disabled
            [NativeDisableContainerSafetyRestriction] public BufferFromEntity<AttackData> attacks;
            [NativeDisableContainerSafetyRestriction, ReadOnly] public BufferFromEntity<Components.History> history;

            // Local scratch buffers
            public NativeList<int> validAttackIndices;
            public NativeList<int> validAttackDirections;

            /// <summary>
            /// Seeded once per job from UnityEngine.Random, and used for both attack choice and
            /// cooldown rolls.
            /// </summary>
            public Unity.Mathematics.Random random;
            public FireGroupType groupType;
            /// <summary>
            /// Sort key for each command is the attacker's index in the arrays.
            /// </summary>
            public EntityCommandBuffer.Concurrent buffer;

            public void Execute()
            {
                int count = entities.Length;

                // If this is a volley attack group with all of its members, their attack cooldowns must be zero before the first attack the execute.
                // This works since the cooldowns are all decremented in a character update (a command buffer executed after this job)
                if (groupType == FireGroupType.VOLLEY)
                {
                    // If any attack of any member is still cooling down, the whole volley waits,
                    // so members only fire together.
                    for (int i = 0; i < count; i++)
                    {
                        var attackData = attacks[entities[i]];
                        for (int j = 0; j < attackData.Length; j++)
                            if (attackData[j].cooldown > 0.0f)
                                return;
                    }
                }

                // Evaluates each attacker against its own target; attackers with no attack entries
                // are skipped.
                for (int i = 0; i < count; i++)
                {
                    var attackData = attacks[entities[i]];
                    if (attackData.Length == 0)
                        continue;

                    // These are calculated per attacker per frame.
                    var target = targets[i].Value;
                    var targetData = characterData[target];
                    var targetHistory = history[target];
                    // Reads the target's history delayed by the attacker's reaction time, so
                    // slower attackers aim at older target state.
                    var evaluatedHistory = Components.History.Get_BurstSafe(ref targetHistory, personalities[entities[i]].ReactionTime);

                    float targetActualSize = targetData.combatSize;

                    for (int j = 0; j < attackData.Length; j++)
                    {
                        // Example: history at (100,0) with velocity.x 50 and attackDuration 0.4
                        // predicts the target at (120,0), and an attacker at (0,0) with velocity.x
                        // 10 is projected to (3,0).
                        var attackerTargetPosition = evaluatedHistory.Position + new float2(evaluatedHistory.Velocity.x * attackData[j].attackDuration, 0.0f);

                        var attackerActualPosition = positions[entities[i]].Value.xy + new float2(characterData[entities[i]].velocity.x * (attackData[j].attackDuration * 0.75f), 0.0f);

                        // Continuing the example, distance 117 minus combatSize 17 gives 100,
                        // clamped at zero when the attacker is inside the target's size.
                        float targetDistance = math.max(0.0f, math.distance(attackerActualPosition, attackerTargetPosition) - targetActualSize);

                        // The attack qualifies only when that distance is within the attack's
                        // minimum and maximum range and its cooldown has expired.
                        bool isValid = targetDistance >= attackData[j].minDistance && targetDistance <= attackData[j].maxDistance && attackData[j].cooldown <= 0.0f;

                        if (isValid)
                        {
                            validAttackIndices.Add(j);
                            // Stores -1, 0 or 1 toward the predicted target; in the example
                            // sign(120 - 3) gives 1.
                            validAttackDirections.Add((int)math.sign(attackerTargetPosition.x - attackerActualPosition.x));
                        }
                    }

                    if (validAttackIndices.Length > 0)
                    {
                        var inputVal = inputs[i];
                        var joystickVal = joysticks[i];

                        // Picks uniformly among the qualifying attacks; the index is shared by
                        // both scratch lists.
                        int idx = random.NextInt(0, validAttackIndices.Length);
                        var chosenAttack = attackData[validAttackIndices[idx]];

                        // Both cooldown components last the attack duration and are added at end
                        // of simulation; their presence excludes the attacker from the queries
                        // until they are removed.
                        buffer.AddComponent(i, entities[i], new CooldownData(chosenAttack.attackDuration));
                        buffer.AddComponent(i, entities[i], new AttackCooldown(chosenAttack.attackDuration));
                        // Rolls the attack's next cooldown between its minimum and maximum.
                        chosenAttack.cooldown = random.NextFloat(chosenAttack.minCooldown, chosenAttack.maxCooldown);
                        // The input flags are ORed in, so flags already set stay set.
                        inputVal.Value |= (INPUTFLAG)chosenAttack.input;
                        // Steers gently toward the target, for example 1 becomes 0.25.
                        joystickVal.Value.x = validAttackDirections[idx] * 0.25f;

                        // The buffer element is a copy, so it is stored back to keep the new
                        // cooldown.
                        attackData[validAttackIndices[idx]] = chosenAttack;
                        inputs[i] = inputVal;
                        joysticks[i] = joystickVal;

                        // In one-at-a-time groups, a single member attacks per job. Every member's
                        // attack cooldowns, including the attacker's new one, are extended by the
                        // chosen attack's duration so the others wait it out.
                        if (groupType == FireGroupType.ONE_AT_A_TIME)
                        {
                            for (int j = 0; j < count; j++)
                            {
                                attackData = attacks[entities[j]];
                                for (int k = 0; k < attackData.Length; k++)
                                {
                                    var adata = attackData[k];
                                    adata.cooldown += chosenAttack.attackDuration;
                                    attackData[k] = adata;
                                }
                            }
                            // Ends the whole job; the remaining members are not evaluated this
                            // frame.
                            return;
                        }
                    }

                    // Reset for the next attacker; this is also reached when no attack qualified.
                    validAttackIndices.Clear();
                    validAttackDirections.Clear();
                }
            }
        }
    }
}
