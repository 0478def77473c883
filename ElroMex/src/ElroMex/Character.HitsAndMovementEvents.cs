/*
 * Part of Character that turns hits, guards, landed attacks and animation events into animator,
 * physics and spawning actions. Hit, guard and attack reports either call their handler directly
 * when there is no network object, or are broadcast by the owner as RPCs. The hitstop coroutines
 * freeze the animator by setting the playbackspeed parameter to 0 and then restore it;
 * m_ActiveHitstop holds the running one, and a new hitstop stops it first. Animation event methods
 * set movement and direction flags, spawn projectiles from the active loadout, or queue rigidbody
 * forces on PhysicsActionStack instead of touching the rigidbody at once. Animator and shader
 * parameters are addressed through hashes cached once in Property.
 */
using ElroMex;
using ElroMex.DigitalRuby.RainMaker;
using ElroMex.Interactables;
using BeardedManStudios.Forge.Networking;
using BeardedManStudios.Forge.Networking.Unity;
using BeardedManStudios.Forge.Networking.Generated;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using FMOD;
using FMOD.Studio;
using static ElroMex.FMODAudioEvent.Data;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using ElroMex.Components;

namespace ElroMex
{
	public partial class Character : MonoBehaviour, UpdaterInterface, IInteractable
	{
		/// <summary>
		/// Hashes from Animator.StringToHash and Shader.PropertyToID, computed once when the class
		/// loads, so animator and material calls use the int overloads without rehashing strings.
		/// </summary>
		public static class Property
		{
			public static class Boolean
			{
				public static readonly int Shuffle = Animator.StringToHash("shuffle");
				public static readonly int Mirror = Animator.StringToHash("mirror");
				public static readonly int CanDodge = Animator.StringToHash("candodge");
				public static readonly int CanBlock = Animator.StringToHash("canblock");
				public static readonly int Guarding = Animator.StringToHash("guarding");
				public static readonly int Climbing = Animator.StringToHash("climbing");
				public static readonly int Ledge = Animator.StringToHash("ledge");
				public static readonly int Cancel = Animator.StringToHash("cancel");
				public static readonly int AttackCancel = Animator.StringToHash("atkcancel");
				public static readonly int UpAction = Animator.StringToHash("upaction");
				public static readonly int Held = Animator.StringToHash("held");
				public static readonly int Grounded = Animator.StringToHash("grounded");
				public static readonly int Hitstop = Animator.StringToHash("hitstop");
				public static readonly int PlayOutro = Animator.StringToHash("playoutro");
				public static readonly int BasicResets = Animator.StringToHash("basicreset");
			}
			/// <summary>
			/// CurrentState is read by the hitstop coroutines, which compare it before and after a
			/// wait to tell whether the animation state changed.
			/// </summary>
			public static class Integer
			{
				public static readonly int ComboCount = Animator.StringToHash("combocount");
				public static readonly int CurrentState = Animator.StringToHash("currentstate");
				public static readonly int Facing = Animator.StringToHash("facing");
			}
			/// <summary>
			/// PlaybackSpeed is the parameter every hitstop coroutine drops to 0 and then restores.
			/// </summary>
			public static class Float
			{
				public static readonly int VelocityX = Animator.StringToHash("xVelocity");
				public static readonly int VelocityXSigned = Animator.StringToHash("xVelocitySigned");
				public static readonly int VelocityXFacing = Animator.StringToHash("xVelocityFacingSigned");
				public static readonly int JoystickXDot = Animator.StringToHash("xVelocityDotProduct");
				public static readonly int UnsignedXSpeed = Animator.StringToHash("xUnsignedSpeed");
				public static readonly int VelocityY = Animator.StringToHash("yVelocity");
				public static readonly int MirrorX = Animator.StringToHash("xMirror");
				public static readonly int KnockDotY = Animator.StringToHash("yKnockDot");
				public static readonly int PlaybackSpeed = Animator.StringToHash("playbackspeed");
				public static readonly int MorphMultiplier = Animator.StringToHash("morphMultiplier");
			}
			public static class Event
			{
				public static readonly int Trigger = Animator.StringToHash("trigger");
				public static readonly int Knockback = Animator.StringToHash("knockback");
				public static readonly int AttackHit = Animator.StringToHash("atkhit");
				public static readonly int GuardHit = Animator.StringToHash("guardhit");
				public static readonly int Loadout = Animator.StringToHash("loadout");
				public static readonly int Jump = Animator.StringToHash("jump");
				public static readonly int Attack = Animator.StringToHash("attack");
				public static readonly int HeavyAttack = Animator.StringToHash("heavyattack");
				public static readonly int Dodge = Animator.StringToHash("dodge");
				public static readonly int Stagger = Animator.StringToHash("stagger");
				public static readonly int Stagger2 = Animator.StringToHash("stagger2");
				public static readonly int Die = Animator.StringToHash("die");
				public static readonly int Transform = Animator.StringToHash("transform");
				public static readonly int Slide = Animator.StringToHash("slide");
				public static readonly int SpecialIntro = Animator.StringToHash("specialintro");
				public static readonly int SpecialOutro = Animator.StringToHash("specialoutro");
				public static readonly int Special = Animator.StringToHash("special");
				public static readonly int SpecialVelocity = Animator.StringToHash("specialvelocity");
				/// <summary>
				/// Eight hashes in order, so Specials[0] is "special1" and Specials[7] is
				/// "special8".
				/// </summary>
				public static readonly int[] Specials = new int[]
				{
					Animator.StringToHash("special1"),
					Animator.StringToHash("special2"),
					Animator.StringToHash("special3"),
					Animator.StringToHash("special4"),
					Animator.StringToHash("special5"),
					Animator.StringToHash("special6"),
					Animator.StringToHash("special7"),
					Animator.StringToHash("special8"),
				};
			}
			public static class Shader
			{
				public static readonly int PaletteTexture = UnityEngine.Shader.PropertyToID("_SwapTex");
				public static readonly int MainTexture = UnityEngine.Shader.PropertyToID("_MainTex");
				public static readonly int NormalMap = UnityEngine.Shader.PropertyToID("_NormalTex");
				public static readonly int EmissionMap = UnityEngine.Shader.PropertyToID("_EmissionTex");
			}
		}

