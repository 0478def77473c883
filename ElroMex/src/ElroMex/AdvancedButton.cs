using FMODUnity;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElroMex
{
    // A Button that also reports selection and deselection, and plays FMOD UI sounds.
    public class AdvancedButton : Button
    {
        public UnityEvent OnSelectEvent = new UnityEvent();
        public UnityEvent OnDeselectEvent = new UnityEvent();

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            OnSelectEvent.Invoke();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            OnDeselectEvent.Invoke();
        }

        // Plays the FMOD event at the path once, e.g. "event:/UI/UI_Purchase".
        public void PlayAudio(string eventPath)
        {
            if (!string.IsNullOrEmpty(eventPath))
            {
                RuntimeManager.PlayOneShot(eventPath);
            }
        }
    }
}
