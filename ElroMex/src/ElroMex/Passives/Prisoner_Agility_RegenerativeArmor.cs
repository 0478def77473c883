/*
 * Starts regenerating armor when the no-damage hook reports 5, at m_ArmorPerSecond. Any damage
 * received stops it and clears the fractional progress.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_RegenerativeArmor : IPassiveAbility
	{
		float            m_Timer;
		float            m_ArmorPerSecond;
		PlayerController m_Owner;
		float            m_Partial;
		bool             m_Active;

		public void Init(PassiveData data)
		{
			m_Timer          = data.FloatParameters[0];
			m_ArmorPerSecond = data.FloatParameters[1];
		}

		public void Apply(Character character)
		{
			this.m_Owner                       =  (PlayerController)character;
			Prisoner_Agility_RegenerativeArmor self = this;
			m_Owner.Hooks.OnNoDamageTaken      += seconds => self.OnNoDamageTaken(seconds);
			m_Owner.Hooks.OnLateUpdate         += () => self.OnLateUpdate();
			m_Owner.Hooks.OnReceivingDamage    += (Character perpetrator, ref float dmg) => self.OnReceivingDamage();
		}

		void OnReceivingDamage()
		{
			this.m_Active  = false;
			this.m_Partial = 0;
		}

		void OnLateUpdate()
		{
			if (!m_Active)
				return;

			// Fractional armor builds up across frames. For example, 2 per second with 0.1-second
			// frames reaches 1 after five frames and grants one point.
			m_Partial += m_ArmorPerSecond * Time.deltaTime;

			if (m_Partial < 1)
				return;

			// At most one point is granted per frame, and any amount above 1 carries over to later
			// frames.
			m_Partial--;
			m_Owner.Armor += 1;
		}

		void OnNoDamageTaken(int seconds)
		{
			if (seconds == 5)
				m_Active = true;
		}

		public void Remove()
		{
		}
	}
}
