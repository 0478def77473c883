/*
 * Chooses one of m_Tiles for each cell from which of its eight neighbours hold themed tiles. The
 * mask overloads build that neighbour bitmask, and GetIndex(int) maps its four side bits to an
 * index. The location-based GetIndex then refines vertical and horizontal cases by crawling to the
 * neighbouring cells and checking sprite sizes. RefreshTile spreads refreshes to the surrounding
 * cells so their indices are computed again, and GetTileData hands off to UpdateTile.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace ElroMex
{
    public partial class ThemedTileWallFloor : ThemedTile, INavigationTile
    {
        /// <summary>
        /// Slots match the indices 0 to 10 that GetIndex returns; GetNavTilePoints checks bounds
        /// before using them.
        /// </summary>
        [SerializeField]
        public ThemedTile[] m_Tiles = null;

        /// <summary>
        /// The class lists INavigationTile again, so interface calls reach this method, while calls
        /// through a ThemedTile reference get the base's fixed points.
        /// </summary>
        public new Vector2[] GetNavTilePoints(Tilemap map, Vector3Int location)
        {
            int index = GetIndex(location, map);

            // Returns null when the cell holds no themed tile or the index has no slot.
            if(index >= 0 && index < m_Tiles.Length && TileValue(map, location))
            {
                return m_Tiles[index].NavTilePoints;
            }

            return null;
        }

        /// <summary>
        /// Refreshes the 3x3 block around the cell, itself included, skipping cells without themed
        /// tiles, because a change here alters the neighbours' masks; the base refresh is not
        /// called.
        /// </summary>
        public override void RefreshTile(Vector3Int location, ITilemap tileMap)
        {
            for (int i = -1; i <= 1; ++i)
            {
                for (int j = -1; j <= 1; ++j)
                {
                    Vector3Int others = new Vector3Int(location.x + j, location.y + i, location.z);
                    if (TileValue(tileMap, others))
                    {
                        tileMap.RefreshTile(others);
                    }
                }
            }
        }

        public override void GetTileData(Vector3Int location, ITilemap tileMap, ref TileData tileData)
        {
            UpdateTile(location, tileMap, ref tileData);
        }

        /// <summary>
        /// Bits: up 1, down 2, left 4, right 8, up-left 16, up-right 32, down-left 64, down-right
        /// 128. The overload below does the same for a concrete Tilemap.
        /// </summary>
        private int GetMask(Vector3Int location, ITilemap tileMap)
        {
            int mask = TileValue(tileMap, location + new Vector3Int(0, 1, 0)) ? 1 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(0, -1, 0)) ? 2 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(-1, 0, 0)) ? 4 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(1, 0, 0)) ? 8 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(-1, 1, 0)) ? 16 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(1, 1, 0)) ? 32 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(-1, -1, 0)) ? 64 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(1, -1, 0)) ? 128 : 0;
            return mask;
        }

        private int GetMask(Vector3Int location, Tilemap tileMap)
        {
            int mask = TileValue(tileMap, location + new Vector3Int(0, 1, 0)) ? 1 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(0, -1, 0)) ? 2 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(-1, 0, 0)) ? 4 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(1, 0, 0)) ? 8 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(-1, 1, 0)) ? 16 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(1, 1, 0)) ? 32 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(-1, -1, 0)) ? 64 : 0;
            mask += TileValue(tileMap, location + new Vector3Int(1, -1, 0)) ? 128 : 0;
            return mask;
        }

        private bool TileValue(ITilemap tileMap, Vector3Int position)
        {
            TileBase tile = tileMap.GetTile(position);
            // Any ThemedTile, this subclass included, counts as filled; empty cells and other tile
            // types do not.
            return (tile is ThemedTile || tile is ThemedTileWallFloor);
        }

        private bool TileValue(Tilemap tileMap, Vector3Int position)
        {
            TileBase tile = tileMap.GetTile(position);
            return (tile is ThemedTile || tile is ThemedTileWallFloor);
        }

        /// <summary>
        /// Only the four side bits decide the result, and diagonals never change it. For example,
        /// up plus left (mask 5) gives 4, up and down only gives 6, and no sides gives 7.
        /// </summary>
        private int GetIndex(int mask)
        {
            bool mUp = (mask & 1) > 0;
            bool mDown = (mask & 2) > 0;
            bool mLeft = (mask & 4) > 0;
            bool mRight = (mask & 8) > 0;

            // All four sides filled gives 7 whatever the diagonals are, which already covers 255.
            if (mask == 255 || ((mask & 15) == 15))
            {
                return 7;
            }

            if (mUp && mDown && mLeft)
                return 6;

            if (mUp && mDown && mRight)
                return 5;

            if (mUp && mLeft && mRight)
                return 8;

            if (mDown && mLeft && mRight)
                return 0;

            // Left and right alone map to the same slot as down, left and right.
            if (mLeft && mRight)
                return 0;

            if (mUp && mLeft)
                return 4;

            if (mUp && mRight)
                return 3;

            if (mDown && mLeft)
                return 1;

            if (mDown && mRight)
                return 2;

            if (mUp && mDown)
                return 6;

            if (mUp)
                return 6;

            if (mRight)
                return 9;

            if (mLeft)
                return 10;

            return 7;
        }

        /// <summary>
        /// lastLocation is the cell this call was reached from, which keeps the crawl from stepping
        /// back. Without it, the tile is treated as the start of the crawl wherever it lies.
        /// </summary>
        private int GetIndex(Vector3Int location, object tileMap, Vector3Int? lastLocation = null)
        {
            // Dispatches on the map's runtime type; any other object evaluates as 7.
            int QuickEval(Vector3Int offset)
            {
                switch (tileMap)
                {
                    case ITilemap itilemap:
                        return GetIndex(GetMask(location + offset, itilemap));
                    case Tilemap tilemap:
                        return GetIndex(GetMask(location + offset, tilemap));
                    default:
                        return 7;
                }
            }

            int CrawlEval(Vector3Int offset)
            {
                Vector3Int next = location + offset;
                // When the neighbour is the cell this call came from, it is judged by its mask
                // alone, so the crawl moves one way along a run and stops at the first cell not
                // resolving to 0, 6 or 8.
                return next == lastLocation ? QuickEval(offset) : GetIndex(next, tileMap, location);
            }

            // Pixel size of the chosen slot's sprite, which at play time may be a random variant.
            int TileWidth(int ind) => (int)m_Tiles[ind].GetSprite().rect.width;
            int TileHeight(int ind) => (int)m_Tiles[ind].GetSprite().rect.height;

            int origin = QuickEval(new Vector3Int(0, 0, 0));

            switch(origin)
            {
                // Vertical case: a top neighbour of 1 or 5, or a bottom of 3 or 5, gives 5. A top
                // of 6, or a bottom of 6 when the slot-6 sprite is taller than 64, gives 7, as in
                // the middle of a column three or more cells tall.
                case 6:
                    int top = CrawlEval(new Vector3Int(0, 1, 0));
                    int bottom = CrawlEval(new Vector3Int(0, -1, 0));
                    if (top == 1 || top == 5)
                        origin = 5;
                    else if (bottom == 3 || bottom == 5)
                        origin = 5;
                    else if (top == 6 || (bottom == 6 && TileHeight(6) > 64))
                        origin = 7;
                
                    break;
                // Horizontal cases: a left neighbour that is also 0 or 8, with that slot's sprite
                // wider than 32, turns this cell into 7.
                case 0:
                case 8:
                    int left = CrawlEval(new Vector3Int(-1, 0, 0));
                    if ((left == 0 && TileWidth(0) > 32) ||
                        (left == 8 && TileWidth(8) > 32))
                        origin = 7;
                
                    break;
            }

            return origin;
        }
    }
}
