/*
 * Toggles a damage-resistance multiplier and a movement-speed multiplier together on loadout
 * changes, for an owner that must be a PlayerController. Apply computes the id and subscribes a
 * lambda that calls OnFormChange on a local copy of the struct. Remove unsubscribes that lambda
 * and removes both multipliers under the id.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Defense_Eldritch_Might_III : IPassiveAbility
	{
		PlayerController m_Owner;

		float            m_DmgResBonus;
		float            m_MovementPenalty;
		bool            m_Active;
		int              m_Id;
		System.Action    m_FormChangeHandler;

		public void Init(PassiveData data)
		{
			m_DmgResBonus     = data.FloatParameters[0];
			// A second float parameter is required, so Init fails when FloatParameters holds fewer
			// than two entries.
			m_MovementPenalty = data.FloatParameters[1];
		}

		public void Apply(Character character)
		{
			this.m_Id    = Animator.StringToHash("Monster_Defense_Eldritch_Might_III");
			
			// The explicit cast throws InvalidCastException if the character is not a
			// PlayerController.
			this.m_Owner = (PlayerController)character;

			Monster_Defense_Eldritch_Might_III self = this;
			this.m_FormChangeHandler = () => self.OnFormChange();
			this.m_Owner.Hooks.OnLoadoutChange += this.m_FormChangeHandler;
		}

		public void Remove()
		{
			this.m_Owner.Hooks.OnLoadoutChange -= this.m_FormChangeHandler;
			this.m_Owner.Stats.DamageResistance.RemoveMultiplier(this.m_Id);
			this.m_Owner.Stats.MovementSpeedBonus.RemoveMultiplier(this.m_Id);
		}
		
		void OnFormChange()
		{
			if (this.m_Owner.CurrentLoadout == 1 && !m_Active)
			{
				this.m_Active = true;
				this.m_Owner.Stats.DamageResistance.SetMultiplier(this.m_Id, this.m_DmgResBonus);
				this.m_Owner.Stats.MovementSpeedBonus.SetMultiplier(this.m_Id, m_MovementPenalty);
			}
			else if (this.m_Active)
			{
				this.m_Active = false;
				this.m_Owner.Stats.DamageResistance.SetMultiplier(this.m_Id, 0f);
				// The off state writes 1 for speed but 0 for resistance, so the two stats use
				// different off values.
				this.m_Owner.Stats.MovementSpeedBonus.SetMultiplier(m_Id, 1f);
			}
		}
	}
}
