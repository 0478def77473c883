// Stand-in for UnityEngine.UI.Selectable and Button (working): selection through EventSystem.current, interactable, onClick.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        bool m_Interactable = true;

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                m_Interactable = value;
                var system = EventSystem.current;
                if (!value && system != null && system.currentSelectedGameObject == gameObject)
                    system.SetSelectedGameObject(null);
            }
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system == null || system.alreadySelecting) return;
            system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, ISubmitHandler
    {
        [System.Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A submit (or click) invokes onClick when the button is active, enabled and interactable.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            // Only this button's own interactable flag counts, and no pressed transition plays.
            // Unity also ignores the click under a non-interactable parent CanvasGroup.
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }
}
