/*
 * Raises the owner's maximum armor by the first float parameter, truncated to int, on Apply and
 * lowers it by the same amount on Remove. For example, 5.9 adds and later removes 5.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Combat_Tough_Skin_I : IPassiveAbility
	{
		Character m_Owner;
		int       m_Amount;

		public void Init(PassiveData data)
		{
			this.m_Amount = (int)data.FloatParameters[0];
		}
		
		public void Apply(Character character)
		{
			this.m_Owner     =  character;
			this.m_Owner.m_MaxArmor += this.m_Amount;
		}

		public void Remove()
		{
			this.m_Owner.m_MaxArmor -= this.m_Amount;
		}
	}
}
