/*
 * Character behaviour for ledge catching, disguise dropping, steering, colour flashes, entity data
 * access, physics pauses, ability casting and minion summoning, plus slide and loadout checks.
 * TryLedgeCatch runs a chain of box casts and raycasts into the shared m_RaycastResults and
 * m_LedgecastResults slots, then hands a snap point to CatchLedge, which freezes the rigidbody and
 * starts the LedgeSnatch coroutine. CastAbility records the cast frame in CastUID and can defer
 * spawning until EVENT_SUMMON_SIGNAL copies that value into SummonSignal; the spawn then goes
 * through Summon's placement coroutine. The entity helpers wrap an EntityManager and mostly check
 * HasComponent first, returning a default value when the component is absent.
 */
using Obi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
	public partial class Character : MonoBehaviour, UpdaterInterface, Interactables.IInteractable
	{
		#region CHARACTER_BEHAVIORS
		/// <summary>
		/// Looks for a ledge ahead of the character and catches it. It only tries when more than 2
		/// seconds have passed since m_LedgeBreakTime, when the character is not rising faster than
		/// 2 units/s with jump held, and when DownAction is off. A first pass uses a box cast. A
		/// fallback pass at chin height handles a climbable that sits inside the character's
		/// collider.
		/// </summary>
		private void TryLedgeCatch(ContactFilter2D filter, float time, bool jumpheld)
		{
			Vector2 facing = new Vector2(m_Facing.Value, 0);

			if (time - m_LedgeBreakTime > 2f)
			{
				if (jumpheld && m_RigidBody.velocity.y > 2)
					return;

				if(!DownAction)
				{
					// Runs only on fixed frames whose parity matches the UID. For example, a UID
					// of 7 checks on odd FixedFrameCount values, so each character pays for these
					// casts every other fixed step.
					if (m_UID % 2 == UpdateManager.FixedFrameCount % 2)
					{
					   
						//1. We need to shoot a short box cast from the character out to see if we'll hit anything they can catch.
						m_RaycastResults[0] = m_NullRaycast;

						// This is a global Physics2D setting, so the value set here stays in
						// effect for every later query until it is set again.
						Physics2D.queriesStartInColliders = IsPassable;
						// Casts a 0.25 by 1 box from the collider centre in the facing direction.
						// It reaches half the body width plus 0.5, which is just past the
						// character's front edge.
						int hits = Physics2D.BoxCast((Vector2)m_Transform.position + m_Collider.offset,
							new Vector2(0.25f, 1),
							0f,
							facing,
							filter,
							m_RaycastResults,
							m_BodySize.x / 2f + 0.5f);

						if (hits > 0)
						{
							//2. we need to another raycast from position + ((facing * (CHAR.WIDTH + 0.5) +  CHAR.HEIGHT + .5) down to try and find the exact point of the ledge
							Vector2 endraycast = m_Transform.position + (Vector3)facing * (m_BodySize.x + .5f) + (Vector3)m_Collider.offset + Vector3.up;
							m_LedgecastResults[0] = m_NullRaycast;

							// The downward ledge probe must not count colliders it starts inside,
							// or the wall itself could be reported as the ledge top.
							Physics2D.queriesStartInColliders = false;
							// Probes downward for 1 unit from a point one body width plus 0.5
							// ahead and 1 unit above centre, to find the top surface beyond the
							// wall.
							hits = Physics2D.Raycast(endraycast,
								Vector2.down,
								filter,
								m_LedgecastResults,
								1f);

							if (hits > 0)
							{
								// Places the body flush against the wall, at the height of the
								// ledge top. For example, facing right (1), a wall hit at x = 10
								// and a body width of 1 give x = 9.5.
								Vector3 targetPosition = new Vector3(m_RaycastResults[0].point.x - facing.x * m_BodySize.x / 2f,
												m_LedgecastResults[0].point.y,
												m_Transform.position.z);

								int hitlayer = m_LedgecastResults[0].collider.gameObject.layer;

								if (hitlayer == (int)ElroMex.Layer.BuildingApex ||
									hitlayer == (int)ElroMex.Layer.Path)
								{
									//Ledge endpoint may not be accurate, we detected wall as edge rather than ground beyond the wall.  

									//Get ground next to wall by casting down from the point of the wall
									if (Physics2D.Raycast(targetPosition + Vector3.up, Vector2.down, filter, m_LedgecastResults, 1f) > 0)
									{
										targetPosition.y = m_LedgecastResults[0].point.y;
									}
								}

								// Catches only if a forward ray 1 unit above centre hits nothing
								// within the body width plus 0.5, so the space above the ledge is
								// open.
								if (Physics2D.Raycast(m_Transform.position + (Vector3)m_Collider.offset + Vector3.up, facing, filter, m_LedgecastResults, m_BodySize.x + 0.5f) == 0)
								{
									CatchLedge(targetPosition);
								}
							}
						}

						// Clears the shared result slot so the fallback pass does not read a hit
						// left by the first pass.
						m_RaycastResults[0] = m_NullRaycast;
						int layermask = filter.layerMask.value;
						Physics2D.queriesStartInColliders = IsPassable;

						//FIRST WE NEED TO MAKE SURE WE HAVENT MISSED THE FIRST RAYCAST.  
						//This can happen if the climbable is within the character.  
						//To do this, we need to cast another cast at the heigh of our chin to see if we hit anything at a straight distance
						if (!LedgeCaught &&
							Physics2D.RaycastNonAlloc((Vector2)m_Transform.position + m_Collider.offset + new Vector2(0, m_BodySize.y / 2), new Vector2(m_Facing.Value, 0f), m_RaycastResults, 1f, layermask) > 0)
						{
							// Keeps the chin-height hit point and layer, because the later casts
							// reuse the result arrays.
							Vector2 origin = m_RaycastResults[0].point;
							int hitlayer = m_RaycastResults[0].collider.gameObject.layer;
							//Then, we'll cast from a slightly higher point.  If we hit a wall, that means there is probably something wrong with our direction, so we'll ignore this hit

							m_RaycastResults[0] = m_NullRaycast;
							m_LedgecastResults[0] = m_NullRaycast;

							// The area above the head, from 0.1 behind the facing direction, must
							// be clear for 1 unit. A ceiling here cancels the catch.
							if (Physics2D.RaycastNonAlloc(new Vector2(m_Transform.position.x - m_Facing.Value * .1f,
								m_Transform.position.y + m_Collider.offset.y + m_BodySize.y / 2f),
								Vector2.up, m_RaycastResults, 1f, layermask) == 0)
							{
								// Nothing may be hit 1 unit above the chin hit. A hit means the
								// surface continues upward and there is no ledge top.
								if (Physics2D.RaycastNonAlloc(new Vector2(m_Transform.position.x,
									origin.y + 1),
									new Vector2(m_Facing.Value, 0),
									m_LedgecastResults, 1f, layermask) == 0)
								{
									//Then we'll cast from forward the width of the body and then down to the origins height to see if we're on a point thats still 
									m_RaycastResults[0] = m_NullRaycast;
									m_LedgecastResults[0] = m_NullRaycast;

									// From one body width plus 0.5 ahead, casts down from 1 unit
									// above the chin hit. The hit point gives the ledge top
									// height.
									if (Physics2D.RaycastNonAlloc(new Vector2(m_Transform.position.x + m_Facing.Value * (m_BodySize.x + .5f),
										origin.y + 1),
										Vector2.down,
										m_RaycastResults,
										1f,
										layermask) > 0)
									{
										// Casts forward just 0.1 above the chin hit to find the
										// wall face. Its x, minus half the body width, sets where
										// the body hangs.
										if (Physics2D.RaycastNonAlloc(new Vector2(m_Transform.position.x,
											origin.y + .1f),
											new Vector2(m_Facing.Value, 0),
											m_LedgecastResults,
											m_BodySize.x / 2f + .5f,
											layermask) > 0)
										{
											//If we've hit then we can make sure we've detected the correct ledge by shooting the point detected down and testing
											Vector2 catchpoint = new Vector2(m_LedgecastResults[0].point.x - m_Facing.Value * m_BodySize.x / 2f,
												m_RaycastResults[0].point.y);

											m_LedgecastResults[0] = m_NullRaycast;
											// This check uses the layer of the chin-height hit,
											// not the layer of the downward cast.
											if(hitlayer == (int)ElroMex.Layer.BuildingApex ||
												hitlayer == (int)ElroMex.Layer.Path)
											{
												//Ledge endpoint may not be accurate, we detected wall as edge rather than ground beyond the wall.  

												//Get ground next to wall by casting down from the point of the wall
												if (Physics2D.Raycast(catchpoint + Vector2.up, Vector2.down, filter, m_LedgecastResults, 1f) > 0)
												{
													catchpoint.y = m_LedgecastResults[0].point.y;
												}
											}

											// Before catching, the space from one unit behind the
											// character must be clear upward for the body height
											// plus 0.6.
											if (Physics2D.Raycast((Vector2)m_Transform.position + m_Collider.offset + new Vector2(-Facing.Value, 0), Vector2.up, filter, m_RaycastResults, m_BodySize.y + .6f) == 0)
											{
												CatchLedge(catchpoint);
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Set while DropDisguiseSafely is running, so a second call returns at once instead of
		/// starting an overlapping wait.
		/// </summary>
		private bool DroppingDisguise { get; set; }
		/// <summary>
		/// Removes the disguise as soon as the animator is outside Dodge, Slide, JumpStart and
		/// LedgeClimb. While in one of those states it checks again each frame. The loop also ends
		/// if something else clears IsDisguised in the meantime.
		/// </summary>
		private IEnumerator DropDisguiseSafely()
		{
			if(DroppingDisguise)
			{
				yield break;
			}
			else
			{
				DroppingDisguise = true;

				var currentState = CurrentAnimatorStateID();

				//If we are in a state where we can't drop the disguise without something breaking, then we'll wait until we can.
				if (currentState == Character.State.Dodge ||
					currentState == Character.State.Slide ||
					currentState == Character.State.JumpStart ||
					currentState == Character.State.LedgeClimb)
				{

				}
				else
				{
					IsDisguised = false;
				}

				while (IsDisguised)
				{
					yield return null;

					currentState = CurrentAnimatorStateID();

					//If we are in a state where we can't drop the disguise without something breaking, then we'll wait until we can.
					if (currentState == Character.State.Dodge ||
						currentState == Character.State.Slide ||
						currentState == Character.State.JumpStart ||
						currentState == Character.State.LedgeClimb)
					{

					}
					else
					{
						IsDisguised = false;
					}
				}
				
				DroppingDisguise = false;
			}
		}
		/// <summary>
		/// Locks the character onto a ledge and starts sliding it to the given point.
		/// </summary>
		private void CatchLedge(Vector2 point)
		{
			//This flips the conception of LEFT and RIGHT because our character perspective will be flipped
			if (FlipX)
			{
				m_LedgeDetachDirection = INPUTFLAG.RIGHT;
				m_LedgeClimbDirection = INPUTFLAG.LEFT;
			}
			else
			{
				m_LedgeDetachDirection = INPUTFLAG.LEFT;
				m_LedgeClimbDirection = INPUTFLAG.RIGHT;
			}

			LedgeCaught = true;
			m_TimeAirborne = 0;
			// Clearing the airborne counters means the hang does not count as falling time when
			// the character lets go.
			lastGroundedFrame = 0;

			//Rigidbody2D Gravity must be disabled for the rig to detach mid-movement
			m_RigidBody.gravityScale = 0f;
			//Also must stop the movement to make sure they dont fly when picked back up
			m_RigidBody.velocity = Vector2.zero;
			m_RigidBody.angularVelocity = 0;

			// The move toward the point happens over the following frames, so position is not
			// final when this method returns.
			StartCoroutine(LedgeSnatch(point));
		}
		/// <summary>
		/// Moves the transform toward the ledge at 20 units per second until within 0.2 or until
		/// LedgeCaught is cleared. At 60 fps each step covers about 0.333. A point 1 unit away is
		/// reached after three frames: 0.667, then 0.333, then 0.
		/// </summary>
		IEnumerator LedgeSnatch(Vector3 ledge)
		{
			var position = m_Transform.position;

			while (LedgeCaught && Vector3.Distance(position, ledge) > 0.2f)
			{
				position = m_Transform.position = Vector3.MoveTowards(m_Transform.position, ledge, Time.deltaTime * 20);

				yield return null;
			}
		}
		/// <summary>
		/// Pushes the rigidbody toward a target velocity, applying only the part of the target that
		/// the current velocity along that direction does not already supply. A zero force or a
		/// zero target does nothing.
		/// </summary>
		private void ApplyForceToReachVelocity(Vector2 velocity, float force = 1, ForceMode2D mode = ForceMode2D.Force)
		{
			if (force == 0 || velocity.magnitude == 0)
				return;

			// Pads the target by 0.2 × drag along its direction. For example, a target of (4,0)
			// with a drag of 1 becomes (4.2,0).
			velocity += velocity.normalized * 0.2f * m_RigidBody.drag;

			//force can be negative
			force = Mathf.Clamp(force, -m_RigidBody.mass / Time.fixedDeltaTime, m_RigidBody.mass / Time.fixedDeltaTime);

			// From rest there is nothing to subtract, so the whole padded target is scaled by
			// force.
			if (m_RigidBody.velocity.magnitude == 0)
			{
				m_RigidBody.AddForce(velocity * force, mode);
			}
			else
			{
				// This is the current velocity projected onto the target direction. With a target
				// of (4.2,0) and a current velocity of (2,0), it is (1,0)·8.4/4.2 = (2,0), so the
				// force applied is (2.2,0) × force. Sideways drift is not countered.
				var velocityProjectedToTarget = velocity.normalized * Vector3.Dot(velocity, m_RigidBody.velocity) / velocity.magnitude;
				m_RigidBody.AddForce((velocity - velocityProjectedToTarget) * force, mode);
			}
		}
		/// <summary>
		/// Turns the character to match joystick x, ignored while climbing or hanging, or when |x|
		/// is below 0.05.
		/// </summary>
		public virtual void UpdateDirection()
		{
			if (!IsClimbing && !LedgeCaught && math.abs(JoystickInput.x) >= 0.05f && (int)math.sign(JoystickInput.x) != Facing.Value)
			{
				if (m_AnimationAllowDirectionChange)
				{
					FlipX = !FlipX;
				}
				else
				{
					var state = CurrentAnimatorStateID();

					if (state != State.GuardWalk &&
						state != State.GuardIdle && !IsEthereal)
					{
						// When the animation forbids turning, shrinks x to 1% of its value. For
						// example, 0.8 becomes 0.008, which is below the 0.05 threshold, so later
						// calls stop trying to turn until new input arrives.
						JoystickInput = new float2(0.01f, 1) * JoystickInput;
					}
				}
			}
		}
		#endregion

		#region STATE_AND_MOVEMENT_INTERPRETATION
		/// <summary>
		/// True only when every bit in flags is also set in state.
		/// </summary>
		protected bool checkflag(INPUTFLAG state, INPUTFLAG flags)
		{
			return (state & flags) == flags;
		}

		//Compares the input with our applied state.
		protected bool checkstate(INPUTFLAG state, INPUTFLAG flags)
		{
			// True when all the flags are present in either the passed state or the character's
			// own InputState.
			return ((state & flags) == flags) || ((this.InputState & flags) == flags);
		}
		#endregion

		#region RENDERING_AND_COLOR
		public void HitFlash()
		{
			// Channel values of 5 are far above 1, so the first frame is overbright before the
			// flash fades.
			StartCoroutine(HitEffect(new Color(5, 5, 5, 1)));
		}
		/// <summary>
		/// Fades over three frames: the given colour, then halfway between it and the stored
		/// default, then the default.
		/// </summary>
		protected IEnumerator HitEffect(Color color)
		{
			SetColor(color);
			yield return null;
			SetColor(Color.Lerp(color, m_DefaultColor, 0.5f));
			yield return null;
			SetColor(DefaultColor);
		}
		/// <summary>
		/// Tints the main renderer, the tentacles and every child renderer, without changing the
		/// stored default.
		/// </summary>
		public virtual void SetColor(Color color)
		{
			m_Renderer.color = color;

			if (TentacleManager != null)
				TentacleManager.SetColor(color);

			if (ChildRenderers == null)
				return;

			for (int i = 0; i < ChildRenderers.Count; i++)
			{
				ChildRenderers[i].color = color;
			}
		}
		/// <summary>
		/// Also records the colour as m_DefaultColor, which HitEffect fades back to.
		/// </summary>
		public virtual void SetDefaultColor(Color color)
		{
			m_Renderer.color = m_DefaultColor = color;
			if (TentacleManager != null)
				TentacleManager.SetColor(color);

			if (ChildRenderers == null)
				return;

			for (int i = 0; i < ChildRenderers.Count; i++)
			{
				ChildRenderers[i].color = color;
			}
		}
		#endregion

		#region DATA_ACCESS_OPERATIONS
		/// <summary>
		/// Returns false, with default outputs, when there is no entity holder. The other helpers
		/// read m_Entity directly and do not make this check.
		/// </summary>
		public bool GetEntity(out Entity entity, out EntityManager manager)
		{
			if (m_Entity)
			{
				entity = m_Entity.Entity;
				manager = m_Entity.EntityManager;
				return true;
			}

			entity = default;
			manager = default;
			return false;
		}
		public bool HasEntityData<T>(Entity entity) { return m_Entity.EntityManager.HasComponent<T>(entity); }
		public T GetEntityData<T>(Entity entity) where T : struct, IComponentData { return GetEntityData<T>(m_Entity.EntityManager, entity); }
		public bool HasEntityData<T>() { return m_Entity.EntityManager.HasComponent<T>(m_Entity.Entity); }
		public T GetEntityData<T>() where T : struct, IComponentData { return GetEntityData<T>(m_Entity.EntityManager, m_Entity.Entity); }
		/// <summary>
		/// A missing component yields a default-constructed T, so a zero-valued result cannot be
		/// told apart from an absent one. The TryGet versions report which case happened.
		/// </summary>
		public T GetEntityData<T>(EntityManager manager, Entity entity) where T : struct, IComponentData
		{
			if (manager.HasComponent<T>(entity))
				return manager.GetComponentData<T>(entity);
			else
				return new T();
		}
		public bool TryGetEntityData<T>(Entity entity, out T data) where T : struct, IComponentData
		{
			return TryGetEntityData<T>(m_Entity.EntityManager, entity, out data);
		}
		public bool TryGetEntityData<T>(out T data) where T : struct, IComponentData
		{
			return TryGetEntityData<T>(m_Entity.EntityManager, m_Entity.Entity, out data);
		}
		public bool TryGetEntityData<T>(EntityManager manager, Entity entity, out T data) where T : struct, IComponentData
		{
			var status = manager.HasComponent<T>(entity);
			if (status)
				data = manager.GetComponentData<T>(entity);
			else
				data = new T();
			return status;
		}
		public T GetEntitySharedData<T>() where T : struct, ISharedComponentData
		{
			return GetEntitySharedData<T>(m_Entity.EntityManager, m_Entity.Entity);
		}
		public T GetEntitySharedData<T>(EntityManager manager, Entity entity) where T : struct, ISharedComponentData
		{
			// Shared component counterpart of GetEntityData: falls back to a new T when the
			// component is absent.
			if (manager.HasComponent<T>(entity))
				return manager.GetSharedComponentData<T>(entity);
			else
				return new T();
		}
		/// <summary>
		/// Calls GetBuffer with no HasComponent check, so the buffer must already exist on the
		/// entity.
		/// </summary>
		public DynamicBuffer<T> GetEntityBuffer<T>() where T : struct, IBufferElementData
		{
			return m_Entity.EntityManager.GetBuffer<T>(m_Entity.Entity);
		}
		public DynamicBuffer<T> AddEntityBuffer<T>() where T : struct, IBufferElementData
		{
			return m_Entity.EntityManager.AddBuffer<T>(m_Entity.Entity);
		}
		public T GetEntityComponent<T>(Entity entity) where T : Component { return GetEntityComponent<T>(m_Entity.EntityManager, entity); }
		public T GetEntityComponent<T>() where T : Component { return GetEntityComponent<T>(m_Entity.EntityManager, m_Entity.Entity); }
		/// <summary>
		/// Returns null for a managed component that is not attached.
		/// </summary>
		public T GetEntityComponent<T>(EntityManager manager, Entity entity) where T : Component
		{
			if (manager.HasComponent<T>(entity))
				return manager.GetComponentObject<T>(entity);
			else
				return default;
		}
		public bool TryGetEntityComponent<T>(Entity entity, out T component) where T : Component { return TryGetEntityComponent(m_Entity.EntityManager, entity, out component); }
		public bool TryGetEntityComponent<T>(out T component) where T : Component { return TryGetEntityComponent(m_Entity.EntityManager, m_Entity.Entity, out component); }
		public bool TryGetEntityComponent<T>(EntityManager manager, Entity entity, out T component) where T : Component
		{
			if (manager.HasComponent<T>(entity))
			{
				component = manager.GetComponentObject<T>(entity);
				return true;
			}
			else
			{
				component = null;
				return false;
			}
		}
		/// <summary>
		/// Upsert: overwrites the component if present, otherwise adds it with the given value.
		/// </summary>
		public void UpdateEntityData<T>(EntityManager manager, Entity entity, T data) where T : struct, IComponentData
		{
			if (manager.HasComponent<T>(entity))
			{
				manager.SetComponentData(entity, data);
			}
			else
			{
				manager.AddComponentData<T>(entity, data);
			}
		}
		/// <summary>
		/// Same upsert on this character's own entity. It does nothing when GetEntity reports that
		/// there is no entity.
		/// </summary>
		public void UpdateEntityData<T>(T data = default) where T : struct, IComponentData
		{
			if (GetEntity(out Entity entity, out EntityManager manager))
			{
				if (manager.HasComponent<T>(entity))
				{

					manager.SetComponentData(entity, data);

				}
				else
				{
					manager.AddComponentData<T>(entity, data);
				}
			}
		}
		/// <summary>
		/// Adds the component with no presence check. The caller must know it is missing.
		/// </summary>
		public void AddEntityData_Unsafe<T>(T data) where T : struct, IComponentData
		{
			m_Entity.EntityManager.AddComponentData<T>(m_Entity.Entity, data);
		}
		/// <summary>
		/// Leaves an existing component unchanged, so the data is applied only on first add.
		/// </summary>
		public void AddEntityData<T>(T data) where T : struct, IComponentData
		{
			if (!m_Entity.EntityManager.HasComponent<T>(m_Entity.Entity))
			{
				m_Entity.EntityManager.AddComponentData<T>(m_Entity.Entity, data);
			}
		}
		/// <summary>
		/// Sets the component with no presence check. The caller must know it is already there.
		/// </summary>
		public void SetEntityData_Unsafe<T>(T data) where T : struct, IComponentData
		{
			m_Entity.EntityManager.SetComponentData<T>(m_Entity.Entity, data);
		}
		/// <summary>
		/// Shared-component upsert where adding is opt-in. Without addIfMissing, an absent
		/// component stays absent.
		/// </summary>
		public void UpdateSharedEntityData<T>(T data, bool addIfMissing = false) where T : struct, ISharedComponentData
		{
			if (GetEntity(out Entity entity, out EntityManager manager))
			{
				if (manager.HasComponent<T>(entity))
				{

					manager.SetSharedComponentData(entity, data);

				}
				else if (addIfMissing)
				{
					manager.AddSharedComponentData<T>(entity, data);
				}
			}
		}
		/// <summary>
		/// Removes the component only when the entity exists and has it. Otherwise it does nothing.
		/// </summary>
		public void RemoveEntityData<T>() where T : struct
		{
			if (GetEntity(out Entity entity, out EntityManager manager))
			{
				if (manager.HasComponent<T>(entity))
				{
					manager.RemoveComponent<T>(entity);
				}
			}
		}
		/// <summary>
		/// Removes the component with no entity or component check.
		/// </summary>
		public void RemoveEntityData_Unsafe<T>() where T : struct
		{
			m_Entity.EntityManager.RemoveComponent<T>(m_Entity.Entity);
		}

		#endregion

		#region PHYSICS_LOCKDOWN_OPERATIONS
		/// <summary>
		/// Puts a pause action and a resume action at the front of PhysicsActionStack, ahead of any
		/// actions already queued. The velocity is captured now, so the resume restores the
		/// velocity from the time of this call, not from when the pause runs.
		/// </summary>
		protected void PausePhysics(float time)
		{
			var vel = m_RigidBody.velocity;

			PhysicsActionShuffler.Clear();

			PhysicsActionShuffler.Enqueue(() =>
			{
				this.PhysicsActionPauseTimer = time;
				m_RigidBody.velocity = Vector2.zero;
				m_RigidBody.bodyType = RigidbodyType2D.Kinematic;
			});

			PhysicsActionShuffler.Enqueue(() =>
			{
				m_RigidBody.velocity = vel;
				m_RigidBody.bodyType = RigidbodyType2D.Dynamic;
			});

			// Moves the older actions behind the two new ones, then copies the combined order
			// back.
			while (PhysicsActionStack.Count > 0)
			{
				PhysicsActionShuffler.Enqueue(PhysicsActionStack.Dequeue());
			}

			while (PhysicsActionShuffler.Count > 0)
			{
				PhysicsActionStack.Enqueue(PhysicsActionShuffler.Dequeue());
			}
		}
		#endregion

		#region AUDIO_OPERATIONS
		/// <summary>
		/// Returns OnHitAudioEvent and resets it locally
		/// </summary>
		public FMODAudioEvent ConsumeAudioEvent()
		{
			var value = OnHitAudioEvent;
			OnHitAudioEvent = null;
			return value;
		}
		#endregion

		#region ABILITY_OPERATIONS
		/// <summary>
		/// The order matters: the index bound and the null check run before the ability's own
		/// CanCast is called.
		/// </summary>
		public bool CanCastAbility(int id)
		{
			return Health > 0 && id < m_EquippedAbilities.Count && m_EquippedAbilities[id] != null && m_EquippedAbilities[id].CanCast(this);
		}
		/// <summary>
		/// Waits on m_AbilityInProgress, then casts through CastAbility again.
		/// </summary>
		protected IEnumerator CastAbilityWhenReady(int id)
		{
			yield return m_AbilityInProgress;

			CastAbility(id);
		}
		private int CastUID { get; set; }
		private int SummonSignal { get; set; }
		/// <summary>
		/// Handshake for deferred summons: a waiting performCast spawns only when SummonSignal
		/// equals the CastUID it captured. For example, a cast on frame 300 waits until this copies
		/// 300. If a cast on frame 310 has already replaced CastUID, the signal becomes 310 and the
		/// frame-300 wait continues.
		/// </summary>
		private void EVENT_SUMMON_SIGNAL()
		{
			SummonSignal = CastUID;
		}
		/// <summary>
		/// Casts an equipped ability and returns its data, or null when the cast is rejected or
		/// buffered. It stamps LastCast, optionally invokes CastMethod by message, handles
		/// spawning, applies disguise rules, and sets the animator triggers.
		/// </summary>
		protected virtual AbilityData CastAbility(int id)
		{
			if(id >= m_EquippedAbilities.Count)
			{
				Debug.LogError("Unable to cast ability:" + id + " as the ID is longer than the amount of registered abilities");
				return null;
			}

			var ability = m_EquippedAbilities[id];

			if(ability == null)
			{
				Debug.LogError("Unable to cast ability:" + id + " as it is null");
				return null;
			}

			ability.LastCast = Time.time;
			

			//Apply a Cast method
			if (!string.IsNullOrWhiteSpace(ability.CastMethod))
			{
				if(ability.CastValue != null)
				{
					SendMessage(ability.CastMethod, ability.CastValue, SendMessageOptions.DontRequireReceiver);
				}
				else
				{
					SendMessage(ability.CastMethod, SendMessageOptions.DontRequireReceiver);
				}
			}


			// Spawns each entry of MinionAmounts. Each minion gets a TrackingService whose
			// lifetime is TimeToLive for TIMED abilities and 0 for the others.
			void summonobject() 
			{
				for (var i = 0; i < ability.MinionAmounts.Length; i++)
				{
					Summon(ability.GetSpawnObject(i),
						ability.MinionAmounts[i],
						ability.SpawnDistance, ability, p =>
						{
							p.AddComponent<TrackingService>().SetLifetime(ability.Type == AbilityData.ABILITYTYPE.TIMED ? ability.TimeToLive : 0);
						});
				}
			}

			//Handle Spawnable Objects
			if (ability.SpawnObject != null)
			{
				//If there isnt a servicable aniamtion, then we'll just spawn the object immediately

				var uid = CastUID = Time.frameCount;

				// An ability with no main animation spawns right away and returns here, so none of
				// the disguise, trigger or stamina steps below run.
				if (ability.Animation == null)
				{ 
					summonobject();
					return ability;
				}
				else if(ability.SpawnOnCast)
				{
					summonobject();
				}
				else if (!BufferAbilityInput)
				{
					// Otherwise the spawn is deferred to a coroutine that waits for the summon
					// signal.
					StartCoroutine(performCast());

					IEnumerator performCast()
					{
						int c = Time.frameCount;

						// Skips the rest of the cast frame, so the spawn never happens in the
						// frame of the cast.
						while (c == Time.frameCount)
						{
							yield return null;
						}

						while (SummonSignal != uid)
						{
							yield return null;
						}

						summonobject();
					}
				}
			}

			//If ability playback is dependent on the buffered input, then we activate the buffered input
			if (BufferAbilityInput)
			{

				// Only one buffered cast is kept. A newer request replaces the pending one.
				if (m_BufferedAbility != null)
				{
					StopCoroutine(m_BufferedAbility);
					m_BufferedAbility = null;
				}

				m_BufferedAbility = StartCoroutine(CastAbilityWhenReady(id));
				return null;
			}

			if (id < m_EquippedAbilities.Count)
			{
				// With NO_ABILITY, a disguised character only drops the disguise. The ability has
				// no other effect on this press.
				if(ability.DisguiseBehavior == AbilityData.DISGUISEBEHAVIOR.NO_ABILITY && IsDisguised)
				{
					IsDisguised = false;
					CastUID = Time.frameCount;
					return ability;
				}


				if (IsDisguised && ability.DisguiseBehavior != AbilityData.DISGUISEBEHAVIOR.KEEP_DISGUISE)
				{
					IsDisguised = false;
				}

				//if an introductory animation exists, then we'll play an action intro
				if (ability.IntroAnimation != null)
				{
					AnimatorOverrides["Placeholder_Special_Intro"] = ability.IntroAnimation;
					m_Animator.SetTrigger(Property.Event.SpecialIntro);
				}
				else
				{
					m_Animator.ResetTrigger(Property.Event.SpecialIntro);
				}

				//if an outro animation exists, then we'll play an action outro
				if (ability.OutroAnimation != null)
				{
					AnimatorOverrides["Placeholder_Special_Outro"] = ability.OutroAnimation;
					m_Animator.SetTrigger(Property.Event.SpecialOutro);
				}
				else
				{
					m_Animator.ResetTrigger(Property.Event.SpecialOutro);
				}

				//if action contains an animation, then we only attempt to apply the animation if we are allowing animation and allow for a direction reset
				if (ability.Animation != null)
				{
					m_Animator.SetTrigger(Property.Event.Special);
					switch(ability.Type)
					{
						case AbilityData.ABILITYTYPE.VELOCITY:
							{
								AnimatorOverrides["Placeholder_Special_Velocity"] = ability.Animation;
								m_Animator.SetTrigger(Property.Event.SpecialVelocity);
								break;
							}
						default:
							{
								// Fills the numbered placeholder for this slot; id 0 maps to
								// "Placeholder_Special_01". When airborne it uses AirAnimation if
								// one is set.
								AnimatorOverrides["Placeholder_Special_" + (id + 1).ToString("00")] = Grounded || ability.AirAnimation == null ? ability.Animation : ability.AirAnimation;
								m_Animator.SetTrigger(Property.Event.Specials[id]);
								break;
							}
					}


				}

				//If thwre is no animation specified, then we'll immediately apply the stamina.  Otherwise we'll wait for an animator event
				if (ability.IntroAnimation == null && ability.Animation == null && ability.OutroAnimation == null)
				{
					Stamina -= ability.APCost;
				}


				// Stamped again so that the frame of a completed cast is recorded even on paths
				// that did not spawn anything.
				CastUID = Time.frameCount;
				return ability;
			}

			return null;
		}
		/// <summary>
		/// Spawns AMOUNT of minionObject GameObjects around the character.
		/// </summary>
		/// <param name="minionObject"></param>
		/// <param name="amount"></param>
		public void Summon(GameObject minionObject, int amount = 1, float spawnDistance = 0f, AbilityData ability = null, PostSummonAction summonAction = null)
		{
			// Placement runs as a coroutine, so the minions appear over several frames after this
			// returns.
			StartCoroutine(instantiationProcess());

			IEnumerator instantiationProcess()
			{
				int id = Time.frameCount;
				var hasAbility = ability != null;

				for (var i = 0; i < amount; i++)
				{
					// Spreads the spawn angles using the start frame. For example, on frame 1001
					// with amount 3, 1001 % 3 = 2, so i = 0, 1 and 2 give 0, 0.667 and 1.333
					// radians. Each target sits 1 unit above the character plus that angle at
					// spawnDistance.
					var rads = (id % amount * i) / (float)amount;
					var tar = m_RigidBody.position + new Vector2(spawnDistance * Mathf.Cos(rads), 1 + spawnDistance * Mathf.Sin(rads));

					// The first minion ends up at the character's own position. The others go to
					// the angled targets.
					Vector2 endPt = i == 0 ? m_RigidBody.position : tar;

					var minion = Instantiate(minionObject, m_Transform.parent);

					// The ability caps its live summons; every minion is recorded as this character's.
					if (hasAbility)
						ability.OnSummonCreated(this, minionObject.GetInstanceID());
					(Minions ??= new List<Minion>()).Add(new Minion(minion.GetComponent<Character>(), minionObject.GetInstanceID(), hasAbility ? ability.HashCode : 0, hasAbility ? Minion.SOURCE.ABILITY : Minion.SOURCE.NONE));

					var comp = minion.GetComponent<GravityEffector2D>();
					if (comp)
					{
						comp.IgnoreCollider(m_Collider);
					}
						
						minion.transform.localScale = m_Transform.localScale;

					//Setup our monster with handlers capable of killing this process instance, just in case user dies
					void OnDeathProcess() => minion.SendMessage("InvokeDeath");
					// Removes both handlers, so the death forwarding stops once this runs.
					void OnDestroyProcess()
					{
						MessageBus.Unsubscribe(OnDeathProcess);
						MessageBus.Unsubscribe(OnDestroyProcess);
					}

					MessageBus.Subscribe(OnDeathProcess);
					MessageBus.Subscribe(OnDestroyProcess);


					var behavior = minion.GetComponent<Behavior>();
					if (behavior)
					{
						if (hasAbility)
							behavior.SetTarget(ability.GetTarget(this));
					}

					var forces = minion.GetComponent<AnimationForces>();
					if (forces)
					{
						forces.Crawl();
					}

					var attachable = minion.GetComponent<AttachingService>();
					if (attachable)
					{
						// Each attached minion sorts i + 2 above the character's renderer, so
						// later minions draw over earlier ones.
						attachable.m_Renderer.sortingOrder = m_Renderer.sortingOrder + (i + 2);
						attachable.Attach(m_Renderer);
					}

					var raycast = minion.GetComponent<RayCastController>();
					if (raycast)
						raycast.SetTrigger(m_Collider, true);

					var rigidbody = minion.GetComponent<Rigidbody2D>();
					var summonPosition = attachable ? attachable.m_Renderer.transform.position : m_Transform.position;

					var summonEnvelope = 100;
					// On each fixed step this snaps the body to endPt, with a velocity pointing
					// away from the summon origin. It stops once within 1 unit of endPt, or once
					// the body is destroyed. It gives up after 100 steps, and only the last minion
					// of the batch is destroyed in that case.
					while (rigidbody)
					{
						rigidbody.position = endPt;

						Vector2 direction = rigidbody.position - (Vector2)summonPosition;

						rigidbody.velocity = direction;

						yield return new WaitForFixedUpdate();

						if (rigidbody)
						{
							rigidbody.velocity = Vector2.zero;

							if (Vector2.Distance(rigidbody.position, endPt) <= 1)
								break;
						}
						else
							break;

						summonEnvelope--;

						if (summonEnvelope <= 0)
						{
							if (i == amount - 1)
								Destroy(minion);
							break;
						}
					}

					if (summonAction != null)
					{
						summonAction(minion.GetComponent<Character>());
					}

					// Spaces the spawns 0.25 s apart, with an extra fixed-step wait after the
					// even-numbered ones.
					yield return new WaitForSeconds(.25f);


					if (i % 2 == 0)
						yield return new WaitForFixedUpdate();
				}
			}
		}

		#endregion

		#region DYNAMIC_AUDIO_OPERATIONS
		public void AddDynamicAudioValue(string paramName, float value)
		{
			// Overwrites any earlier value stored under the same parameter name.
			m_AudioParameters[paramName] = value;
		}
		#endregion

		#region INTERACTION_OPERATIONS
		/// <summary>
		/// Same handshake as SummonSignal: EVENT_INTERACT_SIGNAL copies InteractCue into
		/// InteractSignal, so code polling for a specific cue sees when it fired.
		/// </summary>
		public int InteractSignal { get; protected set; }
		public int InteractCue { get; set; }
		private void EVENT_INTERACT_SIGNAL()
		{
			InteractSignal = InteractCue;
		}
		protected virtual void Interact()
		{
			// Does nothing when no interactable is current.
			CurrentInteractable?.Interact(this);
		}
		#endregion

		#region ANIMATION_OPERATIONS
		/// <summary>
		/// Checks only animator layer 0, and compares clip names exactly. During a blend, every
		/// clip contributing to the layer counts.
		/// </summary>
		public bool IsPlayingAnimation(string animName)
		{
			var st = Animator.GetCurrentAnimatorClipInfo(0);

			for (int i = 0; i < st.Length; i++)
			{
				if (st[i].clip.name.Equals(animName))
					return true;
			}

			return false;
		}
		#endregion

		#region TEAM_OPERATIONS
		public static int GetLayerFromTeam(TEAM team)
		{
			switch (team)
			{
				case TEAM.HUNTER:
					return (int)ElroMex.Layer.Hunter;

				case TEAM.MONSTER:
					return (int)ElroMex.Layer.Monster;

				case TEAM.NEUTRAL:
					return (int)ElroMex.Layer.Neutral;

				default:
					// A team not listed here maps to layer 0.
					return 0;
			}
		}
		#endregion

		#region SLIDE_OPERATIONS
		/// <summary>
		/// Triggers a slide when the guard meter is at least m_MaxGuardMeter × STAMINA_ACTION_COST
		/// and CanSlide holds. The meter is not spent here. Passing force skips only the
		/// animator-state test, not the meter or the CanSlide check.
		/// </summary>
		public bool AttemptSlide(bool force = false)
		{
			if (m_GuardMeter >= m_MaxGuardMeter * STAMINA_ACTION_COST && CanSlide)
			{
				var state = CurrentAnimatorStateID();

				//If the main body can use these abilities, then just the jumpcancel behavior.
				if (JumpCancelReady ||
					state == State.Run ||
					state == State.Shuffle ||
					state == State.RunTransition ||
					state == State.Idle ||
					state == State.GuardIdle ||
					state == State.Dodge || force)
				{
					m_Animator.SetTrigger(Property.Event.Slide);
					m_LastActionTime = Time.time;
					
					return true;
				}
			}

			return false;
		}
		#endregion

		#region LOADOUT_OPERATIONS
		/// <summary>
		/// A switch needs more than one loadout, a state other than Outro, and CanTransform. It
		/// drops the disguise before triggering the loadout animation.
		/// </summary>
		private bool InputLoadoutSwitch()
		{
			if(CurrentAnimatorStateID() != State.Outro && m_Loadouts.Length > 1 && CanTransform)
			{
				IsDisguised = false;
				m_Animator.SetTrigger(Property.Event.Loadout);
				return true;
			}

			return false;
		}
		#endregion
	}
}
