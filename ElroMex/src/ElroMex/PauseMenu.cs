using System;
using UnityEngine;

namespace ElroMex
{
    // Pausing stops game time (Time.timeScale 0) until the menu closes, which restores the time
    // scale from before the pause.
    public static class PauseMenu
    {
        static Action m_OnClose;
        static float m_TimeScale = 1f;

        public static bool IsOpen { get; private set; }

        // Opens the menu and calls onOpen, or closes it and calls onClose.
        public static void Toggle(Action onOpen, Action onClose)
        {
            if (IsOpen)
            {
                m_OnClose = onClose;
                Close();
                return;
            }

            IsOpen = true;
            m_OnClose = onClose;
            m_TimeScale = Time.timeScale;
            Time.timeScale = 0f;
            onOpen?.Invoke();
        }

        // Closes the menu if it is open, with the close action given when it opened.
        public static void Unpause()
        {
            if (IsOpen) Close();
        }

        static void Close()
        {
            IsOpen = false;
            Time.timeScale = m_TimeScale;
            var onClose = m_OnClose;
            m_OnClose = null;
            onClose?.Invoke();
        }
    }
}
