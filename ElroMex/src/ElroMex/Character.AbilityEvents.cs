/*
 * Handles a character's reactions and its animation-event callbacks: networked guard hits, bounces
 * after knockback, loadout and disguise swaps, hiding, aiming reticles for angled attacks,
 * abilities that eat corpses, lighting textures and attack cancel windows. Loadout changes go
 * through SetLoadout, then SwapStalk(false), then ApplyLoadout, which copies stats, animator
 * overrides, lighting and ECS data and then raises Hooks.OnLoadoutChange. EVENT_ANGLED_BEGIN
 * stores a cleanup delegate in m_AngleActionCleanup, and EVENT_ANGLED_END or the next angled begin
 * consumes it. Ability costs go through EVENT_SPEND_AP, which charges once per CastUID.
 */
using System;
using UnityEngine;
using BeardedManStudios.Forge.Networking.Unity;
using System.Collections.Generic;
using BeardedManStudios.Forge.Networking.Generated;
using BeardedManStudios.Forge.Networking;
using FMODUnity;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using ElroMex.Components;
using Unity.Transforms;
using ElroMex.Interactables;
using System.Collections;
using Unity.Collections;
using static InputHistory;

namespace ElroMex
{
    public partial class Character : MonoBehaviour, UpdaterInterface, IInteractable
    {
        /// <summary>
        /// RPC handler for a guarded hit. The vectors are read in the order the sender wrote them,
        /// and all gameplay work is queued through MainThreadManager.Run because it touches Time,
        /// the Animator and coroutines.
        /// </summary>
        public void onguard(RpcArgs args)
        {
            // Swapping these two reads would swap direction and force.
            var direction = args.GetNext<Vector2>();
            var force     = args.GetNext<Vector2>();
            
            MainThreadManager.Run(() => 
            {
                float time = Time.time;
                float defaultForce = 400;

                // A guard more than 5 seconds after the last one resets the guard value to its
                // full cost. Guards closer together keep the value that was lowered at the end of
                // the previous guard.
                if (time - m_LastGuard > 5)
                    m_GuardValue = GUARD_ACTION_COST;

                // Monsters take a quarter of the force and use a default push of 100 instead of
                // 400.
                if (CharacterID == CharacterID.MONSTER)
                {
                    force  /= 4;
                    defaultForce = 100;
                }

                // If the horizontal force is stronger than the default, its x is kept and the
                // vertical part becomes direction.y times the default. Otherwise the push is the
                // direction scaled by the default. Example with a default of 400: force (600, 50)
                // and direction (1, 0.2) give (600, 80), while force (300, 0) gives (400, 80).
                StartCoroutine(ApplyForceAfterTime((math.abs(force.x) > defaultForce) ? new Vector2(force.x, direction.y * defaultForce) : direction * defaultForce));

                var stamina = Stamina;
                
                // Stamina is raised by STAMINA_ACTION_COST scaled by m_GuardValue /
                // GUARD_ACTION_COST. A fresh guard gives the full amount and quick repeats give
                // less. The result stays within 0 and m_MaxStamina.
                Stamina = math.clamp
                (
                    stamina + STAMINA_ACTION_COST *
                    (
                        m_GuardValue / GUARD_ACTION_COST
                    ),

                    0,
                    m_MaxStamina
                );

                // The guard meter drops by the same fraction (m_GuardValue) of its maximum and is
                // clamped to 0 and m_MaxGuardMeter.
                m_GuardMeter = math.clamp
                (
                    m_GuardMeter - ( m_MaxGuardMeter * m_GuardValue ), 0,
                    m_MaxGuardMeter
                );
                
                // Breakable objects skip the guard-hit animation trigger.
                if (!(this is Breakable))
                    m_Animator.SetTrigger(Property.Event.GuardHit);
                
                StartCoroutine(HitstopNow());

                // Each guard lowers the guard value by 0.01, keeping it between 0.01 and
                // GUARD_ACTION_COST. Guards that follow each other within 5 seconds therefore give
                // less stamina and drain less meter each time.
                m_GuardValue = math.clamp
                (
                    m_GuardValue - 0.01f, 0.01f,
                    GUARD_ACTION_COST
                );

                // The 5-second reset check on the next guard measures from this time.
                m_LastGuard = time;

                Hooks.OnGuard?.Invoke();

            });
        }

        public AnimatorStateInfo CurrentAnimationState() => m_Animator.GetCurrentAnimatorStateInfo(0);
        /// <summary>
        /// Returns 0 when the character has no Animator.
        /// </summary>
        public int CurrentAnimatorStateID() => m_Animator ? m_Animator.GetInteger(Property.Integer.CurrentState) : 0;

        public void Stagger() => m_Animator.PlayInFixedTime(State.Stagger);

        /// <summary>
        /// A bounce needs an impact speed of at least 20, a relative velocity within about 41
        /// degrees of straight up (dot product above 0.75), and a current animator state in
        /// State.KnockedBack.
        /// </summary>
        public void OnCollisionEnter2D(Collision2D other)
        {
            if (other.relativeVelocity.magnitude >= 20)
                if (math.dot((float2)other.relativeVelocity.normalized, (float2)Vector2.up) > 0.75 && State.KnockedBack.Contains(CurrentAnimatorStateID()))
                {
                    m_Animator.PlayInFixedTime((Health > 0) ? State.KnockbackBounce : State.KnockbackBounceDead);
                    // Horizontal velocity reverses at 75% of the impact. Vertical velocity is
                    // minus gravity.y times a random 3 to 3.34, so with gravity of -9.81 the
                    // character leaves upward at about 29.4 to 32.8.
                    m_RigidBody.velocity = new Vector2(-other.relativeVelocity.x * 0.75f, -Physics2D.gravity.y * UnityEngine.Random.Range(3.0f, 3.34f));
                }
        }

