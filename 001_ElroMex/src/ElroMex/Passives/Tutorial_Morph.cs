using System.Runtime.CompilerServices;
using ElroMex;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Tutorial_Morph : IPassiveAbility
    {
        private PlayerController m_Player;
        private string m_Line;
        private INPUTFLAG m_Buttons;
        private bool m_Active;
        
        public void Init(PassiveData data)
        {
            // The whole description is one tip line, and the first float parameter gives its
            // button.
            m_Line = data.Description;
            m_Buttons = (INPUTFLAG) data.FloatParameters[0];
            m_Active = true;
        }

        public void Apply(Character character)
        {
            m_Player = character as PlayerController;
            // Subscribes the method group of this struct copy; the OnLateUpdate handler works on
            // that boxed copy.
            m_Player.Hooks.OnLateUpdate += OnLateUpdate;
        }

        private void OnLateUpdate()
        {
            // Shows the tip once, on the first late update in which the player can transform.
            if (!m_Active || !m_Player.CanTransform) return;
            Remove();
            if (m_Player != null)
                TutorialTip.Create(m_Player.Transform, Vector2.up * 3f, m_Line, m_Buttons, true);
        }
        
        public void Remove()
        {
            m_Active = false;
            // Removing a new delegate made from this copy may not match the one added in Apply.
            m_Player.Hooks.OnLateUpdate -= OnLateUpdate;
        }
    }
}
