/*
 * Summons on loadout 1 exactly as the first tier does. When abilities are bound, it also replaces
 * the first ability whose name ends with Ravager with the AbilityData in the second object
 * parameter.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Summoner_Slavemaster_II : IPassiveAbility
	{
		Character  m_Owner;
		GameObject m_Ravager;

		AbilityData m_NewSummon;

		public void Init(PassiveData data)
		{
			var info = ProgressionSelections.Passives.Find(passiveData => passiveData.name.EndsWith("Slavemaster_III"));
			// A null result from Find means no tier-III passive was selected, so this tier's own
			// prefab is used.
			m_Ravager = info == null? data.ObjectParameters[0] as GameObject: info.ObjectParameters[0] as GameObject;
			m_NewSummon = data.ObjectParameters[1] as AbilityData;
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  character;
			character.Hooks.OnLoadoutChange      += OnFormChange;
			character.Hooks.OnBindAbilities      += GiveUpgrade;
		}
		
		public void Remove()
		{
		}

		void OnFormChange()
		{
			if (this.m_Owner.CurrentLoadout == 1)
				this.m_Owner.Summon(this.m_Ravager, 1, 4);
		}

		void GiveUpgrade()
		{
			for (var index = 0; index < this.m_Owner.Abilities.Count; index++)
			{
				AbilityData ability = m_Owner.Abilities[index];
				// Null entries and blank names are skipped before EndsWith is called. The return
				// stops at the first match, so at most one slot is replaced.
				if (ability != null && !string.IsNullOrWhiteSpace(ability.name) && ability.name.EndsWith("Ravager"))
				{
					this.m_Owner.SetAbility(index, m_NewSummon);
					return;
				}
			}
		}
	}
}
