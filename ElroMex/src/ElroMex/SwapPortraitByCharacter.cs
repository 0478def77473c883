/*
 * On each enable, sets this object's Image sprite to the portrait of the Swap entry whose ID
 * matches the target character's TrueCharacterID. If the target or the Image is missing, it logs
 * an error and stops.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    public class SwapPortraitByCharacter : MonoBehaviour
    {
        [SerializeField] Character m_Target;
        [SerializeField] Swap[] m_Swaps;

        void OnEnable()
        {
            if (m_Target == null)
            {
                Debug.LogError($"Portrait swap in {this.name} is missing character target!");
                return;
            }

            var image = GetComponent<Image>();
            if (image == null)
            {
                Debug.LogError($"Portrait swap in {this.name} is missing image component!");
                return;
            }

            // The first match wins, and with no match the current sprite stays.
            for (int i = 0; i < m_Swaps.Length; ++i)
            {
                if (m_Swaps[i].ID == m_Target.TrueCharacterID)
                {
                    image.sprite = m_Swaps[i].Portrait;
                    return;
                }
            }
        }

        [Serializable]
        public struct Swap
        {
            public CharacterID ID;
            public Sprite Portrait;
        }
    }
}
