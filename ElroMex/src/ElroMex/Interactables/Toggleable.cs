/*
 * Flips a serialized on/off state after the base interaction and raises the event for the new
 * state, so m_State in the inspector sets the starting state.
 */
using ElroMex.Components;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
	public class Toggleable : Interactable
	{
		[SerializeField] protected UnityEvent m_ToggledOn;
		[SerializeField] protected UnityEvent m_ToggledOff;
		[SerializeField] protected bool m_State;

		public override void Interact(Character character)
		{
			base.Interact(character);
			m_State = !m_State;
			if(m_State)
			{
				m_ToggledOn?.Invoke();
			}
			else
			{
				m_ToggledOff?.Invoke();
			}
		}
	}
}
