/*
 * Steers every enemy that is not Dead and holds an Objective toward that objective, and decides
 * each frame whether the objective is finished or broken. Four queries split those enemies by
 * whether they have TargetData and whether they have TravelData or EntryData, and pass both facts
 * to Each. Each writes joystick and input data in place and adds entries to three lists; OnUpdate
 * drains those lists after all four loops. The drains handle follow refreshes first, then haste,
 * then completion effects, so components are added and removed only once iteration is over.
 */
using Unity.Mathematics;
using Unity.Entities;
using ElroMex.Components;
using ElroMex.Extensions;
using System.Collections.Generic;
using System;
using ElroMex.Miscellaneous;

namespace ElroMex
{
    [UpdateAfter(typeof(FollowTargetSystem))]
    [UpdateBefore(typeof(CombatTargetSystem))]
    internal class FollowObjectiveSystem : ComponentSystem
    {
        /// <summary>
        /// Each completes an objective on its first eligible frame if it has none of these flags,
        /// since nothing else could end it.
        /// </summary>
        private static OBJECTIVETYPE CompletionTriggers = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED | OBJECTIVETYPE.FOLLOW_FOR_DURATION | OBJECTIVETYPE.WAIT_FOR_DURATION | OBJECTIVETYPE.BREAK_IF_TERRIFIED | OBJECTIVETYPE.WATCH_LOCATION;
        // A normal finish clears these, so the completion pass does not take it for a break.
        private static OBJECTIVETYPE BreakFlags = OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED | OBJECTIVETYPE.BREAK_IF_TERRIFIED | OBJECTIVETYPE.CANCEL_AUDIO_IF_BROKEN;
        /// <summary>
        /// Sound for an objective, keyed by entity; the completion pass plays an entry and then
        /// removes it, but leaves it in place when the audio is skipped.
        /// </summary>
        public static Dictionary<Entity, FMODAudioEvent.Data> ObjectiveAudio { get; private set; } = new Dictionary<Entity, FMODAudioEvent.Data>(64);

        /// <summary>
        /// Objectives that finished or broke this frame, each with its flags already trimmed by
        /// Each; applied at the end of OnUpdate.
        /// </summary>
        private List<(Entity, Objective)> m_Completed = new List<(Entity, Objective)>(32);
        /// <summary>
        /// Follow-for-duration objectives whose timer and followed position are refreshed after the
        /// loops, as copies taken in Each.
        /// </summary>
        private List<(Entity, Objective)> m_Update = new List<(Entity, Objective)>(32);
        /// <summary>
        /// Entities that fell far enough behind whoever they follow; the same entity may appear
        /// more than once, which is harmless because the haste pass only raises values.
        /// </summary>
        private List<Entity> m_NeedHaste = new List<Entity>(32);

