/*
 * Passive that raises energy regeneration after a stretch without damage and drops it to zero on
 * taking damage. Both changes use one hashed id, so each call replaces the same multiplier entry.
 */
using System;
using ElroMex;
using ElroMex.PGA;
using ElroMex.VN;
using UnityEngine;

namespace ElroMex.Passives
{
    public class Prisoner_Evasion_Predator_I : IPassiveAbility
    {
        private float m_Regen;
        private float m_Time;
        private int m_Id;

        public void Init(PassiveData data)
        {
            var egg = ProgressionSelections.Passives.Find(passiveData => passiveData.name.EndsWith("Predator_II"));
            var end = ProgressionSelections.Passives.Find(passiveData => passiveData.name.EndsWith("Predator_III"));
            m_Id = Animator.StringToHash("Prisoner_Evasion_Predator_I");

            // Adds the surplus above 1 from the first parameters of any selected Predator_II and
            // Predator_III; a missing one counts as 1 and adds nothing. Example: 1.5 with 1.2 and
            // no Predator_III gives 1.7.
            m_Regen = data.FloatParameters[0] + ((egg?.FloatParameters[0] ?? 1f) - 1f) + ((end?.FloatParameters[0] ?? 1f) - 1f);
            m_Time = data.FloatParameters[1];
        }

        public void Apply(Character character)
        {
            character.Hooks.OnNoDamageTaken += i =>
            {
                if (i != (int) m_Time) return;
                character.Stats.EnergyRegenerationBonus.SetMultiplier(m_Id, m_Regen);
            };
            
            character.Hooks.OnReceivingDamage += (Character perpetrator, ref float f) =>
            {
                character.Stats.EnergyRegenerationBonus.SetMultiplier(m_Id, 0f);
            };
        }
        
        public void Remove()
        {
        }
    }
}
