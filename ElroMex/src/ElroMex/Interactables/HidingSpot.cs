/*
 * Hides a character on interaction and follows it with a per-character coroutine until it leaves
 * range or stops being invisible. The occupant list lets disabling the spot unhide everyone still
 * inside, and keeps a second interaction by the same character from hiding it twice.
 */
using ElroMex.Components;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
	public class HidingSpot : Interactable
	{
		private readonly  List<Character> m_Occupants = new List<Character>(4);

		/// <summary>
		/// This is a new member, not an override, so code using the IInteractable or Interactable
		/// type reads the base m_Label instead.
		/// </summary>
		public string Label => "Hide";

		public override void Interact(Character character)
		{
            base.Interact(character);

			if (!m_Occupants.Contains(character))
			{
				character.EVENT_HIDE();
				m_Occupants.Add(character);
				StartCoroutine(WatchCharacter(character));
            }
		}

		private IEnumerator WatchCharacter(Character character)
		{
			// The first visibility check happens one frame after hiding.
			yield return null;
			while (character.IsInvisible)
			{
				// Moving beyond m_Range (3 units by default) from the spot unhides the character.
				if (Vector2.Distance(transform.position, character.Transform.position) > m_Range)
				{
					character.EVENT_UNHIDE();
					m_Occupants.Remove(character);
					yield break;
				}
				yield return null;
			}
			// A character that became visible some other way is only dropped from the list,
			// without EVENT_UNHIDE.
			m_Occupants.Remove(character);
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			foreach(Character character in m_Occupants)
			{
				// Skips characters destroyed while hidden.
				if(character != null)
				character.EVENT_UNHIDE();
			}
			m_Occupants.Clear();
        }
	}
}
