/*
 * On every loadout change, sets blink and dodge together from the owner's CharacterID: both are
 * true unless it is MONSTER. The current loadout is not read.
 */
using ElroMex.Utils;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_Blink : IPassiveAbility
	{
		PlayerController m_Owner;
		public void Init(PassiveData data)
		{
			
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  (PlayerController)character;
			character.Hooks.OnLoadoutChange      += Give;
		}

		public void Remove()
		{
		}

		void Give()
		{
			this.m_Owner.CanBlink = m_Owner.CharacterID != CharacterID.MONSTER;
			this.m_Owner.CanDodge = m_Owner.CharacterID != CharacterID.MONSTER;
		}
	}
}
