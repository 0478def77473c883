/*
 * Runs the systems of LightingSystemGroup by hand, in an order chosen by UpdateManager, instead of
 * letting the world update them. Awake passes the serialized cameras to the static fields of
 * HaloLightSystem and ReticleRendererSystem. Start disables the group and keeps its system list.
 * While the component is enabled it stays registered with UpdateManager, and each SortedUpdate
 * updates every captured system in turn.
 */
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace ElroMex
{
    public class LightingSystemsRunner : MonoBehaviour, SortedUpdateInterface
    {
        IEnumerable<ComponentSystemBase> m_LightingSystems;
        [SerializeField] Camera m_Camera;
        [SerializeField] Camera m_ReticleCamera;
        [SerializeField] int m_UpdateSortOrder;

        /// <summary>
        /// Priority UpdateManager reads to order this runner against other sorted items.
        /// </summary>
        public int SortedUpdatePriority { get { return m_UpdateSortOrder; } }

        void Awake( )
        {
            HaloLightSystem.camera = m_Camera;
            ReticleRendererSystem.camera = m_ReticleCamera;
        }

        void Start( )
        {
            var group = World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<LightingSystemGroup>( );
            // Disabling the group stops the world's own update, so SortedUpdate is the only place
            // these systems advance.
            group.Enabled = false;
            m_LightingSystems = group.Systems;
        }

        void OnEnable( )
        {
            UpdateManager.AddItem( this );
        }

        void OnDisable( )
        {
            UpdateManager.RemoveItem( this );
        }

        public void SortedUpdate( )
        {
            foreach( var system in m_LightingSystems )
                system.Update( );
        }
    }
}
