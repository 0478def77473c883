/*
 * Turns a list of colors into a palette texture for the palette shader, grouped under a
 * SpritePaletteGroup.
 */
using UnityEngine;

namespace ElroMex
{
    [CreateAssetMenu] public class SpritePalette : ScriptableObject
    {
        public SpritePaletteGroup           Group;
        public string                       Name;
        public Color[]                      Colors;

        private Texture2D                   m_Texture;
        public  Texture2D                   Texture
        {
            get
            {
                if(m_Texture == null)
                {
                    // Built on first read and then cached as a 256-by-1 point-filtered row, so
                    // color i lands in texel x = i with no blending. Later edits to Colors don't
                    // reach the cached texture.
                    m_Texture = new Texture2D(256, 1, TextureFormat.ARGB32, mipChain: false);
                    m_Texture.filterMode = FilterMode.Point;
                    m_Texture.SetPixels(0, 0, Colors.Length, 1, Colors);
                    m_Texture.Apply();
                }

                return m_Texture;
            }
            set => m_Texture = value;
        }
    }
}
