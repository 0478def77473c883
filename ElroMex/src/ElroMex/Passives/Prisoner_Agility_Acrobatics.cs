/*
 * On every loadout change, enables jumping over characters on loadout 0 and disables it on any
 * other loadout.
 */
using ElroMex.Utils;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_Acrobatics : IPassiveAbility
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
			this.m_Owner.CanJumpCharacters = this.m_Owner.CurrentLoadout == 0;
		}
	}
}
