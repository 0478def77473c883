/*
 * When abilities are bound, replaces the first ability whose name equals the Impale parameter's
 * name with the Paralyze ability. Both abilities come from the object parameters.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Combat_Paralyze : IPassiveAbility
	{
		PlayerController m_Owner;
		AbilityData      m_Impale;
		AbilityData      m_Paralyze;
		
		public void Init(PassiveData data)
		{
			m_Impale   = data.ObjectParameters[0] as AbilityData;
			m_Paralyze = data.ObjectParameters[1] as AbilityData;
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  (PlayerController)character;
			character.Hooks.OnBindAbilities      += UpgradeImpale;
			
		}

		public void Remove()
		{
		}

		void UpgradeImpale()
		{
			for (var index = 0; index < this.m_Owner.Abilities.Count; index++)
			{
				// Abilities are matched by name, not by reference, and the return means only the
				// first matching slot is swapped.
				if(this.m_Owner.Abilities[index]!=null && this.m_Owner.Abilities[index].name.Equals(m_Impale.name))
				{
					this.m_Owner.SetAbility(index, m_Paralyze);
					return;
				}
			}
		}
	}
}
