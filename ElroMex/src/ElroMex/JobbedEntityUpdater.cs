/*
 * Counts down per-entity timers and decays AI state by the frame's delta time, using a chain of
 * scheduled jobs. Scent lifetimes, alertness, suspicion buffers, several cooldown components and
 * per-move attack cooldowns are all handled here. Changes to entity structure are not made inside
 * the jobs. Instead they are recorded into a concurrent command buffer owned by the
 * end-of-initialization barrier system, which plays them back at its next update. Each job is
 * scheduled on the handle of the jobs before it. The final handle is handed to the barrier so
 * playback waits for every job.
 */
using ElroMex.Components;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;

namespace ElroMex
{
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    [UpdateBefore(typeof(EntityUpdater))]
    public class JobbedEntityUpdater : JobComponentSystem
    {
        /// <summary>
        /// Barrier system whose command buffers receive the entity destructions and component
        /// additions or removals queued by the jobs below.
        /// </summary>
        private EndInitializationEntityCommandBufferSystem m_CommandBuffer;
        protected override void OnCreate()
        {
            base.OnCreate();
            m_CommandBuffer = World.GetOrCreateSystem<EndInitializationEntityCommandBufferSystem>();
        }
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            var delta = Time.DeltaTime;

            //No updates if our delta is 0
            if (delta == 0)
            {
                // Returning the input handle untouched schedules no jobs and creates no command
                // buffer, so a paused frame advances no timers.
                return inputDeps;
            }

            JobHandle myDependency = default;
            // Concurrent form so jobs can record commands; each command is keyed by
            // entityInQueryIndex, which gives a deterministic playback order.
            var commandBuffer = m_CommandBuffer.CreateCommandBuffer().ToConcurrent();

            myDependency = Entities.ForEach((int entityInQueryIndex, Entity entity, ref ElroMex.Components.Scent scent) =>
            {
                //Lifetime cooldown
                if ((scent.Lifetime -= delta) <= 0)
                {
                    // The lifetime was already reduced inside the condition, so a surviving scent
                    // keeps its lowered value; destruction only happens at playback.
                    commandBuffer.DestroyEntity(entityInQueryIndex, entity);
                }

            }).Schedule(inputDeps);

            //Alertness - function similar to supsicion
            myDependency = JobHandle.CombineDependencies(myDependency, Entities.WithNone<Dead, Alerted>().ForEach((int entityInQueryIndex, Entity entity, ref Alertness alertness, ref Personality personality) =>
            {

                //Variance from paranoia (intended to be soft cap to preserve randomness)
                var variance = 1 - math.clamp(personality.Paranoia, 0.4f, 0.6f);


                // Crossing 1.1 resets alertness to 0.9 and adds Alerted for 30; because this query
                // excludes Alerted, alertness stays frozen until that component is gone.
                if (alertness.Value >= 1.1f)
                {
                    alertness.Value = 0.9f;
                    //add "alerted" value and drop off
                    commandBuffer.AddComponent(entityInQueryIndex, entity, new Alerted() { Duration = 30 });
                }
                else
                {
                    //Cooldown alert
                    if ((alertness.Cooldown -= delta) <= 0)
                    {
                        // Variance lies in 0.4 to 0.6, so with paranoia 0.5 and delta 0.02 the
                        // decay is 0.1 * 0.5 * 0.02 = 0.001. Decay only starts once the cooldown
                        // reaches zero, and the cooldown keeps decreasing below zero.
                        alertness.Value = math.max(alertness.Value - 0.1f * variance * delta, 0);
                    }
                }

            }).Schedule(myDependency));

