/*
 * On every loadout change, sets the knockback multiplier to 1 in loadout 0 and to
 * FloatParameters[0] in other loadouts. If an Unholy_Pact_III passive is among the progression
 * selections, it also sets a cleave multiplier of 0 in loadout 0 and 2 in other loadouts.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Monster_Combat_Murderous_Strength_II : IPassiveAbility
    {
        float m_KnockbackBonus;

        int m_Id;
        bool m_Extra;

        public void Init(PassiveData data)
        {
            m_KnockbackBonus = data.FloatParameters[0];
            m_Id = Animator.StringToHash("Monster_Combat_Murderous_Strength_II");
            // Checked once, when Init runs, by matching the name suffix. Later changes to
            // ProgressionSelections do not affect it.
            m_Extra = ProgressionSelections.Passives.Any(passiveData => passiveData.name.EndsWith("Unholy_Pact_III"));
        }

        public void Apply(Character character)
        {
            var passive = this;

            character.Hooks.OnLoadoutChange += () =>
            {
                character.Stats.AttackKnockbackBonus.SetMultiplier(passive.m_Id, character.CurrentLoadout == 0 ? 1 : passive.m_KnockbackBonus);

                if(passive.m_Extra)
                {
                    character.Stats.AttackCleaveBonus.SetMultiplier(passive.m_Id, character.CurrentLoadout == 0 ? 0 : 2);
                }
            };
        }

        public void Remove()
        {
        }

    }
}
