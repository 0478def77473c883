/*
 * Passive that grants stalking each time the loadout changes, unless the current character is the
 * monster. The owner must be a PlayerController for the cast to succeed, and the passive only ever
 * sets CanStalk to true.
 */
using ElroMex;
using ElroMex.PGA;
using ElroMex.VN;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Prisoner_Evasion_Stalk : IPassiveAbility
    {
        private PlayerController m_Owner;

        public void Init(PassiveData data)
        {
            
        }

        public void Apply(Character character)
        {
            m_Owner = (PlayerController) character;
            m_Owner.Hooks.OnLoadoutChange += GiveStalk;
        }
        
        public void Remove()
        {
        }

        private void GiveStalk()
        {
            if (m_Owner.CharacterID != CharacterID.MONSTER)
            {
                m_Owner.CanStalk = true;
            }
        }
    }
}