		/// <summary>
		/// Fraction of the max guard meter charged for an action; a player jump takes half of it,
		/// e.g. 1 × 0.2 × 0.5 = 0.1.
		/// </summary>
		public float STAMINA_ACTION_COST = 0.2f;
		public float GUARD_ACTION_COST = 0.1f;
		public float GUARD_DECAY_RATE = 1;
		public float GUARD_REGEN_RATE = 1;

		[Header("Basic Stats")]
		public int m_BaseXP = 1;
		public float m_Health = 20;
		public float m_MaxStamina = 1f;
		/// <summary>
		/// The jump code keeps this in the range 0 to m_MaxGuardMeter by clamping after each
		/// deduction.
		/// </summary>
		protected float m_GuardMeter = 1f;
		public float m_MaxGuardMeter = 1f;
		public float2 m_BodySize = new(1f, 2f);

		/// <summary>
		/// m_NormalGravity is written back as the rigidbody gravity scale by the knockup, airborne
		/// and non-player jump events.
		/// </summary>
		public float m_NormalGravity = 1, m_FallingGravity = 5, m_GroundDrag = 15, m_AirDrag = 3;
		/// <summary>
		/// m_JumpForce scales jumps, knockups and the projectile-driven moves; with the default
		/// 1500, EVENT_KNOCKUP adds a force of (0, 1500).
		/// </summary>
		public int m_GroundSpeed = 100, m_AirSpeed = 25, m_JumpForce = 1500;
		public bool JumpImpulseReady { get; set; } = true;

		[SerializeField]
		protected bool m_FallDamageIsLethal = true;

		public float m_SnareStrength = 0.15f;
        public float StalkSpeedCap { get; set; } = 1f;
        protected float m_StalkMovementModifier = 2f;
        [FriendlyName("Base Poise")]
		public float m_BasePoise = 1f;
		protected float m_DefaultPlaybackSpeed = 1f;
		public float m_CombatDistance = 2.5f;
		public float m_FlankCombatDistance = 1.5f;

		protected List<AbilityData> m_EquippedAbilities = new();

		[HideInInspector]
		[FriendlyName("Speed Multiplier")]
		[SerializeField] protected float m_AnimationMovementModifier = 1f;
		protected bool m_AnimationAllowDirectionChange = true;

