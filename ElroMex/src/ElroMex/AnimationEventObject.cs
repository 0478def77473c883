/*
 * Creates a throwaway ScriptableObject, hidden from the hierarchy, that points at one event of an
 * animation clip by clip and event index, and is named so it reads as an animation event.
 */
using UnityEngine;

namespace ElroMex
{
    public class AnimationEventObject : ScriptableObject
    {
        public AnimationClip    clip;
        public int              eventIndex;

        public static AnimationEventObject Edit(AnimationClip clip, int eventIndex)
        {
            var o = CreateInstance<AnimationEventObject>();
            o.hideFlags = HideFlags.HideInHierarchy;
            o.clip = clip;
            o.eventIndex = eventIndex;
            o.name = "Animation Event";
            return o;
        }
    }
}
