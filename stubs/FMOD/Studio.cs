// Stand-in for FMOD.Studio (plain, no sound): EventInstance and Bus handles whose state is held and can be read back; a started instance stops by itself after a nominal length.
using System.Collections.Generic;
using UnityEngine;

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    internal sealed class EventState
    {
        public string Path;
        public System.Guid Id;
        public PLAYBACK_STATE Playback = PLAYBACK_STATE.STOPPED;
        public bool Released, Freed;
        public float Volume = 1f;
        public ATTRIBUTES_3D Attributes;
        public Transform AttachedTo;
        public readonly Dictionary<string, float> Parameters = new Dictionary<string, float>();
        public float StartedAt;

        // The stand-in's events carry no length: a started sound plays this long, then stops by itself as a one-shot does.
        public const float NominalLength = 1f;
        public EventState Ended()
        {
            if (Playback == PLAYBACK_STATE.PLAYING && Time.unscaledTime >= StartedAt + NominalLength)
            {
                Playback = PLAYBACK_STATE.STOPPED;
                if (Released) Freed = true;
            }
            return this;
        }
    }

    // A handle: the default value is invalid. Started sounds "play" until stop() or the end of their nominal length; a released instance
    // is freed (isValid() turns false) once it is stopped, or at once if it is not playing.
    public struct EventInstance
    {
        internal readonly EventState state;
        internal EventInstance(EventState s) { state = s; }

        public bool isValid() { return state != null && !state.Ended().Freed; }

        public RESULT start()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Playback = PLAYBACK_STATE.PLAYING;
            state.StartedAt = Time.unscaledTime;
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Playback = PLAYBACK_STATE.STOPPED;
            if (state.Released) state.Freed = true;
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Released = true;
            if (state.Playback == PLAYBACK_STATE.STOPPED) state.Freed = true;
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE playback)
        {
            playback = isValid() ? state.Playback : PLAYBACK_STATE.STOPPED;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            return state.Parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.AttachedTo = null;
            state.Attributes = attributes;
            return RESULT.OK;
        }

        // An instance attached to a transform reports where that transform is now.
        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes)
        {
            attributes = default;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            if (state.AttachedTo != null) state.Attributes = FMODUnity.RuntimeUtils.To3DAttributes(state.AttachedTo.position);
            attributes = state.Attributes;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.Volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = isValid() ? state.Volume : 0f;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT getDescription(out EventDescription description)
        {
            description = new EventDescription(state?.Path);
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    public struct EventDescription
    {
        private readonly string path;
        internal EventDescription(string p) { path = p; }

        public RESULT getPath(out string result)
        {
            result = path;
            return path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    internal sealed class BusState
    {
        public string Path;
        public float Volume = 1f;
    }

    // A handle: FMODUnity.RuntimeManager.GetBus gives handles on one held state per path.
    public struct Bus
    {
        internal readonly BusState state;
        internal Bus(BusState s) { state = s; }

        public RESULT setVolume(float volume)
        {
            if (state == null) return RESULT.ERR_INVALID_HANDLE;
            state.Volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = state != null ? state.Volume : 0f;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }
}
