/*
 * Replaces the owner's MoraleAura entity data on every loadout change. Loadout 0 sets a fixed aura
 * of Delta 2 and Range 6 for the MONSTER team. Any other loadout sets an aura that subtracts
 * m_MoraleDamage within m_Range for the HUNTER team.
 */
using ElroMex.Components;
using ElroMex.Utils;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Defense_Terrifying_Presence : IPassiveAbility
	{
		float     m_Range;
		float     m_MoraleDamage;
		Character m_Owner;

		public void Init(PassiveData data)
		{
			m_Range       = data.FloatParameters[0];
			m_MoraleDamage = data.FloatParameters[1];
		}

		public void Apply(Character character)
		{
			this.m_Owner                        =  character;
			character.Hooks.OnLoadoutChange += OnLoadoutChange;
		}

		void OnLoadoutChange()
		{
			// Only loadout 0 picks the fixed aura. Loadouts 1 and 2 both take the second branch,
			// whose Delta is the negated second parameter; a parameter of 5 gives −5.
			this.m_Owner.UpdateEntityData<MoraleAura>(m_Owner.CurrentLoadout == 0 ? new MoraleAura()
					                                                 {
						                                                 Delta = 2,
						                                                 Range = 6,
						                                                 Team  = TEAM.MONSTER
					                                                 } :
					                                           new MoraleAura()
					                                           {
						                                           Delta = -m_MoraleDamage,
						                                           Range = m_Range,
						                                           Team  = TEAM.HUNTER
					                                           });
		}

		
		public void Remove()
		{
		}
	}
}