        /// <summary>
        /// Deferred action queues; 16 is only the starting capacity and they grow as needed.
        /// PhysicsActionStack is a FIFO queue, so queued physics actions run in the order they were
        /// added.
        /// </summary>
        public Queue<UnityAction> PhysicsActionShuffler { get; } = new(16);
		public Queue<UnityAction> PhysicsActionStack { get; } = new(16);
		protected ContactPoint2D[] m_GroundedResults = new ContactPoint2D[4];
		protected Vector2 m_GroundNormal = new(0f, 1f);
		protected RaycastHit2D[] m_RaycastResults = new RaycastHit2D[1];
        protected RaycastHit2D[] m_LedgecastResults = new RaycastHit2D[1];
		private WaitForSeconds m_Tenth = new(0.1f);
        protected static uint m_UIDCounter = 65536;
        protected static Dictionary<uint, Character> m_ActiveCharacters = new(100);
		private static float m_Timescale = 1f;
		private static readonly WaitForSeconds m_BleedTimer = new(1.15f);
		private static readonly WaitForSeconds m_InactiveTimer = new(4f);
		private static Collider2D[] BoxOverlapCheck { get; set; } = new Collider2D[8];
		protected static WaitForFixedUpdate m_WaitForFixedUpdate = new();
		private static readonly WaitForSeconds m_YieldParalyzeDuration = new(3f);
		/// <summary>
		/// Cached yield objects shared by every character: Hitstop holds playback at 0 for about
		/// 0.158 s and Guardstop for about 0.237 s.
		/// </summary>
		protected static WaitForSeconds m_HitStopDuration = new(0.15833f);
		protected static WaitForSeconds m_GuardStopDuration = new(0.23749499f);
		private static YieldInstruction FixedYield { get; set; } = new WaitForFixedUpdate();

        /// <summary>
        /// Launch direction for non-player jumps; EVENT_JUMP clamps it and then resets it to
        /// straight up (0, 1).
        /// </summary>
        public float2 JumpVector { get; set; }

        protected Dictionary<FMODAudioEvent.Data.AudioCategory, (int, EventInstance)> m_AudioEvents = new(4);
        private Dictionary<string, float> m_AudioParameters = new(4);
        
        /// <summary>
        /// Clears the cooldown of the entity's first AttackData entry only; entities without the
        /// buffer, or with an empty one, are left as they are.
        /// </summary>
        private void ResetCooldowns()
		{
			var man = m_Entity.EntityManager;
			var ent = m_Entity.Entity;

			if (!man.HasComponent<AttackData>(ent)) return;

			var buff = man.GetBuffer<AttackData>(ent);
			// The i < 1 bound stops after index 0 even when the buffer holds more attacks.
			for (var i = 0; i < buff.Length && i < 1; i++)
			{
				// Buffer elements are structs, so the element is copied, edited and written back;
				// changing the copy alone would leave the buffer as it was.
				var atk = buff[i];
				atk.cooldown = 0;
				buff[i] = atk;
			}
		}
		private void EVENT_RESET_COOLDOWNS()
		{
			ResetCooldowns();
		}

        #region Networking
        /// <summary>
        /// Offline (no network object) the hit handler runs at once with a blank RPCInfo; online
        /// only the owner broadcasts it to all receivers, including itself, so a non-owner's call
        /// does nothing.
        /// </summary>
        public virtual void OnHitReceived(float dmg, float str, Vector2 force, Character from = null)
        {
            var fromId = from != null ? from.NetworkId : default;
            if (networkObject == null)
            {
                // A null attacker is passed on with the default id.
                onhit(new RpcArgs(new object[] { dmg, str, force, fromId }, default(RPCInfo)));
                return;
            }

            if (networkObject.IsOwner)
                SendRPC(RPCAction.OnHit, Receivers.All, dmg, str, force, fromId);
        }
        public virtual void OnGuardReceived(Vector3 attackerPosition, Vector2 force, float atkStrength)
        {
            // Unit direction from the attacker to this character with z dropped; if both positions
            // coincide Vector3.Normalize returns zero, so the guard reaction gets no direction.
            var dir = (Vector2)Vector3.Normalize(m_Transform.position - attackerPosition);

            if (networkObject == null)
            {
                onguard(new RpcArgs(new object[] { dir, force }, default(RPCInfo)));
                return;
            }

            // Only the direction and force go out; atkStrength is not part of the guard message.
            if (networkObject.IsOwner)
                SendRPC(RPCAction.OnGuard, Receivers.All, dir, force);
        }
        public virtual void OnAttackHit(float atkStrength, float apgain, Character to = null)
        {
            // The cutscene hook fires on every call, on owner and non-owner alike, before the
            // network check.
            if (m_CutsceneTriggers) m_CutsceneTriggers.OnHit?.Invoke();

            if (networkObject == null)
            {
                // Without a target (a scripted hit) no character has id 0, so the handler's hooks
                // get a null victim.
                onattack(new RpcArgs(new object[] { apgain, to?.NetworkId ?? 0u }, default(RPCInfo)));
                return;
            }

            if (networkObject.IsOwner)
                SendRPC(RPCAction.OnAttack, Receivers.All, apgain, to?.NetworkId ?? 0u);
        }
        #endregion