        /// <summary>
        /// The result depends only on the OnDisarm subscribers, which may set the ref flag. With no
        /// subscribers it returns false.
        /// </summary>
        public bool Disarm(Vector2 force)
        {
            bool disarm = false;
            Hooks.OnDisarm?.Invoke(force, ref disarm);
            return disarm;
        }

        /// <summary>
        /// Steps to the next loadout. The modulo in SetLoadout wraps it: with 3 loadouts, index 2
        /// goes to 3 and wraps to 0.
        /// </summary>
        public void ChangeLoadout() => SetLoadout(m_CurrentLoadoutIndex + 1);
        public void SetLoadout(int index, bool force = false)
        {
            // Negative indices are ignored. The C# remainder keeps the sign, so -1 % 3 would be -1
            // and not a valid array index.
            if (index <= -1)
                return;

            index %= m_Loadouts.Length;

            // Asking for the index that is already active does nothing unless force is set.
            if (index != m_CurrentLoadoutIndex || force)
            {
                // Stalking is turned off while m_CurrentLoadoutIndex still points at the outgoing
                // loadout, so SwapStalk restores that loadout's default run clip.
                SwapStalk(false);
                m_CurrentLoadoutIndex = index;
                ApplyLoadout(m_Loadouts[index]);
            }
        }

        public void ChangeCharacterID(CharacterID newID)
        {
            // Sets CharacterID and m_ID together and passes the enum's numeric value to the "cID"
            // audio parameter.
            m_AudioParameters["cID"] = (float)(CharacterID = m_ID = newID);
        }

        /// <summary>
        /// Applies a loadout's animator overrides, stats, lighting textures and Ranged ECS tag.
        /// PlayerControllers then rebind abilities and are told the loadout name. Listeners on
        /// Hooks.OnLoadoutChange run last, after all state is set. It does not change
        /// m_CurrentLoadoutIndex, which SetLoadout manages.
        /// </summary>
        public void ApplyLoadout(LoadoutData loadout)
        {
            UpdateOverrides(loadout.AnimatorOverride);

            ActiveLoadout = loadout;

            m_BodySize              = loadout.BodySize;
            ComboCount              = loadout.BasicComboLength;
            CombatSize              = loadout.CombatSize;
            CanBlock                = loadout.CanBlock;
            CanSlide                = loadout.CanSlide;
            DodgeType               = loadout.DodgeType;
            // Dodging is allowed exactly when the dodge type is not NONE.
            CanDodge                = DodgeType != DODGETYPE.NONE;
            CanStalk                = loadout.AltRunAnimation;

            m_Animator.SetBool(Property.Boolean.BasicResets, loadout.ResetBasics);
            
            UpdateLightingData(loadout.NormalMapAtlas, loadout.EmissionMapAtlas);

            // The Ranged ECS component is added or removed so its presence matches the loadout's
            // Ranged flag.
            if (loadout.Ranged)
                AddEntityData(default(Ranged));
            else
                RemoveEntityData<Ranged>();

            (this as PlayerController)?.BindAbilities();

            (this as PlayerController)?.OnLoadoutChange(loadout.name);

            Hooks.OnLoadoutChange?.Invoke();

        }
        /// <summary>
        /// Copies every original/override clip pair from the given controller into the character's
        /// AnimatorOverrides. The list is pre-sized to overridesCount for GetOverrides to fill.
        /// </summary>
        private void UpdateOverrides(AnimatorOverrideController overrides)
        {
            var clips = new List<KeyValuePair<AnimationClip, AnimationClip>>(overrides.overridesCount);
            overrides.GetOverrides(clips);

            AnimatorOverrides.ApplyOverrides(clips);
        }

        /// <summary>
        /// Turns the character invisible and casts a -20 morale event. Invoke calls
        /// EVENT_STOP_INVISIBLE by its name after 8 seconds, so renaming that method stops the
        /// automatic reappearance.
        /// </summary>
        public void EVENT_GO_INVISIBLE() 
        {
            IsInvisible = true;
            CastMoraleEvent( -20, Components.MoraleEvent.CONDITION.NEED_LOS | Components.MoraleEvent.CONDITION.OPPOSING_TEAM | Components.MoraleEvent.CONDITION.TRIGGER_TEST | Components.MoraleEvent.CONDITION.VANISH, 20 );
            Invoke("EVENT_STOP_INVISIBLE", 8);
        }

        /// <summary>
        /// The phase ends itself after half a second, or when the guard meter runs out.
        /// </summary>
        public void EVENT_GO_ETHEREAL() => IsEthereal = true;

        /// <summary>
        /// Hiding does nothing if the character is already invisible. Unlike EVENT_GO_INVISIBLE, it
        /// schedules no timed end and stays until EVENT_UNHIDE.
        /// </summary>
        public void EVENT_HIDE()
        {
            if (IsInvisible) return;

            IsInvisible = true;
            // A zero-strength morale event without TRIGGER_TEST, sent when the character vanishes.
            CastMoraleEvent( 0, Components.MoraleEvent.CONDITION.NEED_LOS | Components.MoraleEvent.CONDITION.OPPOSING_TEAM | Components.MoraleEvent.CONDITION.VANISH, 20 );
            DisableBoth();
        }

