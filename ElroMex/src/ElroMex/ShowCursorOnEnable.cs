/*
 * Unlocks and shows the cursor while this object is enabled; on disable it locks and hides it only
 * when m_LockOnDisable is set, otherwise leaving the cursor unchanged.
 */
using UnityEngine;

namespace ElroMex
{
    public class ShowCursorOnEnable : MonoBehaviour
    {
        [SerializeField]
        private bool m_LockOnDisable = false;

        private void OnEnable()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnDisable()
        {
            if (m_LockOnDisable)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
    }
}
