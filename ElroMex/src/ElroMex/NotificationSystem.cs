/*
 * Turns sound notifications and alarm bell alerts into reactions by enemy entities, then decays
 * the alert and terror states those reactions leave behind. Each update skips a zero-length frame
 * and counts down a shared speech cooldown. It then handles each SoundNotification: engaged allies
 * may be redirected by a come-here call, while unengaged enemies in range gain alertness, remember
 * the reported location, may take a new objective and may speak. Alarm bells then alert enemies,
 * extend existing alerts and dispatch idle responders. Adding and removing components and
 * destroying entities go through PostUpdateCommands and take effect only after the update, while
 * ref component edits apply at once.
 */
using System.Collections.Generic;
using Unity.Entities;
using ElroMex.Components;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace ElroMex
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    [UpdateAfter(typeof(EntityUpdater))]
    public class NotificationSystem : ComponentSystem
    {

        /// <summary>
        /// Seconds left before any enemy may speak again; one value shared by every listener, so
        /// speech is limited system-wide rather than per enemy.
        /// </summary>
        float m_LastSpeechPlayedInSeconds = 0f;
        // Guards an alarm bell has already raised, and responders it has already sent, this update.
        readonly HashSet<Entity> m_AlertedByBell = new HashSet<Entity>();
        readonly HashSet<Entity> m_DispatchedResponders = new HashSet<Entity>();
        protected override void OnUpdate()
        {
            var delta = Time.DeltaTime;
            if (delta == 0)
                return;

            m_LastSpeechPlayedInSeconds = math.max(m_LastSpeechPlayedInSeconds - delta, 0);

            // Notifications that carry CooldownData are left untouched this update; each other
            // notification is handled once here and then queued for destruction.
            Entities.WithNone<CooldownData>().ForEach((Entity soundEntity, ref SoundNotification notification) =>
            {
                // data is a local copy of the notification, and every later read of flags, range,
                // team and location comes from it.
                var data = notification;
                bool request = data.Flags.HasFlag(SoundNotification.FLAGS.COME_HERE);
                if (request)
                {
                    // First pass: living allies that already have a target (TargetData) and might
                    // be redirected by a come-here call.
                    Entities.WithAllReadOnly<Enemy, TargetData>().WithNone<Dead>().ForEach((Entity entity, ref Team team, ref Position position) =>
                    {
                        if (entity == data.Owner)
                            return;

                        var requestDistance = float.MaxValue;
                        if (data.Team == team.Value)
                        {
                            // Distances use only the xy plane of each position.
                            requestDistance = distance(data.LastKnownLocation.Position, position.Value.xy);

                            if (requestDistance < data.Range)
                            {
                                // Distance from this enemy to the entity its TargetData points at,
                                // compared against the distance to the sound below.
                                var playerTargetDistance = distance(position.Value.xy, EntityManager.GetComponentData<Position>(EntityManager.GetComponentData<TargetData>(entity).Value).Value.xy);

                                // Inside this branch COME_HERE is set, so the enemy is redirected
                                // only when it has no Objective or when the sound is nearer than
                                // its current target.
                                if (EntityManager.HasComponent<Objective>(entity) == false || requestDistance < playerTargetDistance ||
                                    data.Flags.HasFlag(SoundNotification.FLAGS.COME_HERE) == false && ((EntityManager.GetComponentData<Objective>(entity).Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE) == false || EntityManager.GetComponentData<Objective>(entity).Issuer == OBJECTIVEISSUER.SEARCHING)))
                                {
                                    // Aims at the reported position offset by its direction
                                    // vector.
                                    Objective objective = Objective.GoTo(data.LastKnownLocation.Position + data.LastKnownLocation.Direction, Location.Null, 2, (1.0f / 4));

                                    // Objective is replaced when present and added otherwise; both
                                    // are deferred to the command buffer.
                                    if (EntityManager.HasComponent<Objective>(entity))
                                    {
                                        PostUpdateCommands.SetComponent(entity, objective);
                                    }
                                    else
                                    {
                                        PostUpdateCommands.AddComponent(entity, objective);
                                    }
                                    data.Flags &= ~SoundNotification.FLAGS.CANCELED;
                                }
                            }
                        }
                    });
                }

                // Second pass: living enemies with no target, which react by growing more alert
                // rather than only moving.
                Entities.WithAllReadOnly<Enemy>().WithNone<TargetData, Dead>().ForEach((Entity entity, ref Team team, ref Location location, ref Position position, ref Alertness alertness, ref Personality personality) =>
                {
                    if (entity == data.Owner)
                        return;

                    var requestDistance = float.MaxValue;
                    // Listeners on the notifier's team always qualify; a SUSPICIOUS sound reaches
                    // listeners of any team.
                    if (data.Team == team.Value || data.Flags.HasFlag(SoundNotification.FLAGS.SUSPICIOUS))
                    {
                        requestDistance = distance(data.LastKnownLocation.Position, position.Value.xy);
                        if (requestDistance < data.Range)
                        {
                            string eventToPlay = null;
                            if (EntityManager.HasComponent<LastKnownTargetLocationData>(entity))
                            {
                                // The listener stores the reported location as its last known
                                // target location.
                                PostUpdateCommands.SetComponent(entity, data.LastKnownLocation);
                            }
                            else
                            {
                                PostUpdateCommands.AddComponent(entity, data.LastKnownLocation);
                            }

                            var playSpeech = false;
                            // Only a come-here call from the listener's own team forces movement;
                            // other sounds move the listener only when speech is triggered.
                            var changeDestination = data.Flags.HasFlag(SoundNotification.FLAGS.COME_HERE) && data.Team == team.Value;
                            if (EntityManager.HasComponent<Alerted>(entity))
                            {
                                // An already alerted listener gains a flat 1 from an ALERT sound,
                                // otherwise double the distance-scaled gain; for example at half
                                // range with Paranoia 0.5, lerp(0.5, 0.05, 0.25) = 0.3875, times
                                // 1, doubled to 0.775.
                                alertness.Value += data.Flags.HasFlag(SoundNotification.FLAGS.ALERT) == false ? 2 * (lerp(0.5f, 0.05f, pow(requestDistance / data.Range, 2)) * (EntityManager.GetComponentData<Personality>(entity).Paranoia * 2)) : 1;
                                alertness.Cooldown = 1.0f;

                                // Each further sound extends the existing alert by 10 from its
                                // current duration.
                                PostUpdateCommands.SetComponent(entity, new Alerted()
                                { Duration = EntityManager.GetComponentData<Alerted>(entity).Duration + 10 });
                                // The speech threshold falls as paranoia rises: Paranoia 0 needs
                                // alertness above 0.65, 1 needs above 0.15, 0.5 needs above 0.4.
                                playSpeech = alertness.Value > lerp(0.65f, 0.15f, personality.Paranoia);
                                if (playSpeech)
                                    eventToPlay = "event:/NPC/Speech/Threat_Investigate";
                            }
                            else
                            {
                                if (data.Flags.HasFlag(SoundNotification.FLAGS.ALERT))
                                {
                                    // Only lifts low alertness, so 0.3 becomes 0.55 while 0.6 is
                                    // left as it is.
                                    if (alertness.Value < 0.5f) alertness.Value += 0.25f;
                                    alertness.Cooldown = 1.0f;

                                    PostUpdateCommands.AddComponent(entity, new Alerted()
                                    { Duration = 10 });

                                    eventToPlay = "event:/NPC/Speech/Threat_Investigate";
                                }
                                else
                                {
                                    // Gain shrinks with the square of distance over range, from
                                    // 0.5 at the source to 0.05 at the edge, scaled by twice
                                    // Paranoia.
                                    alertness.Value += lerp(0.5f, 0.05f, pow(requestDistance / data.Range, 2)) * (EntityManager.GetComponentData<Personality>(entity).Paranoia * 2);
                                    alertness.Cooldown = 1.0f;
                                    eventToPlay = "event:/NPC/Speech/NPC_ThreatSound";
                                }

                                playSpeech = alertness.Value > lerp(0.65f, 0.15f, personality.Paranoia);
                            }


                            // The objective is changed only when the listener will speak or was
                            // called over.
                            if (playSpeech || changeDestination)
                            {
                                Objective v;
                                // A current objective is kept when it is PROGRESSIVE, unless it
                                // was issued by SEARCHING.
                                if (EntityManager.HasComponent<Objective>(entity) == false || (EntityManager.GetComponentData<Objective>(entity).Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE) == false || (v = EntityManager.GetComponentData<Objective>(entity)).Issuer == OBJECTIVEISSUER.SEARCHING))
                                {
                                    var target = data.Target.Value;
                                    var lineOfSight = EntityManager.GetComponentData<SimpleLineOfSightData>(entity);
                                    // Stays -1 when the target no longer exists or is Invisible,
                                    // so the visibility test below then fails.
                                    var ownerDistanceToTarget = -1f;
                                    if (EntityManager.Exists(target) && EntityManager.HasComponent<Invisible>(target) == false)
                                    {
                                        ownerDistanceToTarget = SimpleLoSSystem.TargetInSight(lineOfSight, location, position.Value.xy, EntityManager.GetComponentData<Location>(target), EntityManager.GetComponentData<Position>(target).Value.xy, EntityManager.GetComponentData<Facing>(entity), EntityManager.GetComponentData<Visibility>(target).Value);
                                    }

                                    Objective objective;
                                    // If the listener can see the target within its sight distance
                                    // it watches the reported position; otherwise it walks there
                                    // for a come-here call or watches the character.
                                    if (changeDestination == false && ownerDistanceToTarget >= 0 && ownerDistanceToTarget <= lineOfSight.distance)
                                    {
                                        objective = Objective.WatchPosition(lineOfSight.distance, personality, data.LastKnownLocation.Location, data.LastKnownLocation.Position);
                                    }
                                    else
                                    {
                                        objective = changeDestination ? Objective.GoTo(data.LastKnownLocation.Position + data.LastKnownLocation.Direction, Location.Null, 2, 1) : Objective.WatchCharacter(lineOfSight.distance, personality, data.LastKnownLocation.Location, data.LastKnownLocation.Position, target);
                                    }

                                    if (EntityManager.HasComponent<Objective>(entity))
                                    {
                                        PostUpdateCommands.SetComponent(entity, objective);
                                    }
                                    else
                                    {
                                        PostUpdateCommands.AddComponent(entity, objective);
                                    }

                                    if (changeDestination)
                                        data.Flags &= ~SoundNotification.FLAGS.CANCELED;
                                }
                            }

                            // Enemy is read as a managed component object, which is how the speech
                            // event is raised.
                            var enemy = EntityManager.GetComponentObject<Enemy>(entity);
                            // Speech needs the shared cooldown at zero, a trigger and a non-blank
                            // event name; one line then blocks all listeners for 2 seconds.
                            if (m_LastSpeechPlayedInSeconds == 0 && (playSpeech && string.IsNullOrWhiteSpace(eventToPlay) == false))
                            {
                                enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() { attached = true, eventName = eventToPlay, audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH});
                                m_LastSpeechPlayedInSeconds = 2;
                            }
                        }
                    }
                });

                // The notification is destroyed after both passes, so each one is acted on once.
                PostUpdateCommands.DestroyEntity(soundEntity);
            });

            // Cleared per update so the guards cover every bell handled in this update.
            m_AlertedByBell.Clear();
            m_DispatchedResponders.Clear();
            // Each alarm bell handled here is destroyed at the end of its pass; bells with
            // CooldownData wait.
            Entities.WithNone<CooldownData>().WithAllReadOnly<AlarmBellAlert>().ForEach((Entity alarmEntity, ref Position alarmPosition, ref Location alarmLocation) =>
            {
                var aPos = alarmPosition.Value.xy;
                var aLoc = alarmLocation;
                // Alerted is only queued here, so a second bell in the same update would still
                // match this enemy; the set makes the first bell the only one to alert it.
                Entities.WithAllReadOnly<Enemy>().WithNone<Alerted>().ForEach((Entity entity, ref Position position, ref Alertness alertness, ref Location location) =>
                {
                    if (m_AlertedByBell.Add(entity) == false)
                        return;
                    // An enemy with no last known target location gets its own position, so a
                    // search starts where it stands.
                    if (EntityManager.HasComponent<LastKnownTargetLocationData>(entity) == false)
                    {
                        PostUpdateCommands.AddComponent(entity,new LastKnownTargetLocationData() { Location = location, Position = position.Value.xy } );
                    }
                    alertness.Value = math.max(alertness.Value, 0.5f);
                    alertness.Cooldown = 1.0f;
                    PostUpdateCommands.AddComponent(entity, new Alerted() { Duration = 60 });
                });

                // Only enemies that were alerted before this update match, since the additions
                // above are still queued; each bell adds 60, so two bells add 120.
                Entities.WithAllReadOnly<Enemy>().ForEach((Entity entity, ref Alerted alerted) =>
                {
                    alerted.Duration += 60;
                });

                // Responders are dispatched only when the bell has a non-negative tile and
                // platform id.
                if (alarmLocation.tileId >= 0 && alarmLocation.platformId >= 0)
                {

                    // Idle responders only; the objective is queued on the command buffer.
                    Entities.WithAllReadOnly<AlarmResponder>().WithNone<Dead, TargetData, Objective>().ForEach((Entity entity) =>
                    {
                        // A responder takes the objective from the first bell that reaches it in
                        // this update.
                        if (m_DispatchedResponders.Add(entity) == false)
                            return;
                        PostUpdateCommands.AddComponent(entity, new Objective()
                        {
                            Distance = 5,
                            Position = aPos,
                            Location = aLoc,
                            Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.PATROL_POSITION | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.SEARCH_AREA | OBJECTIVETYPE.BECOME_RESPONDER
                        });
                    });
                }

                PostUpdateCommands.DestroyEntity(alarmEntity);
            });

            // Alerted timers count down only for enemies without a target.
            Entities.WithNone<TargetData>().ForEach((Entity entity, ref Alertness alertness, ref Alerted data) =>
            {
                var duration = data.Duration;
                // Decay slows as alertness rises: at alertness 0.75 a 0.1 s frame removes 0.025,
                // and at 1 or above the timer stops.
                duration -= delta * math.clamp(1 - alertness.Value, 0, 1);

                if (duration <= 0)
                {
                    // When the alert expires, alertness resets to zero along with removing
                    // Alerted.
                    alertness.Value = 0;
                    PostUpdateCommands.RemoveComponent<Alerted>(entity);
                }
                else
                {
                    data.Duration = duration;
                }
            });

            Entities.ForEach((Entity entity, ref Terrified data, ref Morale morale) =>
            {
                // At morale 15 or below the terror timer is frozen and never expires.
                if (morale.Value <= 15)
                    return;

                float duration = 0;
                // Terror ends once its timer runs out or morale reaches 99; for example Duration
                // 0.05 with a 0.1 s frame gives -0.05, so Terrified is removed.
                if ((duration = data.Duration - delta) > 0 && morale.Value < 99)
                {
                    data.Duration = duration;
                }
                else
                {
                    PostUpdateCommands.RemoveComponent<Terrified>(entity);
                }
            });
        }
    }
}
