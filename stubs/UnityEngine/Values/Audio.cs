// Stand-in for UnityEngine.AudioClip and AudioSource (plain: no sound is played).
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
    }
}
