/*
 * Adds FloatParameters[0] to the owner's max stamina when the loadout becomes 1, and subtracts it
 * again on a later loadout change. m_Active pairs each add with one subtract.
 */
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Monster_Combat_Unholy_Pact_I : IPassiveAbility
    {
        Character m_Owner;
        float m_Bonus;
        bool m_Active;

        public void Init(PassiveData data)
        {
            m_Bonus = data.FloatParameters[0];
        }

        public void Apply(Character character)
        {
            m_Owner = character;
            // A method group on a struct boxes a copy of it, and that copy holds m_Active. m_Owner
            // is assigned first so the copy carries it.
            m_Owner.Hooks.OnLoadoutChange += OnFormChange;
        }

        public void Remove()
        {
        }

        void OnFormChange()
        {
            if(m_Owner.CurrentLoadout == 1 && !m_Active)
            {
                m_Owner.m_MaxStamina += m_Bonus;
                m_Active = true;
            }
            else if(m_Active)
            {
                m_Owner.m_MaxStamina -= m_Bonus;
                m_Active = false;
            }
        }
    }
}
