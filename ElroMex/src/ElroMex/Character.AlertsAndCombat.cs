/*
 * Handles a character's audio playback, noise and suspicion alerts, morale events, overhead
 * indicators and incoming hitbox contacts. Animation events call the audio methods, which start
 * FMOD instances through ExecFMODAudioEvent, keep one tracked instance per audio category in
 * m_AudioEvents ranked by priority, and then turn a sound's alert settings into SoundNotification
 * entities. Alert, suspicion and morale signals are all emitted as new ECS entities, either at
 * once through the character's EntityManager or deferred through an EntityCommandBuffer.
 * HitboxContact resolves a contact into a hit or a guard, scales the numbers for stealth and
 * critical conditions, and then calls back into both characters and the audio and effect helpers.
 */
using System.Collections;
using System.Collections.Generic;
using BeardedManStudios.Forge.Networking.Generated;
using ElroMex.Combat;
using ElroMex.Interactables;
using Unity.Entities;
using UnityEngine;
using FMODUnity;
using com.spacepuppy;
using com.spacepuppy.Scenario;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

namespace ElroMex
{
    public partial class Character : MonoBehaviour, UpdaterInterface, IInteractable
    {
        /// <summary>
        /// Holds a health- and aggression-scaled playback speed for as long as the animator's layer
        /// 0 stays in the state it was in when the coroutine started.
        /// </summary>
        private IEnumerator RecoverSpeedEnumerator()
        {
            int hash = m_Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            Components.Personality personality = this.GetEntityData<Components.Personality>();
            // math.lerp does not clamp, so t can pass 1: a health ratio of 0.5 with Aggression 0
            // gives t 0.5 and speed 1.0, while full health with Aggression 1 gives t 2 and speed
            // 1.75.
            float speed = math.lerp(0.75f, 1.25f, (Health / MaxHealth) * (personality.Aggression + 1));
            while (m_Animator.GetCurrentAnimatorStateInfo(0).shortNameHash == hash)
            {
                // Set again every frame, so any other change to PlaybackSpeed during the same
                // state is overwritten on the next frame.
                PlaybackSpeed = speed;
                yield return null;
            }
            // Speed is reset to 1 only if nothing else changed it after the state ended, so a
            // speed set by another caller in that final frame is kept.
            if (math.abs(PlaybackSpeed - speed) <= math.EPSILON)
            {
                PlaybackSpeed = 1;
            }
        }

        #region Events
        public void EVENT_ENABLE_COLLISIONS()
        {
            // Restores the layer this character started on, undoing EVENT_DISABLE_COLLISIONS.
            gameObject.layer = m_DefaultLayer;
        }
        public void EVENT_DISABLE_COLLISIONS()
        {
            gameObject.layer = LayerMask.NameToLayer("NoCollide");
        }
        public void EVENT_DISABLE_PHYSICAL_COLLISIONS()
        {
        }
        /// <summary>
        /// StopShaking runs first so a new shake replaces any shake already running instead of
        /// stacking on it; players also get a short controller rumble.
        /// </summary>
        public void EVENT_SHAKE_CAMERA(int value)
        {
            try
            {
                Com.LuisPedroFonseca.ProCamera2D.ProCamera2DShake.Instance.StopShaking();
                Com.LuisPedroFonseca.ProCamera2D.ProCamera2DShake.Instance.Shake(value);
                if (this is PlayerController player)
                {
                    player.InputDevice.Rumble(0.25f, 0, 0, 0.1f);
                }
            }
            catch (UnityException e)
            {
                Debug.LogWarning(e.Message);
            }
            
        }
        
        /// <summary>
        /// Same shake as EVENT_SHAKE_CAMERA but with no controller rumble for players.
        /// </summary>
        public void EVENT_SHAKE_CAMERA_ONLY(int value)
        {
            try
            {
                Com.LuisPedroFonseca.ProCamera2D.ProCamera2DShake.Instance.StopShaking();
                Com.LuisPedroFonseca.ProCamera2D.ProCamera2DShake.Instance.Shake(value);
            }
            catch (UnityException e)
            {
                Debug.LogWarning(e.Message);
            }
        }

        public void _EVENT_SET_ONHIT_AUDIO(AnimationEvent eventParams)
        {
            // The as cast yields null when the event's object reference is not an FMODAudioEvent,
            // which clears OnHitAudioEvent.
            OnHitAudioEvent = eventParams.objectReferenceParameter as FMODAudioEvent;
        }
        public void EVENT_PLAY_AUDIO(AnimationEvent eventParams)
        {
            EVENT_PLAY_AUDIO(eventParams.objectReferenceParameter as FMODAudioEvent);
        }

        /// <summary>
        /// A null asset returns a default EventInstance handle, which reports isValid as false, so
        /// callers can test the result the same way as for a sound that did not play.
        /// </summary>
        public FMOD.Studio.EventInstance EVENT_PLAY_AUDIO(FMODAudioEvent audioData)
        {
            if (audioData == null)
            {
                return new FMOD.Studio.EventInstance();
            }
            return EVENT_PLAY_AUDIO(audioData.fmodParameters);
        }
        public void PlayAudioAfterDelay(FMODAudioEvent.Data data, float time)
        {
            StartCoroutine(_PlayAudioAfterDelay(data, time));
        }

