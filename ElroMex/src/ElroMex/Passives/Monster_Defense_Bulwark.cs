/*
 * On every loadout change, sets the ranged-defense multiplier to 0 in loadout 0 and to
 * FloatParameters[0] otherwise. Nothing is set until the first loadout change fires.
 */
using UnityEngine;


namespace ElroMex.Passives
{
    public struct Monster_Defense_Bulwark : IPassiveAbility
    {
        int m_Id;
        Character m_Owner;
        float m_Defense;

        public void Init(PassiveData data)
        {
            m_Defense = data.FloatParameters[0];
            m_Id = Animator.StringToHash("Monster_Defense_Bulwark");
        }

        public void Apply(Character character)
        {
            m_Owner = character;
            // The method-group delegate boxes a copy of this struct, which is why m_Owner is
            // assigned just before subscribing.
            character.Hooks.OnLoadoutChange += OnLoadoutChange;
        }

        void OnLoadoutChange()
        {
            m_Owner.Stats.DefenseVsRanged.SetMultiplier(m_Id, m_Owner.CurrentLoadout == 0 ? 0f : m_Defense);
        }

        public void Remove()
        {
        }
    }
}
