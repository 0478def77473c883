/*
 * Gives each child renderer its own copy of its shared material on first request and caches it per
 * renderer. Only renderers found under this object at Awake qualify. Others get false and a null
 * material, and later calls reuse the cached copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElroMex
{
    public class SharedLightMaterial : MonoBehaviour
    {
        Dictionary<Renderer, Material> m_Materials = new Dictionary<Renderer, Material>( 4 );
        Renderer[] m_Renderers;
        protected void Awake( )
        {
            m_Renderers = GetComponentsInChildren<Renderer>( );
        }
        public bool GetInstancedMaterial( Renderer renderer, out Material material )
        {
            if( m_Materials.TryGetValue( renderer, out material ) )
                return true;
            for( int i = 0; i < m_Renderers.Length; i++ )
            {
                if( m_Renderers[i] != renderer )
                    continue;
                // The copy is assigned to the renderer, cached and returned in one step.
                renderer.material = material = m_Materials[renderer] = Instantiate( renderer.sharedMaterial );
                return true;
            }
            return false;
        }
    }
}