        /// <summary>
        /// Counts the delay down with scaled Time.deltaTime, so time scale affects it; a delay of 0
        /// or less plays on the coroutine's first step, and at about 60 frames per second a 0.1
        /// delay waits about six frames.
        /// </summary>
        IEnumerator _PlayAudioAfterDelay(FMODAudioEvent.Data data, float time)
        {
            while ((time -= Time.deltaTime) > 0)
            {
                yield return null;
            }

            EVENT_PLAY_AUDIO(data);
        }
        
        public void EVENT_CUSTOM_ABILITY_HOOKED(object arg1)
        {
            // The argument is cast straight to AbilityData, so an object of any other type throws
            // an InvalidCastException here.
            Hooks.OnCustomAbilityCast.Invoke((AbilityData)arg1);
        }

        /// <summary>
        /// Passes a default command buffer, whose IsCreated is false, so any alert sound is created
        /// at once through the EntityManager path.
        /// </summary>
        public FMOD.Studio.EventInstance EVENT_PLAY_AUDIO(FMODAudioEvent.Data data)
        {
            return EVENT_PLAY_AUDIO(data, default);
        }
        
        /// <summary>
        /// Plays the sound and then casts its alert; a Silent character does neither, and a blank
        /// event name skips only the sound, so alerts still fire for it.
        /// </summary>
        public FMOD.Studio.EventInstance EVENT_PLAY_AUDIO(FMODAudioEvent.Data data, EntityCommandBuffer ecb)
        {
            var instance = new FMOD.Studio.EventInstance();
            if (this.HasEntityData<Components.Silent>())
            {
                return instance;
            }
            if (!string.IsNullOrWhiteSpace(data.eventName))
            {
                // Sounds with a category compete for one slot per category in m_AudioEvents, which
                // holds the priority and instance of the last sound that took it.
                if (data.audioCategory != FMODAudioEvent.Data.AudioCategory.NONE)
                {
                    if (m_AudioEvents.TryGetValue(data.audioCategory, out var value))
                    {
                        // The new sound takes the slot when its priority is at least the stored
                        // one, or the stored instance is invalid or not playing: with a playing
                        // stored priority of 3, priority 3 replaces it but priority 2 is refused.
                        if (value.Item1 <= data.audioPriority
                         || value.Item2.getPlaybackState(out var playback) != FMOD.RESULT.OK
                         || playback != FMOD.Studio.PLAYBACK_STATE.PLAYING || !value.Item2.isValid())
                        {
                            var ev = ExecFMODAudioEvent(RuntimeManager.PathToGUID(data.eventName), data.attached, data.audioCategory, data.audioPriority, data.dynamicParameters, data.staticParameters);
                            // The old instance is stopped and replaced only if the new one is
                            // valid, so a failed start leaves the current sound playing.
                            if (ev.isValid())
                            {
                                value.Item2.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                                m_AudioEvents[data.audioCategory] = (data.audioPriority, instance = ev);
                            }
                        }
                        else
                        {
                            // A refused sound returns here, before the alert code below, so a
                            // blocked lower-priority sound raises no alert either.
                            return instance;
                        }
                    }
                    else
                    {
                        // The first sound in a category takes the slot without any priority check.
                        m_AudioEvents[data.audioCategory] = (data.audioPriority, instance = ExecFMODAudioEvent(RuntimeManager.PathToGUID(data.eventName), data.attached, data.audioCategory, data.audioPriority, data.dynamicParameters, data.staticParameters));
                    }
                }
                else
                {
                    instance = ExecFMODAudioEvent(RuntimeManager.PathToGUID(data.eventName), data.attached, data.audioCategory, data.audioPriority, data.dynamicParameters, data.staticParameters);
                }
            }
            if (data.alertType == FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE)
            {
                if (ecb.IsCreated)
                {
                    CastAlertableAudio(ecb, data.staticAlertRange, data.isSuspicious, data.willAlert, data.estimatedDuration);
                }
                else
                {
                    CastAlertableAudio(data.staticAlertRange, data.isSuspicious, data.willAlert, data.estimatedDuration);
                }
            }
            else if (data.alertType == FMODAudioEvent.Data.AlertSourceType.DYNAMIC_RANGE)
            {
                // Dynamic range scales the static range by a live character parameter: a parameter
                // value of 0.5 with staticAlertRange 10 gives a range of 5.
                if (m_AudioParameters.TryGetValue(data.dynamicAlertRange, out var range))
                {
                    if (ecb.IsCreated)
                    {
                        CastAlertableAudio(ecb, range * data.staticAlertRange, data.isSuspicious, data.willAlert, data.estimatedDuration);
                    }
                    else
                    {
                        CastAlertableAudio(range * data.staticAlertRange, data.isSuspicious, data.willAlert, data.estimatedDuration);
                    }
                }
                else
                {
                    // A missing parameter only logs an error, so no alert is raised for that
                    // sound.
                    Debug.LogError($"FMOD AUDIO EVENT ERROR: PARAMETER \"{data.dynamicAlertRange}\" DOES NOT EXIST IN CHARACTER \"{Transform.name}\"");
                }
            }
            return instance;
        }
        #endregion

