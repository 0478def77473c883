/*
 * Interactable whose label, icon, range and behaviour are supplied at runtime by calling code
 * through SetInteraction. Interact replaces the base behaviour entirely, so no inspector event or
 * suspicious activity fires, only the stored action. EnableInteraction writes m_Range into the
 * entity's Interactable component, and ClearInteraction removes that component. The entity and its
 * manager are exposed for callers that edit its data directly.
 */
using ElroMex.Components;
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
	public class ScriptedInteractable : Interactable
	{
		[HideInInspector] private UnityEvent m_OnInteract;
		public Action<Character> OnInteractAction { get; private set; }

		public EntityManager EntityManager => m_Entity.EntityManager;
		public Entity Entity => m_Entity.Entity;

		public override void Interact(Character character)
		{
			OnInteractAction?.Invoke(character);
		}

		/// <summary>
		/// Range defaults to 2 units and is written to the ECS component at once.
		/// </summary>
		public void SetInteraction(string label, Sprite icon, Action<Character> action, float range = 2.0f)
		{
			Label = label;
			Icon = icon;
			OnInteractAction = action;
			m_Range= range;
			EnableInteraction();
        }

		public void EnableInteraction()
		{
			var entityManager = m_Entity.EntityManager;
			var entityID = m_Entity.Entity;

			// Adds the component when missing (for example after ClearInteraction) and otherwise
			// overwrites it, so the range always matches m_Range.
			if (!entityManager.HasComponent<Components.Interactable>(entityID))
			{
				entityManager.AddComponentData(m_Entity.Entity, new Components.Interactable()
				{
					Range = m_Range
				});
			}
			else
			{
				entityManager.SetComponentData(m_Entity.Entity, new Components.Interactable()
				{
					Range = m_Range
				});
			}
		}

		public void ClearInteraction()
		{
			m_OnInteract = null;

			var entityManager = m_Entity.EntityManager;
			var entityID = m_Entity.Entity;

			if(entityManager.HasComponent<Components.Interactable>(entityID))
			{
				entityManager.RemoveComponent<Components.Interactable>(entityID);
			}
		}
	}
}
