/*
 * Turns enemy search state into objectives. Enemies that have lost their target and carry NeedPlan
 * get a plan from Enemy.CreateSearchPlan, with at most one enemy served per update. Idle enemies
 * that hold a SearchPlan buffer then take its first element and receive it as an Objective
 * component. This system runs ahead of FollowObjectiveSystem. Two time stamps shared by all
 * enemies limit how often the alarm-bell reaction and the overhead icon happen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using Unity.Entities;

namespace ElroMex
{
    /// <summary>
    /// Because PostUpdateCommands play back at the end of this system's update, the Objective and
    /// its audio entry are in place before FollowObjectiveSystem updates in the same frame.
    /// </summary>
    [UpdateBefore(typeof(FollowObjectiveSystem))]
    [AlwaysUpdateSystem]
    class PlanDispatchSystem : ComponentSystem
    {
        /// <summary>
        /// Elapsed time of the last overhead icon spawn. It is shared by every enemy, so at most
        /// one icon appears per 3 seconds across all of them.
        /// </summary>
        double m_LastSearchOverheadSpawned;
        /// <summary>
        /// Elapsed time of the last alarm-bell user sent off terrified. It is shared, so only one
        /// such enemy is triggered per 5 seconds.
        /// </summary>
        double m_LastSentAlarmRaiser;

        protected override void OnUpdate()
        {
            // While time is not advancing, nothing is dispatched; NeedPlan components and plan
            // buffers wait untouched.
            if (Time.DeltaTime == 0) return;

            // Counts matches in the planning pass so that only the first one is served this
            // update.
            int i = 0;

            // For planning
            Entities
                .WithAllReadOnly<
                    ElroMex.Components.Grounded,
                    ElroMex.Components.LastKnownTargetLocationData
                >()
                .WithNone
                <
                    ElroMex.Components.Dead,
                    ElroMex.Components.TargetData,
                    ElroMex.Components.Terrified
                >()
                .ForEach((Entity entity, Enemy enemy, ref ElroMex.Components.NeedPlan planNeeded) =>
                {
                    // Example: with three enemies needing a plan, the first gets one now. The
                    // other two see i as 1 and 2, keep NeedPlan, and are served one per later
                    // update.
                    if (i++ > 0) return;

                    enemy.CreateSearchPlan(true, planNeeded.Context);
                    // The removal is deferred until PostUpdateCommands play back, so the query
                    // does not change during iteration.
                    PostUpdateCommands.RemoveComponent<ElroMex.Components.NeedPlan>(entity);
                });

            // For following Search Plans
            Entities
                .WithAllReadOnly<
                    Team
                >()
                .WithNone
                <
                    ElroMex.Components.Dead,
                    ElroMex.Components.Objective,
                    ElroMex.Components.TargetData,
                    ElroMex.Components.TravelData,
                    ElroMex.Components.EntryData
                >()
                .WithNone<ElroMex.Components.Terrified>()
                .ForEach((Entity entity, Enemy enemy, DynamicBuffer<ElroMex.Components.SearchPlan> plan) =>
                {
                    // An exhausted plan buffer is removed so the entity drops out of this query.
                    if (plan.Length <= 0)
                    {
                        PostUpdateCommands.RemoveComponent<ElroMex.Components.SearchPlan>(entity);
                        return;
                    }

                    // DynamicBuffer elements are structs, so this is a copy. It is re-queued
                    // before the invisible-target changes below, so those changes reach only the
                    // Objective added now.
                    var element = plan[0];

                    // Alarms, make them stunned once rather than follow the search plan
                    if (
                           EntityManager.HasComponent<ElroMex.Components.AlarmBellUser>(entity) &&
                           Lifebar.PrimaryObjective.Equals("ESCAPE"))
                    {
                        // When this branch fires, the element stays at the head of the buffer, and
                        // the entity leaves this query while it is Terrified. The plan resumes
                        // once Terrified is gone. If any condition fails, the element is followed
                        // normally.
                        if (SceneManager.GetActiveScene().buildIndex != 10 && element.Context.HasFlag(ElroMex.Components.SearchPlan.CONTEXT.RELOCATING_TARGET) && 
                            Time.ElapsedTime - m_LastSentAlarmRaiser >= 5)
                        {
                            PostUpdateCommands.AddComponent(entity, new ElroMex.Components.Terrified { Duration = 5f });
                            PostUpdateCommands.SetComponent(entity, new ElroMex.Components.Morale { Value = 70f });
                            m_LastSentAlarmRaiser = Time.ElapsedTime;
                            return;
                        }
                    }

                    plan.RemoveAt(0);

                    // The post-decrement re-queues the element at the back with one less repeat.
                    // For example, Repeat 2 runs now, then as 1, then as 0, three times in all.
                    if (element.Repeat-- > 0) plan.Add(element);

                    // The icon needs 3 seconds since the last one, the enemy's sprite inside the
                    // camera bounds, and a relocating-target context.
                    if (Time.ElapsedTime - m_LastSearchOverheadSpawned >= 3 && CameraBounds.Instance.Intersects(enemy.SpriteRenderer.bounds) && element.Context.HasFlag(ElroMex.Components.SearchPlan.CONTEXT.RELOCATING_TARGET))
                    {
                        m_LastSearchOverheadSpawned = Time.ElapsedTime;
                        enemy.SpawnOverhead(11, false, null);
                    }

                    // Set basic attack for invichicken
                    if (element.Context.HasFlag(ElroMex.Components.SearchPlan.CONTEXT.INVISIBLE_TARGET))
                    {
                        // The flag is OR-ed in, so the element's own objective type bits stay,
                        // while Inputs is overwritten.
                        element.Objective.Type |= ElroMex.Components.OBJECTIVETYPE.USE_INPUTS;
                        element.Objective.Inputs = INPUTFLAG.BASICATTACK;
                    }

                    // Once Objective exists the entity is excluded from this query, so it takes no
                    // new element until that component is gone.
                    PostUpdateCommands.AddComponent(entity, element.Objective);

                    // Setup audio
                    if (element.Objective.Type.HasFlag(ElroMex.Components.OBJECTIVETYPE.PLAY_AUDIO))
                    {
                        // The dictionary is keyed by entity, so an earlier audio entry for the
                        // same entity is replaced.
                        FollowObjectiveSystem.ObjectiveAudio[entity] = new FMODAudioEvent.Data
                        {
                            attached = true,
                            audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                            estimatedDuration = 1.5f,
                            staticAlertRange = 10f,
                            willAlert = true,
                            eventName = "event:/NPC/Speech/Seeking",
                            alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE
                        };
                    }
                });
        }
    }
}
