using UnityEngine;

namespace ElroMex
{
    // Plays plain Unity audio clips (footsteps and other clip-based sounds; the rest of the game's
    // sound goes through FMOD). One instance lives in the scene and holds the shared clips.
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager instance;

        public AudioClip[] m_SFX_Footsteps;

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        // Plays the clip once at the position.
        public static void PlayAudio(AudioClip clip, Vector3 position)
        {
            if (clip == null) return;
            AudioSource.PlayClipAtPoint(clip, position);
        }
    }
}
