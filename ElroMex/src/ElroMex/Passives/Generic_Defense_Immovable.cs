/*
 * Raises the owner's force resistance by the multiplier in FloatParameters[0], keyed by a hash of
 * the passive's name. Remove uses the owner stored by Apply, so Apply must run first.
 */
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Generic_Defense_Immovable : IPassiveAbility
    {
        Character m_Owner;
        float m_ForceResBonus;

        int m_Id;

        public void Init(PassiveData data)
        {
            m_ForceResBonus = data.FloatParameters[0];
            m_Id = Animator.StringToHash("Generic_Defense_Immovable");
        }

        public void Apply(Character character) 
        {
            m_Owner = character;
            m_Owner.Stats.ForceResistance.SetMultiplier(m_Id, m_ForceResBonus);
        }

        public void Remove()
        {
            m_Owner.Stats.ForceResistance.RemoveMultiplier(m_Id);
        }
    }
}
