/*
 * While the owner has armor, cuts incoming damage by a fraction of the damage above volatile
 * armor. That part is capped at current armor. Apply and Remove use the stored handler field.
 */
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Combat_Tough_Skin_II : IPassiveAbility
	{
		Character m_Owner;
		float     m_Amount;
		Character.CharacterHooks.ActionNRef<Character, float> m_ResistHandler;

		public void Init(PassiveData data)
		{
			// The parameter is a percentage, so 50 becomes 0.5.
			m_Amount = data.FloatParameters[0]/100;
		}

		public void Apply(Character character)
		{
			this.m_Owner                        =  character;
			this.m_ResistHandler                =  this.ResistDamage;
			this.m_Owner.Hooks.OnReceivingDamage += this.m_ResistHandler;
		}

		public void Remove()
		{
			this.m_Owner.Hooks.OnReceivingDamage -= this.m_ResistHandler;
		}

		void ResistDamage(Character perpetrator, ref float damage)
		{
			if (m_Owner.Armor <= 0)
				return;

			float mitigate = damage - m_Owner.VolatileArmor;

			// Example: 30 damage, 10 volatile armor, 15 armor and 0.5 give min(20, 15) × 0.5 =
			// 7.5, leaving 22.5 damage. A negative excess clamps to 0.
			mitigate =  math.max(0, math.min(mitigate, m_Owner.Armor)) * m_Amount;
			damage   -= mitigate;

		}
	}
}
