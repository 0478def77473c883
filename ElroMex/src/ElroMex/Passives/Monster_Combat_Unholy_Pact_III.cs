/*
 * In loadout 1, doubles energy regeneration and scales damage resistance by 1 minus
 * FloatParameters[1]. On a later loadout change, both multipliers go back to 1. The handler is
 * kept in a field so Remove can unsubscribe the same delegate instance it added.
 */
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Monster_Combat_Unholy_Pact_III : IPassiveAbility
    {
        Character m_Owner;
        float m_APBonus;
        float m_DmgResPenalty;

        int m_Id;
        bool m_Active;
        System.Action m_FormChangeHandler;

        public void Init(PassiveData data)
        {
            m_APBonus = data.FloatParameters[0];
            m_DmgResPenalty = data.FloatParameters[1];
            m_Id = Animator.StringToHash("Monster_Combat_Unholy_Pact_III");
        }

        public void Apply(Character character)
        {
            m_Owner = character;
            // The delegate boxes a copy of the struct taken at this point, and m_Active is tracked
            // in that copy. Storing the delegate lets -= match the one that was added.
            m_FormChangeHandler = OnFormChange;
            m_Owner.Hooks.OnLoadoutChange += m_FormChangeHandler;
        }

        public void Remove()
        {
            // Both multipliers are removed and the loadout handler is detached.
            m_Owner.Hooks.OnLoadoutChange -= m_FormChangeHandler;
            m_Owner.Stats.EnergyRegenerationBonus.RemoveMultiplier(m_Id);
            m_Owner.Stats.DamageResistance.RemoveMultiplier(m_Id);
        }

        void OnFormChange()
        {
            if (m_Owner.CurrentLoadout == 1 && !m_Active)
            {
                m_Owner.Stats.EnergyRegenerationBonus.SetMultiplier(m_Id, 2f);
                // A penalty of 0.25 leaves damage resistance at 0.75 of its value.
                m_Owner.Stats.DamageResistance.SetMultiplier(m_Id, 1f - m_DmgResPenalty);
                m_Active = true;
            }
            else if (m_Active)
            {
                // Setting the multipliers to 1 keeps the keys registered but with no effect, until
                // Remove deletes them.
                m_Owner.Stats.EnergyRegenerationBonus.SetMultiplier(m_Id, 1f);
                m_Owner.Stats.DamageResistance.SetMultiplier(m_Id, 1f);
                m_Active = false;
            }
        }
    }
}