        /// <summary>
        /// Waits on m_HitstopTrigger, then freezes only if the animator is still in the state
        /// captured when the coroutine began; if the state changed meanwhile, no freeze happens.
        /// </summary>
        protected virtual IEnumerator Hitstop(int state, float speed = 1f)
		{
            yield return m_HitstopTrigger;
			if (state == m_Animator.GetInteger(Property.Integer.CurrentState))
            {
                m_Animator.SetFloat(Property.Float.PlaybackSpeed, 0f);
                yield return m_HitStopDuration;
                // Restores the caller's speed rather than 1, so a hitstop can return to a
                // non-default playback rate.
                m_Animator.SetFloat(Property.Float.PlaybackSpeed, speed);
            }
        }
        /// <summary>
        /// Freezes at once without waiting on the trigger or checking the state, and always
        /// restores to 1.
        /// </summary>
        protected virtual IEnumerator HitstopNow()
        {
            m_Animator.SetFloat(Property.Float.PlaybackSpeed, 0f);
            yield return m_HitStopDuration;
            m_Animator.SetFloat(Property.Float.PlaybackSpeed, 1f);
        }
        /// <summary>
        /// Jitters the sprite horizontally around m_Origin.x. The amplitude falls off as the square
        /// of how far time has moved through strength, and the loop stops once time passes
        /// duration.
        /// </summary>
        protected IEnumerator HitShake(float strength, float duration, YieldInstruction wait = null)
        {
            float time = 0f;
            // A null wait still costs one frame, since yielding null in a coroutine waits a frame.
            yield return wait;
            do
            {
                // E.g. strength 0.2 and time 0.1 give f = 0.5, then 0.25 after squaring, so the
                // offset is up to ±2.25 pixels (±0.0703 units). Mathf.InverseLerp returns 0 when
                // strength is 0, so f stays 1 for the whole shake.
                float f = 1f - Mathf.InverseLerp(0, strength, time);
                Vector3 posHit = SpriteTransform.localPosition;
                f *= f;

				posHit.x = m_Origin.x + UnityEngine.Random.Range(-f * 9, f * 9) * (0.03125f); // pixels per unit
                SpriteTransform.localPosition = posHit;

                // Time advances by one frame's delta per pass, while each pass waits at least
                // three frames, so the shake runs longer in real time than duration.
                time += Time.deltaTime;
                yield return null;
                yield return null;

                // Keeps waiting while deltaTime is 0, so the shake does not advance while the game
                // is paused.
                do
                    yield return null;
                while (Time.deltaTime == 0);
            } while (time <= duration);

            // Puts x back on m_Origin.x so no random offset remains; y is never touched.
            var pos = SpriteTransform.localPosition;
            pos.x = m_Origin.x;
            SpriteTransform.localPosition = pos;
        }
        /// <summary>
        /// Freezes the animation and, once it resumes, queues a physics action that cancels the
        /// current velocity and applies the knock force, so the hit direction is not mixed with
        /// earlier motion.
        /// </summary>
        protected virtual IEnumerator HitstopNowForce(Vector2 force)
        {
            m_Animator.SetFloat(Property.Float.PlaybackSpeed, 0f);
            // Cleared both now and again inside the queued action, so the character counts as
            // airborne through the freeze and when the force lands.
            Grounded = false;
            yield return m_HitStopDuration;
            m_Animator.SetFloat(Property.Float.PlaybackSpeed, 1f);

            PhysicsActionStack.Enqueue(() =>
            {
                m_RigidBody.velocity = Vector2.zero;
                m_RigidBody.AddForce(force);
                Grounded = false;
            });
        }

