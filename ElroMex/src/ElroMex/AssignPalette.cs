/*
 * Puts a palette's texture into the shader's palette texture slot on this object. It uses a
 * MaterialPropertyBlock on the Renderer or, for a UI Image with no Renderer, a cloned material.
 * The component also runs in edit mode, so Awake applies the serialized Palette in the editor as
 * well. The static Set does the same for any renderer, using one shared block.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    [ExecuteInEditMode] public class AssignPalette : MonoBehaviour
    {
        public SpritePalette                Palette;

        private Renderer                    m_Renderer;
        private MaterialPropertyBlock       m_Block;

        private void Awake()
        {
            SetPalette(this.Palette);
        }

        public void SetPalette(SpritePalette palette)
        {
            if(palette == null)      return;
            if(m_Block == null)      m_Block = new MaterialPropertyBlock();

            m_Renderer = GetComponent<Renderer>();
            if(m_Renderer == null)
            {
                var graphic = GetComponent<Image>();

                if(graphic == null)     return;

                // For whatever godforsaken reason, we can't seem to set material property blocks on images
                // So we are just going to explicitly instantiate the material instead
                if(Application.isPlaying)
                {
                    // The clone leaves other Images that share the material unchanged; outside
                    // play mode an Image gets no palette at all.
                    graphic.material = Instantiate(graphic.material);
                    graphic.material.SetTexture(Character.Property.Shader.PaletteTexture, palette.Texture);
                }
            }
            else
            {
                // Reading the current block first keeps any other properties already set on the
                // renderer.
                m_Renderer.GetPropertyBlock(m_Block);
                m_Block.SetTexture(Character.Property.Shader.PaletteTexture, palette.Texture);
                m_Renderer.SetPropertyBlock(m_Block);
            }
        }

        static MaterialPropertyBlock Block { get; set; }
        public static void Set(Renderer renderer, SpritePalette palette)
        {
            if(palette == null || renderer == null)         return;
            if(Block == null)       Block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(Block);
            Block.SetTexture(Character.Property.Shader.PaletteTexture, palette.Texture);
            renderer.SetPropertyBlock(Block);
        }
    }
}
