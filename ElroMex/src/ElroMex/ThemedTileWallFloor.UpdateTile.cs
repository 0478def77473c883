using UnityEngine;
using UnityEngine.Tilemaps;

namespace ElroMex
{
    public partial class ThemedTileWallFloor
    {
        // The cell takes the tile data of the shape its neighbours give it (m_Tiles by shape
        // index); without a tile for that shape it keeps this tile's own data.
        private void UpdateTile(Vector3Int location, ITilemap tileMap, ref TileData tileData)
        {
            int index = GetIndex(location, tileMap);

            if (m_Tiles != null && index >= 0 && index < m_Tiles.Length && m_Tiles[index] != null)
            {
                m_Tiles[index].GetTileData(location, tileMap, ref tileData);
            }
            else
            {
                base.GetTileData(location, tileMap, ref tileData);
            }
        }
    }
}
