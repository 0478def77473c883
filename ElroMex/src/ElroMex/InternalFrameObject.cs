/*
 * Asset that holds an array of hitbox frame data, reachable only inside the assembly, plus the
 * audio event to play on a hit.
 */
using UnityEngine;

namespace ElroMex
{
    public class InternalFrameObject : ScriptableObject
    {
        [SerializeField]    internal HitboxManager.InternalFrameData[] data;
        [SerializeField]    private FMODAudioEvent                  m_OnHitAudioData;

        public FMODAudioEvent                                       OnHitAudioData      { get { return m_OnHitAudioData; }}
    }

}
