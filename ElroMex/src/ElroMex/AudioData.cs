/*
 * Pairs a set of audio clips with a HitboxManager audio state in one asset.
 */
using UnityEngine;
using ElroMex.DataManagement;

namespace ElroMex
{
    public class AudioData : ScriptableObject
    {
        public AudioClip[]              audioClips;
        public HitboxManager.AudioState audioState;
    }
}
