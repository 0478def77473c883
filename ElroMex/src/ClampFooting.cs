/*
 * Each frame, forces the character's Footing to m_Footing and derives its sorting order from that
 * value.
 */
using UnityEngine;
using ElroMex;
using Unity.Mathematics;

public class ClampFooting : MonoBehaviour
{
	public Character m_Character = null;
	public float m_Footing = 0.0f;

	private void Awake()
	{
		if (!m_Character)
			m_Character = GetComponent<Character>();
	}

	public void Update()
	{
		m_Character.Footing = m_Footing;
		// Footing 0.6 gives 7 - round(1.2) = 6; the clamp keeps orders between 5 and 9.
		m_Character.SortingOrder = 7 - (int)math.round(math.clamp(m_Character.Footing * 2f, -2f, 2f));
	}
}
