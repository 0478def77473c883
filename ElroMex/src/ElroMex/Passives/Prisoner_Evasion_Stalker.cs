/*
 * Passive that, on every loadout change, sets a fixed stalk speed multiplier of 4 and a speed cap
 * taken from the first float parameter. Both are skipped while the owner is the monster or
 * disguised.
 */
using ElroMex;
using ElroMex.PGA;
using ElroMex.VN;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Prisoner_Evasion_Stalker : IPassiveAbility
    {
        private PlayerController m_Owner;
        private float m_Speed;

        public void Init(PassiveData data)
        {
            m_Speed = data.FloatParameters[0];
        }

        public void Apply(Character character)
        {
            // The cast throws if the character is not a PlayerController.
            m_Owner = (PlayerController) character;
            m_Owner.Hooks.OnLoadoutChange += SetStalkSpeed;
        }
        
        public void Remove()
        {
        }

        private void SetStalkSpeed()
        {
            if (m_Owner.CharacterID != CharacterID.MONSTER && !m_Owner.IsDisguised)
            {
                m_Owner.StalkSpeedMultiplier = 4;
                m_Owner.StalkSpeedCap = m_Speed;
            }
        }
    }
}
