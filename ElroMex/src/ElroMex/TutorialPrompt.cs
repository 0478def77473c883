using System;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    // A full-screen picture shown until the player presses any button; then it closes and calls
    // onClose. The caller pauses the game, so the prompt listens to input, not to game time.
    public class TutorialPrompt : MonoBehaviour
    {
        Action m_OnClose;
        InputHistory m_Input;
        int m_OpenedFrame;
        bool m_CloseOnRelease;

        public static TutorialPrompt Create(Sprite sprite, Action onClose)
        {
            var go = new GameObject("TutorialPrompt", typeof(RectTransform), typeof(Image));
            go.GetComponent<Image>().sprite = sprite;

            var prompt = go.AddComponent<TutorialPrompt>();
            prompt.m_OnClose = onClose;
            prompt.m_OpenedFrame = Time.frameCount;
            prompt.m_Input = InputHistory.Instance;
            if (prompt.m_Input != null)
            {
                prompt.m_Input.Subscribe(prompt.OnInput);
            }
            return prompt;
        }

        // A press in the frame the prompt opened is the one that opened it, not an answer.
        // OPTIONS (Escape, Start) pauses on its release, so that answer closes the prompt only
        // once it is let go; inputs are still off when the release's Pause is read.
        void OnInput(INPUTFLAG input)
        {
            if (input == 0 || (input & INPUTFLAG.NEGATIVE) != 0) return;
            if (Time.frameCount == m_OpenedFrame) return;
            if ((input & INPUTFLAG.OPTIONS) != 0) m_CloseOnRelease = true;
            else Close();
        }

        void Update()
        {
            if (m_CloseOnRelease && (m_Input.CurrentState & INPUTFLAG.OPTIONS) == 0) Close();
        }

        void Close()
        {
            var onClose = m_OnClose;
            m_OnClose = null;
            Destroy(gameObject);
            onClose?.Invoke();
        }

        void OnDestroy()
        {
            if (m_Input != null)
            {
                m_Input.Unsubscribe(OnInput);
            }
        }
    }
}