        /// <summary>
        /// Scheduled through MainThreadManager because Unity animator and coroutine calls must run
        /// on the main thread. Only one hitstop starts per hitbox animation: the UID check skips
        /// repeat hits from the same animation instance.
        /// </summary>
        void PlayHitStop()
        {
            MainThreadManager.Run(() =>
			{
				if (m_HitboxManager.CurrentAnimationUID != m_CurrentAnimationUID)
				{
					if (m_ActiveHitstop != null)
					{
						StopCoroutine(m_ActiveHitstop);
						// A stopped hitstop may have left playback frozen at 0; resetting it to 1
						// keeps the animator from staying paused.
						if (m_Animator.GetFloat(Property.Float.PlaybackSpeed) == 0)
							m_Animator.SetFloat(Property.Float.PlaybackSpeed, 1f);
					}
					// The current state is captured here, so the new Hitstop cancels itself if the
					// animation moves on before the trigger.
					m_ActiveHitstop = StartCoroutine(Hitstop(m_Animator.GetInteger(Property.Integer.CurrentState)));

					m_CurrentAnimationUID = m_HitboxManager.CurrentAnimationUID;
				}
			});
        }
        /// <summary>
        /// Same flow as Hitstop, but with the longer guard duration and always restoring to 1.
        /// </summary>
        IEnumerator Guardstop(int state)
        {
            yield return m_HitstopTrigger;
            if (state == m_Animator.GetInteger(Property.Integer.CurrentState))
            {
                m_Animator.SetFloat(Property.Float.PlaybackSpeed, 0f);
                yield return m_GuardStopDuration;
                m_Animator.SetFloat(Property.Float.PlaybackSpeed, 1f);
            }
        }

		/// <summary>
		/// Sets the animator's hitstop flag; it is up to the animator and m_HitstopTrigger to react
		/// to it.
		/// </summary>
		public void EVENT_HITSTOP_TRIGGER()
        {
            m_Animator.SetBool(Property.Boolean.Hitstop, true);
        }
        /// <summary>
        /// Replaces any running hitstop with a guard stop. Unlike PlayHitStop it does not check or
        /// update the animation UID, so every guarded hit restarts the stop.
        /// </summary>
        public virtual void OnAttackGuarded(float atkStrength)
        {
            if (m_ActiveHitstop != null)
            {
                StopCoroutine(m_ActiveHitstop);
                if (m_Animator.GetFloat(Property.Float.PlaybackSpeed) == 0)
                    m_Animator.SetFloat(Property.Float.PlaybackSpeed, 1f);
            }
            AttackHit = true;
            m_ActiveHitstop = StartCoroutine(Guardstop(m_Animator.GetInteger(Property.Integer.CurrentState)));
        }
        /// <summary>
        /// Only records that a ladder is in reach and its x position; climbing itself is not
        /// started here.
        /// </summary>
        public virtual void LadderEnter(float x)
        {
			m_IsNearLadder = true;
            m_LadderPosition = x;
         }
		public virtual void LadderExit()
        {
			m_IsNearLadder = false;
            // Leaving the ladder also ends any climb in progress.
            IsClimbing = false;
		 }


        #region Event Functions
		public void PlayFootstep()
        {
			// Random.Range with ints excludes the upper bound, so any footstep clip in the array
			// can be picked.
			AudioManager.PlayAudio(AudioManager.instance.m_SFX_Footsteps[UnityEngine.Random.Range(0, AudioManager.instance.m_SFX_Footsteps.Length)], m_Transform.position);
        }
        public void AttackStart()
        {

        }
        public void AttackEnd()
        {

        }
        /// <summary>
        /// m_AnimationMovementModifier scales movement speed: animation events set 1 for full
        /// movement, 0 to block it, or any value through EVENT_SET_SPEED and SetSpeed, which do the
        /// same thing.
        /// </summary>
        public void EnableMovement()
		{
			m_AnimationMovementModifier = 1f;
		}
		public void BlockMovement()
		{
			m_AnimationMovementModifier = 0f;
		}
		/// <summary>
		/// The EVENT_ variants below are plain wrappers, giving animation events alternate names
		/// for the same behaviour.
		/// </summary>
		public void EnableDirection()
		{
			m_AnimationAllowDirectionChange = true;
		}
		public void EVENT_ENABLE_DIRECTION()
		{
			EnableDirection();
		}
		public void BlockDirection()
		{
			m_AnimationAllowDirectionChange = false;
		}
		public void EVENT_DISABLE_DIRECTION()
		{
			BlockDirection();
		}
		public void EnableBoth()
		{
			m_AnimationMovementModifier = 1f;
			m_AnimationAllowDirectionChange = true;
		}
		public void DisableBoth()
		{
			m_AnimationMovementModifier = 0f;
			m_AnimationAllowDirectionChange = false;
		}
		
