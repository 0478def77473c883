/*
 * On enable, makes the configured Selectable the EventSystem's current selection and calls
 * OnSelect on it directly so its selected look shows at once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElroMex
{
    public class DefaultMenuOption : MonoBehaviour
    {

        [SerializeField] Selectable m_DefaultOption;
        private void OnEnable()
        {
            EventSystem.current.SetSelectedGameObject( m_DefaultOption.gameObject );
            m_DefaultOption.Select();
            m_DefaultOption.OnSelect( null );
        }

    }

}
