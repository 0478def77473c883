// Stand-in for UnityEngine.EventSystems.EventSystem and UIBehaviour (working): the current event system keeps the selection and sends select/deselect/update-selected.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_Selected;
        bool m_Selecting;

        public static EventSystem current
        {
            get { return s_Systems.Count > 0 ? s_Systems[0] : null; }
            set
            {
                // An event system that is not yet listed is put at the front, and null only
                // removes nothing; Unity reorders only a registered system and logs an error
                // otherwise.
                s_Systems.Remove(value);
                if (value != null) s_Systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting => m_Selecting;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == m_Selected) return;
            m_Selecting = true;
            var data = new BaseEventData(this);
            Send<IDeselectHandler>(m_Selected, h => h.OnDeselect(data));
            m_Selected = selected;
            Send<ISelectHandler>(m_Selected, h => h.OnSelect(data));
            m_Selecting = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            if (current != this || m_Selected == null) return;
            var data = new BaseEventData(this);
            Send<IUpdateSelectedHandler>(m_Selected, h => h.OnUpdateSelected(data));
        }

        // Calls `call` on every active, enabled component of `target` that implements T.
        internal static void Send<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return;
            foreach (var component in target.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                    call(handler);
            }
        }
    }
}
