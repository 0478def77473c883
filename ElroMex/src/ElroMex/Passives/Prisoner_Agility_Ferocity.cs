/*
 * Stacks a movement-speed bonus for each attack that kills an enemy, up to a maximum. Each kill
 * restarts a timer, and the stacks reset to 0 once the timer runs out. Every late update rewrites
 * the multiplier as 1 + stacks × speed.
 */
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_Ferocity : IPassiveAbility
	{
		float m_Speed,
		      m_SecondsBase,
		      m_SecondsLeft;

		int  m_Stacks,
		     m_Id,
		     m_MaxStacks;

		PlayerController m_Owner;

		public void Init(PassiveData data)
		{
			m_Speed       = data.FloatParameters[0];
			m_SecondsBase = data.FloatParameters[1];
			m_MaxStacks   = (int)data.FloatParameters[2];
		}

		public void Apply(Character character)
		{
			this.m_Owner                  =  character as PlayerController;
			m_Id                          =  Animator.StringToHash(nameof(Prisoner_Agility_Ferocity));
			Prisoner_Agility_Ferocity self = this;
			m_Owner.Hooks.OnAttackHit     += victim => self.OnAttack(victim);
			m_Owner.Hooks.OnLateUpdate    += () => self.OnLateUpdate();
		}

		void OnLateUpdate()
		{
			// The timer keeps counting down below zero, so stacks stay at 0 until the next kill
			// resets m_SecondsLeft.
			if ((m_SecondsLeft -= Time.deltaTime) <= 0)
				m_Stacks = 0;
			
			m_Owner.Stats.MovementSpeedBonus.SetMultiplier(m_Id, 1 + m_Stacks * m_Speed);
		}

		void OnAttack(Character victim)
		{
			// Only a hit that leaves an Enemy at 0 health or less counts. Non-enemies and targets
			// that survive return early.
			if (victim is not Enemy || victim.Health > 0)
				return;

			// Example with max 3 and speed 0.1: three kills give 1.3. A fourth kill stays at 1.3
			// but refreshes the timer.
			m_Stacks      = math.min(m_MaxStacks, m_Stacks + 1);
			m_SecondsLeft = m_SecondsBase;
		}

		public void Remove()
		{
		}
	}
}
