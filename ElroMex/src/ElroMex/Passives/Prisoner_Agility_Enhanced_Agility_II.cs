/*
 * Speeds up animation playback during the Dodge, Recover and LedgeClimb states. The factor is this
 * tier's first parameter plus the first parameter of any selected passive whose name contains
 * Enhanced_Agility_III. Each late update writes PlaybackSpeed only when the animator state differs
 * from the cached m_State.
 */
using System.Linq;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_Enhanced_Agility_II : IPassiveAbility
	{
		PlayerController m_Owner;
		float            m_Speed;
		int              m_State;
		
		public void Init(PassiveData data)
		{
			var       passiveData = ProgressionSelections.Passives.FirstOrDefault(passiveData => passiveData.name.Contains("Enhanced_Agility_III"));
			float extra = passiveData != null && passiveData.FloatParameters != null ? passiveData.FloatParameters[0] : 0;
			// For example, 0.2 here plus 0.1 from tier III gives 0.3. With no tier-III selection,
			// or a null parameter array, extra is 0.
			this.m_Speed = data.FloatParameters[0] + extra;
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  (PlayerController)character;
			character.Hooks.OnLateUpdate         += UpdateAnimationSpeed;
		}

		public void Remove()
		{
		}

		void UpdateAnimationSpeed()
		{
			var currentState = m_Owner.Animator.GetInteger(Character.Property.Integer.CurrentState);
			// m_State starts at 0, so if the first state read is 0, nothing is written until the
			// state changes.
			if (currentState == m_State)
				return;

			if (currentState == Character.State.Dodge || currentState == Character.State.Recover ||
			    currentState == Character.State.LedgeClimb)
				m_Owner.PlaybackSpeed = m_Speed;
			else
				m_Owner.PlaybackSpeed = 1;

			m_State = currentState;
		}
	}
}
