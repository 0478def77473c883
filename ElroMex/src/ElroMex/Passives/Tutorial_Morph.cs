/*
 * Tutorial passive that checks on each late update until the player can transform, then
 * unsubscribes and shows a single tip. The tip uses the description text, with the first float
 * parameter as its button flag.
 */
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
        private Hook m_Hook;

        /// <summary>
        /// Reference holder that lets the struct's handler be added and later removed as one
        /// delegate, with its state kept in the held copy.
        /// </summary>
        private sealed class Hook
        {
            public Tutorial_Morph Owner;
            public void OnLateUpdate() { Owner.OnLateUpdate(); }
        }
        
        public void Init(PassiveData data)
        {
            m_Line = data.Description;
            m_Buttons = (INPUTFLAG) data.FloatParameters[0];
            m_Active = true;
        }

        public void Apply(Character character)
        {
            m_Player = character as PlayerController;
            // Subscribes through a shared hook object; the OnLateUpdate handler works on the copy
            // it holds.
            m_Hook = new Hook();
            m_Hook.Owner = this;
            m_Player.Hooks.OnLateUpdate += m_Hook.OnLateUpdate;
        }

        private void OnLateUpdate()
        {
            if (!m_Active || !m_Player.CanTransform) return;
            // Clearing the flag and unsubscribing before the tip means the tip appears at most
            // once per Apply.
            Remove();
            if (m_Player != null)
                TutorialTip.Create(m_Player.Transform, Vector2.up * 3f, m_Line, m_Buttons, true);
        }
        
        public void Remove()
        {
            m_Active = false;
            m_Hook.Owner.m_Active = false;
            // Removes the delegate of the shared hook object added in Apply.
            m_Player.Hooks.OnLateUpdate -= m_Hook.OnLateUpdate;
        }
    }
}
