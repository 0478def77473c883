/*
 * A tile whose sprite, at play time, is a random variant from the theme configuration for the
 * current environment, falling back to the template sprite. RefreshTile, StartUp and GetTileData
 * all pick the sprite again. It also supplies one fixed set of navigation points.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace ElroMex
{
    public class ThemedTile : Tile, INavigationTile
    {
        [SerializeField]
        private Sprite m_TemplateSprite;

        [SerializeField]
        private ThemeTileConfig m_ThemeConfiguration;

        [SerializeField]
        private Vector2[] m_NavTilePoints;

        [ExecuteInEditMode]
        public override void RefreshTile(Vector3Int position, ITilemap tilemap)
        {
            base.RefreshTile(position, tilemap);
            sprite = GetSprite();
        }

        /// <summary>
        /// The same points are returned for every location and map.
        /// </summary>
        public Vector2[] NavTilePoints { get { return m_NavTilePoints; } }
        public Vector2[] GetNavTilePoints(Tilemap map, Vector3Int location) { return m_NavTilePoints; }

        private void OnDestroy() { }

        public override bool StartUp(Vector3Int position, ITilemap tilemap, GameObject go)
        {
            bool res = base.StartUp(position, tilemap, go);
            sprite = GetSprite();
            return res;
        }

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            base.GetTileData(position, tilemap, ref tileData);
            // The sprite is picked again on every call, so each refresh can roll a different
            // variant.
            tileData.sprite = GetSprite();
        }

        public Sprite GetSprite()
        {
            Sprite result = m_TemplateSprite;

            // Outside play mode, or with no configuration, the template sprite is always used.
            if(m_ThemeConfiguration != null && Application.isPlaying)
            {
                var customSprite = m_ThemeConfiguration.GetSprite(RefreshTilemapsOnAwake.CurrentEnvironment);
                if (customSprite != null) result = customSprite;
            }

            return result;
        }
    }
}