        /// <summary>
        /// Returns without doing anything when the frame delta is zero or the navigation generator
        /// instance is null; the queues are emptied on every frame that runs.
        /// </summary>
        protected override void OnUpdate()
        {
            var delta = Time.DeltaTime;
            if (delta == 0f || NavigationDataGenerator.instance == null) return;

            // The four queries partition the living enemies, so each is visited at most once per
            // frame. hasTarget drives the aggro break, and lockJoystick turns off steering while
            // TravelData or EntryData is present.
            Entities.WithNone<TravelData, EntryData, Dead, TargetData>().ForEach((Entity entity, Enemy enemy, ref Objective objective, ref Position position, ref JoystickData joystick, ref Morale morale, ref Location location) =>
            {
                Each(delta, entity, enemy, ref objective, ref position, ref joystick, ref morale, ref location, false, false);
            });

            Entities.WithNone<TravelData, EntryData, Dead>().WithAll<TargetData>().ForEach((Entity entity, Enemy enemy, ref Objective objective, ref Position position, ref JoystickData joystick, ref Morale morale, ref Location location) =>
            {
                Each(delta, entity, enemy, ref objective, ref position, ref joystick, ref morale, ref location, true, false);
            });

            Entities.WithNone<Dead, TargetData>().WithAny<TravelData, EntryData>().ForEach((Entity entity, Enemy enemy, ref Objective objective, ref Position position, ref JoystickData joystick, ref Morale morale, ref Location location) =>
            {
                Each(delta, entity, enemy, ref objective, ref position, ref joystick, ref morale, ref location, false, true);
            });

            Entities.WithNone<Dead>().WithAll<TargetData>().WithAny<TravelData, EntryData>().ForEach((Entity entity, Enemy enemy, ref Objective objective, ref Position position, ref JoystickData joystick, ref Morale morale, ref Location location) =>
            {
                Each(delta, entity, enemy, ref objective, ref position, ref joystick, ref morale, ref location, true, true);
            });
            
            // This drain must run before the completion pass: UpdateFollowObjective writes the
            // Objective back with UpdateComponent, which would add it again after the completion
            // pass had removed it.
            while (m_Update.Count > 0)
            {
                var entity = m_Update[0].Item1;
                var objective = m_Update[0].Item2;

                if (objective.Type.HasFlag(OBJECTIVETYPE.FOLLOW_FOR_DURATION) && UpdateFollowObjective(entity, ref objective, delta))
                {
                    // Running out of follow time counts as a normal finish, so the completion pass
                    // must not treat it as a break.
                    objective.Type &= ~BreakFlags;
                    m_Completed.Add((entity, objective));
                }

                m_Update.RemoveAt(0);
            }

            // Only entities with PatrolLoadout are hasted. An existing Alerted duration is raised
            // to at least 1, so 0.4 becomes 1 and 3 stays 3; otherwise Alerted is added with 1.
            while (m_NeedHaste.Count > 0)
            {
                var entity = m_NeedHaste[0];

                if (EntityManager.HasComponent<PatrolLoadout>(entity))
                {
                    if (EntityManager.HasComponent<Alerted>(entity))
                        EntityManager.SetComponentData(entity, new Alerted() { Duration = math.max(1f, EntityManager.GetComponentData<Alerted>(entity).Duration) });
                    else
                        EntityManager.AddComponentData(entity, new Alerted() { Duration = 1f });
                }

                m_NeedHaste.RemoveAt(0);
            }

            // Entries destroyed since they were queued are dropped. For the rest, Objective is
            // removed before the flag-driven effects are applied in a fixed order, and later
            // effects override earlier ones.
            while (m_Completed.Count > 0)
            {
                var entity = m_Completed[0].Item1;
                var objective = m_Completed[0].Item2;
                if (!EntityManager.Exists(entity))
                {
                    m_Completed.RemoveAt(0);
                    continue;
                }

                RemoveComponent<Objective>(entity);

                // By now a BREAK_IF_* flag survives only if that break actually fired, so this
                // block runs only for broken objectives and cancels travel and entry.
                if (objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_AGGRO)
                || objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED)
                || objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_TERRIFIED))
                {
                    RemoveComponent<TravelData>(entity);
                    RemoveComponent<EntryData>(entity);
                }

                if (objective.Type.HasFlag(OBJECTIVETYPE.RAISE_ALARM))
                {
                    // Here the objective's Entity is read as the alarm bell to activate.
                    var alarm = EntityManager.GetComponentObject<Interactables.AlarmBell>(objective.Entity);
                    alarm?.Activate(false);
                }

                if (objective.Type.HasFlag(OBJECTIVETYPE.SPAWN_OVERHEAD))
                {
                    var followed = EntityManager.GetComponentObject<Enemy>(entity);
                    // The entity's own Enemy object spawns the overhead, using IntValue.
                    followed?.SpawnOverhead(objective.IntValue, true, null);
                }

                // FloatValue is shared: it becomes the Thinking, Terrified and Alerted durations
                // and the patrol value, whichever flags are set.
                if (objective.Type.HasFlag(OBJECTIVETYPE.THINK))
                {
                    UpdateComponent(entity, new Thinking() { Duration = objective.FloatValue });
                }