        /// <summary>
        /// Only acts if the character is invisible, then restores visibility through EnableBoth.
        /// </summary>
        public void EVENT_UNHIDE()
        {
            if (!IsInvisible) return;
            
            IsInvisible = false;
            EnableBoth();
        }

        public void EVENT_SUMMON_TENTACLE_DEFENSE()
        {
            if (TentacleManager != null)
            {
                // The predicate passes only characters whose ID is MONSTER and that are
                // PlayerControllers with CurrentXP above 0.
                TentacleManager.SpawnDefensiveWhips(30, character => character.CharacterID == CharacterID.MONSTER && (character as PlayerController) is PlayerController pc && pc.CurrentXP > 0);
                CastMoraleEvent( -10, Components.MoraleEvent.CONDITION.NEED_LOS | Components.MoraleEvent.CONDITION.OPPOSING_TEAM | Components.MoraleEvent.CONDITION.TRIGGER_TEST | Components.MoraleEvent.CONDITION.TRANSFORM, 20 );
            }
        }

        /// <summary>
        /// Runs even when the character is already visible, so the -10 reappear morale event is
        /// still cast.
        /// </summary>
        public void EVENT_STOP_INVISIBLE()
        {
            CastMoraleEvent( -10, Components.MoraleEvent.CONDITION.NEED_LOS | Components.MoraleEvent.CONDITION.OPPOSING_TEAM | Components.MoraleEvent.CONDITION.TRIGGER_TEST | Components.MoraleEvent.CONDITION.SUDDENLY_APPEAR, 20 );
            IsInvisible = false;
        }

        /// <summary>
        /// An attached LoadoutData asset is applied directly and leaves m_CurrentLoadoutIndex
        /// unchanged. Without one, the event's int parameter is used as a loadout index through
        /// SetLoadout, with its wrap and negative-index rules.
        /// </summary>
        public void EVENT_SET_LOADOUT(AnimationEvent e)
        {
            var loadout = e.objectReferenceParameter as LoadoutData;

            if (loadout == null)
                SetLoadout(e.intParameter);
            else
            {
                SwapStalk(false);
                ApplyLoadout(loadout);
            }
        }

        public void EVENT_SET_TEAM(int team)
        {
            // The int from the animation event is cast straight to TEAM.
            UpdateEntityData(new Team() { Value = (TEAM)team });
        }

        /// <summary>
        /// Takes on a disguise. The identity, and each of its loadouts, is cloned and each clone
        /// gets its own AnimatorOverrideController, so writes to these objects leave the source
        /// assets unchanged. The character then wears the identity's first loadout, plays its morph
        /// clip and takes its palette.
        /// </summary>
        public void EVENT_SET_DISGUISE(AnimationEvent e)
        {
            var identity = e.objectReferenceParameter as DisguiseConfigData;

            if (identity == null)
            {
                // With no identity on the event and none stored earlier, there is nothing to
                // re-clone and the call does nothing.
                if (m_Identity == null)
                    return;

                identity = m_Identity = Instantiate(m_Identity);
            }
            else
                identity = m_Identity = Instantiate(identity);

            for (var i = 0; i < identity.Loadout.Length; i++)
            {
                var loadout = identity.Loadout[i] = Instantiate(identity.Loadout[i]);

                var clips = new List<KeyValuePair<AnimationClip, AnimationClip>>(loadout.AnimatorOverride.overridesCount);
                var instanceController = new AnimatorOverrideController(loadout.AnimatorOverride);

                loadout.AnimatorOverride.GetOverrides(clips);

                instanceController.ApplyOverrides(clips);

                loadout.AnimatorOverride = instanceController;
                // Records each loadout's run clip. SwapStalk puts RunAnimation[0] back when
                // stalking ends while disguised, so RunAnimation must be at least as long as
                // Loadout.
                identity.RunAnimation[i] = loadout.AnimatorOverride["Hunter_Sword_Run"];
            }

            SwapStalk(false);
            // The disguise team is recorded as ECS data with suspicion starting at 0.
            UpdateEntityData(new DisguiseData() { Team = identity.Team, Suspicion = 0 });

            // Only CharacterID and the audio parameter change here. m_ID keeps its value, unlike
            // in ChangeCharacterID.
            m_AudioParameters["cID"] = (float)(CharacterID = identity.CharacterID);

            // A disguise always wears the identity's first loadout, and m_CurrentLoadoutIndex is
            // left as it was.
            var loadoutData = identity.Loadout[0];
            m_BodySize = loadoutData.BodySize;

            ActiveLoadout = loadoutData;

            UpdateOverrides(loadoutData.AnimatorOverride);

            // This is set after UpdateOverrides so the loadout's overrides cannot replace the
            // morph clip. The SpecialOutro trigger then plays it.
            AnimatorOverrides["Placeholder_Special_Outro"] = identity.MorphAnimation;
            m_Animator.SetTrigger(Property.Event.SpecialOutro);

            // These assignments match those in ApplyLoadout but leave the Ranged tag, CanStalk and
            // ability binding unchanged.
            ComboCount = loadoutData.BasicComboLength;
            CombatSize = loadoutData.CombatSize;
            CanBlock = loadoutData.CanBlock;
            CanSlide = loadoutData.CanSlide;
            m_Animator.SetBool(Property.Boolean.BasicResets, loadoutData.ResetBasics);
            DodgeType = loadoutData.DodgeType;
            CanDodge = DodgeType != DODGETYPE.NONE;

            UpdateLightingData(loadoutData.NormalMapAtlas, loadoutData.EmissionMapAtlas);

            IsDisguised = true;
            SetPalette(identity.Palette);
            
            (this as PlayerController)?.OnLoadoutChange(loadoutData.name);
            Hooks.OnLoadoutChange?.Invoke();
        }

