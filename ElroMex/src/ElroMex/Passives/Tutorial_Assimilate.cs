/*
 * Tutorial passive that shows three tips in sequence, driven by a state counter. A kill on an
 * enemy shows the first, the Prisoner_Assimilate animation the second, and Prisoner_Mimic_Start
 * the third. Texts come from the description's lines and button flags from the float parameters,
 * so each needs at least three entries.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using ElroMex;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Tutorial_Assimilate : IPassiveAbility
    {
        private PlayerController m_Player;
        private string[] m_Lines;
        private INPUTFLAG[] m_Buttons;

        private int m_State;
        
        public void Init(PassiveData data)
        {
            m_Lines = data.Description.Split('\n');
            m_Buttons = data.FloatParameters.Select(f => (INPUTFLAG) f).ToArray();
            m_State = 0;
        }

        public void Apply(Character character)
        {
            m_Player = character as PlayerController;
            // Both handlers capture the same local copy of the struct. State changes made by one
            // are seen by the other, but not by the stored passive.
            var self = this;
            m_Player.Hooks.OnAttackHit += victim => self.OnAttack(victim);
            m_Player.Hooks.OnLateUpdate += () => self.OnLateUpdate();
        }

        private void OnLateUpdate()
        {
            switch (m_State)
            {
                case 1:
                    if (!m_Player.IsPlayingAnimation("Prisoner_Assimilate")) break;
                    m_State = 2;
                    TutorialTip.Create(m_Player.Transform, Vector2.up * 2.5f, m_Lines[1], m_Buttons[1],
                        m_Buttons[1] != 0);
                    break;
                case 2:
                    if (m_Player.IsPlayingAnimation("Prisoner_Mimic_Start"))
                    {
                        m_State = 3;
                        TutorialTip.Create(m_Player.Transform, Vector2.up * 2f, m_Lines[2], m_Buttons[2],
                            m_Buttons[2] != 0);
                    }

                    break;
            }
        }

        private void OnAttack(Character victim)
        {
            // Health at or below zero after the hit counts as a kill.
            if (m_State != 0 || !(victim.Health <= 0) || !(victim is Enemy)) return;
            m_State = 1;
            TutorialTip.Create(victim.Transform, Vector2.up * 2f, m_Lines[0], m_Buttons[0], m_Buttons[0] != 0);
        }
        
        public void Remove()
        {
        }
    }
}
