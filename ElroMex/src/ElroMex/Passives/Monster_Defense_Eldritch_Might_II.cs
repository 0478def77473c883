/*
 * Does the same loadout-1 damage-resistance toggle as the first tier. Its multiplier id is hashed
 * from this tier's own name, so it is a different key from the first tier's.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Monster_Defense_Eldritch_Might_II : IPassiveAbility
	{
		Character m_Owner;

		float     m_DmgResBonus;
		bool     m_Active;
		int       m_Id;
		System.Action m_FormChangeHandler;
		public void Init(PassiveData data)
		{
			m_DmgResBonus = data.FloatParameters[0];
			// The id is set here, so Remove depends on Init having run before Apply.
			m_Id          = Animator.StringToHash("Monster_Defense_Eldritch_Might_II");
		}

		public void Apply(Character character)
		{
			this.m_Owner                      =  character;
			this.m_FormChangeHandler          =  this.OnFormChange;
			this.m_Owner.Hooks.OnLoadoutChange += this.m_FormChangeHandler;
		}

		public void Remove()
		{
			// Detaches the loadout handler and removes the multiplier stored under this perk's hash id.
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
			if (this.m_Owner.CurrentLoadout == 1 &&!this.m_Active)
			{
				this.m_Active = true;
				this.m_Owner.Stats.DamageResistance.SetMultiplier(this.m_Id, this.m_DmgResBonus);
			}
			else if (this.m_Active)
			{
				// Turning off writes 0 under the id and leaves the id registered. Only Remove
				// calls RemoveMultiplier.
				this.m_Active                                     =  false;
				this.m_Owner.Stats.DamageResistance.SetMultiplier(this.m_Id, 0f);
			}
		}
	}
}
