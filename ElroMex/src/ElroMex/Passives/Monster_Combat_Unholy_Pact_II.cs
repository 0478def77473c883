/*
 * Grants the bonus in FloatParameters[0] as extra max stamina once loadout 1 is entered, and takes
 * it back on a later loadout change. The m_Active flag keeps the bonus from stacking.
 */
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Monster_Combat_Unholy_Pact_II : IPassiveAbility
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
            // Subscribing by method group boxes a copy of this struct, so m_Owner must be set
            // before this line.
            m_Owner.Hooks.OnLoadoutChange += OnFormChange;
        }

        public void Remove()
        {
        }

        void OnFormChange()
        {
            if (m_Owner.CurrentLoadout == 1 && !m_Active)
            {
                m_Owner.m_MaxStamina += m_Bonus;
                m_Active = true;
            }
            else if (m_Active)
            {
                m_Owner.m_MaxStamina -= m_Bonus;
                m_Active = false;
            }
        }
    }
}
