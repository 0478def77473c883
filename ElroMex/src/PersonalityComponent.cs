/*
 * Gives an AI a randomized personality when the object wakes. Each trait is drawn uniformly from
 * its Inspector min–max range and written into the entity's Personality component.
 */
using UnityEngine;
using Unity.Entities;
using ElroMex.Components;
using Com.LuisPedroFonseca.ProCamera2D;

[RequireComponent(typeof(GameObjectEntity))]
public class PersonalityComponent : MonoBehaviour
{
	[SerializeField, MinMaxSlider(0, 1)] private Vector2 m_Aggression = new Vector2();
	[SerializeField, MinMaxSlider(0, 1)] private Vector2 m_Intelligence = new Vector2();
	[SerializeField, MinMaxSlider(0, 1)] private Vector2 m_Bravery = new Vector2();
	[SerializeField, MinMaxSlider(0, 1)] private Vector2 m_Paranoia = new Vector2();
	/// <summary>
	/// Reaction time is drawn from a range of at most 0 to 0.5, unlike the other traits, whose
	/// ranges go up to 1.
	/// </summary>
	[SerializeField, MinMaxSlider(0, 0.5f)] private Vector2 m_ReactionTime = new Vector2();
	[SerializeField] private bool m_DontGreet = false;

	void Awake()
	{
		GameObjectEntity entity = GetComponent<GameObjectEntity>();
		EntityManager em = entity.EntityManager;

		// SetComponentData does not add the component, so Personality must already be on the
		// entity. Handedness uses the integer Range, whose maximum is exclusive, so it is 0 or 1.
		// Athleticism always falls between 0.9 and 1.1.
		em.SetComponentData(
			entity.Entity,
			new Personality()
			{
				Aggression = UnityEngine.Random.Range(m_Aggression.x, m_Aggression.y),
				Intelligence = UnityEngine.Random.Range(m_Intelligence.x, m_Intelligence.y),
				ReactionTime = UnityEngine.Random.Range(m_ReactionTime.x, m_ReactionTime.y),
				Bravery = UnityEngine.Random.Range(m_Bravery.x, m_Bravery.y),
				Paranoia = UnityEngine.Random.Range(m_Paranoia.x, m_Paranoia.y),
				Athleticism = UnityEngine.Random.Range(0.9f, 1.1f),
				Handedness = UnityEngine.Random.Range(0, 2),
				NoGreetings = m_DontGreet ? 1 : 0,
			}
		);
	}
}
