/*
 * Turns damage taken on loadout 1 into stamina, scaled by the first float parameter. For example,
 * 20 damage with a 0.5 factor adds 10 stamina.
 */
using ElroMex.Components;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Defense_Enrage : IPassiveAbility
	{
		float   m_EnergyBonus;
		Character m_Owner;
		public void Init(PassiveData data)
		{
			m_EnergyBonus = data.FloatParameters[0];
		}

		public void Apply(Character character)
		{
			this.m_Owner                        =  character;
			character.Hooks.OnReceivingDamage   += OnReceivingDamage;
		}

		void OnReceivingDamage(Character perpetrator, ref float f)
		{
			if (this.m_Owner.CurrentLoadout == 1)
			{
				m_Owner.Stamina += f * m_EnergyBonus;
			}
		}

		public void Remove()
		{
		}
	}
}
