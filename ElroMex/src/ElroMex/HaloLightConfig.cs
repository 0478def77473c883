/*
 * Provides one shared HaloLightConfig asset, loaded from Resources on first access. It holds a
 * RenderMesh, a NonUniformScale and an alternate material.
 */
using Unity;
using Unity.Collections;
using Unity.Transforms;
using Unity.Rendering;
using Unity.Entities;

using UnityEngine;

namespace ElroMex
{
    public class HaloLightConfig : ScriptableObject
    {
        private static HaloLightConfig m_Instance;
        public static HaloLightConfig Instance
        {
            get
            {
                // A failed load logs an error and returns null; m_Instance stays null, so each
                // later access tries the load again.
                if(m_Instance == null)
                {
                    m_Instance = Resources.Load<HaloLightConfig>("HaloLightConfig");
                    if(m_Instance == null)
                    {
                        Debug.LogError("Resources/HaloLightConfig is missing! Did you delete or move this object?");
                    }
                }

                return m_Instance;
            }
            private set
            {
                m_Instance = value;
            }
        }

        /// <summary>
        /// RenderMesh and NonUniformScale are entity component types, stored here as plain
        /// serialized values.
        /// </summary>
        [SerializeField] private RenderMesh                     m_Mesh;
        [SerializeField] private NonUniformScale                m_Scale;
        [SerializeField] private Material                       m_AltMaterial;

        public RenderMesh                                       Renderer            { get { return m_Mesh; }}
        public NonUniformScale                                  Scale               { get { return m_Scale; }}
        public Material                                         AltMaterial         { get { return m_AltMaterial; }}
    }
}
