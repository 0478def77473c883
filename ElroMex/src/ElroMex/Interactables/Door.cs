/*
 * Door that keeps two views of its state in step: the sprite and BoxCollider2D on the Unity side,
 * where an enabled collider means shut, and Open, Shut and Locked components on its ECS entity.
 * Start applies the initial state by force, then holds a start lock for one second in which
 * Toggle, Open, Shut and Interact return at once. After the lock ends, a door needing no keys
 * drops its ECS Locked component. A keyed door stays locked until Interact sees enough keys.
 * Non-forced Open and Shut update ECS state and cooldowns at once but defer the visual and sound
 * change to the Action they store.
 */
using ElroMex.Components;
using Com.LuisPedroFonseca.ProCamera2D;
using FMODUnity;
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

namespace ElroMex.Interactables
{
	public class Door : MonoBehaviour, IInteractable
	{
		private SpriteRenderer m_Renderer;
		private BoxCollider2D m_Collider;
		private GameObjectEntity m_GameObjectEntity;

		[SerializeField] private Sprite m_OpenSprite;
		[SerializeField] private Sprite m_ShutSprite;
		[SerializeField] private Sprite m_InteractIconOverride;
		[SerializeField] private bool m_StartOpen;
		/// <summary>
		/// Acts as the lock flag for Label and Interact and is set to 0 once unlocked.
		/// </summary>
		[SerializeField] private int m_RequiredKeys;
		[EventRef] public string openDoor = "";
		[EventRef] public string closeDoor = "";
		[SerializeField] private UnityEvent m_OnOpen;
		[SerializeField] private UnityEvent m_OnClose;
		[SerializeField] private UnityEvent m_OnUnlock;
		/// <summary>
		/// True from the end of Start until StartUnlock runs one second later.
		/// </summary>
		private bool m_LockOnStart;

		/// <summary>
		/// Keys take priority; a door needing 2 keys reads "LOCKED" whether open or shut, else an
		/// enabled (shut) collider offers "Open Door".
		/// </summary>
		public string Label => m_RequiredKeys > 0 ? "LOCKED" : (m_Collider.enabled ? "Open Door" : "Close Door");
		public Sprite Icon { get => m_InteractIconOverride; set => m_InteractIconOverride = value; }
		public float2 Position { get; private set; }
		/// <summary>
		/// Reads the ECS component, which can differ from m_RequiredKeys during the start lock,
		/// when it is present even on keyless doors.
		/// </summary>
		public bool Locked => m_GameObjectEntity.EntityManager.HasComponent<Components.Locked>(m_GameObjectEntity.Entity);
		public bool Opened => !m_Collider.enabled;
		public bool Closed => m_Collider.enabled;

		/// <summary>
		/// Holds the deferred sprite, collider, event and sound change from the last non-forced
		/// Open or Shut; nothing here runs it.
		/// </summary>
		public Action Action { get; private set; }

		private void Awake()
		{
			m_Renderer = GetComponent<SpriteRenderer>();
			m_Collider = GetComponent<BoxCollider2D>();
			m_GameObjectEntity = GetComponent<GameObjectEntity>();
			// Interaction range of 3 units is fixed here, not set in the inspector.
			m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new Components.Interactable
			{
				Range = 3.0f
			});
		}

