/*
 * Grants the owner stamina and volatile armor in response to combat hooks, with amounts read from
 * the passive data. Init loads both amounts. Apply then stores the owner, builds three delegates
 * and subscribes them. Remove unsubscribes those stored delegates, so it needs Apply to have run.
 * Hit events go through adapters that drop the victim argument and reuse the grant methods that
 * guards call.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	/// <summary>
	/// Needs both float parameters.
	/// </summary>
	public struct Prisoner_Combat_Battle_Instinct_II : IPassiveAbility
	{
		Character m_Owner;
		float     m_APBonus;
		int       m_VolArmorBonus;
		System.Action<Character> m_GrantAPHandler;
		System.Action<Character> m_GrantVolatileArmorHandler;
		System.Action            m_GuardHandler;

		public void Init(PassiveData data)
		{
			m_APBonus        = data.FloatParameters[0];
			// The cast truncates toward zero, so a parameter of 2.7 grants 2 volatile armor per
			// hit.
			m_VolArmorBonus  = (int)data.FloatParameters[1];
		}

		public void Apply(Character character)
		{
			this.m_Owner                     =  character;
			this.m_GrantAPHandler            =  this._GrantAP;
			this.m_GrantVolatileArmorHandler =  this._GrantVolatileArmor;
			this.m_GuardHandler              =  this.GrantAP;
			
			// Each hit gives both stamina and volatile armor; a guard gives stamina only.
			this.m_Owner.Hooks.OnAttackHit   += this.m_GrantAPHandler;
			this.m_Owner.Hooks.OnAttackHit   += this.m_GrantVolatileArmorHandler;
			this.m_Owner.Hooks.OnGuard       += this.m_GuardHandler;
		}

		public void Remove()
		{
			// Unsubscribes the same delegates that Apply added.
			this.m_Owner.Hooks.OnAttackHit   -= this.m_GrantAPHandler;
			this.m_Owner.Hooks.OnAttackHit   -= this.m_GrantVolatileArmorHandler;
			this.m_Owner.Hooks.OnGuard       -= this.m_GuardHandler;
		}

		void GrantAP()
		{
			this.m_Owner.Stamina += m_APBonus;
		}

		void GrantVolatileArmor()
		{
			this.m_Owner.VolatileArmor += m_VolArmorBonus;
		}

		/// <summary>
		/// Drops the victim argument so the stamina grant fits the hit hook's one-argument delegate
		/// type.
		/// </summary>
		void _GrantAP(Character victim)
		{
			GrantAP();
		}

		void _GrantVolatileArmor(Character victim)
		{
			GrantVolatileArmor();
		}
	}
}
