/*
 * Keeps a UI Graphic's enabled state in step with the player's HUDVisible flag by polling it from
 * a coroutine. On enable it falls back to PlayerController.Instance when no player is assigned. It
 * removes itself if there is no Graphic, or if it is not persistent and has no player. The check
 * runs every five frames, or every ten when persistent. A persistent element fetches the instance
 * again whenever its reference is null, for example after a scene change.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    //Simple class which will interact with the player
    //Used to created transient UI elements that need to reference the player in some way
    public class PlayerHudElement : MonoBehaviour
    {
        [SerializeField]
        private PlayerController m_Player;
        [SerializeField]
        private Graphic m_Graphic; 
        [SerializeField]
        private bool m_Persistent = false;

        private void OnValidate()
        {
            // OnValidate runs in the editor, so the Graphic on this GameObject is found and
            // serialized at edit time; at runtime m_Graphic holds only what was saved.
            m_Graphic = GetComponent<Graphic>();
        }

        private void OnEnable()
        {
            if(m_Player == null)
            {
                m_Player = PlayerController.Instance;
            }

            if((!m_Persistent && m_Player == null)
                || m_Graphic == null)
            {
                // Destroy(this) removes only this component, leaving the Graphic in whatever
                // enabled state it had.
                Destroy(this);
                return;
            }

            StartCoroutine(TrackPlayerHudStatus());
        }

        private IEnumerator TrackPlayerHudStatus()
        {
            while(true)
            {
                // Five empty yields make the check below run once every five frames instead of
                // every frame.
                yield return null;
                yield return null;
                yield return null;
                yield return null;
                yield return null;

                if(m_Persistent)
                {
                    yield return null;
                    yield return null;
                    yield return null;
                    yield return null;
                    yield return null;
                    //Persist even after scene change
                    if(m_Player == null)
                    {
                        m_Player = PlayerController.Instance;
                        if(m_Player == null)
                        {
                            // With no player found, the visibility check is skipped and retried
                            // after the next wait, so m_Player is not dereferenced while null.
                            continue;
                        }
                    }
                }

                //Rendering when enabled
                if(m_Graphic.enabled
                    != m_Player.HUDVisible)
                {
                    // Writing only on a mismatch avoids setting enabled on every check.
                    m_Graphic.enabled
                    = m_Player.HUDVisible;
                }
            }
        }
    }
}