        #region
        /// <summary>
        /// The team sent is the disguise team only when useDisguisedTeam is set and the character
        /// is disguised; otherwise it is the Team entity data.
        /// </summary>
        public void CreateSuspiciousActivity(Character target,
                                             Components.SuspiciousActivity.TEAMFILTER filter,
                                             bool useDisguisedTeam = false,
                                             float suspicionRaise = 0,
                                             float alertRaise = 0)
        {
            CreateSuspiciousActivity(
                target,
                filter,
                (useDisguisedTeam && IsDisguised) ? m_Identity.Team : this.GetEntityData<Team>().Value,
                suspicionRaise,
                alertRaise
            );
        }
        public void CreateSuspiciousActivity(Entity target,
                                             Components.SuspiciousActivity.TEAMFILTER filter,
                                             bool useDisguisedTeam = false,
                                             float suspicionRaise = 0,
                                             float alertRaise = 0)
        {
            CreateSuspiciousActivity(
                target,
                filter,
                (useDisguisedTeam && IsDisguised) ? m_Identity.Team : this.GetEntityData<Team>().Value,
                suspicionRaise,
                alertRaise);
        }
        /// <summary>
        /// Does nothing when the target character has no entity.
        /// </summary>
        public void CreateSuspiciousActivity(Character target, Components.SuspiciousActivity.TEAMFILTER filter, TEAM team, float suspicionRaise = 0, float alertRaise = 0)
        {
            if (target.GetEntity(out var entity, out var entityManager))
            {
                CreateSuspiciousActivity(entity, filter, team, suspicionRaise, alertRaise);
            }
        }
        /// <summary>
        /// Emits a SuspiciousActivity entity aimed at the target, carrying copies of this
        /// character's Visibility and Position; it is created only when both this character's
        /// entity and the target exist.
        /// </summary>
        public void CreateSuspiciousActivity(Entity target, Components.SuspiciousActivity.TEAMFILTER filter, TEAM team, float suspicionRaise = 0, float alertRaise = 0)
        {
            if (GetEntity(out var entity, out var entityManager) && entityManager.Exists(target))
            {
                var instance = entityManager.CreateEntity();
                entityManager.AddComponentData(instance, new Components.SuspiciousActivity
                {
                    Exclude = entity,
                    Amount = suspicionRaise,
                    Alert = alertRaise,
                    Team = team,
                    Filter = filter,
                    Target = target,
                });
                entityManager.AddComponentData(instance, entityManager.GetComponentData<Components.Visibility>(entity));
                entityManager.AddComponentData(instance, entityManager.GetComponentData<Unity.Entities.Position>(entity));
            }
        }

        /// <summary>
        /// Targetless form: the activity points at this character itself, or at Entity.Null while
        /// it is invisible so nothing is tied to it.
        /// </summary>
        public void CreateSuspiciousActivity(Components.SuspiciousActivity.TEAMFILTER filter, TEAM team, float suspicionRaise = 0, float alertRaise = 0)
        {
            if (GetEntity(out var entity, out var entityManager))
            {
                var instance = entityManager.CreateEntity();
                entityManager.AddComponentData(instance, new Components.SuspiciousActivity
                {
                    Exclude = entity,
                    Amount = suspicionRaise,
                    Alert = alertRaise,
                    Team = team,
                    Filter = filter,
                    Target = IsInvisible ? Entity.Null : entity,
                });
                entityManager.AddComponentData(instance, entityManager.GetComponentData<Components.Visibility>(entity));
                entityManager.AddComponentData(instance, entityManager.GetComponentData<Unity.Entities.Position>(entity));
            }
        }

        public void CreateSuspiciousActivity(Components.SuspiciousActivity.TEAMFILTER filter, bool useDisguisedTeam = false, float suspicionRaise = 0, float alertRaise = 0)
        {
            CreateSuspiciousActivity(
                filter,
                (useDisguisedTeam && IsDisguised) ? m_Identity.Team : this.GetEntityData<Team>().Value,
                suspicionRaise,
                alertRaise
            );
        }
        /// <summary>
        /// A range of 0 or less emits nothing; otherwise a MoraleEvent entity is created at once
        /// with this character as owner and its current 2D position.
        /// </summary>
        public void CastMoraleEvent(float delta, Components.MoraleEvent.CONDITION conditions, float range = 20f, bool useDisguisedTeam = false)
        {
            if (range <= 0f)
            {
                return;
            }
            if (GetEntity(out var entity, out var entityManager))
            {
                var instance = entityManager.CreateEntity();
                var team = (useDisguisedTeam && IsDisguised) ? m_Identity.Team : this.GetEntityData<Team>(entityManager, entity).Value;
                entityManager.AddComponentData(instance, new Components.MoraleEvent()
                {
                    Team = team,
                    Delta = delta,
                    Range = range,
                    Owner = entity,
                    Condition = conditions,
                    Position = (Vector2)Transform.position,
                });
                // The event entity gets a CooldownData of 0.033, the same value the deferred
                // version uses.
                entityManager.AddComponentData(instance, new CooldownData(0.033f));
            }
            else
            {
                Debug.LogWarning(Transform.name + " has no entity and cannot create morale events");
            }
        }
        