                // Skipped when the aggro break fired. Morale is reset to 40.
                if (objective.Type.HasFlag(OBJECTIVETYPE.BECOME_TERRIFIED) && !objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_AGGRO))
                {
                    UpdateComponent(entity, new Terrified() { Duration = objective.FloatValue });
                    UpdateComponent(entity, new Morale() { Value = 40f });
                }

                if (objective.Type.HasFlag(OBJECTIVETYPE.BECOME_ALERT))
                {
                    UpdateComponent(entity, new Alerted() { Duration = objective.FloatValue });
                    UpdateComponent(entity, new Alertness() { Value = 1f });
                }

                // With isEmpty set, GuardPlatform is added if missing and an existing one is left
                // as is.
                if (objective.Type.HasFlag(OBJECTIVETYPE.GUARD_PLATFORM))
                {
                    UpdateComponent(entity, new GuardPlatform(), true);
                    RemoveComponent<TravelData>(entity);
                    RemoveComponent<EntryData>(entity);
                }

                // Unlike HOLD_INPUTS, which Each applies every frame, these inputs are OR'd in
                // once, on completion.
                if (objective.Type.HasFlag(OBJECTIVETYPE.USE_INPUTS))
                {
                    var input = EntityManager.GetComponentData<InputData>(entity);
                    input.Value |= objective.Inputs;
                    EntityManager.SetComponentData(entity, input);
                }

                // Runs after BECOME_ALERT, so an objective with both flags ends with Alertness 0
                // and no Alerted.
                if (objective.Type.HasFlag(OBJECTIVETYPE.CLEAR_ALERT))
                {
                    UpdateComponent<Alertness>(entity, new Alertness() { Value = 0f });
                    RemoveComponent<Alerted>(entity);
                }

                // Runs after BECOME_TERRIFIED, so both flags leave no Terrified but keep the
                // Morale of 40.
                if (objective.Type.HasFlag(OBJECTIVETYPE.CLEAR_TERROR))
                {
                    RemoveComponent<Terrified>(entity);
                }

                if (objective.Type.HasFlag(OBJECTIVETYPE.PATROL_POSITION))
                {
                    UpdateComponent(entity, new PatrolData(objective.Position, objective.FloatValue, EntityManager.GetComponentData<Facing>(entity).Value));
                }

                if (objective.Type.HasFlag(OBJECTIVETYPE.BECOME_RESPONDER))
                {
                    UpdateComponent(entity, new AlarmResponder(), true);
                }

                // Skipped when the aggro break fired. Otherwise the entity gets NeedPlan and a
                // last known location built from the objective's position and location, with the
                // current facing as the x direction.
                if (objective.Type.HasFlag(OBJECTIVETYPE.SEARCH_AREA) && !objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_AGGRO))
                {
                    UpdateComponent(entity, new NeedPlan(), true);
                    UpdateComponent(entity, new LastKnownTargetLocationData()
                    {
                        Direction = new float2(EntityManager.GetComponentData<Facing>(entity).Value, 0f),
                        Location = objective.Location,
                        Position = objective.Position
                    });
                }

                // A completion through the break path keeps CANCEL_AUDIO_IF_BROKEN, so the audio
                // is skipped and its entry stays. With voice cooldowns, an existing VoiceCooldown
                // also blocks playback. The cooldown set afterwards is IntValue, or 5 when
                // IntValue is 0 or less.
                if (objective.Type.HasFlag(OBJECTIVETYPE.PLAY_AUDIO) && !objective.Type.HasFlag(OBJECTIVETYPE.CANCEL_AUDIO_IF_BROKEN))
                {
                    var voice = objective.Type.HasFlag(OBJECTIVETYPE.AUDIO_USES_VOICE_COOLDOWNS);
                    if (!voice || (voice && !EntityManager.HasComponent<VoiceCooldown>(entity)))
                        if (ObjectiveAudio.ContainsKey(entity))
                        {
                            EntityManager.GetComponentObject<Enemy>(entity).EVENT_PLAY_AUDIO(ObjectiveAudio[entity]);
                            if (voice)
                                UpdateComponent<VoiceCooldown>(entity, new VoiceCooldown() { Value = objective.IntValue <= 0 ? 5 : objective.IntValue });
                            ObjectiveAudio.Remove(entity);
                        }
                }

                m_Completed.RemoveAt(0);
            }
        }

        /// <summary>
        /// Handles one entity per frame. It may steer, count timers, queue haste or follow
        /// refreshes, and queue the objective for completion when it is done or broken. Returning
        /// early leaves the objective untouched until the next frame.
        /// </summary>
        private void Each(float delta, Entity entity, Enemy enemy, ref Objective objective, ref Position position, ref JoystickData joystick, ref Morale morale, ref Location location, bool hasTarget, bool lockJoystick)
        {
            int state = 0;
            // When MUST_BE_READY is set and the animator state is none of the four Ready IDs, the
            // whole frame is skipped for this entity, including timers and held inputs.
            if (objective.Type.HasFlag(OBJECTIVETYPE.MUST_BE_READY))
            {
                var stateID = enemy.CurrentAnimatorStateID();
                state = stateID;
                if (stateID != Character.State.Ready[0]
                && state != Character.State.Ready[1]
                && state != Character.State.Ready[2]
                && state != Character.State.Ready[3])
                {
                    return;
                }
            }

            // Held inputs are reapplied every frame before the Thinking check, so they stay held
            // while the entity waits to finish thinking.
            if (objective.Type.HasFlag(OBJECTIVETYPE.HOLD_INPUTS))
            {
                var inputs = EntityManager.GetComponentData<InputData>(entity);
                EntityManager.SetComponentData(entity, new InputData() { Value = inputs.Value | objective.Inputs });
            }

            if (objective.Type.HasFlag(OBJECTIVETYPE.WAIT_FOR_THINK))
            {
                if (EntityManager.HasComponent<Thinking>(entity)) return;
            }

            // Every completion trigger is absent, so the objective is finished at once.
            if ((CompletionTriggers & objective.Type) == 0)
            {
                m_Completed.Add((entity, objective));
                return;
            }

            var strict = (objective.Type & OBJECTIVETYPE.STRICT) != 0;

            // The vertical gap is halved. For an objective at (4, 6) and an entity at (0, 0), a =
            // (4, 3) and b = (0, 0), giving distance 5 and direction +1.
            float2 a = new float2(objective.Position.x, objective.Position.y / 2f);
            float2 b = new float2(position.Value.x, position.Value.y / 2f);
            float distance = math.distance(a, b);
            float direction = math.sign(a.x - b.x);

            // Tile-based checks are used only when both the entity and the objective have a
            // location.
            bool canUseLocation = !location.IsNull() && !objective.Location.IsNull();
            bool breakIfAggro = false;
            bool breakIfMoraleRestored = false;
            bool breakIfTerrified = false;

            // While travel or entry locks the joystick, no steering is written, but timers,
            // completion and breaks are still checked below.
            if (!lockJoystick)
            {
                bool canUseStep = false;
                // canUseStep is assigned inside the condition. It is true only for non-strict
                // FOLLOW_FOR_DURATION objectives, and short-circuiting leaves it false whenever
                // WATCH_LOCATION is set, so watching never queues haste.
                if (objective.Type.HasFlag(OBJECTIVETYPE.WATCH_LOCATION) || (!strict && (canUseStep = objective.Type.HasFlag(OBJECTIVETYPE.FOLLOW_FOR_DURATION))))
                {
                    if (!canUseLocation || (objective.Location.platformId == location.platformId))
                    {
                        // This is the horizontal gap left over after the wanted standoff Distance;
                        // it is negative when the entity is already inside it.
                        var distanceX = math.abs(a.x - b.x) - objective.Distance;
                        var facing = EntityManager.GetComponentData<Facing>(entity);

                        // While facing away, the entity gets a half push toward the target to
                        // turn. When direction is 0, the cast gives 0 and the push is 0.
                        if ((int)direction != facing.Value)
                        {
                            joystick.Value.x = direction * 0.5f;
                        }
                        else
                        {
                            // The excess gap is squared, then small values are zeroed. An excess
                            // of 1.3 gives 1.69, clamped to 1; an excess of 0.3 gives 0.09, below
                            // 0.15, so the stick rests. Haste is applied after the clamp and can
                            // reach 1.334.
                            var joystickX = math.max(0f, distanceX);
                            joystickX *= joystickX;
                            if (joystickX < 0.15f) joystickX = 0f;
                            joystick.Value.x = math.clamp(direction * joystickX, -1f, 1f);
                            if (objective.Type.HasFlag(OBJECTIVETYPE.WITH_HASTE)) joystick.Value.x *= 1.334f;
                        }

                        if (canUseStep)
                        {
                            // Haste is needed when the gap is 10 or more. From 3 up to 10, it is
                            // needed only if the followed entity still exists and is moving fast.
                            if (distanceX >= 10f)
                            {
                                m_NeedHaste.Add(entity);
                            }
                            else if (distanceX >= 3f && EntityManager.Exists(objective.Entity))
                            {
                                // The followed entity's History is averaged over a window that
                                // grows with this entity's ReactionTime; a ReactionTime of 0.5
                                // gives 0.4.
                                var history = EntityManager.GetBuffer<History>(objective.Entity);
                                var personality = EntityManager.GetComponentData<Personality>(entity);
                                var average = History.GetAverage(ref history, math.lerp(0.2f, 0.6f, personality.ReactionTime));

                                if (math.abs(average.Velocity.x) >= 8f)
                                {
                                    m_NeedHaste.Add(entity);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // On the same platform with a tile found, steering aims at the tile's x. The
                    // clamped difference keeps its sign when squared, so 0.5 gives 0.25 and 3
                    // gives 1.
                    if (canUseLocation && !strict && objective.Location.platformId == location.platformId && this.NavGetTile(objective.Location, out var tile))
                    {
                        float direction2 = math.clamp(tile.Position.x - position.Value.x, -1f, 1f);
                        joystick.Value.x = direction2 * math.abs(direction2);
                        if (objective.Type.HasFlag(OBJECTIVETYPE.WITH_HASTE)) joystick.Value.x *= 1.334f;
                    }
                    else
                    {
                        // As a fallback, steering aims straight at the position and stops 0.25
                        // short when strict or 1 short otherwise. A strict distance of 0.6 gives
                        // 0.35² = 0.1225, which is zeroed.
                        var joystickX = math.max(0f, distance - (strict ? 0.25f : 1f));
                        joystickX *= joystickX;
                        if (joystickX < 0.15f) joystickX = 0f;
                        joystick.Value.x = math.clamp(direction * joystickX, -1f, 1f);
                        if (objective.Type.HasFlag(OBJECTIVETYPE.WITH_HASTE)) joystick.Value.x *= 1.334f;
                    }
                }
            }

            if (objective.Type.HasFlag(OBJECTIVETYPE.RUN))
            {
                enemy.Shuffle = false;
                enemy.Mirror = false;
            }

            if (objective.Type.HasFlag(OBJECTIVETYPE.WATCH_LOCATION))
            {
                // Watch time counts down every frame, even when not in range. Running out is a
                // normal finish, queued once.
                if ((objective.Duration -= delta) <= 0f)
                {
                    objective.Type &= ~BreakFlags;
                    m_Completed.Add((entity, objective));
                    return;
                }
            }

            // Strict objectives go no further. They are not queued for follow refresh and are not
            // tested for completion or breaks below, so in Each only the watch timer above can
            // finish them.
            if (strict) return;

            if (objective.Type.HasFlag(OBJECTIVETYPE.FOLLOW_FOR_DURATION))
            {
                // The queued copy keeps the Duration it has at this point; UpdateFollowObjective
                // later counts it down and writes that copy back as the component.
                m_Update.Add((entity, objective));
            }

            var useTimedWaitFor = objective.Type.HasFlag(OBJECTIVETYPE.WAIT_FOR_DURATION);
            var useMovementFor = objective.Type.HasFlag(OBJECTIVETYPE.GOTO);
            // Without locations, this uses the halved-y distance. With them, it needs the same
            // platform and a tile index gap under the rounded Distance: for Distance 2.4, tiles 5
            // and 6 count as arrived, but 5 and 7 do not.
            var isIDoSoDone = !canUseLocation ? distance < objective.Distance : objective.Location.platformId == location.platformId && math.abs(objective.Location.tileId - location.tileId) < math.round(objective.Distance);

            // GOTO alone finishes on arrival. WAIT_FOR_DURATION alone counts down every frame.
            // With both, the timer runs only while arrived, through short-circuiting. With
            // neither, nothing completes here.
            var isComplete = (!(!useMovementFor || useTimedWaitFor) && isIDoSoDone)
            || (!useMovementFor && useTimedWaitFor && ((objective.Duration -= delta) <= 0f))
            || (useMovementFor && useTimedWaitFor && isIDoSoDone && ((objective.Duration -= delta) <= 0f));

            if (!isComplete)
            {
                // The break flags are assigned inside the condition. Only the break that fired
                // first is set.
                var isBroken = (breakIfTerrified = objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_TERRIFIED) && EntityManager.HasComponent<Terrified>(entity))
                || (breakIfAggro = objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_AGGRO) && hasTarget)
                || (breakIfMoraleRestored = objective.Type.HasFlag(OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED) && morale.Value >= objective.IntValue);

                // Neither finished nor broken: the objective stays as is until the next frame.
                if (!isBroken) return;
            }

            // Break flags that did not fire are cleared. When none fired, this was a normal
            // finish, so CANCEL_AUDIO_IF_BROKEN is cleared too and the completion pass will play
            // the audio.
            if (!breakIfAggro) objective.Type &= ~OBJECTIVETYPE.BREAK_IF_AGGRO;
            if (!breakIfTerrified) objective.Type &= ~OBJECTIVETYPE.BREAK_IF_TERRIFIED;
            if (!breakIfMoraleRestored) objective.Type &= ~OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED;
            if (!breakIfAggro && !breakIfMoraleRestored && !breakIfTerrified) objective.Type &= ~OBJECTIVETYPE.CANCEL_AUDIO_IF_BROKEN;
            m_Completed.Add((entity, objective));
        }

        /// <summary>
        /// Linear search comparing each element with Equals after GetValue boxes it; a null element
        /// would throw.
        /// </summary>
        private bool Any<T>(Array haystack, T needle)
        {
            for (int i = 0; i < haystack.Length; i++)
                if (haystack.GetValue(i).Equals(needle)) return true;
            return false;
        }

        /// <summary>
        /// Returns true only when the follow time runs out, and the caller then queues the
        /// completion. If the followed entity is gone or Invisible, Objective is removed with no
        /// completion effects. Otherwise the target location and xy position are copied from the
        /// followed entity and the objective is written back.
        /// </summary>
        private bool UpdateFollowObjective(Entity entity, ref Objective objective, float delta)
        {
            if (!EntityManager.Exists(objective.Entity) || EntityManager.HasComponent<Invisible>(objective.Entity))
            {
                RemoveComponent<Objective>(entity);
                return false;
            }

            if ((objective.Duration -= delta) <= 0f) return true;

            objective.Location = EntityManager.GetComponentData<Location>(objective.Entity);
            objective.Position = EntityManager.GetComponentData<Position>(objective.Entity).Value.xy;

            UpdateComponent(entity, objective);
            return false;
        }

        /// <summary>
        /// Adds the component if it is missing; otherwise overwrites it unless isEmpty is set,
        /// which keeps an existing value untouched.
        /// </summary>
        private void UpdateComponent<T>(Entity entity, T data, bool isEmpty = false) where T : struct, IComponentData
        {
            if (EntityManager.HasComponent<T>(entity))
            {
                if (!isEmpty) EntityManager.SetComponentData(entity, data);
            }
            else
            {
                EntityManager.AddComponentData(entity, data);
            }
        }

        private void RemoveComponent<T>(Entity entity) where T : struct, IComponentData
        {
            // Checking first means removing a component that is not present does nothing.
            if (EntityManager.HasComponent<T>(entity)) EntityManager.RemoveComponent<T>(entity);
        }
    }
}
