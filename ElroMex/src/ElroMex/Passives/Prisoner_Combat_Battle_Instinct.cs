/*
 * Adds stamina on each attack hit and each guard, and optionally volatile armor on each hit, from
 * up to two float parameters. Apply stores the handler delegates in fields, so Remove subtracts
 * the same instances. The volatile-armor handler is added only when its bonus is positive, and
 * Remove mirrors that test.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Combat_Battle_Instinct : IPassiveAbility
	{
		Character m_Owner;
		float     m_APBonus;
		int       m_VolArmorBonus;
		System.Action<Character> m_GrantAPHandler;
		System.Action<Character> m_GrantVolatileArmorHandler;
		System.Action            m_GuardHandler;

		public void Init(PassiveData data)
		{
			// Missing parameters default to 0. The second one is truncated to int, so 2.7 becomes
			// 2 and 0.9 becomes 0, which skips the armor handler.
			if(data.FloatParameters.Length!=0)
				m_APBonus        = data.FloatParameters[0];
			else
				m_APBonus        = 0;

			if(data.FloatParameters.Length>1)
				m_VolArmorBonus  = (int)data.FloatParameters[1];
			else
				m_VolArmorBonus = 0;

		}

		public void Apply(Character character)
		{
			this.m_Owner                     =  character;
			this.m_GrantAPHandler            =  this._GrantAP;
			this.m_GrantVolatileArmorHandler =  this._GrantVolatileArmor;
			this.m_GuardHandler              =  this.GrantAP;
			
			this.m_Owner.Hooks.OnAttackHit   += this.m_GrantAPHandler;

			if (m_VolArmorBonus > 0)
				this.m_Owner.Hooks.OnAttackHit   += this.m_GrantVolatileArmorHandler;
			
			this.m_Owner.Hooks.OnGuard       += this.m_GuardHandler;
		}

		public void Remove()
		{
			this.m_Owner.Hooks.OnAttackHit   -= this.m_GrantAPHandler;
			
			// This uses the same m_VolArmorBonus test as Apply, so Remove subtracts only what
			// Apply added.
			if (m_VolArmorBonus > 0)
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
		/// These adapters drop the victim argument so the parameterless grants fit the OnAttackHit
		/// signature.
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
