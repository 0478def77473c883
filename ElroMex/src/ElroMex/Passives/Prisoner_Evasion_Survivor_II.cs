/*
 * Passive that raises the character's maximum stamina by its first float parameter, added straight
 * to the field on each Apply call.
 */
using ElroMex;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Prisoner_Evasion_Survivor_II : IPassiveAbility
    {
        private float m_Bonus;
        
        public void Init(PassiveData data)
        {
            m_Bonus = data.FloatParameters[0];
        }

        public void Apply(Character character)
        {
            character.m_MaxStamina += m_Bonus;
        }
        
        public void Remove()
        {
        }
    }
}
