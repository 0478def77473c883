/*
 * Key pickup: interaction adds one key to the character, fires the pickup event, reports
 * suspicious activity when configured, and plays a sound. A player's pickup destroys the object.
 * Any other character carries it as a deactivated object, and when that character dies an active
 * copy is spawned on the ground below and the original is destroyed. Start copies the entity's ECS
 * Position, which must exist.
 */
using ElroMex.Components;
using FMODUnity;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
	public class Pickup : MonoBehaviour, IInteractable
	{
		private GameObjectEntity m_GameObjectEntity;
		[SerializeField] private UnityEvent m_OnPickup;
		[SerializeField] private SuspiciousActivity m_SuspiciousActivity;
		[EventRef] public string pickupSound = "";

		public string Label => "Pickup Key";
		public Sprite Icon => null;
		public float2 Position { get; private set; }

		private void Awake()
		{
			m_GameObjectEntity = GetComponent<GameObjectEntity>();
			m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new Components.Interactable
			{
				Range = 1.5f
			});
			// Pickup range is fixed at 1.5 units.
			m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, Location.Null);
		}

		private void Start()
		{
			var position = m_GameObjectEntity.EntityManager.GetComponentData<Unity.Entities.Position>(m_GameObjectEntity.Entity);
			Position = position.Value.xy;
		}

		public void Interact(Character character)
		{
			if (!character)
			{
				return;
			}

			character.Keys++;
			m_OnPickup?.Invoke();
			if (m_SuspiciousActivity.Amount != 0 || m_SuspiciousActivity.Alert != 0)
			{
				character.CreateSuspiciousActivity(m_SuspiciousActivity.Filter, m_SuspiciousActivity.Team, m_SuspiciousActivity.Amount, m_SuspiciousActivity.Alert);
			}

			if (character is PlayerController)
			{
				Destroy(gameObject);
			}
			else
			{
				// The subscription is removed in OnDeath before the drop, so each carry handles
				// one death.
				character.OnDeath += OnDeath;
				gameObject.SetActive(false);
			}

			// Played at the object's position, which still holds even after it is deactivated.
			RuntimeManager.PlayOneShot(pickupSound, transform.position);
		}

		private void OnDeath(Character arg0)
		{
			arg0.OnDeath -= OnDeath;
			// Casts from 0.1 below the character down up to 6 units; with no hit, the copy spawns
			// at the character's position.
			var ray = Physics2D.Raycast(arg0.Transform.position - new Vector3(0, 0.1f), Vector2.down, 6.0f);
			// The copy of this inactive object is made active so it can be picked up again.
			Instantiate(gameObject, ray.transform != null ? (Vector3)ray.point : arg0.Transform.position, Quaternion.identity).SetActive(true);
			Destroy(gameObject);
		}
	}
}
