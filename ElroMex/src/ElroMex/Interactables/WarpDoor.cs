/*
 * Teleports characters to m_Destination, letting at most m_MaxOccupants travel at once.
 * Interaction leaves a ghost, makes the character fully transparent and starts a coroutine. For
 * the player it fades out for 0.25 seconds, moves the character, snaps the camera and fades back
 * in. Every character then fades from black to its default colour before leaving the occupant
 * list.
 */
using ElroMex.Components;
using Com.LuisPedroFonseca.ProCamera2D;
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
	public class WarpDoor : Interactable
	{
		/// <summary>
		/// With the serialized default of 0, no character can pass.
		/// </summary>
		[Tooltip("How many people can fit through this door at one time?")][SerializeField] private int m_MaxOccupants;
		
		[SerializeField] private Transform m_Destination;

		private readonly List<Character> m_Occupants = new List<Character>(8);

		private void OnValidate()
		{
			// Fills in "Enter" whenever the label is left blank in the inspector.
			if (string.IsNullOrWhiteSpace(m_Label))
			{
				m_Label = "Enter";
			}
		}

		public override void Interact(Character character)
		{
            base.Interact(character);

			if (!m_Occupants.Contains(character) && m_Occupants.Count < m_MaxOccupants)
			{
				character.LeaveGhost(Color.white, Color.black);
				character.SetColor(new Color(0, 0, 0, 0));
				m_Occupants.Add(character);
                StartCoroutine(TeleportCharacter(character));
            }
		}

		private IEnumerator TeleportCharacter(Character character)
		{
			if(character is PlayerController)
			{
				yield return ScenePreviewer.Fade(1, 0.25f);
			}

			character.Transform.position = m_Destination.position;
			if (character is PlayerController)
			{
				ProCamera2D.Instance.MoveCameraInstantlyToPosition(m_Destination.position);
				StartCoroutine(ScenePreviewer.Fade(0, 0.25f));
            }

            float t = 0;
            while (t < 1)
            {
                character.SetColor(Color.Lerp(Color.black, character.DefaultColor, t));
				// Adds 8 times the frame time per frame, so the fade lasts about 1/8 second: at 60
				// fps t grows by about 0.133 and reaches 1 after 8 frames.
				t += (Time.deltaTime * 8);
                yield return null;
            }

            character.SetColor(character.DefaultColor);
            m_Occupants.Remove(character);
        }

		protected override void OnDisable()
		{
			base.OnDisable();
			m_Occupants.Clear();
		}
	}
}