        /// <summary>
        /// Deferred version for use while entity changes must be queued; the instance is a buffer
        /// placeholder that becomes real on playback, and the team is always the Team entity data,
        /// never the disguise team.
        /// </summary>
        public void PostCastMoraleEvent(EntityCommandBuffer ecb, float delta, Components.MoraleEvent.CONDITION conditions, float range = 20f)
        {
            if (range <= 0f)
            {
                return;
            }
            
            // GetEntity is still needed, even though the buffer creates the event, to supply the
            // owner entity.
            if (GetEntity(out var entity, out EntityManager entityManager))
            {
                var instance = ecb.CreateEntity();
                var team = this.GetEntityData<Team>().Value;
                ecb.AddComponent(instance, new Components.MoraleEvent()
                {
                    Team = team,
                    Delta = delta,
                    Range = range,
                    Owner = entity,
                    Condition = conditions,
                    Position = (Vector2)Transform.position,
                });
                ecb.AddComponent(instance, new CooldownData(0.033f));
            }
            else
            {
                Debug.LogWarning(Transform.name + " has no entity and cannot create morale events");
            }
        }

        /// <summary>
        /// Creates a SoundNotification at once for a sound heard within the given range, with this
        /// character as both owner and target.
        /// </summary>
        private void CastAlertableAudio(float range, bool suspicious, bool willAlert, float duration)
        {
            if (range <= 0f)
            {
                return;
            }
            if (GetEntity(out var entity, out var entityManager))
            {
                var instance = entityManager.CreateEntity();
                // The team is taken from DisguiseData whenever that component exists, not from the
                // IsDisguised flag used by the suspicion and morale methods.
                var teamComponent = entityManager.HasComponent<Components.DisguiseData>(entity) ? entityManager.GetComponentData<Components.DisguiseData>(entity).Team : this.GetEntityData<Team>(entityManager, entity).Value;
                var locationComponent = this.GetEntityData<Components.Location>(entityManager, entity);
                entityManager.AddComponentData(instance, new Components.SoundNotification()
                {
                    Owner = entity,
                    Target = new Components.TargetData(entity),
                    LastKnownLocation = new Components.LastKnownTargetLocationData()
                    {
                        Direction = m_RigidBody.velocity.normalized,
                        Position = (Vector2)Transform.position,
                        Location = locationComponent,
                    },
                    Team = teamComponent,
                    Range = range,
                    Flags = (suspicious ? Components.SoundNotification.FLAGS.SUSPICIOUS : 0)
                          | (willAlert ? Components.SoundNotification.FLAGS.WILL_ALERT : 0),
                });
                // The cooldown is the sound's estimated length plus 0.3: an estimatedDuration of
                // 1.2 gives 1.5.
                entityManager.AddComponentData(instance, new CooldownData(0.3f + duration));
            }
            else
            {
                Debug.LogWarning(Transform.name + " has no entity and cannot create alertable sounds");
            }
        }
        /// <summary>
        /// Same notification as the immediate version, but queued on the command buffer, so the
        /// entity appears only when the buffer is played back.
        /// </summary>
        private void CastAlertableAudio(EntityCommandBuffer ecb, float range, bool suspicious, bool willAlert, float duration)
        {
            if (range <= 0f)
            {
                return;
            }
            if (GetEntity(out var entity, out var entityManager))
            {
                var instance = ecb.CreateEntity();
                var teamComponent = entityManager.HasComponent<Components.DisguiseData>(entity) ? entityManager.GetComponentData<Components.DisguiseData>(entity).Team : this.GetEntityData<Team>(entityManager, entity).Value;
                var locationComponent = this.GetEntityData<Components.Location>(entityManager, entity);
                ecb.AddComponent(instance, new Components.SoundNotification()
                {
                    Owner = entity,
                    Target = new Components.TargetData(entity),
                    LastKnownLocation = new Components.LastKnownTargetLocationData()
                    {
                        Direction = m_RigidBody.velocity.normalized,
                        Position = (Vector2)Transform.position,
                        Location = locationComponent,
                    },
                    Team = teamComponent,
                    Range = range,
                    Flags = (suspicious ? Components.SoundNotification.FLAGS.SUSPICIOUS : 0)
                          | (willAlert ? Components.SoundNotification.FLAGS.WILL_ALERT : 0),
                });
                ecb.AddComponent(instance, new CooldownData(0.3f + duration));
            }
            else
            {
                Debug.LogWarning(Transform.name + " has no entity and cannot create alertable sounds");
            }
        }
        /// <summary>
        /// Takes a notification built by the caller; with gizmoOnly left at its default of true it
        /// creates nothing.
        /// </summary>
        public void CastAlertableAudio(Components.SoundNotification data, float duration, bool gizmoOnly = true)
        {
            if (!gizmoOnly && GetEntity(out var entity, out var entityManager))
            {
                // The entity is created with both component types already present, so
                // SetComponentData can fill them directly.
                var instance = entityManager.CreateEntity(typeof(Components.SoundNotification), typeof(CooldownData));
                entityManager.SetComponentData(instance, data);
                entityManager.SetComponentData(instance, new CooldownData(0.3f + duration));
            }
        }
        