		private void Start()
		{
			if (m_StartOpen)
			{
				Open(true);
			}
			else
			{
				Shut(true);
			}

			// The forced Open or Shut above works only because the start lock is still false at
			// that point; setting it first would make both return early.
			m_LockOnStart = true;
			// Called by name, so renaming StartUnlock breaks this call without a compile error.
			Invoke("StartUnlock", 1);
			// Every door starts ECS-locked, even one needing no keys.
			DotsLock();

			// Requires the entity to already carry a Position component, and Location is added
			// from that position.
			var position = m_GameObjectEntity.EntityManager.GetComponentData<Unity.Entities.Position>(m_GameObjectEntity.Entity);
			Position = position.Value.xy;
			m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, NavigationDataGenerator.instance.GetLocation(Position, Location.Null));
		}

		private void StartUnlock()
		{
			m_LockOnStart = false;
			// A keyed door keeps its Locked component here; only Interact can remove it.
			if (m_RequiredKeys <= 0)
			{
				DotsUnlock();
			}
		}

		public void Toggle()
		{
			if (m_LockOnStart)
			{
				return;
			}

			// The collider is flipped first, so the branch below reads the new state: enabled now
			// means the door just shut.
			m_Collider.enabled = !m_Collider.enabled;
			if (m_Collider.enabled)
			{
				m_Renderer.sprite = m_ShutSprite;
				RuntimeManager.PlayOneShot(closeDoor, transform.position);
				m_OnClose?.Invoke();
				DotsShut();
			}
			else
			{
				m_Renderer.sprite = m_OpenSprite;
				RuntimeManager.PlayOneShot(openDoor, transform.position);
				m_OnOpen?.Invoke();
				DotsOpen();
			}

			// Restarts the 0.25 cooldown whether or not a CooldownData component is already
			// present.
			if (m_GameObjectEntity.EntityManager.HasComponent<CooldownData>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.SetComponentData(m_GameObjectEntity.Entity, new CooldownData(0.25f));
			}
			else
			{
				m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new CooldownData(0.25f));
			}
		}

		private void DotsLock()
		{
			if (!m_GameObjectEntity.EntityManager.HasComponent<Components.Locked>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.AddComponent<Components.Locked>(m_GameObjectEntity.Entity);
			}
		}

		private void DotsUnlock()
		{
			if (m_GameObjectEntity.EntityManager.HasComponent<Components.Locked>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.RemoveComponent<Components.Locked>(m_GameObjectEntity.Entity);
			}
		}

		/// <summary>
		/// Keeps Open and Shut exclusive; the Has checks make repeated calls harmless.
		/// </summary>
		private void DotsOpen()
		{
			if (m_GameObjectEntity.EntityManager.HasComponent<Components.Shut>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.RemoveComponent<Components.Shut>(m_GameObjectEntity.Entity);
			}
			if (!m_GameObjectEntity.EntityManager.HasComponent<Components.Open>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.AddComponent<Components.Open>(m_GameObjectEntity.Entity);
			}
		}

		private void DotsShut()
		{
			if (!m_GameObjectEntity.EntityManager.HasComponent<Components.Shut>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.AddComponent<Components.Shut>(m_GameObjectEntity.Entity);
			}
			if (m_GameObjectEntity.EntityManager.HasComponent<Components.Open>(m_GameObjectEntity.Entity))
			{
				m_GameObjectEntity.EntityManager.RemoveComponent<Components.Open>(m_GameObjectEntity.Entity);
			}
		}

		public void Open(bool force = false)
		{
			if (m_LockOnStart)
			{
				return;
			}

			// The forced path changes visuals and ECS state at once, with no sound, cooldown or
			// Action.
			if (force)
			{
				m_Renderer.sprite = m_OpenSprite;
				m_Collider.enabled = false;
				m_OnOpen?.Invoke();
				DotsOpen();
			}
			else
			{
				// Acts only on a shut door with no DoorEventCooldown pending, so a second call
				// within that cooldown does nothing.
				if (Closed)
				{
					if (!m_GameObjectEntity.EntityManager.HasComponent<DoorEventCooldown>(m_GameObjectEntity.Entity))
					{
						if (m_GameObjectEntity.EntityManager.HasComponent<DoorEventCooldown>(m_GameObjectEntity.Entity))
						{
							m_GameObjectEntity.EntityManager.SetComponentData(m_GameObjectEntity.Entity, new DoorEventCooldown(0.125f));
						}
						else
						{
							m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new DoorEventCooldown(0.125f));
						}

						if (m_GameObjectEntity.EntityManager.HasComponent<CooldownData>(m_GameObjectEntity.Entity))
						{
							m_GameObjectEntity.EntityManager.SetComponentData(m_GameObjectEntity.Entity, new CooldownData(0.25f));
						}
						else
						{
							m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new CooldownData(0.25f));
						}

						// ECS already reports the door as open here, while the collider stays
						// enabled until Action is run.
						DotsOpen();

						Action = () =>
						{
							m_Renderer.sprite = m_OpenSprite;
							m_Collider.enabled = false;

							m_OnOpen?.Invoke();
							RuntimeManager.PlayOneShot(openDoor, transform.position);
						};
					}
				}
			}
		}

		public void Shut(bool force = false)
		{
			if (m_LockOnStart)
			{
				return;
			}

			if (force)
			{
				m_Renderer.sprite = m_ShutSprite;
				m_Collider.enabled = true;

				m_OnClose?.Invoke();

				DotsShut();
			}
			else
			{
				if (Opened)
				{
					if (!m_GameObjectEntity.EntityManager.HasComponent<DoorEventCooldown>(m_GameObjectEntity.Entity))
					{
						// Unlike Open, the shut sprite is applied immediately; the collider, event
						// and sound wait for Action.
						m_Renderer.sprite = m_ShutSprite;
						if (m_GameObjectEntity.EntityManager.HasComponent<DoorEventCooldown>(m_GameObjectEntity.Entity))
						{
							m_GameObjectEntity.EntityManager.SetComponentData(m_GameObjectEntity.Entity, new DoorEventCooldown(0.125f));
						}
						else
						{
							m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new DoorEventCooldown(0.125f));
						}

						if (m_GameObjectEntity.EntityManager.HasComponent<CooldownData>(m_GameObjectEntity.Entity))
						{
							m_GameObjectEntity.EntityManager.SetComponentData(m_GameObjectEntity.Entity, new CooldownData(0.25f));
						}
						else
						{
							m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new CooldownData(0.25f));
						}

						DotsShut();
						Action = () =>
						{
							m_Renderer.sprite = m_ShutSprite;
							m_Collider.enabled = true;

							m_OnClose?.Invoke();
							RuntimeManager.PlayOneShot(closeDoor, transform.position);
						};
					}
				}
			}
		}

		public void Interact(Character character)
		{
			if (m_LockOnStart)
			{
				return;
			}

			// Unlocking needs the character to hold at least the required count, and no keys are
			// taken from it: a door needing 2 opened by a character with 3 leaves it with 3. The
			// same interaction does not open the door.
			if (m_RequiredKeys > 0)
			{
				if (character.Keys >= m_RequiredKeys)
				{

					m_RequiredKeys = 0;
					m_OnUnlock?.Invoke();

					DotsUnlock();
				}
			}
			else
			{
				// Keyless doors toggle directly, bypassing the DoorEventCooldown check used by
				// Open and Shut.
				Toggle();
			}
		}
	}
}
