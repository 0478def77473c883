using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    // A floating hint that follows a transform at an offset. It goes away on Clear, when the
    // transform is gone, when its time is up, or, when it tracks input, once its button is pressed.
    // Without a duration a tracked tip waits for its button and any other tip lasts
    // DEFAULT_DURATION; float.MaxValue keeps a tip until it is cleared.
    public class TutorialTip : MonoBehaviour
    {
        const float DEFAULT_DURATION = 5f;

        static readonly Dictionary<int, TutorialTip> m_TipsById = new Dictionary<int, TutorialTip>();

        Transform m_Follow;
        Vector2 m_Offset;
        INPUTFLAG m_Button;
        float m_TimeLeft;
        int m_Id = -1;
        InputHistory m_Input;

        // A tip with an id of 0 or more replaces the earlier tip of that id; -1 stands alone.
        public static TutorialTip Create(Transform follow, Vector2 offset, string message, INPUTFLAG button, bool trackInput, float duration = 0f, int id = -1)
        {
            if (id >= 0 && m_TipsById.TryGetValue(id, out var previous) && previous != null)
            {
                previous.Clear();
            }

            var go = new GameObject("TutorialTip", typeof(RectTransform));
            var tip = go.AddComponent<TutorialTip>();
            go.AddComponent<Text>().text = message;
            tip.m_Follow = follow;
            tip.m_Offset = offset;
            tip.m_Button = button;
            tip.m_Id = id;
            if (id >= 0) m_TipsById[id] = tip;

            bool tracked = trackInput && button != 0 && InputHistory.Instance != null;
            if (tracked)
            {
                tip.m_Input = InputHistory.Instance;
                tip.m_Input.Subscribe(tip.OnInput);
            }
            tip.m_TimeLeft = duration > 0f ? duration : tracked ? float.MaxValue : DEFAULT_DURATION;

            tip.FollowTarget();
            return tip;
        }

        public void Clear()
        {
            if (this != null)
            {
                Destroy(gameObject);
            }
        }

        void LateUpdate()
        {
            if (m_Follow == null)
            {
                Clear();
                return;
            }

            FollowTarget();
            if (m_TimeLeft < float.MaxValue && (m_TimeLeft -= Time.deltaTime) <= 0f)
            {
                Clear();
            }
        }

        void FollowTarget()
        {
            if (m_Follow != null)
            {
                transform.position = m_Follow.position + (Vector3)m_Offset;
            }
        }

        // Input events carry the buttons pressed this frame; releases have the NEGATIVE bit set.
        // CurrentState is still last frame's while the event runs, so this frame's presses are added.
        void OnInput(INPUTFLAG input)
        {
            if ((input & INPUTFLAG.NEGATIVE) != 0 || (input & m_Button) == 0) return;
            if (((m_Input.CurrentState | input) & m_Button) == m_Button)
            {
                Clear();
            }
        }

        void OnDestroy()
        {
            if (m_Input != null)
            {
                m_Input.Unsubscribe(OnInput);
            }
            if (m_Id >= 0 && m_TipsById.TryGetValue(m_Id, out var tip) && tip == this)
            {
                m_TipsById.Remove(m_Id);
            }
        }
    }
}
