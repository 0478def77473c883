/*
 * Gathers shared character types. Nested in Character are the hook and interaction structs and two
 * delegates. An animator state behaviour keeps dead characters in their dead animations and swaps
 * loadouts after an outro. ECS component structs cover firing groups, line-of-sight raycasts,
 * attack movelists, cooldowns, patrols and rank formations. The animator behaviour reads and
 * writes parameters and state hashes defined on Character and calls back into the Character on the
 * animator's GameObject. ScentTrackingComponent adds a cached tracking ability to the Character on
 * Start, pushes the matching input slot into the character's entity data, and repeats this on
 * every loadout change.
 */
using ElroMex.Behaviours;
using ElroMex.Components;
using ElroMex.Events;
using ElroMex.Messaging;
using Cinemachine;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

namespace ElroMex
{
    public partial class Character : MonoBehaviour, UpdaterInterface, Interactables.IInteractable
    {
        protected enum CLASSTYPE { GENERIC, ENEMY, PLAYER, BREAKABLE }
        /// <summary>
        /// Callbacks a Character exposes so other code can react to combat and movement events; the
        /// ref parameters of the two custom delegate types let subscribers change the passed values
        /// in place.
        /// </summary>
        public struct CharacterHooks
        {
            public ActionRef<HitboxFeeder.ContactData, HitboxManager.AttackFlag> OnAttack;
            public Action<Character> OnAttackHit;
            public Action OnGuard;
            public ActionNRef<Vector2, bool> OnDisarm;
            public Action OnLoadoutChange;
            public Action OnBindAbilities;
            public Action<int> OnNoDamageTaken;
            public ActionNRef<Character, float> OnReceivingDamage;
            public Action OnLateUpdate;
            public Action OnGrounded;
            public Action OnBecomeAirborne;
            public Action<Character> OnSummonMinion;
            public Action<AbilityData> OnCustomAbilityCast;
            public Action<HitboxFeeder.ContactData> OnIncomingDanger;

            /// <summary>
            /// ActionRef passes both arguments by reference, while ActionNRef passes only the
            /// second by reference.
            /// </summary>
            public delegate void ActionRef<T, T2>(ref T t, ref T2 t2);
            public delegate void ActionNRef<T, T2>(T t, ref T2 t2);
        }
        /// <summary>
        /// An interaction a character offers: a label and icon to show, a range, and the callback
        /// invoked with two Characters.
        /// </summary>
        public struct CharacterInteraction
        {
            public string Label;
            public Sprite Icon;
            public float Range;
            public Action<Character, Character> Interaction;
        }
        public delegate float GuardDelegate(float damage, Vector2 force = default);
        public delegate void PostSummonAction(Character newSummon);
    }
    /// <summary>
    /// With SharedBetweenAnimators, Unity creates one instance for every animator using this
    /// behaviour, so it keeps no per-character fields and reads everything from the animator passed
    /// in.
    /// </summary>
    [SharedBetweenAnimators]
    public class CharacterAnimatorBehavior : StateMachineBehaviour
    {
        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateEnter(animator, stateInfo, layerIndex);

            // Track the currently active state
            animator.SetInteger(Character.Property.Integer.CurrentState, stateInfo.shortNameHash);
        }
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            base.OnStateExit(animator, stateInfo, layerIndex);

            // Remove any bools that were used for cancelling the current state when exiting
            animator.SetBool(Character.Property.Boolean.Cancel, false);
            animator.SetBool(Character.Property.Boolean.Hitstop, false);
            animator.ResetTrigger(Character.Property.Event.AttackHit);