        public void EVENT_ANGLED_BEGIN(AnimationEvent e)
        {
            AttackAngleData angle;
            bool haltRoutine = false;

            // Any cleanup left from an earlier angled action runs with false, which removes its
            // reticle and records its end direction before a new action starts.
            m_AngleActionCleanup?.Invoke(false);
            m_AngleActionCleanup = null;

            // This only runs with an AttackAngleData asset and a backing entity. Otherwise no
            // reticle is made and no cleanup delegate is left set.
            if ((angle = (e.objectReferenceParameter as AttackAngleData)) != null && GetEntity(out Entity entity, out EntityManager manager))
            {
                // The reticle is its own entity: scaled in x and y, placed at the character's
                // current position and parented to the character's entity.
                Entity reticleEntity = manager.CreateEntity(ReticleRendererSystem.Archetype);

                manager.SetComponentData(reticleEntity, new RenderLight()
                {
                    Matrix = new float4x4
                    {
                        c0 = new float4(0.40625f, 0.0f, 0.0f, 0.0f),
                        c1 = new float4(0.0f, 0.40625f, 0.0f, 0.0f),
                        c2 = new float4(0.0f, 0.0f, 1.0f, 0.0f),
                        c3 = new float4(transform.position, 1.0f)
                    }
                });

                manager.SetComponentData(reticleEntity, new Alpha() { Value = 1.0f });
                manager.SetComponentData(reticleEntity, new Parent() { Value = entity });
                manager.SetComponentData(reticleEntity, new RenderColor() { R = 1.0f, G = 1.0f, B = 1.0f });
                manager.AddComponentData(reticleEntity, new SheetAnimation() { FPS = 24.0f, NumSprites = 4 });

                // ActiveReticle on the character's entity links to the reticle entity and carries
                // the asset's angle limits, offsets, range and raycast settings.
                UpdateEntityData(new ActiveReticle()
                {
                    Value            = reticleEntity,
                    Angle            = new float2(angle.UpperAngle,    angle.LowerAngle),
                    Offset           = new float2(angle.UpperOffset,   angle.LowerOffset),
                    Range            = angle.ReticleDistance,
                    RaycastType      = angle.RaycastMode,
                    Layermask        = angle.LayerMask,
                    RaycastHitTriggers = angle.RaycastHitsTriggers ? RaycastHitTriggers.Yes : 0
                });

                // The closure keeps the character entity and the angle asset. It removes the
                // reticle on the main thread and then works out the end-of-action direction. With
                // false, a PlayerController reads its device: keyboard and mouse use the camera
                // times (0, -1), otherwise joystick input. With true, or for non-players,
                // m_JoystickInput is used.
                m_AngleActionCleanup = call_param =>
                {
                    //Cleanup the reticle
                    MainThreadManager.Run(() =>
                    {
                        var subMan = World.DefaultGameObjectInjectionWorld.EntityManager;
                        var reticle = subMan.GetComponentData<ActiveReticle>(entity);

                        subMan.DestroyEntity(reticle.Value);
                        
                        subMan.RemoveComponent<ActiveReticle>(entity);
                    });

                    Vector2 attackDirection = Vector2.up;

                    if (this is PlayerController playerController && !call_param)
                    {
                        var inputType = playerController.InputDevice.ActiveInputDevice;
                        if (inputType == INPUTTYPE.KBM)
                            attackDirection = playerController.InputDevice.Camera * new float2(0.0f, -1.0f);
                        else
                            attackDirection = m_JoystickInput;
                    }
                    else
                        attackDirection = m_JoystickInput;

                    // The angle from straight up is clamped between UpperAngle and LowerAngle.
                    // math.clamp expects UpperAngle to be no greater than LowerAngle.
                    float  roundAngle   = math.clamp(attackDirection.IndicateAngle(new float2(0, 1)), angle.UpperAngle, angle.LowerAngle);

                    Vector2 dir = Vector2.zero;

                    dir.x = attackDirection.x;
                    dir.y = this is PlayerController pc ? attackDirection.y * math.abs(attackDirection.y) : attackDirection.y;

                    // The angle range -90 to 90 maps to 0.5 to -0.5, and doubling gives a stored y
                    // from 1 to -1. Examples: -90 gives 1, 0 gives 0, and 90 gives -1.
                    float input = -Mathf.InverseLerp(-90.0f, 90.0f, roundAngle) + 0.5f;
                    m_JoystickAtAngleEnd.x = dir.x;

                    m_JoystickAtAngleEnd.y = input * 2.0f;
                };

                // Uses OverridenClipSet only when the asset names an override slot and has at
                // least one clip, and UnityClipSet otherwise. Both receive the current state's
                // short name hash.
                if (!string.IsNullOrWhiteSpace(angle.OverrideSlot) && angle.Clips != null && angle.Clips.Length > 0)
                    StartCoroutine(OverridenClipSet(e.animatorStateInfo.shortNameHash, angle));
                else
                    StartCoroutine(UnityClipSet(e.animatorStateInfo.shortNameHash, angle));

            }
        }

