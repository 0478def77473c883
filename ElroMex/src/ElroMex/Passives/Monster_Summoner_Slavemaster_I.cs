/*
 * Summons a prefab each time the owner switches to loadout 1. It takes the first object parameter
 * of a selected passive whose name ends with Slavemaster_III, and uses this passive's own first
 * object parameter if there is none.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Summoner_Slavemaster_I : IPassiveAbility
	{
		Character  m_Owner;
		GameObject m_Ravager;
		public void Init(PassiveData data)
		{
			var info = ProgressionSelections.Passives.Find(passiveData => passiveData.name.EndsWith("Slavemaster_III"));
			m_Ravager = info == null? data.ObjectParameters[0] as GameObject: info.ObjectParameters[0] as GameObject;
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  character;
			character.Hooks.OnLoadoutChange      += OnFormChange;
		}
		
		public void Remove()
		{
		}

		void OnFormChange()
		{
			if (this.m_Owner.CurrentLoadout == 1)
				this.m_Owner.Summon(this.m_Ravager, 1, 4);
		}
	}
}