            // A transition a live character would take is redirected when leaving a dead state.
            // Stagger or Stun replays the same dead state so the body does not react, and each
            // knockback state is swapped for its dead counterpart. Any other next state is left
            // alone.
            if (stateInfo.shortNameHash == Character.State.Dead || stateInfo.shortNameHash == Character.State.KnockbackStartDead
                || stateInfo.shortNameHash == Character.State.KnockbackLoopDead || stateInfo.shortNameHash == Character.State.KnockbackLandDead)
            {
                int nextState = animator.GetNextAnimatorStateInfo(0).shortNameHash;
                if (nextState == Character.State.Stagger || nextState == Character.State.Stun)
                {
                    // Replaying fullPathHash at the current normalizedTime, for example 0.4,
                    // resumes the dead clip 40% through instead of restarting it.
                    animator.Play(stateInfo.fullPathHash, 0, stateInfo.normalizedTime);
                }
                else if (nextState == Character.State.KnockbackStart)
                {
                    animator.Play(Character.State.KnockbackStartDead, 0);
                }
                else if (nextState == Character.State.KnockbackLoop)
                {
                    animator.Play(Character.State.KnockbackLoopDead, 0);
                }
                else if (nextState == Character.State.KnockbackLand)
                {
                    animator.Play(Character.State.KnockbackLandDead, 0);
                }
            }
            else if (stateInfo.shortNameHash == Character.State.Outro && animator.GetFloat(Character.Property.Float.MorphMultiplier) > 0f)
            {
                // Leaving Outro triggers the loadout switch only when MorphMultiplier is above
                // zero; at zero the outro ends normally.
                SwitchLoadout(animator);
            }
        }
        /// <summary>
        /// Expects a Character on the animator's GameObject. Queued destruction takes priority over
        /// the switch, and a character at zero health or below neither changes loadout nor replays
        /// Intro. In every case the Loadout trigger is reset so it cannot fire again.
        /// </summary>
        private void SwitchLoadout(Animator animator)
        {
            Character character = animator.GetComponent<Character>();
            if (character.QueueForDestroy)
            {
                Destroy(character.gameObject);
            }
            else if (character.Health > 0f)
            {
                character.ChangeLoadout();
                animator.Play(Character.State.Intro);
            }
            animator.ResetTrigger(Character.Property.Event.Loadout);
        }
    }
    /// <summary>
    /// As shared component data, entities with equal values are grouped together; group and length
    /// are hidden from the inspector and set through the constructor.
    /// </summary>
    [Serializable]
    public struct FireGroup : ISharedComponentData
    {
        public FireGroupType type;
        [HideInInspector] public int group;
        [HideInInspector] public int length;

        public FireGroup(FireGroupType Type, int Group, int Length)
        {
            type = Type;
            group = Group;
            length = Length;
        }
    }
    public struct RaycastLoSData : IComponentData
    {
        [NativeDisableUnsafePtrRestriction]
        public BlitableArray<Vector3> vertices;
        [NativeDisableUnsafePtrRestriction]
        public BlitableArray<Vector2> uv;
        [NativeDisableUnsafePtrRestriction]
        public BlitableArray<RaycastCommand> commands;
        [NativeDisableUnsafePtrRestriction]
        public BlitableArray<RaycastHit> hits;
        /// <summary>
        /// Fields are set to default first because a struct constructor must assign every field
        /// before calling methods on them. Each ray gets one command and one hit slot, while
        /// vertices and UVs get rays + 1 entries; 16 rays give 16 commands and hits and 17 vertices
        /// and UVs. Persistent allocations stay until disposed.
        /// </summary>
        public RaycastLoSData(int rays)
        {
            vertices = default;
            uv = default;
            commands = default;
            hits = default;
            
            commands.Allocate(rays, Allocator.Persistent);
            hits.Allocate(rays, Allocator.Persistent);
            vertices.Allocate(rays + 1, Allocator.Persistent);
            uv.Allocate(rays + 1, Allocator.Persistent);
        }
    }
    /// <summary>
    /// Dynamic buffer element; InternalBufferCapacity(3) keeps up to three entries inside the chunk
    /// before the buffer moves to heap memory.
    /// </summary>
    [Serializable]
    [InternalBufferCapacity(3)]
    public struct AttackData : IBufferElementData
    {
        public INPUTFLAG input;
        public float minDistance;
        public float maxDistance;
        public float minCooldown;
        public float maxCooldown;
        [Tooltip("How long does the attack animation last?")]
        public float attackDuration;
        [HideInInspector] public float cooldown;

        /// <summary>
        /// cooldown always starts at 0 and attackDuration at 1, whatever the arguments.
        /// </summary>
        public AttackData(INPUTFLAG button, float MinDistance = 0f, float MaxDistance = 1f, float MinCooldown = 0.5f, float MaxCooldown = 5f)
        {
            input = button;
            minDistance = MinDistance;
            maxDistance = MaxDistance;
            minCooldown = MinCooldown;
            maxCooldown = MaxCooldown;
            cooldown = 0f;
            attackDuration = 1f;
        }
    }
    public struct CooldownData : IComponentData
    {
        public float Duration;
        public CooldownData(float duration)
        {
            Duration = duration;
        }
    }
    public struct AttackCooldown : IComponentData
    {
        public float Duration;
        public AttackCooldown(float duration)
        {
            Duration = duration;
        }
    }
    [Serializable]
    public struct MovelistData : ISharedComponentData, IEquatable<MovelistData>
    {
        public AttackData[] Values;
        public MovelistData(AttackData[] Movelist)
        {
            Values = Movelist;
        }
        /// <summary>
        /// Null and empty arrays count as equal, since both give length zero. Only input, the
        /// distance limits and the cooldown limits are compared, so movelists that differ only in
        /// attackDuration or the runtime cooldown are equal. The loop ends at the first mismatch
        /// once c turns false.
        /// </summary>
        public bool Equals(MovelistData other)
        {
            int a = Values == null ? 0 : Values.Length;
            int b = other.Values == null ? 0 : other.Values.Length;
            bool c = a == b;
            for (int x = 0; c && x < a; x++)
            {
                c = c && Values[x].input == other.Values[x].input;
                c = c && Values[x].minDistance == other.Values[x].minDistance;
                c = c && Values[x].maxDistance == other.Values[x].maxDistance;
                c = c && Values[x].minCooldown == other.Values[x].minCooldown;
                c = c && Values[x].maxCooldown == other.Values[x].maxCooldown;
            }
            return c;
        }

        //custom hash function
        public override int GetHashCode()
        {
            // Sums scaled, rounded fields of each entry starting from int.MinValue, so null and
            // empty both hash to int.MinValue, matching Equals. Additions wrap in the default
            // unchecked context. One entry with input 0 and the constructor defaults 0, 1, 0.5 and
            // 5 adds 0 + 0 + 150 + 100 + 1250 = 1500.
            int hash = int.MinValue;
            for (int i = 0; Values != null && i < Values.Length; i++)
            {
                hash += (int)Values[i].input;
                hash += Mathf.RoundToInt(Values[i].minDistance * 100.0f); // resolution of 0.01f
                hash += Mathf.RoundToInt(Values[i].maxDistance * 150.0f);
                hash += Mathf.RoundToInt(Values[i].minCooldown * 200.0f);
                hash += Mathf.RoundToInt(Values[i].maxCooldown * 250.0f);
            }
            return hash;
        }
    }
    public class NonHumanoidComponent : ComponentDataWrapper<NonHumanoid> { }
    /// <summary>
    /// origin and originLocation are hidden and filled in code; the constructor leaves
    /// originLocation as Location.Null, and direction defaults to 1.
    /// </summary>
    [Serializable]
    public struct PatrolData : IComponentData
    {
        [HideInInspector] public float2 origin;
        [HideInInspector] public Location originLocation;
        public float range;
        public float direction;
        public PatrolData(float2 Origin, float Range, float Direction = 1f)
        {
            range = Range;
            direction = Direction;
            origin = Origin;
            originLocation = Location.Null;
        }
    }
    /// <summary>
    /// Time left before a paused patrol resumes.
    /// </summary>
    public struct PausePatrolData : IComponentData
    {
        public float timeRemaining;
        public PausePatrolData(float Time)
        {
            timeRemaining = Time;
        }
    }
    /// <summary>
    /// Places an entity in a formation by row, column and order.
    /// </summary>
    [Serializable]
    public struct RankData : IComponentData
    {
        public int row;
        public int column;
        public int order;
        public RankFormation formation;
        public RankData(int Row, int Column, RankFormation Formation, int Order)
        {
            row = Row;
            column = Column;
            formation = Formation;
            order = Order;
        }
    }
    public class ScentTrackingComponent : ComponentDataWrapper<ScentTracker>
    {
        [SerializeField] private AnimationClip m_TrackAnimation;
        /// <summary>
        /// Static cache shared by all instances: one AbilityData per clip, so characters using the
        /// same clip add the same asset instance and the Contains check below recognises it.
        /// </summary>
        private static Dictionary<AnimationClip, AbilityData> Animations { get; set; } = new Dictionary<AnimationClip, AbilityData>(8);
        private void Start()
        {
            // Without a clip or a Character on this GameObject, nothing is set up and no hook is
            // registered.
            if (m_TrackAnimation == null)
            {
                return;
            }
            Character character = GetComponent<Character>();
            if (character == null)
            {
                return;
            }
            AbilityData ability;
            if (!Animations.TryGetValue(m_TrackAnimation, out ability))
            {
                ability = ScriptableObject.CreateInstance<AbilityData>();
                ability.Animation = m_TrackAnimation;
                Animations[m_TrackAnimation] = ability;
            }
            // Adds the ability once, then maps the new ability count to an input slot; with two
            // abilities after adding, the tracker uses ABILITY2. Counts above eight match no case,
            // so Value keeps its earlier contents when it is sent to the entity.
            void AddTrackAbility()
            {
                if (character.Abilities.Contains(ability))
                {
                    return;
                }
                character.Abilities.Add(ability);
                switch(character.Abilities.Count)
                {
                    case 1:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY1 };
                        break;
                    case 2:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY2 };
                        break;
                    case 3:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY3 };
                        break;
                    case 4:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY4 };
                        break;
                    case 5:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY5 };
                        break;
                    case 6:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY6 };
                        break;
                    case 7:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY7 };
                        break;
                    case 8:
                        Value = new ScentTracker() { Input = INPUTFLAG.ABILITY8 };
                        break;
                }
                character.UpdateEntityData(Value);
            }
            // Subscribing to OnLoadoutChange re-adds the ability whenever a loadout change leaves
            // it out of the list; the Contains check turns repeated calls into no-ops.
            character.Hooks.OnLoadoutChange += AddTrackAbility;
            AddTrackAbility();
        }
    }
}