            //Cooldown elements for active suspicion
            myDependency = JobHandle.CombineDependencies(myDependency, Entities.WithNone<Dead, Alerted>().ForEach((DynamicBuffer<Suspicion> suspicion, ref SuspicionData aggregate, ref Personality personality) =>
            {
                //Variance from paranoia (intended to be soft cap to preserve randomness)
                var variance = 1 - math.clamp(personality.Paranoia, 0.4f, 0.6f);

                // The aggregate is overwritten with whatever CooldownElements returns, after
                // passing the frame delta and the paranoia-scaled decay amount.
                aggregate.Value = Suspicion.CooldownElements(ref suspicion, delta, 0.1f * variance * delta);

            }).Schedule(myDependency));
            //Cooldown elements while alerted
            myDependency = JobHandle.CombineDependencies(myDependency, Entities.WithNone<Dead>().WithAll<Alerted>().ForEach((DynamicBuffer<Suspicion> suspicion, ref SuspicionData aggregate, ref Personality personality) =>
            {
                //Variance from paranoia (intended to be soft cap to preserve randomness)
                var variance = 1 - math.clamp(personality.Paranoia, 0.4f, 0.6f);

                // Together with the previous job, this splits non-dead entities by Alerted, so
                // suspicion cools the same way in both states.
                aggregate.Value = Suspicion.CooldownElements(ref suspicion, delta, 0.1f * variance * delta);

            }).Schedule(myDependency));

            //Cooldown general cooldowns (to avoid repeated sounds etc)

            myDependency = JobHandle.CombineDependencies(myDependency, Entities.ForEach((int entityInQueryIndex, Entity entity, ref CooldownData cooldown) =>
            {

                // Removing the component at playback is what marks the cooldown as finished; until
                // then the stored duration may go negative.
                if ((cooldown.Duration -= delta) <= 0)
                {
                    commandBuffer.RemoveComponent<CooldownData>(entityInQueryIndex, entity);
                }

            }).Schedule(myDependency));

            myDependency = JobHandle.CombineDependencies(myDependency, Entities.ForEach((int entityInQueryIndex, Entity entity, ref AttackCooldown cooldown) =>
            {

                if ((cooldown.Duration -= delta) <= 0)
                {
                    commandBuffer.RemoveComponent<AttackCooldown>(entityInQueryIndex, entity);
                }

            }).Schedule(myDependency));

            //Accuse timer
            myDependency = JobHandle.CombineDependencies(myDependency, Entities.ForEach((int entityInQueryIndex, Entity entity, ref Accuse accuse) =>
            {

                if ((accuse.Duration -= delta) <= 0)
                {
                    commandBuffer.RemoveComponent<Accuse>(entityInQueryIndex, entity);
                }

            }).Schedule(myDependency));

          


            
            myDependency = JobHandle.CombineDependencies(myDependency, Entities.WithNone<Dead>().ForEach((int entityInQueryIndex, Entity entity, ref VoiceCooldown cooldown) =>
            {

                if ((cooldown.Value -= delta) <= 0)
                {
                    commandBuffer.RemoveComponent<VoiceCooldown>(entityInQueryIndex, entity);
                }

            }).Schedule(myDependency));


            // Dead entities are excluded, so their move cooldowns stop advancing.
            myDependency = JobHandle.CombineDependencies(myDependency, Entities.WithNone<Dead>().ForEach((DynamicBuffer<AttackData> moveList, ref Personality personality) =>
            {
                for (int i = 0; i < moveList.Length; i++)
                {
                    //Loop through the move list and update those that are cooling down
                    var move = moveList[i];
                    // Moves already at zero are skipped and are not written back.
                    if (move.cooldown <= 0) continue;
                    // Aggression 0.75 gives a lerp weight of 0.5, so the rate is 1.075. Aggression
                    // of 0.5 or below gives a rate of 1. The lerp is not clamped, so aggression
                    // above 1 exceeds 1.15.
                    move.cooldown = math.max(0, move.cooldown - (delta * math.lerp(1, 1.15f, math.max(0, (personality.Aggression - 0.5f) * 2))));
                    moveList[i] = move;
                    
                }
            }).Schedule(myDependency));

            // Registers the last handle so the barrier completes all these jobs before it plays
            // back their commands.
            m_CommandBuffer.AddJobHandleForProducer(myDependency);

            return myDependency;

        }
    }
}
