/*
 * Replaces two named animations with the clip from the first object parameter on loadout 0 when
 * the owner is not disguised. It runs at Apply and again on each loadout change.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Combat_Execute : IPassiveAbility
	{
		Character     m_Owner;
		AnimationClip m_Execute;
		public void Init(PassiveData data)
		{
			this.m_Execute = data.ObjectParameters[0] as AnimationClip;
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  character;
			character.Hooks.OnLoadoutChange      += GiveExecute;
			GiveExecute();
		}

		public void Remove()
		{
		}

		void GiveExecute()
		{
			// Other loadouts do not restore the replaced animations in this method.
			if (this.m_Owner.CurrentLoadout == 0 && !m_Owner.IsDisguised)
			{
				this.m_Owner.ReplaceAnimation("Hunter_Sword_HeavyAttack", this.m_Execute);
				this.m_Owner.ReplaceAnimation("Placeholder_Heavy_03",     this.m_Execute);
			}
		}
	}
}
