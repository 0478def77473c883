/*
 * On every loadout change, sets the attack-strength multiplier to 0 in loadout 0 and to
 * FloatParameters[0] in any other loadout. Nothing is set before the first OnLoadoutChange fires.
 */
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Monster_Combat_Murderous_Strength_I : IPassiveAbility
    {
        float m_StaggerBonus;

        int m_Id;

        public void Init(PassiveData data)
        {
            m_StaggerBonus = data.FloatParameters[0];
            m_Id = Animator.StringToHash("Monster_Combat_Murderous_Strength_I");
        }

        public void Apply(Character character)
        {
            // A lambda in a struct cannot capture this, so a copy is taken after Init has filled
            // the fields, and the handler reads that copy.
            var passive = this;

            character.Hooks.OnLoadoutChange += () =>
            {
                character.Stats.AttackStrengthBonus.SetMultiplier(passive.m_Id, character.CurrentLoadout == 0 ? 0f : passive.m_StaggerBonus);
            };
        }

        public void Remove()
        {
        }
    }
}
