/*
 * Collects every tile of type T on a tilemap, paired with its cell coordinates, by walking the
 * cell bounds row by row from yMin on layer z = 0. The max bounds are exclusive, and empty cells
 * or tiles of other types are skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace ElroMex.Extensions
{
    public static class TilemapExtensions
    {
        public static Tuple<T, Vector2Int>[] GetTiles<T>(this Tilemap tilemap) where T : TileBase
        {
            var result = new List<Tuple<T, Vector2Int>>();
            var bounds = tilemap.cellBounds;
            for (int y = bounds.yMin; y < bounds.yMax; y++)
            {
                for (int x = bounds.xMin; x < bounds.xMax; x++)
                {
                    var tile = tilemap.GetTile<T>(new Vector3Int(x, y, 0));
                    if (tile) result.Add(new Tuple<T, Vector2Int>(tile, new Vector2Int(x, y)));
                }
            }

            return result.ToArray();
        }
    }
}
