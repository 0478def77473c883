/*
 * Turns suspicious-activity events into reactions of the entities that noticed them. Producer jobs
 * write candidate line-of-sight checks into m_TestLOS through GetParallelWriter and register their
 * handles through AddJobHandleForProducer; OnUpdate completes those jobs, runs at most six checks,
 * and moves passing ones into m_Apply with a delay. When a delay runs out, the observer's
 * alertness and per-target suspicion change, it may receive a watch objective, and it may show an
 * overhead and play a voice line. Finally each visible SuspiciousActivity entity is handed to
 * SuspiciousActivitySystem and destroyed. Both lists exist only between OnStartRunning and
 * OnStopRunning.
 */
using ElroMex.Components;
using ElroMex.Extensions;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace ElroMex
{
    [AlwaysUpdateSystem]
    [UpdateBefore(typeof(SuspiciousActivitySystem))]
    public class SuspiciousActivityCollectorSystem : ComponentSystem
    {
        /// <summary>
        /// Receives the collected activity entities at the end of each update.
        /// </summary>
        SuspiciousActivitySystem m_System;

        /// <summary>
        /// Seeded once with a fixed value, so the same order of calls yields the same rolls.
        /// </summary>
        Random m_Random;

        /// <summary>
        /// Pending checks: the activity with its position and visibility, the observer's entity,
        /// position, facing and line-of-sight data, and a delay. Written from parallel jobs, so
        /// safety checks are off and m_Dependencies must be completed before the main thread
        /// touches it.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        [NativeDisableParallelForRestriction]
        NativeList<((SuspiciousActivity, Position, Visibility), (Entity, Position, Facing, SimpleLineOfSightData), float)> m_TestLOS;
        /// <summary>
        /// Passed checks: activity, observer, remaining delay counted down by dt, and activity
        /// position.
        /// </summary>
        NativeList<(SuspiciousActivity, Entity, float, Position)> m_Apply;

        JobHandle m_Dependencies;

        protected override void OnCreate()
        {
            base.OnCreate();
            // Unity.Mathematics Random needs a nonzero seed.
            m_Random.InitState(0x6e624eb7);
            m_System = World.GetOrCreateSystem<SuspiciousActivitySystem>();
        }

        protected override void OnStartRunning()
        {
            base.OnStartRunning();
            // Writers from GetParallelWriter are only usable while these lists exist.
            m_TestLOS = new NativeList<((SuspiciousActivity, Position, Visibility), (Entity, Position, Facing, SimpleLineOfSightData), float)>(1024, Allocator.Persistent);
            m_Apply = new NativeList<(SuspiciousActivity, Entity, float, Position)>(32, Allocator.Persistent);
        }

        protected override void OnStopRunning()
        {
            base.OnStopRunning();
            // Producer jobs may still be writing, so they finish before the lists are disposed.
            m_Dependencies.Complete();
            m_TestLOS.Dispose();
            m_Apply.Dispose();
        }

        /// <summary>
        /// Handles accumulate into one combined handle that both OnUpdate and OnStopRunning
        /// complete.
        /// </summary>
        public void AddJobHandleForProducer(JobHandle producerJob) => m_Dependencies = JobHandle.CombineDependencies(m_Dependencies, producerJob);

        protected override void OnUpdate()
        {
            var dt = Time.DeltaTime;

            // While skipped, queued checks and activity entities stay for a later update.
            if (!SuspiciousActivitySystem.ShouldRun || dt == 0)
            {
                return;
            }

            m_Dependencies.Complete();

            // Checks are taken from the front in queue order, six per update at most: 20 queued
            // entries take four updates (6, 6, 6, 2) if nothing new arrives.
            for (int i = 0; m_TestLOS.Length > 0 && i < 6; i++)
            {
                var item = m_TestLOS[0];
                m_TestLOS.RemoveAt(0);

                // A result of zero or more counts as seen; the observer's data, position and
                // facing are tested against the activity's position and visibility.
                if (SimpleLoSSystem.TargetInSight(item.Item2.Item4, Location.Null, item.Item2.Item2.Value.xy, Location.Null, (item.Item1).Item2.Value.xy, (item.Item2).Item3, (item.Item1).Item3.Value) >= 0)
                {
                    m_Apply.Add(((item.Item1).Item1, (item.Item2).Item1, (item.Item3), (item.Item1).Item2));
                }
            }

            for (int i = 0; i < m_Apply.Length; i++)
            {
                var data = m_Apply[i];
                // cd refers into the local copy, so the decremented delay persists only when
                // written back in the else branch.
                ref var cd = ref data.Item3;

                // Example: delay 0.5 with dt 0.2 becomes 0.3, then 0.1, then -0.1 and fires on the
                // third update.
                if ((cd -= dt) <= 0)
                {
                    m_Apply.RemoveAt(i);
                    // Stepping i back keeps the entry shifted into slot i from being skipped.
                    i--;

                    // NOTE: This if-check is _IMPORTANT_ for checking that we can still do/get stuff off this entity.
                    //       Variables we create further within this codeblock (e.g. React() local-function)
                    //       are not locked behind this, because it would break visuals, which can be required
                    //       for things like VFX and SFX for the activity after the thing that _caused_ the activity
                    //       has died.

                    if (!EntityManager.Exists(data.Item2))
                    {
                        continue;
                    }

                    if (EntityManager.HasComponent<Dead>(data.Item2))
                    {
                        continue;
                    }

                    // Sum of the new alertness and suspicion values, added later to the objective
                    // roll chance.
                    float totalData = 0;
                    bool madeInteresting = false;
                    bool willChaseSuspect = false;
                    bool hadJustBecameMadeInteresting = false;

                    bool hasCombatTarget = EntityManager.HasComponent<TargetData>(data.Item2);
                    // Decides between raising per-target suspicion and watching the activity's
                    // position.
                    bool hasSuspiciousEntityTarget = EntityManager.Exists(data.Item1.Target);

                    var soundEvent = "event:/NPC/Speech/Threat_Notice";

                    // Example: alertness 0.8 plus Alert 0.3 gives 1.1, crossing 1 from below, so
                    // the observer becomes interesting and, without a combat target, the sound
                    // switches to the investigate line.
                    if (data.Item1.Alert != 0)
                    {
                        var alert = EntityManager.GetComponentData<Alertness>(data.Item2);

                        var alertBefore = alert.Value;
                        alert.Value += data.Item1.Alert;
                        totalData += alert.Value;

                        if (data.Item1.Alert > 0)
                            alert.Cooldown = math.max(alert.Cooldown, 5f);

                        hadJustBecameMadeInteresting = (alertBefore < 1f && alert.Value >= 1f);

                        if (hadJustBecameMadeInteresting || data.Item1.Alert >= 0.5f)
                        {
                            madeInteresting = true;
                        }

                        if (!hasCombatTarget && hadJustBecameMadeInteresting)
                            soundEvent = "event:/NPC/Speech/Threat_Investigate";

                        // The write is deferred, so a second expired entry for the same observer
                        // in this update reads the old alertness.
                        PostUpdateCommands.SetComponent(data.Item2, alert);
                    }

                    if (data.Item1.Amount != 0)
                    {
                        if (hasSuspiciousEntityTarget)
                        {
                            var buffer = EntityManager.GetBuffer<Suspicion>(data.Item2);
                            // The entry is fetched with its buffer index and written back through
                            // Save at that index after changing.
                            var suspicion = Suspicion.Get(ref buffer, data.Item1.Target, out int index);

                            var suspicionBefore = suspicion.Value;
                            suspicion.Value += data.Item1.Amount;
                            totalData += suspicion.Value;

                            if (data.Item1.Amount > 0)
                                suspicion.Cooldown = math.max(suspicion.Cooldown, 5f);

                            // True only when suspicion crosses 1 in this step; React then skips
                            // the voice line when there is no combat target.
                            willChaseSuspect = (suspicionBefore < 1f && suspicion.Value >= 1f);

                            if (willChaseSuspect || data.Item1.Amount >= 0.5f)
                            {
                                madeInteresting = true;
                            }

                            // madeInteresting may already be set by the alert branch, so this
                            // sound replaces the investigate line.
                            if (!hasCombatTarget && madeInteresting)
                                soundEvent = "event:/NPC/Speech/Suspicion_Raised";

                            if (EntityManager.HasComponent<Enemy>(data.Item2))
                                EntityManager.GetComponentObject<Enemy>(data.Item2).SpawnSuspicionOverhead(ref suspicion);

                            Suspicion.Save(ref buffer, index, suspicion);
                        }
                    }

                    var personality = EntityManager.GetComponentData<Personality>(data.Item2);

                    // Spawns the overhead when non-negative, then with chance 1 - Intelligence
                    // (Intelligence 0.7 gives 30%) starts a 2.5 voice cooldown and plays
                    // soundEvent if none is active.
                    void React(Enemy enemy, int overhead)
                    {
                        if (overhead >= 0)
                            enemy.SpawnOverhead(overhead);

                        if (m_Random.NextFloat(0, 1) > personality.Intelligence)
                        {
                            if (!EntityManager.HasComponent<VoiceCooldown>(data.Item2))
                            {
                                var cb = PostUpdateCommands;
                                // Added through a command buffer, so another reaction of the same
                                // observer in this update still passes the HasComponent check.
                                cb.AddComponent(data.Item2, new VoiceCooldown { Value = 2.5f });

                                if (!(willChaseSuspect && !hasCombatTarget))
                                {
                                    enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data()
                                    {
                                        attached = true,
                                        eventName = soundEvent,
                                        audioPriority = 1,
                                        estimatedDuration = 1f,
                                        audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                    });
                                }
                            }
                        }
                    }

                    var hadObjective = EntityManager.HasComponent<Objective>(data.Item2);
                    // Objectives replace only a missing one or one flagged PROGRESSIVE.
                    if (!hadObjective || EntityManager.GetComponentData<Objective>(data.Item2).Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE))
                    {
                        // Example: totalData 0.4 with Paranoia 0.3 and Intelligence 0.5 gives a
                        // 0.9 chance; totalData of 1 or more always passes.
                        if (!hasCombatTarget && m_Random.NextFloat(0f, 1f) < totalData + math.max(personality.Paranoia, personality.Intelligence))
                        {
                            if (hasSuspiciousEntityTarget)
                            {
                                // Duration is lerp(3, 30, mean of Paranoia and Intelligence) times
                                // 0.5..1: a mean of 0.5 gives 16.5, so 8.25 to 16.5.
                                var objective = Objective.WatchCharacter(EntityManager.GetComponentData<SimpleLineOfSightData>(data.Item2).distance, personality, EntityManager.GetComponentData<Location>(data.Item1.Target), EntityManager.GetComponentData<Position>(data.Item1.Target).Value.xy, data.Item1.Target,
                                    math.lerp(3, 30, (personality.Paranoia + personality.Intelligence) / 2) * m_Random.NextFloat(.5f, 1f));

                                if (hadObjective)
                                    PostUpdateCommands.SetComponent(data.Item2, objective);
                                else
                                    PostUpdateCommands.AddComponent(data.Item2, objective);
                            }
                            else
                            {
                                // Without a live target the observer watches the stored activity
                                // position, located through NavGetLocation.
                                var objective = Objective.WatchPosition(EntityManager.GetComponentData<SimpleLineOfSightData>(data.Item2).distance, personality, this.NavGetLocation(data.Item4.Value.xy), data.Item4.Value.xy,
                                    math.lerp(3, 30, (personality.Paranoia + personality.Intelligence) / 2) * m_Random.NextFloat(.5f, 1f));

                                if (hadObjective)
                                    PostUpdateCommands.SetComponent(data.Item2, objective);
                                else
                                    PostUpdateCommands.AddComponent(data.Item2, objective);
                            }
                        }
                    }


                    // Overhead 12 when interesting, 16 otherwise; observers without an Enemy
                    // object do not react.
                    if (madeInteresting)
                    {
                        if (EntityManager.HasComponent<Enemy>(data.Item2))
                            React(EntityManager.GetComponentObject<Enemy>(data.Item2), 12);
                    }
                    else if (EntityManager.HasComponent<Enemy>(data.Item2))
                    {
                        React(EntityManager.GetComponentObject<Enemy>(data.Item2), 16);
                    }
                }
                else
                {
                    // data is a copy, so the decremented delay is stored back here.
                    m_Apply[i] = data;
                }
            }

            // INVALID activities stay alive and are checked again each update; the rest are
            // destroyed after the update.
            Entities.ForEach((Entity entity, ref SuspiciousActivity activity, ref Position position, ref Visibility visibility) =>
            {
                if (visibility.Value == VISIBILITY.INVALID)
                {
                    return;
                }

                m_System.AddActivity((activity, position, visibility));
                PostUpdateCommands.DestroyEntity(entity);
            });
        }

        /// <summary>
        /// Jobs using this writer must register their handle through AddJobHandleForProducer.
        /// </summary>
        public NativeList<((SuspiciousActivity, Position, Visibility), (Entity, Position, Facing, SimpleLineOfSightData), float)>.ParallelWriter GetParallelWriter() => m_TestLOS.AsParallelWriter();
    }
}
