/*
 * Sets up a character's runtime state and drives its movement on each physics step. Awake caches
 * sibling and parent components and builds physics materials and 1x1 textures when they are still
 * unset. It copies the loadouts and the animator controller so that later edits stay on this
 * instance, applies the palette and, when an entity exists, seeds its ECS components and buffers.
 * OnEnable and OnDisable add and remove the character in UpdateManager and in the active-character
 * map keyed by m_UID. FixedUpdateMe ticks timers and meters, runs queued physics actions and asks
 * IsGrounded whether the character is on the ground. It then sets gravity, drag, capsule shape and
 * forces for the current state and passes the results to the animator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.Rendering;
using BeardedManStudios.Forge.Networking.Generated;

namespace ElroMex
{
    using Interactables;
    using Components;

    public partial class Character : MonoBehaviour, UpdaterInterface, IInteractable
    {
        /// <summary>
        /// Clones o at position with no rotation and returns the clone; the caller casts it to the
        /// type it needs.
        /// </summary>
        public UnityEngine.Object CreateObject(UnityEngine.Object o, Vector3 position)
        {
            return UnityEngine.Object.Instantiate(o, position, Quaternion.identity);
        }

        /// <summary>
        /// Clones o under parent; passing false to Instantiate places the clone relative to parent
        /// instead of keeping its world position.
        /// </summary>
        public UnityEngine.Object CreateObject(UnityEngine.Object o, Transform parent)
        {
            return UnityEngine.Object.Instantiate(o, parent, false);
        }

        public void ReplaceAnimation(string state, AnimationClip clip)
        {
            // Writes into the per-instance override controller that Awake creates, which only
            // happens when an Animator is present.
            AnimatorOverrides[state] = clip;
        }

        /// <summary>
        /// Coroutine that lowers the renderer alpha from 0.95 to 0.75 in steps of 0.05, holding
        /// each step for two frames. After each hold it stops if IsInvisible has turned false,
        /// leaving the last alpha it set in place.
        /// </summary>
        private IEnumerator FadeInvisible()
        {
            Color c = m_Renderer.color;

            c.a = 0.95f;
            m_Renderer.color = c;
            yield return null;
            yield return null;
            if (!IsInvisible) yield break;

            c.a = 0.9f;
            m_Renderer.color = c;
            yield return null;
            yield return null;
            if (!IsInvisible) yield break;

            c.a = 0.85f;
            m_Renderer.color = c;
            yield return null;
            yield return null;
            if (!IsInvisible) yield break;

            c.a = 0.8f;
            m_Renderer.color = c;
            yield return null;
            yield return null;
            if (!IsInvisible) yield break;

            c.a = 0.75f;
            m_Renderer.color = c;
        }

        protected virtual void Awake()
        {
            // The two materials are created only when PhysMatFullFriction is still unset.
            // HideAndDontSave keeps them out of the hierarchy and out of saved scenes.
            if (!PhysMatFullFriction)
            {
                PhysMatFullFriction = new PhysicsMaterial2D()
                {
                    bounciness = 0,
                    friction = 1.25f,
                    hideFlags = HideFlags.HideAndDontSave
                };
                PhysMatDefault = new PhysicsMaterial2D()
                {
                    bounciness = 0,
                    friction = 0,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            // Stats is released in OnDestroy; stamina regeneration in FixedUpdateMe reads
            // Stats.EnergyRegenerationBonus, so Init must run before the first physics step.
            Stats.Init();

            // https://forum.unity.com/threads/black-1x1-sprite-for-background-always-interfering-with-other-sprites.250497/
            if (m_BlackTex == null)
            {
                // The passable filter is built in the same branch as the black texture, so it is
                // set only when that texture is still null.
                m_BlackTex = new Texture2D(1, 1);
                m_BlackTex.SetPixel(0, 0, Color.black);
                m_BlackTex.Apply();

                m_PassableFilter = new ContactFilter2D();
                m_PassableFilter.useLayerMask = true;
                // IsGrounded and the ledge raycast in FixedUpdateMe clear these mask bits from
                // their own filters to ignore the passable layers.
                m_PassableFilter.layerMask = 98304;
            }

            if (m_BumpTex == null)
            {
                m_BumpTex = new Texture2D(1, 1);
                // (0.5, 0.5, 1) is the flat tangent-space normal, the neutral value for a normal
                // map.
                m_BumpTex.SetPixel(0, 0, new Color(0.5f, 0.5f, 1.0f, 1f));
                m_BumpTex.Apply();
            }

            CharacterID = m_ID;

            m_AudioParameters.Add("cID", (float)CharacterID);
            m_AudioParameters.Add("GroundType", 1f);

            if (m_ChildRenderers != null && m_ChildRenderers.Length > 0)
                ChildRenderers = new List<SpriteRenderer>(m_ChildRenderers);

            MaxHealth = m_Health;

            // m_Transform is the parent when one exists, so movement code moves the parent while
            // Start records the sprite's local offset from it; without a parent both refer to the
            // same transform.
            SpriteTransform = transform;
            m_Transform = SpriteTransform.parent;
            if (m_Transform == null)
                m_Transform = SpriteTransform;
            m_CutsceneTriggers = GetComponent<CutsceneTriggers>();
            // GetComponentInParent checks this object first, so the rigidbody and collider can sit
            // here or on the parent.
            m_RigidBody = GetComponentInParent<Rigidbody2D>();
            m_Animator = GetComponent<Animator>();
            m_Renderer = GetComponent<SpriteRenderer>();
            m_Collider = GetComponentInParent<CapsuleCollider2D>();
            m_Entity = GetComponent<GameObjectEntity>();
            m_HitboxManager = GetComponent<HitboxManager>();
            // The assignment inside the comparison stores the SortingGroup and records whether it
            // exists in one step.
            m_HasSortingGroup = (m_SortingGroup = GetComponent<SortingGroup>()) != null;
            m_DefaultLayer = gameObject.layer;

            // Ground contacts must have a normal between 30 and 150 degrees, that is within 60
            // degrees of straight up, so walls and ceilings do not count as ground.
            m_TerrainFilter.useLayerMask = true;
            m_TerrainFilter.layerMask = m_GroundLayer;
            m_TerrainFilter.useNormalAngle = true;
            m_TerrainFilter.minNormalAngle = 30;
            m_TerrainFilter.maxNormalAngle = 150;

            m_DefaultColor = m_Renderer == null ? Color.white : m_Renderer.color;

            Stamina = m_MaxStamina;
            m_GuardMeter = m_MaxGuardMeter;

            // Each wait object is built once and reused by coroutines; its lambda is checked again
            // every time it is polled.
            m_HitstopTrigger = new WaitUntil(() => m_Animator.GetBool(Property.Boolean.Hitstop));
            YieldUntilGrounded = new WaitUntil(WaitUntilGrounded);

            m_AbilityInProgress = new WaitWhile(() => BufferAbilityInput);

            // Sized to m_Loadouts so RefreshLoadouts can store each default run clip by index; it
            // has to exist before RefreshLoadouts writes to it.
            m_DefaultRunAnimation = new AnimationClip[m_Loadouts.Length];

            // Each rigidbody gets its own full-friction material rather than the shared
            // PhysMatFullFriction.
            m_RigidBody.sharedMaterial = new PhysicsMaterial2D() { bounciness = 0, friction = 1.25f, hideFlags = HideFlags.HideAndDontSave };

            if (m_Animator != null)
            {
                // Wrapping the current controller gives this character a private override set, so
                // ReplaceAnimation leaves other characters that share the base controller
                // unchanged.
                m_Animator.runtimeAnimatorController = AnimatorOverrides = new AnimatorOverrideController(m_Animator.runtimeAnimatorController);

                RefreshLoadouts();
            }

            // SetLoadout runs after RefreshLoadouts and so works on the per-instance copies when
            // an Animator is present.
            if (m_Loadouts.Length > 0)
                SetLoadout(0, true);

            Hooks.OnLoadoutChange?.Invoke();

            // Child renderers get their lighting refreshed only when a palette is set; the main
            // renderer is refreshed with null lighting data on the next step in every case.
            if (m_ActivePalette != null)
            {
                SetPalette(m_ActivePalette);
                if (ChildRenderers != null)
                    for (int i = 0; i < ChildRenderers.Count; i++)
                        UpdateLightingData(ChildRenderers[i],    null, null);
            }

            UpdateLightingData((LightingData)null);

            if (!m_NoBlobShadow)
                BlobShadow.Instantiate(this);

            // Seeds the entity with default values: morale 100, a morale aura with delta 2 and
            // range 10 for the entity's own team, facing -1 when FlipX is set and 1 otherwise,
            // zero suspicion and alertness, and the current 2D position. Team is read from the
            // entity, so the entity must already carry Team data.
            if (m_Entity != null)
            {
                this.UpdateEntityData(Location.Null);
                this.UpdateEntityData(new Morale() { Value = 100 });
                this.UpdateEntityData(new MoraleAura()
                {
                    Delta = 2,
                    Range = 10f,
                    Team = this.GetEntityData<Team>(m_Entity.EntityManager, m_Entity.Entity).Value
                });
                this.UpdateEntityData(new Visibility());
                this.UpdateEntityData(new DurationUnseen());
                this.UpdateEntityData(new RankData(-1, -1, RankFormation.ThreeByThree, 9));
                this.UpdateEntityData(new Snare() { Strength = m_SnareStrength });
                this.UpdateEntityData(new SnareModifier() { Value = m_SnareMovementModifier });
                this.UpdateEntityData(new Facing() { Value = FlipX ? -1 : 1 });
                this.UpdateEntityData(new SuspicionData() { Value = 0 });
                this.UpdateEntityData(new ElroMex.Components.Alertness() { Value = 0 });
                this.UpdateEntityData(new Unity.Entities.Position((float2)(Vector2)Transform.position));

                {
                    // Suspicion starts with one entry that targets the entity itself, Greeted
                    // starts empty, and History starts with the current position.
                    var buff = m_Entity.EntityManager.AddBuffer<ElroMex.Components.Suspicion>(m_Entity.Entity);
                    buff.Add(new ElroMex.Components.Suspicion()
                    {
                        Target = m_Entity.Entity,
                    });
                }
                {
                    var buff = m_Entity.EntityManager.AddBuffer<ElroMex.Components.Greeted>(m_Entity.Entity);
                }
                {
                    var buff = m_Entity.EntityManager.AddBuffer<ElroMex.Components.History>(m_Entity.Entity);
                    buff.Add(new ElroMex.Components.History()
                    {
                        Position = (float2)(Vector2)Transform.position
                    });
                }
            }

            FlipX = FlipX; // force update visuals
        }

        public void RefreshLoadouts()
        {
            // Replaces each loadout with a copy and gives it a new override controller filled with
            // the old controller's overrides, so later changes stay on this character. Calling it
            // again copies the copies.
            for (int i = 0; i < m_Loadouts.Length; i++)
            {
                m_Loadouts[i] = Instantiate(m_Loadouts[i]);

                // Pre-sized to overridesCount so GetOverrides can fill it without growing.
                var buff = new List<KeyValuePair<AnimationClip, AnimationClip>>(m_Loadouts[i].AnimatorOverride.overridesCount);
                var o = new AnimatorOverrideController(m_Loadouts[i].AnimatorOverride);
                m_Loadouts[i].AnimatorOverride.GetOverrides(buff);
                o.ApplyOverrides(buff);
                m_Loadouts[i].AnimatorOverride = o;

                // Stores the clip each loadout maps to the Hunter_Sword_Run key as that loadout's
                // default run animation.
                m_DefaultRunAnimation[i] = m_Loadouts[i].AnimatorOverride["Hunter_Sword_Run"];
            }
        }

        public static void ApplyPalette(Renderer renderer, SpritePalette palette)
        {
            // The renderer's current block is read first, so only the palette texture changes and
            // other per-renderer properties survive; the shared material is left untouched.
            var lMPB = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(lMPB);
            lMPB.SetTexture(Property.Shader.PaletteTexture, palette.Texture);
            renderer.SetPropertyBlock(lMPB);
        }

        public void SetPalette(SpritePalette palette)
        {
            // The palette goes to the main renderer, every child renderer and the tentacle manager
            // when one is present; after that it is recorded as ActivePalette.
            ApplyPalette(m_Renderer, palette);

            if (ChildRenderers != null)
                for (int i = 0; i < ChildRenderers.Count; i++)
                    ApplyPalette(ChildRenderers[i], palette);

            if(TentacleManager != null)
                TentacleManager.ApplyPalette(palette);

            ActivePalette = palette;
        }

        protected virtual void Start()
        {
            m_NormalMap = null;
            m_PrevEmissionMap = m_PrevNormalMap = m_EmissionMap = null;
            // Records the sprite's local offset from its parent; this relies on Awake having set
            // SpriteTransform.
            m_Origin = SpriteTransform.localPosition;

            if (m_SkipIntroOnSpawn)
                m_Animator.PlayInFixedTime(State.Idle);
        }

        protected virtual void OnEnable()
        {
            UpdateManager.AddItem(this);

            // A character without a networkObject gets a fresh id from the counter each time it is
            // enabled; a networked character keeps its current m_UID.
            if(networkObject == null)
                m_UID = ++m_UIDCounter;

            m_ActiveCharacters[m_UID] = this;

            m_Poise = 0f;
        }

        protected virtual void OnDisable()
        {
            UpdateManager.RemoveItem(this);

            // Removes the same m_UID key that OnEnable registered.
            m_ActiveCharacters.Remove(m_UID);
        }

        protected virtual void OnDestroy()
        {
            Stats.Dispose();
        }

        public float2 JoystickInput { get => m_JoystickInput; set => m_JoystickInput = value; }

        public float DangerInput {
            get {
                // Each read decays the stored value: its magnitude shrinks by 4 × fixedDeltaTime
                // toward zero, keeping its sign, and the result is written back. With a step of
                // 0.02, a value of 1 reads 0.92, then 0.84, and reaches 0 on the 13th read, so
                // every read counts.
                float val = math.max( 0f, math.abs(m_DangerInput) - (Time.fixedDeltaTime * 4f) );

                return m_DangerInput = val * math.sign( m_DangerInput );
            } 
            set => m_DangerInput = value;
        }

        protected void SetPassableMode()
        {
            // Passable while down is held outside a slide, or while rising in the air; in every
            // other case, including falling, it is turned off.
            if ((DownAction && CurrentAnimatorStateID() != State.Slide) || (m_RigidBody.velocity.y > 0 && !Grounded))
            {
                IsPassable = true;
            }
            else
            {
                IsPassable = false;
            }
        }

        public void ForcePassableMode(int passable)
        {
            // An argument of 1 turns passable mode on; any other value restores m_TempLayer on the
            // rigidbody's object, but only when the character is currently passable.
            if (passable == 1)
            {
                IsPassable = true;
            }
            else if(IsPassable)
            {
                m_RigidBody.gameObject.layer = m_TempLayer;
                m_Passable = false;
            }
        }

        protected bool IsGrounded()
        {
            // Reports grounded while m_TimeAirborne is below 0.15, so a brief loss of contact is
            // forgiven. With a 0.02 step, starting from 0, the seventh step without contacts
            // reaches 0.14 and still counts as grounded; the eighth reaches 0.16 and does not.
            int contacts = m_RigidBody.GetContacts(m_TerrainFilter, m_GroundedResults);
            if (contacts > 0)
            {
                Vector2 accum = Vector3.zero;
                for (int i = 0; i < contacts; i++)
                    accum += m_GroundedResults[i].normal;

                // The mean of the contact normals, not renormalised: contacts with normals (0,1)
                // and (0.6,0.8) give (0.3,0.9).
                m_GroundNormal = accum / contacts;

                m_TimeAirborne = math.clamp(m_TimeAirborne - 0.25f, 0, 1);
                // lastGroundedFrame counts airborne steps up to 7 and drops by one for each
                // grounded step.
                lastGroundedFrame = math.clamp(lastGroundedFrame - 1, 0, 7);
            }
            else
            {
                if (!LedgeCaught)
                {
                    // Rays then do not hit this character's own collider where they start;
                    // resetting slot 0 first means a miss leaves a null collider.
                    Physics2D.queriesStartInColliders = false;
                    m_RaycastResults[0] = m_NullRaycast;
                    if (IsPassable)
                    {
                        // While passable, the passable layers are masked out for this probe, and
                        // the previous mask is restored afterwards.
                        var prev = m_TerrainFilter.layerMask;
                        m_TerrainFilter.layerMask &= ~m_PassableFilter.layerMask;
                        // Cast from the collider's centre with length height + 0.1, the ray
                        // reaches 0.1 plus half the height below the collider's bottom.
                        Physics2D.Raycast(m_Collider.bounds.center, Vector2.down, m_TerrainFilter, m_RaycastResults, m_Collider.bounds.size.y + 0.1f);
                        m_TerrainFilter.layerMask = prev;
                    }
                    else
                    {
                        Physics2D.Raycast(m_Collider.bounds.center, Vector2.down, m_TerrainFilter, m_RaycastResults, m_Collider.bounds.size.y + 0.1f);
                    }

                    if (m_RaycastResults[0].collider != null)
                    {
                        m_GroundNormal = m_RaycastResults[0].normal;
                        // During the first 0.1 s in the air the body is pulled toward the hit
                        // point's height at up to 4 units per second.
                        if (m_TimeAirborne < 0.1f)
                            m_Transform.position = Vector3.MoveTowards(m_Transform.position, new Vector3(m_Transform.position.x, m_RaycastResults[0].point.y, m_Transform.position.z), 4f * Time.fixedDeltaTime);
                    }
                }

                m_TimeAirborne = math.clamp(m_TimeAirborne + Time.fixedDeltaTime, 0, 1);
                lastGroundedFrame = math.clamp(lastGroundedFrame + 1, 0, 7);
            }

            return m_TimeAirborne < 0.15f;
        }

        public virtual void UpdateMe() { }

        public virtual void LateUpdateMe() 
        {
            Hooks.OnLateUpdate?.Invoke();

            // Resets after the hooks run, so any slowdown has to be set again every frame.
            MovementModifier = 1f;
        }
        public virtual void FixedUpdateMe()
        {
            #region reusable/composable
            float dT = Time.fixedDeltaTime, t = Time.time;

            m_KnockbackLockTimer -= dT;

            // Maps the dot product of the velocity direction and straight down from [-1,1] to
            // [0,1]: moving straight down gives 1, straight up 0 and sideways 0.5.
            m_Animator.SetFloat(Property.Float.KnockDotY, Mathf.InverseLerp(-1f, 1f, math.dot(new float2(0f, -1f), m_RigidBody.velocity.normalized)));
            if (networkObject == null || networkObject.IsOwner)
            {
                // Only the owner, or a character with no network object, applies the out-of-bounds
                // kill below y = -15, dealing 9999 damage from itself.
                if (m_Transform.position.y <= -15f && m_Health > 0f)
                    OnHitReceived(9999f, 0f, Vector2.zero, this);
            }

            if (PhysicsActionPauseTimer > 0f)
            {
                PhysicsActionPauseTimer -= dT;
            }
            else
            {
                // Queued actions run in order until the queue is empty or one of them sets
                // PhysicsActionPauseTimer above zero, which holds the rest for later steps.
                while (PhysicsActionStack.Count > 0 && PhysicsActionPauseTimer <= 0f)
                {
                    PhysicsActionStack.Dequeue().Invoke();
                }
            }

            var oldFoot = m_Footing;
            // Footing moves toward m_TargetFooting at rate 4 per second; when it shrinks, the
            // transform is lowered by the same amount, while increases leave the transform where
            // it is.
            m_Footing = math.lerp(m_Footing, m_TargetFooting, dT * 4);
            var delta = oldFoot - m_Footing;
            if(delta > 0)
                m_Transform.position = new Vector3(m_Transform.position.x, m_Transform.position.y - delta, m_Transform.position.z);
            // A smoothed copy of the rigidbody velocity that follows at rate 1.5 while horizontal
            // speed is rising and at rate 4 while it is falling.
            m_Velocity = Vector2.Lerp(m_Velocity, RigidBody.velocity, dT * ((math.abs(m_Velocity.x) < math.abs(RigidBody.velocity.x)) ? 1.5f : 4f));

            // For networked characters, NetworkUpdate can end the step here, skipping meters and
            // movement.
            if (networkObject != null && NetworkUpdate())
                return;


            // Stamina regains 0.1 per second times the energy bonus multiplier, but only when the
            // character is neither ethereal nor guarding and has no buffered ability input.
            var staminaDelta = (dT / 10f) * Stats.EnergyRegenerationBonus.Multiplier;
            if (IsEthereal)
            {
                // Each second drains STAMINA_ACTION_COST of the full guard meter. Refreshing
                // m_LastActionTime means guard regeneration cannot start until a second after the
                // ethereal state ends, and an empty meter ends that state.
                m_GuardMeter -= dT * (STAMINA_ACTION_COST * m_MaxGuardMeter);
                if (m_GuardMeter <= 0f)
                    IsEthereal = false;

                m_LastActionTime = t;
            }
            else if (IsGuarding)
            {
                m_GuardMeter -= dT * GUARD_DECAY_RATE;
                if (m_GuardMeter <= 0f)
                    IsGuarding = false;
            }
            else
            {
                if (Time.time - m_LastActionTime > 1f)
                    m_GuardMeter += dT * GUARD_REGEN_RATE;
                if (!BufferAbilityInput)
                    Stamina += staminaDelta;
            }

            if (IsDisguised)
            {
                // At least GUARD_DECAY_RATE is drained per second, and more at higher speed: 0.5 *
                // |round(vx)| / 9 per second.
                var delt = math.max(dT * GUARD_DECAY_RATE, dT * (0.5f * math.abs((math.round(RigidBody.velocity.x)) / 9f)));
                m_GuardMeter -= delt;
                if (delt > 0f)
                {
                    m_LastActionTime = Time.time;
                }
                // An empty meter drops the disguise only while grounded and not on a ledge;
                // otherwise the meter stays at zero until both hold.
                if (m_GuardMeter <= 0f && Grounded && !LedgeCaught)
                    StartCoroutine(DropDisguiseSafely());
            }

            // Volatile armour loses one point roughly every 0.67 s (1 / 1.5) and is capped at
            // m_MaxArmor minus Armor.
            m_VolatileFraction += dT * 1.5f;
            if(m_VolatileFraction >= 1f)
            {
                VolatileArmor = math.clamp(VolatileArmor - 1, 0, m_MaxArmor - Armor);
                m_VolatileFraction = 0f;
            }


            // Clamped after every adjustment above, so those branches may overshoot within a step.
            m_GuardMeter = Mathf.Clamp(m_GuardMeter, 0f, m_MaxGuardMeter);
            Stamina = Mathf.Clamp(Stamina, 0f, m_MaxStamina);


            // Climbing moves the transform directly by the inverted joystick y at 4 units per
            // second, then ends the step, skipping grounding, gravity and the animator updates
            // below.
            if (IsClimbing)
            {
                float climbAmount = -m_JoystickInput.y;
                m_Transform.position += new Vector3(0, climbAmount * 4f * Time.deltaTime, 0);

                m_Animator.SetFloat(Property.Float.VelocityY, climbAmount);
                return;
            }
            #endregion

            float dgrInp = DangerInput;
            // The stronger of the decaying danger input and the joystick x wins: danger 0.9
            // against joystick 0.3 gives 0.9, and danger values are clamped to [-1,1].
            float jInp = math.abs(dgrInp) > math.abs(m_JoystickInput.x) ? math.clamp(dgrInp, -1f, 1f) : m_JoystickInput.x;

            bool hasJumped = checkflag(InputState, INPUTFLAG.JUMP);
            UpAction = checkflag(InputState, INPUTFLAG.UP) || (LedgeCaught && checkflag(InputState, m_LedgeClimbDirection));
            DownAction = checkflag(InputState, INPUTFLAG.DOWN);

            // Snare scales each direction separately, using x for leftward input and y for
            // rightward input. With (0.25, 0.5), an input of -1 becomes -0.75 and an input of 1
            // becomes 0.5.
            jInp *= 1f - (jInp < 0f ? m_SnareMovementModifier.x : m_SnareMovementModifier.y);

            // Ground layers with triggers off, used for ledge catching and for the ledge ground
            // check below.
            ContactFilter2D filter = new ContactFilter2D();
            filter.SetLayerMask(m_GroundLayer);
            filter.useTriggers = false;
            filter.useLayerMask = true;

            Grounded = IsGrounded();
            // Full friction applies only when standing on ground, not knocked back or down, with
            // input under 0.15, which holds the body in place.
            if (Grounded && !KnockedBack && !KnockedDown && math.abs(jInp) < 0.15)
            {
                FrictionMode = PhysMatMode.FULLFRICTION;
            }
            else
            {
                FrictionMode = PhysMatMode.DEFAULT;
            }

            SetPassableMode();

            if (LedgeCaught == false)
            {
                if (IsEthereal)
                {
                    m_RigidBody.gravityScale = m_NormalGravity;
                    // Ethereal movement moves the transform directly at up to 25 units per second
                    // instead of applying forces.
                    Transform.position = Vector3.MoveTowards(Transform.position, Transform.position + (Vector3)(m_JoystickInput * Vector3.right).normalized, Time.fixedDeltaTime * 25);
                }
                else if (Grounded)
                {
                    m_RigidBody.gravityScale = m_NormalGravity;

                    // A tangent along the ground built from the normal's y magnitude, so the
                    // ground force follows the slope: a normal of (0,1) gives (1,0), and (0.6,0.8)
                    // gives (0.8,-0.6).
                    var tangent = new Vector2(Mathf.Abs(m_GroundNormal.y), -m_GroundNormal.x).normalized;
                    // The capsule drops by footing/2.3 plus 0.125. A slide lowers it a further
                    // 0.575 and shrinks it to 1×1; standing widens it by 0.75.
                    var offset = new Vector2(0, (-Footing / 2.3f) - 0.125f);

                    if (CurrentAnimatorStateID() == State.Slide)
                    {
                        CapsuleOffset = m_Loadouts[m_CurrentLoadoutIndex].CapsuleOffset - new Vector2(0, 0.575f) + offset;
                        CapsuleSize = new Vector2(1f, 1f);
                    }
                    else
                    {
                        CapsuleOffset = m_Loadouts[m_CurrentLoadoutIndex].CapsuleOffset + offset;
                        CapsuleSize = new Vector2(m_BodySize.x + 0.75f, m_BodySize.y);
                    }

                    m_RigidBody.drag = m_GroundDrag;
                    m_RigidBody.AddForce(jInp * m_GroundSpeed * m_AnimationMovementModifier * MovementModifier * tangent);

                    m_JumpTimer -= dT;
                }
                else // no ground
                {
                    if (Transform.position.y > JumpApex.y)
                        JumpApex.y = Transform.position.y;

                    // The decrement sits in the condition, so the timer ticks every airborne step.
                    // Falling gravity applies once the timer runs out and jump is either released
                    // or the body is already falling; positive joystick y adds up to 2 in either
                    // branch.
                    if ((m_JumpTimer -= dT) <= 0 && (!hasJumped || m_RigidBody.velocity.y < 0f))
                        m_RigidBody.gravityScale = m_FallingGravity * m_Loadouts[m_CurrentLoadoutIndex].FallingGravityMultiplier + math.max(0, m_JoystickInput.y * 2f);
                    else
                        m_RigidBody.gravityScale = m_NormalGravity + math.max(0, m_JoystickInput.y * 2f);

                    {
                        var offset = new Vector2(0, (-Footing / 2.3f) - 0.125f);
                        CapsuleOffset = m_Loadouts[m_CurrentLoadoutIndex].CapsuleOffset + offset;
                        CapsuleSize = new Vector2(m_BodySize.x, m_BodySize.y);

                        m_RigidBody.drag = m_AirDrag;

                        var stateHash = Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
                        // Air control and ledge catching happen only in the jump and aerial-attack
                        // states and never while knocked down.
                        if (!KnockedDown && (stateHash == State.JumpStart || stateHash == State.JumpIdle || stateHash == State.JumpFinish || stateHash == State.AerialAttack))
                        {
                            var x = m_RigidBody.velocity.x;
                            // Air control fades as speed in the input direction grows, scaling by
                            // 1 - (min(|x|,10)/10)²: at x = 5 with matching input it is 75% of
                            // m_AirSpeed, and at 10 or more it is zero. Input against the motion
                            // gets the full m_AirSpeed.
                            float speed = math.sign(jInp) == math.sign(x) ? jInp * math.lerp((float)m_AirSpeed, 0f, math.pow(math.clamp(math.abs(x) / 10f, 0f, 1f), 2)) : jInp * m_AirSpeed;

                            m_RigidBody.AddForce(new Vector2(speed * m_AnimationMovementModifier * MovementModifier, 0f));
                            TryLedgeCatch(filter, t, hasJumped);
                        }
                    }

                }
            }
            else
            {
                // On a ledge the body is held still; being knocked down, or holding down when
                // direction changes are allowed, releases it with falling gravity.
                m_RigidBody.velocity = Vector2.zero;
                if (KnockedDown || (CanChangeDirection && checkflag(InputState, INPUTFLAG.DOWN)))
                {
                    LedgeCaught = false;
                    m_RigidBody.gravityScale = m_FallingGravity * m_Loadouts[m_CurrentLoadoutIndex].FallingGravityMultiplier;
                }
                else
                {
                    Physics2D.queriesStartInColliders = true;
                    m_RaycastResults[0] = m_NullRaycast;
                    // Otherwise a ray from the collider centre down half its height, ignoring
                    // passable layers, checks for ground. A hit releases the ledge, marks the
                    // character grounded and resets the airborne counters.
                    filter.layerMask.value &= ~(m_PassableFilter.layerMask.value);
                    if (Physics2D.Raycast(m_Collider.bounds.center, Vector2.down, filter, m_RaycastResults, m_Collider.bounds.extents.y) > 0)
                    {
                        LedgeCaught = false;
                        m_RigidBody.gravityScale = m_FallingGravity * m_Loadouts[m_CurrentLoadoutIndex].FallingGravityMultiplier;
                        Grounded = true;
                        m_TimeAirborne = 0;
                        lastGroundedFrame = 0;
                    }
                }

            }

            AnimVelocityX = Mathf.Abs(jInp);
            AnimVelocityXFacing = jInp * Facing.Value;

            var rigidVel = m_RigidBody.velocity.x;

            AnimVelocityXSigned = rigidVel;
            // Positive when input and horizontal motion point the same way, negative when they
            // oppose.
            JoystickXDotProduct = math.dot(rigidVel, jInp);
            AnimUnsignedXSpeed = math.abs(rigidVel);

            // Carries the input magnitude, negated when Mirror is false.
            m_Animator.SetFloat(Property.Float.MirrorX, Mirror ? Mathf.Abs(jInp) : - Mathf.Abs(jInp));
            // While knocked back the animator always sees the character as not grounded, whatever
            // IsGrounded found.
            if (!KnockedBack)
            {
                m_Animator.SetBool(Property.Boolean.Grounded, Grounded);
            }
            else
            {
                m_Animator.SetBool(Property.Boolean.Grounded, false);
            }
        }
    }

}
