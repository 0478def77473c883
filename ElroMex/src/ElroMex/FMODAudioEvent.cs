/*
 * Stores the settings for playing one FMOD event as an asset: which event to play, its category
 * and priority, the parameters to pass, whether the sound is attached, and how it alerts AI that
 * hears it.
 */
using UnityEngine;
using FMODUnity;

namespace ElroMex
{
    public class FMODAudioEvent : ScriptableObject
    {
        [System.Serializable] public struct Data
        {
            public enum AudioCategory
            {
                NONE,
                SPEECH
            }

            public enum AlertSourceType
            {
                NONE,
                STATIC_RANGE,
                DYNAMIC_RANGE
            }

            // Named audioPriority values: NORMAL/HIGH match the 1 and 3 used for ordinary and important
            // speech elsewhere; GENERAL is the field's default.
            public enum SpeechPriority { NORMAL = 1, HIGH = 3 }
            public static class AudioPriority { public const int GENERAL = 0; }

            /// <summary>
            /// EventRef gives the inspector an FMOD event picker; the field stores the chosen
            /// event's path string.
            /// </summary>
            [EventRef]  public string           eventName;
            [Tooltip("Audio Categories are for types of audio that should never overlap with another. For example: same-character dialog and combat grunts should both fall under SPEECH.")]
            public AudioCategory                audioCategory;
            [Tooltip("Audio with higher priority will play over audio of equal or lower priority in the same category.")]
            public int                          audioPriority;

            /// <summary>
            /// dynamicParameters holds only names, while staticParameters are FMODUnity ParamRef
            /// entries, each carrying a name with a fixed value.
            /// </summary>
            public string[]                     dynamicParameters;
            public ParamRef[]                   staticParameters;

            public bool                         attached;

            /// <summary>
            /// The alert range is kept both as a number and as a string, next to a type that
            /// chooses between a static and a dynamic range.
            /// </summary>
            public AlertSourceType               alertType;
            [Tooltip("This audio will also be heard by allies and make them want to investigate.")]
            public bool                         isSuspicious;
            public bool                         willAlert;
            public float                        staticAlertRange;
            public string                       dynamicAlertRange;
            [Tooltip("What is the estimated average duration(in seconds) of audio for this event? AI will use this to adjust how quickly they understand and respond to this event.")]
            public float                        estimatedDuration;
        }
        public Data     fmodParameters;
    }
}
