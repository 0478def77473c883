/*
 * Holds an attack's aim and animation settings as a serialized asset and exposes them through
 * read-only properties; each paired Vector2 field is split into two separate values.
 */
using UnityEngine;

using ElroMex.Components;

namespace ElroMex
{
    [CreateAssetMenu] public class AttackAngleData : ScriptableObject
    {
        [Header("Aim Config")]
        [SerializeField] Vector2                m_MinMaxAngle;
        [SerializeField] float                  m_ReticleDistance;
        [SerializeField] Vector2                m_SpreadOffset;
        [SerializeField] ACTIVERETICLERAYCAST   m_ReticleRaycast;
        [SerializeField] LayerMask              m_RaycastLayers;
        [SerializeField] bool                   m_HitTriggers;

        [Header("Animation Config")]
        [SerializeField] string                 m_OverrideSlot;
        [SerializeField] AnimationClip[]        m_Clips;

        public string               OverrideSlot        { get { return m_OverrideSlot; }}
        public AnimationClip[]      Clips               { get { return m_Clips; }}

        /// <summary>
        /// m_MinMaxAngle packs both limits: x is read as the upper angle and y as the lower.
        /// m_SpreadOffset uses the same layout, with x as upper and y as lower.
        /// </summary>
        public float                UpperAngle          { get { return m_MinMaxAngle.x; }}
        public float                LowerAngle          { get { return m_MinMaxAngle.y; }}
        public float                ReticleDistance     { get { return m_ReticleDistance; }}
        public float                UpperOffset         { get { return m_SpreadOffset.x; }}
        public float                LowerOffset         { get { return m_SpreadOffset.y; }}
        public ACTIVERETICLERAYCAST RaycastMode         { get { return m_ReticleRaycast; }}
        /// <summary>
        /// Returns the raw bit value of the layer mask, so it can go straight into physics queries
        /// that take an int mask.
        /// </summary>
        public int                  LayerMask           { get { return m_RaycastLayers.value; }}
        public bool                 RaycastHitsTriggers { get { return m_HitTriggers; }}
    }
}
