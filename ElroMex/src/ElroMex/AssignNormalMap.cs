/*
 * Applies per-renderer texture overrides through a MaterialPropertyBlock, so one shared material
 * can show a different normal, emission or main texture on each object. Start fills in Unity's
 * flat normal and black emission textures when none are assigned, AssignNormals swaps the normal
 * map later, and SetDefaultMaterial puts back a material loaded from Resources.
 */
using UnityEngine;

namespace ElroMex
{
    [RequireComponent(typeof(Renderer))]
    public class AssignNormalMap : MonoBehaviour
    {
        public Texture NormalMap;
        public Texture EmissionMap;
        public Texture MainMapOverride;
        Renderer               m_Renderer;
        MaterialPropertyBlock  m_Block;
        private static Optional<Material> DefaultMaterial;

        void Start()
        {
            m_Block = new MaterialPropertyBlock();
            if (!m_Renderer)
                m_Renderer = GetComponent<Renderer>();

            // Reading the existing block first keeps overrides set elsewhere on this renderer,
            // because SetPropertyBlock replaces the whole block.
            m_Renderer.GetPropertyBlock(m_Block);

            if (NormalMap != null)
                m_Block.SetTexture(Character.Property.Shader.NormalMap, NormalMap);
            else
                m_Block.SetTexture(Character.Property.Shader.NormalMap, NormalMap = Texture2D.normalTexture);

            if (EmissionMap != null)
                m_Block.SetTexture(Character.Property.Shader.EmissionMap, EmissionMap);
            else
                m_Block.SetTexture(Character.Property.Shader.EmissionMap, EmissionMap = Texture2D.blackTexture);

            if (MainMapOverride != null)
                m_Block.SetTexture(Character.Property.Shader.MainTexture, MainMapOverride);

            m_Renderer.SetPropertyBlock(m_Block);
        }

        /// <summary>
        /// Can run before Start, so it creates the block and looks up the renderer itself; a null
        /// texture leaves the current normal map as it is.
        /// </summary>
        public void AssignNormals( Texture2D normal )
        {
            if (m_Block == null)
                m_Block = new MaterialPropertyBlock();

            if (!m_Renderer)
                m_Renderer = GetComponent<Renderer>();

            m_Renderer.GetPropertyBlock(m_Block);

            if (normal != null)
                m_Block.SetTexture(Character.Property.Shader.NormalMap, NormalMap = normal);
            
            m_Renderer.SetPropertyBlock(m_Block);
        }

        public void SetDefaultMaterial()
        {
            // The material is kept in a static field, so all instances share a single Resources
            // load.
            if (!DefaultMaterial.IsSet)
                DefaultMaterial.Object = Resources.Load<Material>("Sprite_Pixel_Snap_Normal");
            
            if (!m_Renderer)
                m_Renderer = GetComponent<Renderer>();
            
            m_Renderer.sharedMaterial = DefaultMaterial.Object;
        }
    }
}
