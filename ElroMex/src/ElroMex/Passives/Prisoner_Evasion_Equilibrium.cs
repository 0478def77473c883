/*
 * Every late update sets an energy-regeneration multiplier of 1 + m_Bonus × a value computed from
 * whole maximum stamina and whole current stamina.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Evasion_Equilibrium : IPassiveAbility
	{
		Character m_Owner;
		float     m_Bonus;
		int       m_Id;

		public void Init(PassiveData data)
		{
			m_Bonus = data.FloatParameters[0];
			m_Id    = Animator.StringToHash(nameof(Prisoner_Evasion_Equilibrium));
		}

		public void Apply(Character character)
		{
			this.m_Owner                        =  character;
			this.m_Owner.Hooks.OnLateUpdate     += this.OnLateUpdate;
		}

		public void Remove()
		{
		}

		void OnLateUpdate()
		{
			// Multiplication binds first, so the value is max − stamina × 2. With max 10 and
			// stamina 3 it is 10 − 6 = 4; stamina 5 or more gives 0.
			float bonus = Mathf.Max(0,Mathf.FloorToInt(m_Owner.m_MaxStamina) - Mathf.FloorToInt(m_Owner.Stamina) * 2);
			m_Owner.Stats.EnergyRegenerationBonus.SetMultiplier(m_Id, 1 + m_Bonus * bonus);
		}
	}
}
