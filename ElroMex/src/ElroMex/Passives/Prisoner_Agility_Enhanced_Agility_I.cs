/*
 * Sets a movement-speed multiplier when the no-damage hook reports 10. It removes that multiplier
 * on the next damage received. Both steps use an id hashed from the type name.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_Enhanced_Agility_I : IPassiveAbility
	{
		PlayerController m_Owner;
		float            m_Speed;
		int              m_Id;
		
		public void Init(PassiveData data)
		{
			this.m_Speed = data.FloatParameters[0];
			
		}

		public void Apply(Character character)
		{
			m_Id                                 =  Animator.StringToHash(nameof(Prisoner_Agility_Enhanced_Agility_I));
			this.m_Owner                         =  (PlayerController)character;
			character.Hooks.OnNoDamageTaken      += SetSpeed;
			character.Hooks.OnReceivingDamage    += UnsetSpeed;
		}

		public void Remove()
		{
		}

		void SetSpeed(int time)
		{
			// The test is exact equality, so only the call with 10 sets the bonus and other counts
			// do nothing.
			if (time == 10)
				m_Owner.Stats.MovementSpeedBonus.SetMultiplier(m_Id, this.m_Speed);
		}

		void UnsetSpeed(Character perpetrator, ref float damage)
		{
			this.m_Owner.Stats.MovementSpeedBonus.RemoveMultiplier(m_Id);
		}
	}
}
