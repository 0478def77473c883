/*
 * Enables sliding for the owner on loadout 0 when not disguised, and for summoned PRISONER
 * minions. Enemy minions of that kind also get a down-plus-jump attack. Apply runs both grants at
 * once, so the current loadout and existing minions are covered before any hook fires.
 */
using UnityEngine;

namespace ElroMex.Passives
{
	public struct Prisoner_Agility_SlideTackle : IPassiveAbility
	{
		PlayerController m_Owner;
		public void Init(PassiveData data)
		{
			
		}

		public void Apply(Character character)
		{
			this.m_Owner                         =  (PlayerController)character;
			character.Hooks.OnLoadoutChange      += Give;
			character.Hooks.OnSummonMinion       += GiveSummon;

			Give();
			if (m_Owner.Minions != null && m_Owner.Minions.Count > 0)
			{
				foreach (Character.Minion minion in m_Owner.Minions)
					GiveSummon(minion.Character);
			}
				
		}

		public void Remove()
		{
		}

		void Give()
		{
			// Only ever sets CanSlide to true; other loadouts or a disguise leave the current
			// value as it is.
			if (m_Owner.CurrentLoadout == 0 && !m_Owner.IsDisguised)
				this.m_Owner.CanSlide = true;
		}

		void GiveSummon(Character character)
		{
			// Summons of any other CharacterID are ignored.
			if(character.CharacterID != CharacterID.PRISONER)
				return;

			character.CanSlide = true;
			if (character is Enemy enemy)
				enemy.AddAttack(new AttackData()
				                {
					                minDistance = 0, maxDistance = 3, minCooldown = 1, maxCooldown = 5, attackDuration = 0.5f,
					                input       = ((INPUTFLAG.DOWN|INPUTFLAG.JUMP))
				                });
		}
	}
}