		public void EVENT_ENABLE_MOVE()
		{
			EVENT_SET_SPEED(1);
		}
		public void EVENT_DISABLE_MOVE()
		{
			EVENT_SET_SPEED(0);
		}

		public void EVENT_SET_SPEED(float speed)
		{
			m_AnimationMovementModifier = speed;
		}

		public void SetSpeed(float speed)
		{
			m_AnimationMovementModifier = speed;
		}
		
		/// <summary>
		/// Ends the ledge hang and sets the airborne timer to -0.5.
		/// </summary>
		public void EVENT_LEDGE_CLIMB()
		{
			LedgeCaught = false;
			m_TimeAirborne = -.5f;
		}

		/// <summary>
		/// Queued so the upward force and timer resets are applied together with the other deferred
		/// physics actions instead of at once.
		/// </summary>
		public virtual void EVENT_KNOCKUP()
		{
			PhysicsActionStack.Enqueue(() =>
			{
				m_RigidBody.AddForce(new(0f, m_JumpForce));
				m_RigidBody.gravityScale = m_NormalGravity;
				// The same three timer values (airborne 1, last grounded frame 10, jump timer
				// 0.125) are set by every jump-like event here.
				m_TimeAirborne = 1f;
				lastGroundedFrame = 10;
				m_JumpTimer = .125f;
			});
		}
        public virtual void EVENT_AIRBORNE()
        {
			// Gravity is set now and again from the queue, so it stays normal even after physics
			// actions queued before this one run.
			PhysicsActionStack.Enqueue(() => m_RigidBody.gravityScale = m_NormalGravity);
			m_RigidBody.gravityScale = m_NormalGravity;
			m_TimeAirborne = 1f;
			lastGroundedFrame = 10;
            m_JumpTimer = .125f;
        }
        public virtual void EVENT_JUMP()
        {
			PhysicsActionStack.Enqueue(() =>
			{
				// The 0.125 jump timer set by this and the knockup and airborne events makes a
				// jump a no-op while it is still positive, which blocks repeat jumps.
				if (m_JumpTimer > 0) return;
                
				m_TimeAirborne = 1f;
                lastGroundedFrame = 10;
				m_JumpTimer = .125f;

                // Player-controlled characters, or those with OverrideControls, steer the jump
                // with the stick; others use JumpVector.
                if (this is PlayerController || this.HasEntityData<OverrideControls>())
				{
					var joystick = math.clamp(m_JoystickInput.x, -1, 1);
                    var xaxisfactor = joystick / 4;
					// Left input is reduced by the x snare modifier and right input by the y one.
					// E.g. stick 1, force 1500, y modifier 0.2: 1500 × 0.25 × 0.8 = 300 sideways
					// with 1500 up.
					var s = m_JumpForce * xaxisfactor * (joystick < 0 ? 1 - m_SnareMovementModifier.x : 1 - m_SnareMovementModifier.y);

					m_RigidBody.AddForce(new(s, m_JumpForce));
					StartCoroutine(stallair());
					// Each controlled jump charges half the action cost against the guard meter,
					// clamped so it cannot drop below 0.
					m_GuardMeter = math.clamp(m_GuardMeter - (m_MaxGuardMeter * STAMINA_ACTION_COST) * .5f, 0, m_MaxGuardMeter);
				}
				else
				{
					// X is clamped to ±0.5 and y to at least 0.25; e.g. JumpVector (1, 0) becomes
					// (0.5, 0.25) × 1500 = (750, 375).
					m_RigidBody.AddForce(new float2(math.clamp(JumpVector.x, -.5f, .5f), math.max(.25f, JumpVector.y)) * m_JumpForce);
					m_RigidBody.gravityScale = m_NormalGravity;
                    // Reset so the next non-player jump goes straight up unless JumpVector is set
                    // again.
                    JumpVector = new(0f, 1f);
				}
			});
        }
		public void EVENT_SUPER_POISE(int toggle)
		{
			// Animation events pass an int, so 1 turns super poise on and any other value turns it
			// off.
			SuperPoise = toggle == 1;
		}
		public void EVENT_PROJECTILE_1(AnimationEvent e)
		{
			// A disguised character with an identity fires the identity loadout's first
			// projectile; otherwise its own loadout's first projectile is used.
			var proj = IsDisguised && m_Identity != null ? m_Identity.Loadout[m_CurrentLoadoutIndex].Projectiles[0] : m_Loadouts[m_CurrentLoadoutIndex].Projectiles[0];

			// The team layer is used whenever disguised, even if no identity is set.
			var layer = IsDisguised ? GetLayerFromTeam(this.GetEntityData<Team>().Value) : m_DefaultLayer;

            // Origin and direction come packed in the event's int and float parameters; their x
            // parts are multiplied by the facing value below so they mirror with facing.
            m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out Vector2 r);
			var spawned = GameObject.Instantiate(proj, SpriteTransform.position +
				new Vector3(c.x * m_Facing.Value, c.y), Quaternion.identity);
			spawned.Fire(this, new(m_Facing.Value * r.x, r.y), layer);
		}
		public void EVENT_PROJECTILE_2(AnimationEvent e)
		{
			// Same as EVENT_PROJECTILE_1 but with the loadout's second projectile.
			var proj = IsDisguised && m_Identity != null ? m_Identity.Loadout[m_CurrentLoadoutIndex].Projectiles[1] : m_Loadouts[m_CurrentLoadoutIndex].Projectiles[1];
			
			var layer = IsDisguised ? GetLayerFromTeam(this.GetEntityData<Team>().Value) : m_DefaultLayer;
			m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out Vector2 r);
			var spawned = Instantiate(proj, SpriteTransform.position +
				new Vector3(c.x * m_Facing.Value, c.y), Quaternion.identity);
			spawned.Fire(this, new(m_Facing.Value * r.x, r.y), layer);
		}
        public void EVENT_PROJECTILE_3() { }
        public void EVENT_PROJECTILE_4() { }
		/// <summary>
		/// Throws the loadout's drop weapon as a spinning physics object on the neutral team layer,
		/// then tints it with the active palette.
		/// </summary>
		public void EVENT_PROJECTILE_WEAPON(AnimationEvent e)
		{
			var meta = IsDisguised && m_Identity != null ? m_Identity.Loadout[m_CurrentLoadoutIndex] : m_Loadouts[m_CurrentLoadoutIndex];
			var wep = meta.DropWeaponObject;
            if (wep == null) return;

            // Cleared before spawning, so the weapon can be thrown once until a new one is
            // assigned; a second call returns early.
            meta.DropWeaponObject = null;

            m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out Vector2 r);
            var spawned = Instantiate(wep);
            var rb = spawned.GetComponent<Rigidbody2D>();
            // The Projectile component is optional here; an object without one is still thrown by
            // the rigidbody forces below.
            spawned.GetComponent<Projectile>()?.Fire(this, new(r.x * m_Facing.Value, r.y), GetLayerFromTeam(TEAM.NEUTRAL));
            spawned.transform.position = SpriteTransform.position + new Vector3(c.x * m_Facing.Value, c.y);

			AssignPalette.Set(spawned.GetComponent<SpriteRenderer>(), ActivePalette);

            // Integer Random.Range excludes the top, so torque is 90 to 179 and force 600 to 999
            // times the direction; the spin's sign is opposite to the horizontal throw.
            rb.AddTorque(-r.x * m_Facing.Value * UnityEngine.Random.Range(90, 180));
            rb.AddForce(new Vector2(r.x * m_Facing.Value, r.y) * UnityEngine.Random.Range(600, 1000));
        }
		/// <summary>
		/// Fires horizontally and tilts the shot by the stick's y at the end of the angle input;
		/// the decoded direction's y is not used.
		/// </summary>
		public void EVENT_PROJECTILE_ANGLE(AnimationEvent e)
		{
			var proj = IsDisguised && m_Identity != null ? m_Identity.Loadout[m_CurrentLoadoutIndex].Projectiles[0] : m_Loadouts[m_CurrentLoadoutIndex].Projectiles[0];
			var layer = IsDisguised ? GetLayerFromTeam(this.GetEntityData<Team>().Value) : m_DefaultLayer;

            m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out Vector2 r);
			var spawned = GameObject.Instantiate(proj, SpriteTransform.position +
				new Vector3(c.x * m_Facing.Value, c.y), Quaternion.identity);
			// The angle passed to Rotate is -90 × stick y × facing; e.g. facing 1 and stick y 0.5
			// gives -45. The result is normalized, so only its direction reaches Fire.
			spawned.Fire(this, (new Vector2(Facing.Value * r.x, 0f).Rotate(-90f * m_JoystickAtAngleEnd.y * Facing.Value)).normalized, layer);
		}
		public void EVENT_PROJECTILE_ANGLE_JOYSTICK(AnimationEvent e)
		{
			var proj = IsDisguised && m_Identity != null ? m_Identity.Loadout[m_CurrentLoadoutIndex].Projectiles[0] : m_Loadouts[m_CurrentLoadoutIndex].Projectiles[0];
			var layer = IsDisguised ? GetLayerFromTeam(this.GetEntityData<Team>().Value) : m_DefaultLayer;

			m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out Vector2 r);
			var spawned = GameObject.Instantiate(proj, SpriteTransform.position +
				new Vector3(c.x * m_Facing.Value, c.y), Quaternion.identity);

			// The stick is normalized first, so only its direction matters; e.g. stick (0.3, 0.3)
			// gives y ≈ 0.707 and an angle of about -63.6 with facing 1. A zero stick normalizes
			// to zero, giving no tilt.
			var launch = new Vector2(Facing.Value * r.x, 0f).Rotate(-90f * ((Vector2)m_JoystickAtAngleEnd).normalized.y * Facing.Value);
			spawned.Fire(this, launch.normalized, layer);
		}
		/// <summary>
		/// Queues a straight upward push of m_JumpForce and marks the character airborne.
		/// </summary>
		public void EVENT_PROJECTILE_FORCE(AnimationEvent e)
		{
            m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out Vector2 r);
			PhysicsActionStack.Enqueue(() =>
			{
				m_RigidBody.AddForce(new(0f, m_JumpForce));
				m_TimeAirborne = 1;
				lastGroundedFrame = 10;
			});
		}
		public void EVENT_PROJECTILE_MOVE(AnimationEvent e)
		{
            m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out var direction);
			// Random.Range(0, 2) yields 0 or 1, so each call picks the sprite flip by a coin toss.
			FlipX = UnityEngine.Random.Range(0, 2) == 0;
			PhysicsActionStack.Enqueue(() =>
			{
				// The decoded direction is mirrored by facing and scaled by m_JumpForce; e.g.
				// facing -1, direction (1, 0.5), force 1500 gives (-1500, 750).
				m_RigidBody.AddForce(new Vector2(m_Facing.Value * direction.x, direction.y) * m_JumpForce);
				m_TimeAirborne = 1;
				lastGroundedFrame = 10;
			});
		}
		public void EVENT_PROJECTILE_LUNGE(AnimationEvent e)
		{
            m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 c, out var direction);
			PhysicsActionStack.Enqueue(() =>
			{
				// Players scale the lunge by stick magnitude with a floor of 0.25; others use a
				// fixed 1.25. E.g. stick 0.1, direction (1, 0.5), force 1500 gives (375, 750).
				m_RigidBody.AddForce(new Vector2(m_Facing.Value * direction.x * (this is PlayerController ? math.max(.25f, math.abs(JoystickInput.x)) : 1.25f), direction.y) * m_JumpForce);
				m_TimeAirborne = 1;
				lastGroundedFrame = 10;
			});
		}

        /// <summary>
        /// Component-wise multipliers: xFlip negates x and yFlip negates y.
        /// </summary>
        static readonly Vector2 xFlip = new(-1, 1);
        static readonly Vector2 yFlip = new(1, -1);
        /// <summary>
        /// The first call only looks up the child to move (LightRenderer, else Banner, else
        /// Tendrils) and does not place it; later calls place it. If no child is found, the lookup
        /// repeats on the next call.
        /// </summary>
        public void EVENT_PROJECTILE_LANTERN(AnimationEvent e)
        {
			if (m_LightTransform == null)
			{
				m_LightTransform = Transform.Find("LightRenderer");
				if (m_LightTransform == null)
				{
					// m_UsingBanner records whether the Banner child was the one found, which
					// decides below whether the rotation is set.
					m_UsingBanner = (m_LightTransform = Transform.Find("Banner")) != null;
					if(!m_UsingBanner)
						m_LightTransform = Transform.Find("Tendrils");
				}
			}
			else
			{
				m_HitboxManager.DecodeOriginAndDirection(e.intParameter, e.floatParameter, out Vector2 origin, out Vector2 direction);
				// When the sprite is flipped the origin's x is mirrored, so the light stays on the
				// same side of the body.
				m_LightTransform.localPosition = (Vector3)(m_Renderer.flipX ? xFlip * origin : origin);
				
				// The banner keeps its rotation; other children point their right axis along the
				// direction, with y negated when the sprite is flipped.
				if (!m_UsingBanner)
					m_LightTransform.right = (Vector3)(m_Renderer.flipX ? yFlip * direction : direction);
			}
        }
		#endregion
	}
}