        /// <summary>
        /// A pending cleanup from EVENT_ANGLED_BEGIN runs with true, which uses m_JoystickInput,
        /// and is cleared. Without one, the end direction is computed here.
        /// </summary>
        public void EVENT_ANGLED_END(AnimationEvent e)
        {
            if(m_AngleActionCleanup != null)
            {
                m_AngleActionCleanup(true);
                m_AngleActionCleanup = null;
            }
            else
            {
                AttackAngleData angle;

                if ((angle = e.objectReferenceParameter as AttackAngleData) != null)
                {
                    PlayerController playerController = this as PlayerController;

                    var joystickInput = this is PlayerController ?
                        playerController.InputDevice.ActiveInputDevice == INPUTTYPE.KBM ?
                           (playerController.InputDevice.Camera * new float2(0.0f, -1.0f)) : (float2)m_JoystickInput : (float2)m_JoystickInput;

                    // The angle is -90 times the vertical input, and for players that input is
                    // first squared with its sign kept. The mapping below then gives y equal to
                    // that shaped input within the clamp. Example: joystick y 0.5 becomes 0.25,
                    // the angle is -22.5, InverseLerp gives 0.375, and the stored y is 0.25.
                    float roundAngle = math.clamp(-90 * math.dot(new float2(joystickInput.x, this is PlayerController ? joystickInput.y * math.abs(joystickInput.y) : joystickInput.y), new Vector2(0, 1)), angle.UpperAngle, angle.LowerAngle);

                    m_JoystickAtAngleEnd.x = joystickInput.x;
                    m_JoystickAtAngleEnd.y = -(Mathf.InverseLerp(-90, 90, roundAngle) - 0.5f) * 2;
                }
                else
                    m_JoystickAtAngleEnd = m_JoystickInput;
            }
        }

        /// <summary>
        /// Finds one dead Enemy or PlayerController entity that has no Indigestible or
        /// AssimilateTarget component. Vertical gaps count double. A corpse within 1 is taken at
        /// once; otherwise the nearest one under 5 wins. Example: a character at (0,0) and a corpse
        /// at (0,1.5) are 3 apart.
        /// </summary>
        public void EVENT_ABSORB_BODY()
        {
            var manager  = m_Entity.EntityManager;
            var entities = manager.GetAllEntities(Unity.Collections.Allocator.Temp);
            float2 location = (Vector2)Transform.position;
            float dist = 5;
            int foundIndex = -1;

            location.y *= 2;

            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                if (manager.HasComponent<Enemy>(entity) || manager.HasComponent<PlayerController>(entity))
                    if (manager.HasComponent<Dead>(entity) && !manager.HasComponent<Indigestible>(entity) && !manager.HasComponent<AssimilateTarget>(entity))
                    {
                        float3 comparison = manager.GetComponentData<Unity.Entities.Position>(entity).Value;
                        comparison.y *= 2;

                        float comparisons;
                        if ((comparisons = math.distance(location, comparison.xy)) <= 1)
                        {
                            foundIndex = i;
                            break;
                        }
                        else if (comparisons < dist)
                        {
                            foundIndex = i;
                            dist = comparisons;
                        }
                    }
            }
            
            // Only an entity with an Enemy component is eaten. If the best match is a
            // PlayerController, the array is just disposed.
            if(foundIndex >= 0 && manager.HasComponent<Enemy>(entities[foundIndex]))
            {
                // The component lookup tries Enemy, then PlayerController, then Character.
                Character enemy = manager.GetComponentObject<Enemy>(entities[foundIndex]);

                if (!enemy)
                    enemy = manager.GetComponentObject<PlayerController>(entities[foundIndex]);

                if (!enemy)
                    enemy = manager.GetComponentObject<Character>(entities[foundIndex]);

                // The temporary array is freed here because only the enemy reference is needed
                // from now on.
                entities.Dispose();

                // Spawns the current loadout's Projectiles[1] at the corpse. It takes the
                // character's palette and DefaultColor and is drawn one sorting order above the
                // corpse.
                var lick = Instantiate(m_Loadouts[m_CurrentLoadoutIndex].Projectiles[1], enemy.Transform.position, Quaternion.identity) as Component;

                lick.GetComponent<AssignPalette>()?.SetPalette(ActivePalette);

                var renderer = lick.GetComponent<SpriteRenderer>();
                renderer.sortingOrder = enemy.SortingOrder + 1;
                renderer.color = DefaultColor;

                // When the spawned animation fires its action, the corpse fades out and the eat
                // sound plays. The blood pool starts fading at once, and 1 AP is spent per cast.
                lick.GetComponent<ScriptableAnimationAction>().Action = () =>
                {
                    StartCoroutine(CleanupBody(enemy));

                    FMODUnity.RuntimeManager.PlayOneShot("event:/SFX/Characters/Skam/Eat", transform.position);
                };

                if (enemy.m_BloodPool != null)
                    StartCoroutine(CleanupBlood(enemy.m_BloodPool.GetComponent<SpriteRenderer>()));

                EVENT_SPEND_AP(1);
            }
            else
                entities.Dispose();
        }