        /// <summary>
        /// Buffered form of the prebuilt notification; unlike the immediate form it does not
        /// require this character to have an entity.
        /// </summary>
        public void CastAlertableAudio(EntityCommandBuffer buffer, Components.SoundNotification data, float duration, bool gizmoOnly = true)
        {
            if (!gizmoOnly)
            {
                var instance = buffer.CreateEntity();
                buffer.AddComponent(instance, data);
                buffer.AddComponent(instance, new CooldownData(0.3f + duration));
            }
        }
        #endregion

        #region Overhead Effects
        public void SpawnOverhead(int state, bool faceCharacter = true, CustomYieldInstruction yieldInstruction = null)
        {
            // Relies on the CharacterID enum order: every ID up to ENEMY_TEST, and RIFT_TENDRIL,
            // gets no overhead effects.
            if (CharacterID <= CharacterID.ENEMY_TEST || CharacterID == CharacterID.RIFT_TENDRIL)
            {
                return;
            }
            // The effect sits 1.25 units above the character and one sorting order in front; it is
            // mirrored only when faceCharacter is set, the character faces left, and the state is
            // not 10.
            EffectSpawner.QueueEffect(state, new Vector3(0, 1.25f, 0), SortingOrder + 1, state != 10 && faceCharacter && FlipX, null, Transform, yieldInstruction);
        }
        
        
        /// <summary>
        /// Picks the overhead effect for a suspicion entry, resolving an UNKNOWN type on first use
        /// and writing it back through the ref so later calls skip the lookup.
        /// </summary>
        public void SpawnSuspicionOverhead(ref Components.Suspicion suspect)
        {
            if (CharacterID <= CharacterID.ENEMY_TEST || CharacterID == CharacterID.RIFT_TENDRIL)
            {
                return;
            }
            var type = suspect.Type;
            int id = 0;
            float offset = 0f;
            switch (type) {
                case Components.SUSPICIONTYPE.UNKNOWN:
                    // A target with a PlayerController component counts as the player before any
                    // team check is made.
                    if (m_Entity.EntityManager.HasComponent<PlayerController>(suspect.Target))
                    {
                        type = Components.SUSPICIONTYPE.PLAYER;
                        id = 10;
                        offset = 0;
                    }
                    else if (this.PerceivedAsSameTeam(suspect.Target, true))
                    {
                        type = Components.SUSPICIONTYPE.ALLY;
                        id = 14;
                    }
                    else
                    {
                        type = Components.SUSPICIONTYPE.OTHER;
                        id = 15;
                    }
                    // The resolved type is written back before the checks below, so it sticks even
                    // when no effect is shown.
                    suspect.Type = type;
                    break;
                case Components.SUSPICIONTYPE.PLAYER:
                    id = 10;
                    break;
                case Components.SUSPICIONTYPE.ALLY:
                    id = 14;
                    break;
                case Components.SUSPICIONTYPE.OTHER:
                    id = 15;
                    break;
            }
            // No effect is spawned when one is already active for this type, when this character
            // already has a target, when the type mapped to no effect, or when the suspicion value
            // is 0 or below.
            if (SuspicionOverheadController.Active(type, m_Entity.Entity) || this.HasEntityData<Components.TargetData>() || id == 0 || suspect.Value <= 0)
            {
                return;
            }
            EffectSpawner.QueueEffect(id, new Vector3(offset, 1.25f, 0f), SortingOrder+1, false, null, Transform);
        }
        #endregion
        #region Event Functions

        /// <summary>
        /// Creates, configures and starts an FMOD instance for the event GUID; category and
        /// priority are accepted here, but slot handling is done by the caller.
        /// </summary>
        protected FMOD.Studio.EventInstance ExecFMODAudioEvent(System.Guid guid, 
                                                        bool attach,
                                                        FMODAudioEvent.Data.AudioCategory category = FMODAudioEvent.Data.AudioCategory.NONE,
                                                        int priority = 0,
                                                        string[] dynamicParams = null,
                                                        ParamRef[] staticParams = null)
        {
            #region Create And Set Event Instance
            var instance = RuntimeManager.CreateInstance(guid);
            #region Set Static Parameters
            // Static values are set before the dynamic ones, so a dynamic parameter with the same
            // name overrides the static value.
            if (staticParams != null)
            {
                for (int i = 0; i < staticParams.Length; ++i)
                {
                    instance.setParameterByName(staticParams[i].Name, staticParams[i].Value);
                }
            }
            #endregion
            #region Set Dynamic Parameters
            if (dynamicParams != null)
            {
                for (int i = 0; i < dynamicParams.Length; ++i)
                {
                    // Dynamic parameters take their current values from this character's
                    // m_AudioParameters; a name that is missing is logged and skipped.
                    if (m_AudioParameters.TryGetValue(dynamicParams[i], out var value))
                    {
                        instance.setParameterByName(dynamicParams[i], value);
                    }
                    else
                    {
                        Debug.LogError($"FMOD AUDIO EVENT ERROR: PARAMETER \"{dynamicParams[i]}\" DOES NOT EXIST IN CHARACTER \"{Transform.name}\"");
                    }
                }
            }
            else
            {
                // Only a null array falls back to sending cID; an empty array sends no parameters
                // at all, and a missing cID entry makes the indexer fail.
                instance.setParameterByName("cID", m_AudioParameters["cID"]);
            }
            #endregion
            #region Set Position and Play
            if (attach)
            {
                // Attached instances follow the transform and rigidbody; otherwise the sound is
                // placed once, one unit below the character's position.
                RuntimeManager.AttachInstanceToGameObject(instance, Transform, m_RigidBody);
            }
            else
            {
                instance.set3DAttributes(RuntimeUtils.To3DAttributes(Transform.position + Vector3.down));
            }
            instance.start();
            // Releasing right after start lets FMOD free the instance once it stops; the returned
            // handle stays usable until then.
            instance.release();
            #endregion
            #endregion
            return instance;
        }

