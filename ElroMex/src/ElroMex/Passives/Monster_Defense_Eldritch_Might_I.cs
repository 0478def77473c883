/*
 * Grants a damage-resistance multiplier while the owner is on loadout 1 and clears it on the next
 * loadout change. Apply subscribes OnFormChange to the loadout hook. Each change flips m_Active
 * and the multiplier kept under m_Id. Remove unsubscribes the stored handler and drops the
 * multiplier.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Defense_Eldritch_Might_I : IPassiveAbility
	{
		Character m_Owner;

		float     m_DmgResBonus;
		int       m_Id;
		bool      m_Active;
		/// <summary>
		/// Kept in a field so that Remove subtracts the same delegate that Apply added.
		/// </summary>
		System.Action m_FormChangeHandler;

		public void Init(PassiveData data)
		{
			m_DmgResBonus = data.FloatParameters[0];
			m_Id          = Animator.StringToHash("Monster_Defense_Eldritch_Might_I");
		}

		public void Apply(Character character)
		{
			this.m_Owner                      =  character;
			this.m_FormChangeHandler          =  this.OnFormChange;
			this.m_Owner.Hooks.OnLoadoutChange += this.m_FormChangeHandler;
		}

		public void Remove()
		{
			// Detaches the loadout handler and removes the multiplier under this perk's id.
			this.m_Owner.Hooks.OnLoadoutChange -= this.m_FormChangeHandler;
			this.m_Owner.Stats.DamageResistance.RemoveMultiplier(this.m_Id);
		}

		void OnReceivingDamage(ref float dmg)
		{
			if (this.m_Active)
				dmg *= 1f - m_DmgResBonus;
		}

		void OnFormChange()
		{
			// Loadout 1 while inactive turns the bonus on. Any change while active, even one that
			// lands on loadout 1 again, takes the else branch and turns it off.
			if (this.m_Owner.CurrentLoadout == 1 &&!this.m_Active)
			{
				this.m_Owner.Stats.DamageResistance.SetMultiplier(this.m_Id, this.m_DmgResBonus);
				this.m_Active = true;
			}
			else if (this.m_Active)
			{
				this.m_Owner.Stats.DamageResistance.SetMultiplier(this.m_Id, 0f);
				this.m_Active = false;
			}
		}
	}
}