        /// <summary>
        /// Eats up to 3 corpses that match the same filters, found in entity order within a scaled
        /// distance of 5, not sorted by nearness. The arrays use persistent allocation because the
        /// coroutine reads them across frames and disposes them when it ends.
        /// </summary>
        public void EVENT_MASS_ASSIMILATE()
        {
            var manager  = m_Entity.EntityManager;
            var entities = manager.GetAllEntities(Unity.Collections.Allocator.Persistent);
            float2 location = (Vector2)Transform.position;
            float dist = 5;
            NativeList<int> indices = new NativeList<int>(3, Unity.Collections.Allocator.Persistent);

            location.y *= 2;

            for (var i = 0; i < entities.Length && indices.Length < 3; i++)
            {
                var entity = entities[i];
                if (manager.HasComponent<Dead>(entity) && !manager.HasComponent<AssimilateTarget>(entity) && !manager.HasComponent<Indigestible>(entity))
                {
                    if (manager.HasComponent<Enemy>(entity) || manager.HasComponent<PlayerController>(entity))
                    {
                        float3 comparison = manager.GetComponentData<Unity.Entities.Position>(entity).Value;
                        comparison.y *= 2;

                        float comparisons = math.distance(location, comparison.xy), nv = comparisons;
                        if (comparisons <= 1 || nv < dist)
                        {
                            indices.Add(i);
                        }
                    }
                }
            }

            if(indices.Length > 0)
            {
                var projectile = m_Loadouts[m_CurrentLoadoutIndex].Projectiles[2];

                // The local coroutine spawns one Projectiles[2] per corpse, 0.1 seconds apart in
                // real time regardless of time scale. It then frees both arrays and spends 1 AP.
                StartCoroutine(EatRoutine());

                IEnumerator EatRoutine()
                {
                    int indexer = 0;
                    while(indexer < indices.Length)
                    {
                        // Unlike EVENT_ABSORB_BODY, dead PlayerControllers found here are
                        // processed too.
                        Character enemy = manager.GetComponentObject<Enemy>(entities[indices[indexer]]);

                        if (!enemy)
                            enemy = manager.GetComponentObject<PlayerController>(entities[indices[indexer]]);

                        if (!enemy)
                            enemy = manager.GetComponentObject<Character>(entities[indices[indexer]]);

                        var lick = Instantiate(projectile, enemy.Transform.position, Quaternion.identity) as Component;

                        lick.GetComponent<AssignPalette>()?.SetPalette(ActivePalette);

                        var renderer = lick.GetComponent<SpriteRenderer>();
                        renderer.sortingOrder = enemy.SortingOrder + 1;
                        renderer.color = DefaultColor;

                        // Each corpse's body and blood start fading only when its own spawned
                        // animation fires the action.
                        lick.GetComponent<ScriptableAnimationAction>().Action = () =>
                        {
                            StartCoroutine(CleanupBody(enemy));

                            if (enemy.m_BloodPool != null)
                                StartCoroutine(CleanupBlood(enemy.m_BloodPool.GetComponent<SpriteRenderer>()));
                            
                            FMODUnity.RuntimeManager.PlayOneShot("event:/SFX/Characters/Skam/Eat", transform.position);
                        };

                        yield return new WaitForSecondsRealtime(0.1f);
                        indexer++;
                    }

                    entities.Dispose();
                    indices.Dispose();

                    EVENT_SPEND_AP(1);

                    yield break;
                }
            }
            else
            {
                entities.Dispose();
                indices.Dispose();
            }
        }

        /// <summary>
        /// Selects corpses and spawns the effect the same way as EVENT_MASS_ASSIMILATE, but the
        /// spawned action only plays the eat sound. Bodies and blood are not faded here.
        /// </summary>
        public void EVENT_FEED_ASSIMILATE()
        {
            var manager  = m_Entity.EntityManager;
            var entities = manager.GetAllEntities(Unity.Collections.Allocator.Persistent);
            float2 location = (Vector2)Transform.position;
            float dist = 5;
            NativeList<int> indices = new NativeList<int>(3, Unity.Collections.Allocator.Persistent);

            location.y *= 2;

            for (var i = 0; i < entities.Length && indices.Length < 3; i++)
            {
                var entity = entities[i];
                if (manager.HasComponent<Dead>(entity) && !manager.HasComponent<AssimilateTarget>(entity) && !manager.HasComponent<Indigestible>(entity))
                {
                    if (manager.HasComponent<Enemy>(entity) || manager.HasComponent<PlayerController>(entity))
                    {
                        float3 comparison = manager.GetComponentData<Unity.Entities.Position>(entity).Value;
                        comparison.y *= 2;

                        float comparisons = math.distance(location, comparison.xy), nv = comparisons;
                        if (comparisons <= 1 || nv < dist)
                        {
                            indices.Add(i);
                        }
                    }
                }
            }

            if(indices.Length > 0)
            {
                var projectile = m_Loadouts[m_CurrentLoadoutIndex].Projectiles[2];

                StartCoroutine(EatRoutine());

                IEnumerator EatRoutine()
                {
                    int indexer = 0;
                    while(indexer < indices.Length)
                    {
                        Character enemy   = manager.GetComponentObject<Enemy>(entities[indices[indexer]]);

                        if (!enemy)
                            enemy = manager.GetComponentObject<PlayerController>(entities[indices[indexer]]);

                        if (!enemy)
                            enemy = manager.GetComponentObject<Character>(entities[indices[indexer]]);

                        var lick    = Instantiate(projectile, enemy.Transform.position, Quaternion.identity) as Component;

                        lick.GetComponent<AssignPalette>()?.SetPalette(ActivePalette);

                        var renderer = lick.GetComponent<SpriteRenderer>();
                        renderer.sortingOrder = enemy.SortingOrder + 1;
                        renderer.color = DefaultColor;

                        lick.GetComponent<ScriptableAnimationAction>().Action = () =>
                        {
                            FMODUnity.RuntimeManager.PlayOneShot("event:/SFX/Characters/Skam/Eat", transform.position);
                        };

                        yield return new WaitForSecondsRealtime(0.1f);
                        indexer++;
                    }

                    entities.Dispose();
                    indices.Dispose();

                    EVENT_SPEND_AP(1);

                    yield break;
                }
            }
            else
            {
                entities.Dispose();
                indices.Dispose();
            }
        }

