// Stand-in for FMODUnity.StudioEventEmitter, EventRefAttribute and ParamRef (plain, no sound).
using System;
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EventRefAttribute : Attribute
    {
    }

    [Serializable]
    public class ParamRef
    {
        public string Name;
        public float Value;
    }

    // Play() creates and starts an instance of Event at the emitter; parameters set before are applied then.
    public class StudioEventEmitter : MonoBehaviour
    {
        [EventRef] public string Event = "";
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        public EventInstance EventInstance { get; private set; }

        public void Play()
        {
            if (EventInstance.isValid()) EventInstance.stop(STOP_MODE.IMMEDIATE);
            EventInstance = RuntimeManager.CreateInstance(Event);
            foreach (var p in parameters) EventInstance.setParameterByName(p.Key, p.Value);
            RuntimeManager.AttachInstanceToGameObject(EventInstance, transform, null);
            EventInstance.start();
        }

        public void Stop()
        {
            if (EventInstance.isValid()) EventInstance.stop(STOP_MODE.ALLOWFADEOUT);
        }

        public void SetParameter(string name, float value, bool ignoreseekspeed = false)
        {
            parameters[name] = value;
            if (EventInstance.isValid()) EventInstance.setParameterByName(name, value, ignoreseekspeed);
        }
    }
}