        /// <summary>
        /// Lets the stagger clip play almost to its end, then freezes animation and movement for
        /// m_YieldParalyzeDuration before restoring PlaybackSpeed; the movement modifier is not
        /// restored here.
        /// </summary>
        private IEnumerator Paralyze()
        {
            float l = AnimatorOverrides["Footman_Combat_Stagger2"].length - 0.05f;
            // The WaitForSeconds is rebuilt only when the clip length changes, so repeated
            // paralyzes reuse the same wait object.
            if (m_YieldParalyzeTime != l)
            {
                m_YieldParalyzeWait = new WaitForSeconds(m_YieldParalyzeTime = l);
            }
            yield return m_YieldParalyzeWait;
            PlaybackSpeed = 0;
            m_AnimationMovementModifier = 0;
            yield return m_YieldParalyzeDuration;
            PlaybackSpeed = 1;
        }

        #endregion

        #region Combat
        /// <summary>
        /// Called with the incoming damage; a positive return is the damage the guard failed to
        /// absorb, and 0 or less means the guard held.
        /// </summary>
        public GuardDelegate GuardDamageAbsorption { get; set; }

        /// <summary>
        /// Resolves a contact between this character's hitbox and another's; returns false when the
        /// contact is ignored, and true when it was handled as a hit or a guard.
        /// </summary>
        public virtual bool HitboxContact(HitboxFeeder.ContactData data)
        {
            if (Inactive)
            {
                return false;
            }
            var hitboxType = data.MyHitbox.Type;
            var flags = data.TheirHitbox.Flags;
            var breakable = this is Breakable;
            // Attacker bonuses apply before anything else: Force 10 with a knockback multiplier of
            // 1.2 becomes 12, and the strength bonus is added to poise damage.
            data.Force *= data.TheirHitbox.Owner.Stats.AttackKnockbackBonus.Multiplier;
            data.PoiseDamage += data.TheirHitbox.Owner.Stats.AttackStrengthBonus.Value;
            // A breakable hit below its StrengthThreshold either ignores the hit or treats it as a
            // guard: with threshold 5, poise damage 3 is weak.
            if (breakable)
            {
                var breakableInstance = this as Breakable;
                if (data.PoiseDamage < breakableInstance.StrengthThreshold)
                {
                    if (!breakableInstance.AbsorbWeakAttacks)
                    {
                        return false;
                    }
                    hitboxType = HitboxManager.HitboxType.GUARD;
                    // Clears EXCLUDES_DOORS on the local copy of the flags so the hit is still
                    // handled; damage is halved unless the breakable is a MONSTER.
                    flags &= ~HitboxManager.AttackFlag.EXCLUDES_DOORS;
                    if (CharacterID != CharacterID.MONSTER)
                    {
                        data.Damage /= 2;
                    }
                }
            }
            // Reads the attacker's original flags, not the local copy, so door-only attacks stop
            // here for everything but breakables.
            if (data.TheirHitbox.Flags.HasFlag(HitboxManager.AttackFlag.ONLY_HIT_DOORS) && !breakable)
            {
                return false;
            }
            switch (hitboxType)
            {
                case HitboxManager.HitboxType.TRIGGER:
                    // Danger hitboxes only warn this character through OnIncomingDanger and never
                    // count as a hit.
                    if (data.TheirHitbox.Type == HitboxManager.HitboxType.DANGER)
                    {
                        Hooks.OnIncomingDanger?.Invoke(data);
                        return false;
                    }
                    // Hits from hitboxes of type NONE or GUARD do nothing in this branch, yet the
                    // method still returns true.
                    if (data.TheirHitbox.Type != HitboxManager.HitboxType.NONE && data.TheirHitbox.Type != HitboxManager.HitboxType.GUARD)
                    {
                        if (data.TheirHitbox.Owner.Hooks.OnAttack != null) {
                            // The attacker's OnAttack hook sees the contact from its own side with
                            // the hitboxes swapped; it may change the flags by ref, and only the
                            // Data field is copied back.
                            var newData = data;
                            newData.MyHitbox = data.TheirHitbox;
                            newData.TheirHitbox = data.MyHitbox;
                            data.TheirHitbox.Owner.Hooks.OnAttack.Invoke(ref newData, ref flags);
                            data.Data = newData.Data;
                        }
                        float damage = data.Damage;
                        // Being hit always makes this character visible.
                        IsInvisible = false;
                        // The doubled damage applies to any invisible attacker, but to a disguised
                        // one only when it is not the PLAYER; the attacker also loses
                        // invisibility.
                        if (data.TheirHitbox.Owner.IsInvisible || (data.TheirHitbox.Owner.IsDisguised && data.TheirHitbox.Owner.CharacterID != CharacterID.PLAYER)) // invisible players get bonus damage against enemies
                        {
                            damage *= 2;
                            data.Force *= 1.25f;
                            data.PoiseDamage *= 1.25f;
                            data.TheirHitbox.Owner.IsInvisible = false;
                        }
                        if (!breakable)
                        {
                            // A critical hit is either flagged outright or a from-behind hit on a
                            // knocked-down target or one whose back faces the attacker: attacker
                            // to the left while facing right, or to the right while facing left.
                            if (flags.HasFlag(HitboxManager.AttackFlag.CRITICAL_HIT)
                            || (flags.HasFlag(HitboxManager.AttackFlag.CRITICAL_FROM_BEHIND)
                            && (KnockedDown || (data.TheirHitbox.Owner.Transform.position.x < Transform.position.x && !FlipX || data.TheirHitbox.Owner.Transform.position.x > Transform.position.x && FlipX))))
                            {
                                // An alerted target takes double damage, and the attacker's ap
                                // gain doubles only when that damage is more than the remaining
                                // Health.
                                if (m_Entity.EntityManager.HasComponent<Components.Alerted>(m_Entity.Entity))
                                {
                                    damage *= 2;
                                    if (damage > Health)
                                    {
                                        data.Data.apgain *= 2;
                                    }
                                }
                                else
                                {
                                    // An unalerted target takes twice its current health, so 30
                                    // health gives 60 damage, and the ap gain always doubles.
                                    damage = m_Health * 2f;
                                    data.Data.apgain *= 2;


                                    //Add silent component to prevent this critical hit from messing with alert targeting behavior when a person gets alerted
                                    this.AddEntityData(new Components.Silent());
                                }  
                            }
                        }
                        // Order matters: the target takes the hit first, then the attacker is
                        // slowed to 95% velocity and told of the hit with its ap gain, and then
                        // the attacker's hit sound plays.
                        OnHitReceived(damage, data.PoiseDamage, data.Force, data.TheirHitbox.Owner);
                        data.TheirHitbox.Owner.m_RigidBody.velocity *= 0.95f;
                        data.TheirHitbox.Owner.OnAttackHit(data.PoiseDamage, data.Data.apgain, this);
                        EVENT_PLAY_AUDIO(data.TheirHitbox.OnHitEvent);
                        if (flags.HasFlag(HitboxManager.AttackFlag.PARALYZE))
                        {
                            m_Animator.SetTrigger(Property.Event.Stagger2);
                            StartCoroutine(HitstopNow());
                            // Paralyze is timed from the stagger clip's length, so it stays in
                            // step with the Stagger2 trigger set just above.
                            StartCoroutine(Paralyze());
                        }
                        if (flags.HasFlag(HitboxManager.AttackFlag.PAUSE_PHYSICS))
                        {
                            data.TheirHitbox.Owner.PausePhysics(0.15833f);
                        }
                        if (flags.HasFlag(HitboxManager.AttackFlag.RESET_COOLDOWN))
                        {
                            data.TheirHitbox.Owner.ResetCooldowns();
                        }
                        if (flags.HasFlag(HitboxManager.AttackFlag.ATTACH_TO_TARGET))
                        {
                            var enemy = data.TheirHitbox.Owner;
                            // Runs on the attacker, so it stops if the attacker is disabled; each
                            // frame it moves this character's burstable object in the attacker's
                            // unit direction of movement over that frame.
                            IEnumerator TrackMotion()
                            {
                                var cachedPosition = enemy.transform.position;
                                // The loop ends once this character's entity is Null or the
                                // attacker is destroyed or inactive.
                                while (m_Entity.Entity != Entity.Null && enemy != null && enemy.isActiveAndEnabled)
                                {
                                    // A new TempJob buffer is used per frame and is played back
                                    // and disposed in that same frame, so nothing is held across
                                    // yields.
                                    var entityCommandBuffer = new EntityCommandBuffer(Allocator.TempJob);
                                    MoveObjectECS.MoveObject(
                                        BurstCompatibleComponentData.TryGet<BurstableObjectReference>(EntityManager, m_Entity.Entity, out var reference) ? reference.Value : 0,
                                        (enemy.transform.position - cachedPosition).normalized,
                                        entityCommandBuffer
                                    );
                                    entityCommandBuffer.Playback(EntityManager);
                                    entityCommandBuffer.Dispose();
                                    cachedPosition = enemy.transform.position;
                                    yield return null;
                                }
                            }
                            enemy.StartCoroutine(TrackMotion());
                        }
                        // A lethal hit, judged by health minus this hit's damage, spawns effect 6
                        // at a point relative to the character; any other hit spawns the hit
                        // effect at the contact point.
                        if (m_Health - damage <= 0f && !breakable)
                        {
                            EffectSpawner.QueueEffect(6, (Vector2)m_Transform.position - data.Point, SortingOrder + 1, !FlipX, null, m_Transform);
                        }
                        else
                        {
                            // Knights and breakables always use effect 1; everything else uses the
                            // effect ID carried by the contact.
                            EffectSpawner.QueueEffect((CharacterID == CharacterID.KNIGHT) | breakable ? 1 : data.fxID, data.Point, SortingOrder + 1, !data.TheirHitbox.Owner.FlipX);
                        }
                    }
                    break;
                case HitboxManager.HitboxType.GUARD:
                    {
                        // remainder stays 1 when there is no absorber, which later picks the 85%
                        // attacker slow-down.
                        float remainder = 1f;
                        IsInvisible = false;
                        // Unlike the hit branch, any disguised attacker gets the stealth bonus
                        // here, including the player.
                        if (data.TheirHitbox.Owner.IsInvisible || data.TheirHitbox.Owner.IsDisguised)
                        {
                            data.Damage *= 2;
                            data.Force *= 1.25f;
                            data.PoiseDamage *= 1.25f;
                            data.TheirHitbox.Owner.IsInvisible = false;
                        }
                        if (data.TheirHitbox.Type == HitboxManager.HitboxType.DANGER) // If the other entity would have reacted in some way, we'll just try to guard instead.  The guard code will break us out and play the guard anim, so don't set it here
                        {
                            // Only an Enemy that can block answers a danger hitbox by raising its
                            // guard; the contact is never a hit.
                            if (m_CanBlock && this is Enemy)
                            {
                                InputListener(INPUTFLAG.GUARD);
                            }
                            return false;
                        }
                        if (flags.HasFlag(HitboxManager.AttackFlag.GUARD_BREAK))
                        {
                            if (GuardDamageAbsorption != null)
                            {
                                // A guard-broken absorber that leaks damage turns the contact into
                                // a hit: a remainder of 8 becomes 4 damage, and poise damage is at
                                // least Poise plus 3.
                                if ((remainder = GuardDamageAbsorption(data.Damage, default)) > 0f)
                                {
                                    data.Damage = remainder / 2f;
                                    data.PoiseDamage = Mathf.Max(Poise + 3, data.PoiseDamage + 3);
                                    data.Force *= 1.5f;
                                    EVENT_PLAY_AUDIO(data.MyHitbox.OnHitEvent);
                                    // goto re-enters the TRIGGER branch with the adjusted data, so
                                    // the hit rules there, critical checks included, apply to the
                                    // leaked damage.
                                    goto case HitboxManager.HitboxType.TRIGGER;
                                }
                                if (flags.HasFlag(HitboxManager.AttackFlag.RESET_COOLDOWN))
                                {
                                    data.TheirHitbox.Owner.ResetCooldowns();
                                }
                                // A guard break that is fully absorbed ends as a guard, with the
                                // guard sound, effect 5 and guard reactions on both characters.
                                EVENT_PLAY_AUDIO(data.MyHitbox.OnHitEvent);
                                EffectSpawner.QueueEffect(5, (Vector2)m_Transform.position - data.Point, SortingOrder + 1, FlipX, null, m_Transform);
                                OnGuardReceived(data.TheirHitbox.Owner.m_Transform.position, data.Force, data.PoiseDamage);
                                data.TheirHitbox.Owner.OnAttackGuarded(data.PoiseDamage);
                                break;
                            }
                            else
                            {
                                // With no absorber, a guard break becomes a weaker hit: half
                                // damage, and 75% poise damage and force.
                                data.Damage /= 2f;
                                data.PoiseDamage *= 0.75f;
                                data.Force *= 0.75f;
                                goto case HitboxManager.HitboxType.TRIGGER;
                            }
                        }
                        EVENT_PLAY_AUDIO(data.MyHitbox.OnHitEvent);
                        if (breakable)
                        {
                            // For breakables the guard effect is placed one unit off the contact
                            // point in the attacker's facing direction; for others it is placed
                            // relative to the character.
                            EffectSpawner.QueueEffect(5, data.Point + new Vector2((float)data.TheirHitbox.Owner.Facing.Value, 0), SortingOrder + 1, !data.TheirHitbox.Owner.FlipX);
                        }
                        else

                        {
                            EffectSpawner.QueueEffect(5, (Vector2)m_Transform.position - data.Point, SortingOrder + 1, FlipX, null, m_Transform);
                        }
                        if (GuardDamageAbsorption != null)
                        {
                            // A normal guard that leaks damage becomes a hit with the leaked
                            // amount and poise damage at least Poise plus 2.
                            if ((remainder = GuardDamageAbsorption(data.Damage, default)) > 0f)
                            {
                                data.Damage = remainder;
                                data.PoiseDamage = Mathf.Max(Poise+2, data.PoiseDamage);
                                goto case HitboxManager.HitboxType.TRIGGER;
                            }
                        }
                        if (flags.HasFlag(HitboxManager.AttackFlag.RESET_COOLDOWN))
                        {
                            data.TheirHitbox.Owner.ResetCooldowns();
                        }
                        // A held guard pushes back with 75% of the force.
                        OnGuardReceived(data.TheirHitbox.Owner.m_Transform.position, data.Force*0.75f, data.PoiseDamage);
                        data.TheirHitbox.Owner.OnAttackGuarded(data.PoiseDamage);
                        // Only the no-absorber case reaches here with a positive remainder, so it
                        // slows the attacker to 85% while a fully absorbed hit slows it to 80%.
                        if (remainder > 0f)
                        {
                            data.TheirHitbox.Owner.m_RigidBody.velocity *= 0.85f;
                        }
                        else
                        {
                            data.TheirHitbox.Owner.m_RigidBody.velocity *= 0.8f;
                        }
                    }
                    break;
            }
            return true;
        }
        #endregion
    }
}