        /// <summary>
        /// Fades the corpse's alpha from 1 to 0 at 4 per second, so about 0.25 seconds. It stops if
        /// the character is destroyed first. Afterwards it destroys the GameObject, except for
        /// PlayerControllers, which are only faded.
        /// </summary>
        private IEnumerator CleanupBody(Character character)
        {
            float time = 1.0f;
            do
            {
                time = Mathf.Max(0, time - Time.deltaTime * 4);
                
                if (character == null)
                    yield break;

                character.m_Renderer.color = new Color(1, 1, 1, time);
                yield return null;
            } while (time > 0);

            if (character != null && !(character is PlayerController))
                Destroy(character.Transform.gameObject);
        }

        /// <summary>
        /// Starts fading this character's own blood pool, if it has one.
        /// </summary>
        public void CleanupBlood()
        {
            if (m_BloodPool != null)
                StartCoroutine(CleanupBlood(m_BloodPool.GetComponent<SpriteRenderer>()));
        }

        /// <summary>
        /// Fades alpha linearly to 0 over about one second, whatever the starting alpha. It stops
        /// if the renderer is destroyed mid-fade, and otherwise destroys the blood GameObject.
        /// </summary>
        private IEnumerator CleanupBlood(SpriteRenderer blood)
        {
            if (blood == null)
                yield break;
            
            float time = 0;
            Color color = blood.color;

            while(time < 1)
            {
                color.a = 1 - time;
                blood.color = color;
                
                time += Time.deltaTime;
                
                yield return null;

                if (blood == null)
                    yield break;
            }

            color.a       = 0;
            blood.color   = color;
            
            Destroy(blood.gameObject);
        }

        /// <summary>
        /// The int overload for animation events. TEAM values not handled in the switch leave the
        /// layer unchanged.
        /// </summary>
        public void EVENT_SET_LAYER(int team)
        {
            EVENT_SET_LAYER((TEAM)team);
        }

        public void EVENT_SET_LAYER(TEAM team)
        {
            switch (team)
            {
                case TEAM.HUNTER:
                    // m_DefaultLayer is updated together with the current layer.
                    gameObject.layer = m_DefaultLayer = (int)ElroMex.Layer.Hunter;
                    break;

                case TEAM.MONSTER:
                    gameObject.layer = m_DefaultLayer = (int)ElroMex.Layer.Monster;
                    break;

                case TEAM.NEUTRAL:
                    gameObject.layer = m_DefaultLayer = (int)ElroMex.Layer.Neutral;
                    break;
            }
        }

        /// <summary>
        /// Acts only when the stalk state actually changes and the loadout in use has an alternate
        /// run clip. That loadout is the identity's first when disguised, otherwise the current
        /// one. Otherwise m_StalkEnabled keeps its old value. The "Hunter_Sword_Run" slot gets the
        /// alternate clip while stalking and the stored default run clip after.
        /// </summary>
        public void SwapStalk(bool newState)
        {
            if (m_StalkEnabled != newState)
            {
                if ((IsDisguised && m_Identity.Loadout[0].AltRunAnimation) || (!IsDisguised && m_Loadouts[m_CurrentLoadoutIndex].AltRunAnimation))
                {
                    if (IsDisguised)
                        AnimatorOverrides["Hunter_Sword_Run"] = newState ? m_Identity.Loadout[0].AltRunAnimation : m_Identity.RunAnimation[0];
                    else if (newState && m_Loadouts[m_CurrentLoadoutIndex].AltRunAnimation)
                        AnimatorOverrides["Hunter_Sword_Run"] = m_Loadouts[m_CurrentLoadoutIndex].AltRunAnimation;
                    else
                        AnimatorOverrides["Hunter_Sword_Run"] = m_DefaultRunAnimation[m_CurrentLoadoutIndex];

                    m_StalkEnabled = newState;
                }
            }
        }

        public void UpdateLightingData(AnimationEvent e)
        {
            UpdateLightingData(e.objectReferenceParameter as LightingData);
        }

        /// <summary>
        /// New textures are applied only when the data differs from the last applied maps. Null
        /// data, or the same maps again, resets both textures to their defaults.
        /// </summary>
        public void UpdateLightingData(LightingData data)
        {
            if(data != null)
            {
                if (data.NormalMap != m_PrevNormalMap || data.EmissionMap != m_PrevEmissionMap)
                {
                    UpdateLightingData(data.NormalMap, data.EmissionMap);
                    return;
                }
            }

            UpdateLightingData(null, null);
        }

        public void UpdateLightingData(Texture2D normals, Texture2D emission)
        {
            UpdateLightingData(m_Renderer, normals, emission);
        }

