// Stand-in for UnityEngine.AudioClip and AudioSource (plain: no sound is played; clips played at a point are recorded).
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        // Host API (not Unity's): every PlayClipAtPoint call, in order.
        public static readonly System.Collections.Generic.List<(AudioClip Clip, Vector3 Position)> PlayedClips = new System.Collections.Generic.List<(AudioClip, Vector3)>();

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayedClips.Add((clip, position)); }
    }
}
