/*
 * Holds the state of a playable or AI game character and the properties that change it. Most
 * setters do more than store a value. They also push the value into Animator parameters, into
 * entity components on the linked entity, and, when the local peer owns the network object, into
 * the network object's synced fields. Several states have side effects that interact. Ethereal and
 * invisible both add and remove the Silent component, and the ethereal state runs coroutines that
 * spawn fading phantom sprites until a timer or a caller ends it. The static Timescale setter
 * reaches every active character to switch rigid-body interpolation when time slows down or
 * returns to normal speed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ElroMex;
using ElroMex.Components;
using ElroMex.Interactables;

using ElroMex.SchedulingJobs;
using UnityEngine;
using UnityEngine.Events;
using Unity.Entities;
using Unity.Mathematics;
using ElroMex.GameState;

using ITarget = Unity.Entities.IComponentData;
using static ElroMex.Components.EntityComponents;
using Random = UnityEngine.Random;

namespace ElroMex
{
    public partial class Character : MonoBehaviour, UpdaterInterface, IInteractable
    {
        #region Reference Data
        /// <summary>
        /// The character's own ID. TrueCharacterID always returns it, while CharacterID can differ
        /// and is reset to this value when a disguise is removed.
        /// </summary>
        [SerializeField] protected CharacterID m_ID;
        public    DisguiseConfigData m_Identity = null;

        private static Texture2D m_BlackTex;
        private static Texture2D m_BumpTex;

        protected Transform           m_Transform;
        protected Rigidbody2D         m_RigidBody;
        protected Animator            m_Animator;
        protected SpriteRenderer      m_Renderer;
        protected CapsuleCollider2D   m_Collider;

        //combat data
        private int m_Armor;
        /// <summary>
        /// Capped by the VolatileArmor setter so that Armor plus VolatileArmor never exceeds
        /// m_MaxArmor at the moment it is set.
        /// </summary>
        private int m_VolatileArmor;
        private float m_VolatileFraction;
        /// <summary>
        /// Upper bound for both Armor and VolatileArmor; neither setter clamps from below, so
        /// negative values are stored as given.
        /// </summary>
        public int m_MaxArmor;
        [Header("Combat Stats")]
        public bool  m_CanBlock;
        public bool  m_CanDodge;
        /// <summary>
        /// Together with m_OnLedge this decides CanRetreat.
        /// </summary>
        public bool  m_NoRetreat;
        public bool  m_SkipIntroOnSpawn;
        bool   m_Grounded;
        int    m_ComboCount;
        [HideInInspector] public bool m_OnLedge;

        //Animation Stuff
        public LoadoutData[] m_Loadouts;
        public int[]         m_BasicComboLength;
        [SerializeField] float[] m_CombatSize;

        [SerializeField] AnimationClip[] m_StalkAnimation;

        public Projectile[] m_Projectiles;
        public Sprite       m_LifebarSprite;

        [Header("Other")]
        [SerializeField] protected SpritePalette m_ActivePalette;
        SpritePalette m_CurrentPalette;
        public SpritePaletteGroup m_PaletteGroup;
        [SerializeField] SpriteRenderer[] m_ChildRenderers;

        public bool    m_NoBlobShadow;

        protected Vector3 m_Origin;

        protected float2 m_SnareMovementModifier;

        #endregion
        #region Character Stats

        //Movement stats
        protected AnimationClip[] m_DefaultRunAnimation;

        //other
        protected int   m_CurrentLoadoutIndex;
        /// <summary>
        /// X coordinate the character is snapped to when IsClimbing turns on.
        /// </summary>
        protected float m_LadderPosition;

        protected float m_Stamina;

        protected bool m_IsNearLadder;
        protected bool m_IsGuarding;

        protected int   m_DefaultLayer;

        protected Color m_DefaultColor;

        protected float m_LastActionTime;
        protected float m_JumpTimer;
        protected Vector2 m_Velocity;

        protected uint m_UID;

        #endregion
        #region States

        /// <summary>
        /// Exposed through BufferAbilityInput.
        /// </summary>
        [FriendlyName("Buffered Special")][SerializeField]
        [HideInInspector]
        protected bool m_BufferAbilityInput;

        protected WaitWhile  m_AbilityInProgress;
        protected Coroutine  m_BufferedAbility;
        protected CutsceneTriggers m_CutsceneTriggers;

        protected Vector2    m_JoystickInput;
        protected float      m_DangerInput;
        protected float      m_TimeAirborne;
        protected int        lastGroundedFrame;
        /// <summary>
        /// A default hit. IsPassable writes it into the first result slot before its raycast, so a
        /// stale hit from an earlier cast is not measured.
        /// </summary>
        protected RaycastHit2D m_NullRaycast;
        #endregion
        #region Animation Stuff

        public Texture2D m_NormalMap;
        protected Texture2D m_PrevNormalMap;
        public Texture2D m_EmissionMap;
        protected Texture2D m_PrevEmissionMap;

        HitboxManager m_HitboxManager;
        private bool m_HasSortingGroup;
        private UnityEngine.Rendering.SortingGroup m_SortingGroup;
        private float m_StanceOffset;
        private float m_LastStanceChange;
        private float m_Footing;
        private float m_TargetFooting;
        [SerializeField] 
        [FriendlyName("Additional Poise")]
        [HideInInspector]
        private float m_Poise;
        private bool  m_Shuffle;
        private bool  m_Mirror;
        float         m_KnockbackLockTimer;
        bool          m_IsClimbing;
        bool          m_LedgeCaught;
        float         m_LedgeBreakTime;
        /// <summary>
        /// Setting true also fires the AttackHit animator trigger; setting false only clears the
        /// field.
        /// </summary>
        protected bool AttackHit
        {
            get => m_AttackHit;
            set
            {
                m_AttackHit = value;
                if (value)
                    m_Animator.SetTrigger(Property.Event.AttackHit);
            }
        }
        bool          m_AttackHit;
        /// <summary>
        /// Layer the character was on before IsPassable moved it to layer 17; it is restored from
        /// here when passability ends.
        /// </summary>
        int           m_TempLayer;
        bool          m_DownAction;
        bool          m_Passable;
        protected float               m_PlaybackSpeed;
        protected bool                m_IsHeld;
        /// <summary>
        /// Holds +1 or -1, written by FlipX; -1 when the sprite is flipped.
        /// </summary>
        protected Facing              m_Facing;
        /// <summary>
        /// Returned by reference through JumpApex, so callers can change it directly.
        /// </summary>
        protected float2              m_LeftGroundAt;


        protected INPUTFLAG           m_LedgeDetachDirection;
        protected INPUTFLAG           m_LedgeClimbDirection;

        protected bool                m_StalkEnabled;

        protected float               PhysicsActionPauseTimer;

        public LayerMask              m_GroundLayer;

        protected GameObjectEntity    m_Entity;

        ContactFilter2D m_TerrainFilter;

        /// <summary>
        /// Static, so one filter is shared by every character; used by the downward raycast in the
        /// IsPassable setter.
        /// </summary>
        static ContactFilter2D  m_PassableFilter;

        bool m_IsDisguised;
        bool m_Ethereal;
        bool m_Invisible;
        #endregion

        #region Events and Hooks
        public UnityAction<Character>  OnDeath { get; set; }
        #endregion

        #region Properties

        /// <summary>
        /// Unlike CharacterID, this ignores any disguise and returns the serialized m_ID.
        /// </summary>
        public CharacterID TrueCharacterID => m_ID;
        public virtual CharacterID CharacterID { get; protected set; }
        /// <summary>
        /// Per-frame hook flags: by default only fixed and late updates are requested; subclasses
        /// can override them.
        /// </summary>
        public virtual bool m_UseUpdate => false;
        public virtual bool m_UseFixedUpdate => true;
        public virtual bool m_UseLateUpdate => true;

        protected CLASSTYPE ClassType { get; set; }

        public Transform Transform => m_Transform;
        public Transform SpriteTransform { get; protected set; }
        /// <summary>
        /// The setter caps the value at MaxHealth but has no lower bound. With MaxHealth 100,
        /// assigning 120 stores 100 and assigning -5 stores -5.
        /// </summary>
        public float Health
        {
            get => m_Health;
            set => m_Health = math.min(value, MaxHealth);
        }
        public float MaxHealth { get; set; }
        public int Armor { get => m_Armor; set { m_Armor = math.min(value, m_MaxArmor); } }
        /// <summary>
        /// The cap is the armor still free. With m_MaxArmor 10 and Armor 7, assigning 5 stores 3.
        /// It is checked only on assignment, so a later change to Armor does not re-clamp it.
        /// </summary>
        public int VolatileArmor { get => m_VolatileArmor; set => m_VolatileArmor = math.min(value, m_MaxArmor - Armor); }

        public float Stamina
        {
            get => m_Stamina;
            set{ m_Stamina = value; }
        }
        public float GuardMeter { get => m_GuardMeter; set => m_GuardMeter = value; }
        public virtual Vector2 Velocity => m_Velocity;
        public virtual bool CanTransform => true;

        public Rigidbody2D RigidBody => m_RigidBody;
        public CapsuleCollider2D  Collider => m_Collider;

        public float CombatSize { get; set; }

        #region Appearance

        public SpritePalette DefaultPalette => m_ActivePalette;
        public SpritePalette ActivePalette { get => m_CurrentPalette; protected set => m_CurrentPalette = value; }
        public Vector2 MovementSpeed
        {
            // Live rigid-body velocity, unlike Velocity, which returns the stored m_Velocity.
            get => m_RigidBody.velocity;
        }
        /// <summary>
        /// Reads and writes the capsule collider directly, so changes resize or shift collision at
        /// once.
        /// </summary>
        public Vector2 CapsuleOffset
        {
            get => m_Collider.offset;
            set => m_Collider.offset = value;
        }
        public Vector2 CapsuleSize
        {
            get => m_Collider.size;
            set => m_Collider.size = value;
        }
        public float2 SnareData { get => m_SnareMovementModifier; set => m_SnareMovementModifier = value; }
        public bool CanChangeDirection => m_AnimationAllowDirectionChange;
        public int CurrentLoadout => m_CurrentLoadoutIndex;
        public virtual float CurrentXP { get; set; }
        #endregion

        public uint UniqueID => m_UID;

        public List<AbilityData> Abilities { get => m_EquippedAbilities; set => m_EquippedAbilities = value; }
        public bool BufferAbilityInput { get => m_BufferAbilityInput; set => m_BufferAbilityInput = value; }

        public FMODAudioEvent OnHitAudioEvent { get; protected set; }

        /// <summary>
        /// Uses the network object's ID when one is attached, otherwise the local unique ID.
        /// </summary>
        protected uint NetworkId => networkObject?.NetworkId ?? m_UID;

        public bool CanRetreat => !m_OnLedge && !m_NoRetreat;

        public Color DefaultColor => m_DefaultColor;

        public List<SpriteRenderer> ChildRenderers{ get; set; }
        public SpriteRenderer SpriteRenderer => m_Renderer;
        /// <summary>
        /// With a SortingGroup only the group's order changes. Otherwise the main renderer gets the
        /// value and each child renderer gets value + 1, so children draw above it: setting 5 gives
        /// children 6.
        /// </summary>
        public int SortingOrder
        {
            get => m_HasSortingGroup ? m_SortingGroup.sortingOrder : m_Renderer.sortingOrder;
            set
            {
                if (m_HasSortingGroup)
                    m_SortingGroup.sortingOrder = value;
                else
                {
                    m_Renderer.sortingOrder = value;
                    if (ChildRenderers != null)
                    {
                        for (int i = 0; i < ChildRenderers.Count; i++)
                        {
                            ChildRenderers[i].sortingOrder = value + 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The getter adds m_CombatDistance to the stored offset. The setter is throttled: a value
        /// is accepted only if more than one second has passed since the last accepted one. Sets at
        /// t=3.0, 3.5 and 4.1 keep the first and last, and 3.5 is dropped.
        /// </summary>
        public float StanceOffset
        {
            get => m_CombatDistance + m_StanceOffset;
            set
            {
                float time = Time.time;
                if (time - m_LastStanceChange > 1f)
                {
                    m_StanceOffset = value;
                    m_LastStanceChange = time;
                }
            }
        }

        /// <summary>
        /// Uses the same throttled offset as StanceOffset, but with the flank combat distance as
        /// its base.
        /// </summary>
        public float FlankStanceOffset => m_FlankCombatDistance + m_StanceOffset;

        /// <summary>
        /// The getter returns the current footing, while the setter only sets the target value;
        /// ForceFooting writes the current value directly.
        /// </summary>
        public float Footing { get => m_Footing;
            set => m_TargetFooting = value;
        }

        /// <summary>
        /// The getter sums base and additional poise, but the setter replaces only the additional
        /// part. With base 2, assigning 3 makes the getter return 5.
        /// </summary>
        public float Poise
        {
            get => m_BasePoise + m_Poise;
            set => m_Poise = value;
        }

        public bool SuperPoise { get; protected set; }

        /// <summary>
        /// The animator is only touched when the value actually changes.
        /// </summary>
        public bool Shuffle
        {
            get => m_Shuffle;
            set
            {
                if (value != m_Shuffle)
                {
                    m_Shuffle = value;
                    m_Animator.SetBool(Property.Boolean.Shuffle, value);
                }
            }
        }
        public bool Mirror
        {
            get => m_Mirror;
            set
            {
                if (value != m_Mirror)
                {
                    m_Mirror = value;
                    m_Animator.SetBool(Property.Boolean.Mirror, value);
                }
            }
        }
        public DODGETYPE DodgeType { get; set; }

        /// <summary>
        /// The field is assigned inside the call, so the stored flag and the animator bool always
        /// get the same value.
        /// </summary>
        public bool CanDodge
        {
            get => m_CanDodge;
            set => m_Animator.SetBool(Property.Boolean.CanDodge, m_CanDodge = value);
        }

        public bool CanBlock
        {
            get => m_CanBlock;
            set => m_Animator.SetBool(Property.Boolean.CanBlock, m_CanBlock = value);
        }

        public bool CanBlink { get; set; }

        public bool CanSlide { get; set; }

        public int  ComboCount { get => m_ComboCount; set => m_Animator.SetInteger(Property.Integer.ComboCount, m_ComboCount = value); }

        /// <summary>
        /// Guarding is allowed only if m_CanBlock is set and the guard meter holds at least one
        /// action cost of the maximum. With a max meter of 100 and a cost fraction of 0.2, a meter
        /// of 19 leaves guarding off. The result goes to the animator, and to the network when this
        /// peer owns the object.
        /// </summary>
        public bool IsGuarding
        {
            get => m_IsGuarding;
            set
            {
                if (m_CanBlock)
                {
                    if (value && m_GuardMeter >= m_MaxGuardMeter * STAMINA_ACTION_COST)
                        m_IsGuarding = true;
                    else
                        m_IsGuarding = false;
                    m_Animator.SetBool(Property.Boolean.Guarding, m_IsGuarding);
                    if (networkObject != null && networkObject.IsOwner)
                        networkObject.guard = m_IsGuarding;
                }
                else
                {
                    m_Animator.SetBool(Property.Boolean.Guarding, m_IsGuarding = false);

                    if (networkObject != null && networkObject.IsOwner)
                        networkObject.guard = m_IsGuarding;
                }
            }
        }

        /// <summary>
        /// These values have no fields of their own; the Animator parameter is the only storage, so
        /// reads return what was last written there.
        /// </summary>
        protected float AnimVelocityX { get => m_Animator.GetFloat(Property.Float.VelocityX); set => m_Animator.SetFloat(Property.Float.VelocityX, value); }
        protected float AnimVelocityXSigned { get => m_Animator.GetFloat(Property.Float.VelocityXSigned); set => m_Animator.SetFloat(Property.Float.VelocityXSigned, value); }
        protected float AnimVelocityXFacing { get => m_Animator.GetFloat(Property.Float.VelocityXFacing); set => m_Animator.SetFloat(Property.Float.VelocityXFacing, value); }
        protected float JoystickXDotProduct { get => m_Animator.GetFloat(Property.Float.JoystickXDot); set => m_Animator.SetFloat(Property.Float.JoystickXDot, value); }
        protected float AnimUnsignedXSpeed  { get => m_Animator.GetFloat(Property.Float.UnsignedXSpeed); set => m_Animator.SetFloat(Property.Float.UnsignedXSpeed, value); }

        public bool KnockedDown { get; protected set; }
        /// <summary>
        /// KnockedBack is derived from the lock timer and stays true while the timer is above zero.
        /// Setting true starts a 0.25 s lock and fires the Knockback trigger; setting false ends
        /// the lock at once.
        /// </summary>
        public bool KnockedBack { get => m_KnockbackLockTimer > 0f; protected set 
            {
                if (value)
                {
                    m_KnockbackLockTimer = 0.25f;
                    m_Animator.SetTrigger(Property.Event.Knockback);
                }
                else
                {
                    m_KnockbackLockTimer = 0f;
                }
            } 
        }

        /// <summary>
        /// Leaving a climb restores the default layer and a gravity scale of 1.5. Entering moves
        /// the object to the "Ladder" layer, snaps X to m_LadderPosition, and zeroes velocity and
        /// gravity so it hangs still. Setting true while already climbing only updates the field
        /// and the network flag.
        /// </summary>
        public bool IsClimbing 
        { 
            get => m_IsClimbing; 
            set 
            {
                if (m_IsClimbing && !value)
                {
                    m_Transform.gameObject.layer = m_DefaultLayer;
                    m_RigidBody.gravityScale = 1.5f;
                    m_Animator.SetBool(Property.Boolean.Climbing, value);
                }
                else if (!m_IsClimbing)
                {
                    if (value)
                    {
                        m_Transform.gameObject.layer = LayerMask.NameToLayer("Ladder");
                        m_Transform.position = new Vector3(m_LadderPosition, m_Transform.position.y, m_Transform.position.z);
                        m_RigidBody.velocity = Vector2.zero;
                        m_RigidBody.gravityScale = 0f;
                        m_Animator.SetBool(Property.Boolean.Climbing, value);
                    }
                }

                // Sent on every assignment, even when the value is unchanged.
                if (networkObject != null && networkObject.IsOwner)
                    networkObject.climbing = value;

                m_IsClimbing = value;
            }
        }
        /// <summary>
        /// Releasing the ledge records the time in m_LedgeBreakTime.
        /// </summary>
        public bool LedgeCaught
        {
            get=> m_LedgeCaught;
            set
            {
                m_Animator.SetBool(Property.Boolean.Ledge, m_LedgeCaught = value);
                if (!value)
                    m_LedgeBreakTime = Time.time;

                if (networkObject != null && networkObject.IsOwner)
                    networkObject.ledge = value;
            }
        }

        /// <summary>
        /// Both cancel flags are stored only as Animator bools.
        /// </summary>
        protected bool JumpCancelReady { get => m_Animator.GetBool(Property.Boolean.Cancel); set => m_Animator.SetBool(Property.Boolean.Cancel, value); }
        protected bool AttackCancelReady { get => m_Animator.GetBool(Property.Boolean.AttackCancel); set => m_Animator.SetBool(Property.Boolean.AttackCancel, value); }
        public bool UpAction { get => m_Animator.GetBool(Property.Boolean.UpAction); 
            set { m_Animator.SetBool(Property.Boolean.UpAction, value);
                if (networkObject != null && networkObject.IsOwner)
                    networkObject.upaction = value;
            } 
        }
        public bool QueueForDestroy { get; set; }
        /// <summary>
        /// Only a change of value is stored, and only then is it sent to the network when this peer
        /// owns the object.
        /// </summary>
        public virtual bool DownAction 
        { 
            get => m_DownAction; 
            set
            {
                if (m_DownAction != value)
                {
                    if (networkObject != null && networkObject.IsOwner)
                        networkObject.downaction = m_DownAction = value;
                    else
                        m_DownAction = value;
                }
            } 
        }

        /// <summary>
        /// The setter first rebuilds m_Passable from the current layer, treating layer 17 as
        /// passable, so the flag follows the real layer. Turning it on saves the layer and moves to
        /// 17. Turning it off restores the saved layer only when the downward ray finds no ground
        /// or finds it more than 0.7 below the collider centre. Otherwise the character stays on
        /// layer 17.
        /// </summary>
        public bool IsPassable
        { 
            get => m_Passable;
            protected set
            {
                int lyr = m_RigidBody.gameObject.layer;
                m_Passable = lyr == 17;
                if (m_Passable != value)
                {
                    if(value) //we need to change layers to passable and save the player prior layer for later
                    {
                        m_TempLayer = lyr;
                        m_RigidBody.gameObject.layer = 17;
                        m_Passable = true;
                        return;
                    }

                    Bounds charBound = m_Collider.bounds;
                    // Clears the first result slot so the distance check below cannot read an old
                    // hit.
                    m_RaycastResults[0] = m_NullRaycast;

                    // Lets the ray report colliders it starts inside. This is a global Physics2D
                    // setting, and it is left on after the cast.
                    Physics2D.queriesStartInColliders = true;

                    //check if there's no suitable ground within 0.7 units
                    if (Physics2D.Raycast(charBound.center + new Vector3(0f, charBound.extents.y, 0f),
                        Vector2.down,
                        m_PassableFilter,
                        m_RaycastResults,
                        charBound.size.y) == 0 || charBound.center.y - m_RaycastResults[0].point.y > 0.7)
                    {
                        m_RigidBody.gameObject.layer = m_TempLayer;
                        m_Passable = false;
                    }
                }
            } 
        }

        public float MovementModifier { get; set; }

        /// <summary>
        /// Exactly 1 means "reset": it applies m_DefaultPlaybackSpeed instead, so reading back
        /// after assigning 1 returns the default. Any other value is applied to the Animator
        /// unchanged.
        /// </summary>
        public float PlaybackSpeed
        {
            get => m_PlaybackSpeed;
            set
            {
                if (value == 1f) {
                    m_Animator.speed = m_PlaybackSpeed = m_DefaultPlaybackSpeed;
                }
                else
                {
                    m_Animator.speed = m_PlaybackSpeed = value;
                }
            }
        }

        public bool IsHeld
        {
            get => m_IsHeld;
            set => m_Animator.SetBool(Property.Boolean.Held, m_IsHeld = value);
        }

        public Facing Facing => m_Facing;
        /// <summary>
        /// Mirror inverts the requested flip before it reaches the renderers. The getter reads the
        /// renderer, so with Mirror on it returns the opposite of what was assigned. Facing becomes
        /// -1 when flipped and goes to the entity and animator, while the network receives the
        /// requested, unmirrored value.
        /// </summary>
        public bool FlipX
        {
            get => m_Renderer.flipX;
            set
            {
                bool sideways = Mirror ? !value : value;
                m_Renderer.flipX = sideways;

                if (ChildRenderers != null)
                    for (int i = 0; i < ChildRenderers.Count; i++)
                        ChildRenderers[i].flipX = sideways;

                Facing down = m_Facing = new Facing {Value = sideways ? -1 : 1}; 
                this.SetEntityData_Unsafe(down);

                if (m_Animator != null)
                    m_Animator.SetInteger(Property.Integer.Facing, m_Facing.Value);

                if (networkObject != null && networkObject.IsOwner)
                    networkObject.flipx = value;
            }
        }

        /// <summary>
        /// A ref return, so callers write straight into m_LeftGroundAt.
        /// </summary>
        public ref float2 JumpApex => ref m_LeftGroundAt;
        /// <summary>
        /// Assignments go through SetGrounded rather than the field.
        /// </summary>
        public bool Grounded { get => m_Grounded; set => SetGrounded(value); }

        public TentacleManager TentacleManager { get; set; }

        #region Children
        public List<Minion> Minions { get; protected set; }
        #endregion

        public Animator Animator => m_Animator;


        /// <summary>
        /// Interpolation changes only when the scale crosses 1. Going from 1 to 0.3 turns it on for
        /// every entry in m_ActiveCharacters, 0.3 to 0.5 changes nothing, and 0.5 to 1 turns it off
        /// again. Time.timeScale is set in every case.
        /// </summary>
        public static float Timescale
        {
            set
            {
                if (m_Timescale >= 1f && value < 1f)
                {
                    foreach (var reference in m_ActiveCharacters)
                        reference.Value.m_RigidBody.interpolation = RigidbodyInterpolation2D.Interpolate;
                }
                else if (m_Timescale < 1f && value >= 1f)
                {
                    foreach (var reference in m_ActiveCharacters)
                        reference.Value.m_RigidBody.interpolation = RigidbodyInterpolation2D.None;
                }
                Time.timeScale = m_Timescale = value;
            }
            get => m_Timescale;
        }

        public INPUTFLAG InputState { get; set; }
        #region Stalking
        public bool CanStalk { get; set; }

        public bool IsStalking => m_StalkEnabled;

        public float StalkSpeedMultiplier
        {
            get => m_StalkMovementModifier;
            set => m_StalkMovementModifier = value;
        }


        #endregion
        /// <summary>
        /// Paired with the WaitUntilGrounded predicate below, which reads Grounded.
        /// </summary>
        public CustomYieldInstruction YieldUntilGrounded { get; private set; }
        private bool WaitUntilGrounded() => this.Grounded;

        #endregion

        public virtual ElroMex.Interactables.IInteractable CurrentInteractable { get; set; }

        #region Character Type Checks + Flags
        /// <summary>
        /// Setting true only sets the flag. Clearing it puts the true ID back into CharacterID and
        /// the "cID" audio parameter, reloads the current loadout and default palette, removes
        /// DisguiseData, and turns hitbox collisions back on.
        /// </summary>
        public virtual bool IsDisguised { get => m_IsDisguised;
            set
            {
                if (value != m_IsDisguised)
                {
                    if (!value)
                    {
                        SwapStalk(false);
                        m_IsDisguised = false;
                        m_AudioParameters["cID"] = (int)(CharacterID = m_ID);
                        SetLoadout(m_CurrentLoadoutIndex, true);
                        SetPalette(m_ActivePalette);
                        this.RemoveEntityData<DisguiseData>();

                        m_HitboxManager.EnableCollisions(TEAM.INVALID);
                    }
                    else
                    {
                        m_IsDisguised = true;
                    }
                }
            }
        }
        /// <summary>
        /// Entering the state stops movement, tints the sprite red at 0.75 alpha, plays at 0.1
        /// speed, adds Silent and Ethereal, turns off hitbox collisions and spends half an action
        /// cost of guard meter. Leaving it undoes these steps. An aerial attack already past its
        /// halfway point is switched to JumpIdle.
        /// </summary>
        public bool IsEthereal 
        { 
            get => m_Ethereal;
            protected set
            {
                if (m_Ethereal != value)
                {
                    if (value)
                    {
                        m_RigidBody.velocity = Vector2.zero;
                        // Gives the joystick a direction when it is idle, using the facing sign,
                        // so the character keeps a heading.
                        if (m_JoystickInput == Vector2.zero)
                            m_JoystickInput.x = m_Facing.Value;

                        Color color = Color.red;
                        color.a = 0.75f;
                        m_Renderer.color = color;


                        m_NoBlobShadow = true;
                        PlaybackSpeed = 0.1f;
                        StartCoroutine(HandleEthereal());

                        this.UpdateEntityData(new Silent());
                        this.UpdateEntityData(new Ethereal());

                        m_HitboxManager.DisableCollisions();
                        m_GuardMeter -= (STAMINA_ACTION_COST * m_MaxGuardMeter) / 2f;
                    }
                    else
                    {
                        m_Renderer.color = m_DefaultColor;
                        PlaybackSpeed = 1f;
                        m_HitboxManager.EnableCollisions(TEAM.INVALID);
                        // Invisibility also uses Silent and hides the blob shadow, so both stay
                        // while the character is still invisible.
                        if (!IsInvisible)
                        {
                            this.RemoveEntityData<Silent>();
                            m_NoBlobShadow = false;
                        }
                        this.RemoveEntityData<Ethereal>();

                        var state = m_Animator.GetCurrentAnimatorStateInfo(0);

                        if (state.shortNameHash == State.AerialAttack && state.normalizedTime >= 0.5f)
                        {
                            m_Animator.PlayInFixedTime(State.JumpIdle, 0, 0f);
                        }
                    }

                    // Written after the branch. HandleEthereal starts running straight away but
                    // does not read IsEthereal until six frames later, so it sees true.
                    m_Ethereal = value;
                }
            }
        }
        public bool CanJumpCharacters { get; set; }
        public bool CanWallJump { get; set; }
        /// <summary>
        /// Each pass spawns a flickering phantom, then waits six frames while adding deltaTime
        /// seven times. The loop stops when the state ends or time passes 0.5, and it clears the
        /// state only in the second case. At 60 fps each pass adds about 0.117 s, so five phantoms
        /// appear before time reaches about 0.583.
        /// </summary>
        IEnumerator HandleEthereal()
        {
            float time = 0;

            do
            {
                Color current = new Color(1f, 0.5f, 0.5f, 1f);
                Color target = current; target.a = 0f;
                StartCoroutine(CreatePhantom(current, target, 0.5f, true));
                time += Time.deltaTime;
                yield return null;
                time += Time.deltaTime;
                yield return null;
                time += Time.deltaTime;
                yield return null;
                time += Time.deltaTime;
                yield return null;
                time += Time.deltaTime;
                yield return null;
                time += Time.deltaTime;
                yield return null;
                time += Time.deltaTime;
            } while (IsEthereal && time <= 0.5f);

            if (time > 0.5f)
                IsEthereal = false;
        }

        /// <summary>
        /// Builds a separate sprite object with the current sprite, material, flip, palette and
        /// lighting, placed at SpriteTransform, and fades it from srcColor to dstColor. Progress is
        /// normalized by 1/duration and eased by squaring, so it starts slowly. With flicker, every
        /// other frame shows a color further along (time² − 0.5, floored at 0), which makes it
        /// flicker.
        /// </summary>
        IEnumerator CreatePhantom(Color srcColor, Color dstColor, float duration = 0.5f, bool flicker = false)
        {
            float time = 0;
            float speed = 1f / duration;

            GameObject phantomObject = new GameObject(name + " phantom");
            SpriteRenderer phantomRenderer = phantomObject.AddComponent<SpriteRenderer>();

            phantomRenderer.color = srcColor;
            phantomRenderer.sprite = m_Renderer.sprite;
            phantomRenderer.sharedMaterial = m_Renderer.sharedMaterial;
            phantomRenderer.flipX = m_Renderer.flipX;
            ApplyPalette(phantomRenderer, ActivePalette);
            UpdateLightingData(phantomRenderer);

            phantomObject.transform.position = SpriteTransform.position;
            phantomObject.layer = gameObject.layer;

            // With duration 0.5 the speed is 2, so the loop ends after about half a second of
            // frames, or about twice as many frames when flickering.
            while (time < 1)
            {
                phantomRenderer.color = Color.Lerp(srcColor, dstColor, time * time);
                time += Time.deltaTime * speed;
                yield return null;
                if (flicker)
                {
                    phantomRenderer.color = Color.Lerp(srcColor, dstColor, Math.Max(0, (time * time) - 0.5f));
                    yield return null;
                }
            }

            phantomRenderer.color = dstColor;

            // The phantom is owned only by this coroutine and is destroyed once it reaches the
            // target color.
            Destroy(phantomObject);
        }

        /// <summary>
        /// Public entry for a single fading phantom without flicker.
        /// </summary>
        public void LeaveGhost(Color srcColor, Color dstColor, float duration = 0.5f)
        {
            StartCoroutine(CreatePhantom(srcColor, dstColor, duration));
        }

        /// <summary>
        /// Becoming visible restores full alpha, removes Invisible and Silent, shows the blob
        /// shadow again and cancels any pending EVENT_STOP_INVISIBLE invoke. Becoming invisible
        /// starts the fade coroutine and adds both components.
        /// </summary>
        public virtual bool IsInvisible 
        { 
            get => m_Invisible;
            set
            {
                if (value != m_Invisible)
                {
                    if (m_Invisible)
                    {
                        var color = m_Renderer.color; color.a = 1f;
                        m_Renderer.color = color;
                        this.RemoveEntityData<Invisible>();
                        this.RemoveEntityData<Silent>();
                        m_NoBlobShadow = false;
                        CancelInvoke("EVENT_STOP_INVISIBLE");
                    }
                    else
                    {
                        StartCoroutine(FadeInvisible());
                        m_NoBlobShadow = true;

                        this.UpdateEntityData(new Invisible());
                        this.UpdateEntityData(new Silent());
                    }

                    m_Invisible = value;
                }
            }
        }
        #endregion

        #region hooks and interactions
        private CharacterInteraction m_Interaction;
        private CharacterHooks m_Hooks;
        private CharacterStats m_Stats;
        /// <summary>
        /// These return references, so writes such as those in SetInteraction land in the stored
        /// field.
        /// </summary>
        public ref CharacterInteraction Interaction => ref m_Interaction;
        public ref CharacterHooks Hooks => ref m_Hooks;
        public ref CharacterStats Stats => ref m_Stats;

        public string Label => Interaction.Label;
        public Sprite Icon => Interaction.Icon;
        public float2 Position => (Vector2)Transform.position;
        public virtual int Keys { get; set; }

        /// <summary>
        /// Stores the label, icon, callback and range, then adds the Interactable component so the
        /// character can be used. The range defaults to 2.
        /// </summary>
        public void SetInteraction(string label, Sprite icon, Action<Character, Character> action, float range = 2f)
        {
            Interaction.Label = label;
            Interaction.Icon = icon;
            Interaction.Interaction = action;
            Interaction.Range = range;
            EnableInteraction();
        }

        public void EnableInteraction()
        {
            // The component gets the range held in Interaction at the moment of this call.
            this.AddEntityData(new Components.Interactable { Range = Interaction.Range });
        }

        public void ClearInteraction()
        {
            this.RemoveEntityData<Components.Interactable>();
        }

        /// <summary>
        /// The callback receives this character first and the interacting character second; with no
        /// callback set, nothing happens.
        /// </summary>
        public void Interact(Character character)
        {
            Interaction.Interaction?.Invoke(this, character);
        }
        #endregion


        protected AnimatorOverrideController AnimatorOverrides { get; set; }
        public LoadoutData ActiveLoadout { get; protected set; }

        #region Physics Material Management
        public enum PhysMatMode
        {
            NONE,
            DEFAULT,
            FULLFRICTION
        }
        PhysMatMode m_FrictionMode;

        /// <summary>
        /// Static, so all characters share these two materials.
        /// </summary>
        private static PhysicsMaterial2D  PhysMatFullFriction { get; set; }
        private static PhysicsMaterial2D  PhysMatDefault { get; set; }
        public PhysMatMode FrictionMode { get => m_FrictionMode; 
            protected set
            {
                if (m_FrictionMode != value)
                {
                    // A mode that is the same as the current one is ignored. The new mode is
                    // stored before the material is applied, so later checks compare against it.
                    m_FrictionMode = value;
                    switch (value)
                    {
                        case PhysMatMode.DEFAULT:
                            {
                                m_RigidBody.sharedMaterial = PhysMatDefault;
                                return;
                            }
                        case PhysMatMode.FULLFRICTION:
                            {
                                m_RigidBody.sharedMaterial = PhysMatFullFriction;
                                return;
                            }
                        case PhysMatMode.NONE:
                            {
                                m_RigidBody.sharedMaterial = null;
                                return;
                            }
                    }
                }
            }
        }

        #endregion

        #region Networking
        /// <summary>
        /// Null when the character is not networked. Every sync write in this class first checks
        /// that it is not null and that this peer owns it.
        /// </summary>
        public BeardedManStudios.Forge.Networking.Generated.PlayerControllerNetworkObject networkObject;
        #endregion

        #region Animator Update
        int m_CurrentAnimationUID;

        /// <summary>
        /// Sets the current footing directly, skipping the target that the Footing setter writes.
        /// </summary>
        public void ForceFooting(float footing)
        {
            m_Footing = footing;
        }

        GameObject m_BloodPool;
        protected Coroutine m_BleedRoutine;
        #endregion

        #region Character Prefab
        /// <summary>
        /// alternateTransform anchors the tip to the sprite transform instead of the root. The
        /// button number is cast to INPUTFLAG, and whether it is nonzero is passed as a separate
        /// flag.
        /// </summary>
        public virtual TutorialTip SpawnTutorialTip(float yOffset, string text, int button, float duration, bool alternateTransform = false)
        {
            return TutorialTip.Create(alternateTransform ? SpriteTransform : Transform, Vector2.up * yOffset, text, (INPUTFLAG)button, button != 0, duration, -1);
        }

        /// <summary>
        /// Replaces the special animation for the slot and adds the Ranged component when the ability wants a reticle for aiming.
        /// </summary>
        /// <param name="index">The index of the ability slot to change.</param>
        /// <param name="ability">The ability the index will store</param>
        public virtual void SetAbility(int index,  AbilityData ability)
        {
            // The index is not range-checked. Assigning null stores it and skips all animation
            // work.
            m_EquippedAbilities[index] = ability;
            if (ability != null) 
            {
                // Slot numbers are one-based and two digits: index 0 replaces
                // "Placeholder_Special_01".
                ReplaceAnimation("Placeholder_Special_" + (index+1).ToString("00"), ability.Animation);
                // Ranged is added at most once, and it stays even if the ability is later
                // replaced.
                if(!this.HasEntityData<Ranged>() && ability.WantReticleForAiming)
                    this.AddEntityData_Unsafe(new Ranged());
            }
        }

        private float m_LastGuard;
        private float m_GuardValue;

        float2 m_JoystickAtAngleEnd;
        #endregion

        #region hitstop and related functions
        System.Action<bool> m_AngleActionCleanup;

        WaitForSeconds m_YieldParalyzeWait;
        float m_YieldParalyzeTime;

        protected WaitUntil m_HitstopTrigger;
        protected Coroutine m_ActiveHitstop;

        private Transform m_LightTransform;

        bool m_UsingBanner;
        #endregion
    }
}
