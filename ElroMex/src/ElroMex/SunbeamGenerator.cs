/*
 * Holds serialized settings: point count from 4 to 8192, beam scales, posterize and power levels,
 * feature flags, a gradient, texture and material. Private width, height, origin and direction
 * hold runtime state.
 */
using UnityEngine;
namespace ElroMex
{
    public class SunbeamGenerator : MonoBehaviour
    {
        [SerializeField, Range(4, 8192)] int m_Points = 64;
        [SerializeField] float m_Scale = 1.0f;
        [SerializeField] float m_SmallBeamScale = 1.0f;
        /// <summary>
        /// Per the tooltips, 0 disables posterizing and 1 disables the power.
        /// </summary>
        [Range(0, 255), SerializeField, Tooltip("0 = off")] int m_Posterize = 0;
        [Range(1, 16), SerializeField, Tooltip("1 = off")] int m_Pow = 1;
        [SerializeField] bool m_SmallBeams = false;
        [SerializeField] bool m_UseFarRaycasts = false;
        [SerializeField] Gradient m_Gradient;
        [SerializeField] Texture2D m_Texture;
        [SerializeField] Material m_Material;
        
        float m_Width = 0, m_Height = 0;
        Vector2 m_Origin, m_Direction;
        [SerializeField] bool m_DebugBeams = false;
    }
}
