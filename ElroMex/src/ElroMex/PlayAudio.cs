/*
 * Each time the component is enabled, it plays audio at the object's current position: every clip
 * for ALL, one random clip for ANY, and nothing for any other state.
 */
using UnityEngine;

namespace ElroMex
{
    public class PlayAudio : MonoBehaviour
    {
        public AudioClip[] clips;
        public HitboxManager.AudioState type;


        void OnEnable()
        {
            // A null or empty array plays nothing, which also keeps the random index below in
            // range.
            if (clips != null && clips.Length != 0)
            {
                Vector3 p = transform.position;

                if (type == HitboxManager.AudioState.ALL) 
                {
                    for(int i = 0; i < clips.Length; i++)
                    {
                        AudioManager.PlayAudio(clips[i], p);
                    }
                }
                else if (type == HitboxManager.AudioState.ANY) 
                {
                    // The integer Random.Range excludes its upper bound, so three clips give an
                    // index of 0, 1 or 2.
                    AudioManager.PlayAudio(clips[UnityEngine.Random.Range(0, clips.Length)], p);
                }
            }
        }
    }
}
