/*
 * Adds the first float parameter to the character's GUARD_REGEN_RATE once, when the passive is
 * applied.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_Enhanced_Endurance : IPassiveAbility
	{
		float m_Speed;
		public void Init(PassiveData data)
		{
			m_Speed = data.FloatParameters[0];
		}

		public void Apply(Character character)
		{
			character.GUARD_REGEN_RATE += m_Speed;
		}

		public void Remove()
		{
		}
	}
}