        public void UpdateLightingData(SpriteRenderer renderer, Texture2D normals, Texture2D emission)
        {
            // The property block is read first so other per-renderer properties are kept. Null
            // textures fall back to m_BumpTex and m_BlackTex.
            MaterialPropertyBlock block = new MaterialPropertyBlock();

            renderer.GetPropertyBlock(block);

            block.SetTexture("_NormalTex",   normals  != null ? normals  : m_BumpTex);
            block.SetTexture("_EmissionTex", emission != null ? emission : m_BlackTex);

            renderer.SetPropertyBlock(block);

            // The fields store the given textures, null included, and the change check above
            // compares against them.
            m_PrevNormalMap = m_NormalMap = normals;
            m_PrevEmissionMap = m_EmissionMap = emission;
        }

        /// <summary>
        /// While the same animator state plays and its normalized time is below the target,
        /// playback runs at 2.5, or at 0.1 while ethereal. Speed returns to 1 when the target is
        /// reached or the state changes.
        /// </summary>
        IEnumerator AttackSpeedEnumerator(float time)
        {
            int hash = m_Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            AnimatorStateInfo info;

            while((info = m_Animator.GetCurrentAnimatorStateInfo(0)).normalizedTime < time && info.shortNameHash == hash)
            {
                PlaybackSpeed = IsEthereal ? 0.1f : 2.5f;
                yield return null;
            }

            PlaybackSpeed = 1.0f;
        }

        int LastCastUID { get; set; }

        /// <summary>
        /// Charges stamina only once per CastUID. Two AP events in the same cast, each with amount
        /// 1, lower Stamina by 1 in total.
        /// </summary>
        public void EVENT_SPEND_AP(int amount)
        {
            if (LastCastUID != CastUID)
            {
                Stamina -= amount;
                LastCastUID = CastUID;
            }
        }

        public void EVENT_FORCE_JOYSTICK_INPUT(float multiplier)
        {
            // Scales the multiplier by the facing value, so the push follows the way the character
            // faces.
            DangerInput = multiplier * Facing.Value;
        }

        public void EVENT_SPEND_STAMINA()
        {
            // Drains STAMINA_ACTION_COST times the maximum from the guard meter, clamped to 0 and
            // m_MaxGuardMeter.
            m_GuardMeter = math.clamp(m_GuardMeter - ( m_MaxGuardMeter * STAMINA_ACTION_COST ), 0, m_MaxGuardMeter);
        }

        public void EVENT_KNOCKDOWN()
        {
            // Being knocked down also releases any ledge catch.
            KnockedDown = true;
            LedgeCaught = false;
        }

        public void EVENT_RECOVER()
        {
            KnockedDown = false;
        }

        /// <summary>
        /// A zero-strength morale test aimed at the character itself.
        /// </summary>
        public void EVENT_MORALE_TEST() => CastMoraleEvent(0, Components.MoraleEvent.CONDITION.AFFECT_SELF | Components.MoraleEvent.CONDITION.TRIGGER_TEST, 1f);

        /// <summary>
        /// Clears every queued input trigger, including all eight special slots, clears AttackHit,
        /// and stops any buffered ability coroutine so no queued action fires after this point.
        /// </summary>
        public void EVENT_CLEAR_INPUTS()
        {
            m_Animator.ResetTrigger(Property.Event.Attack);
            m_Animator.ResetTrigger(Property.Event.HeavyAttack);
            m_Animator.ResetTrigger(Property.Event.Dodge);
            m_Animator.ResetTrigger(Property.Event.Jump);
            m_Animator.ResetTrigger(Property.Event.Special);
            m_Animator.ResetTrigger(Property.Event.Specials[0]);
            m_Animator.ResetTrigger(Property.Event.Specials[1]);
            m_Animator.ResetTrigger(Property.Event.Specials[2]);
            m_Animator.ResetTrigger(Property.Event.Specials[3]);
            m_Animator.ResetTrigger(Property.Event.Specials[4]);
            m_Animator.ResetTrigger(Property.Event.Specials[5]);
            m_Animator.ResetTrigger(Property.Event.Specials[6]);
            m_Animator.ResetTrigger(Property.Event.Specials[7]);
            m_Animator.ResetTrigger(Property.Event.Loadout);
            m_Animator.ResetTrigger(Property.Event.GuardHit);
            m_Animator.ResetTrigger(Property.Event.Slide);

            AttackHit = false;
            
            if (m_BufferedAbility != null)
            {
                StopCoroutine(m_BufferedAbility);
                m_BufferedAbility = null;
            }
        }

        public void EVENT_CANCEL_WINDOW_START() => JumpCancelReady = true;
        public void EVENT_CANCEL_WINDOW_END() => JumpCancelReady = false;
        public void EVENT_ATK_CANCEL_START() => AttackCancelReady = true;
        public void EVENT_ATK_CANCEL_END() => AttackCancelReady = false;
        /// <summary>
        /// Uses up an open attack-cancel window. If an attack landed, playback is sped up until the
        /// state reaches the given normalized time. Both flags are cleared so the speed-up runs at
        /// most once per hit.
        /// </summary>
        public void EVENT_ATK_CANCEL_ENTRY(float time)
        {
            if (AttackCancelReady)
            {
                AttackCancelReady = false;
                if (AttackHit)
                {
                    StartCoroutine(AttackSpeedEnumerator(time));
                    AttackHit = false;
                }
            }
        }

        public void EVENT_RECOVER_VARIABLE()
        {
            // Starts RecoverSpeedEnumerator on this character.
            StartCoroutine(RecoverSpeedEnumerator());
        }
    }
}
