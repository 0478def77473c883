// Stand-in for UnityEngine.Tilemaps Tilemap, ITilemap and TilemapRenderer (working): a tile per cell, refresh asks each tile for its data.
using System;
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class Tilemap : GridLayout
    {
        class Cell
        {
            public TileBase tile;
            public TileData data;
        }

        readonly Dictionary<Vector3Int, Cell> m_Cells = new Dictionary<Vector3Int, Cell>();
        readonly List<Vector3Int> m_Dirty = new List<Vector3Int>();
        ITilemap m_ITilemap;
        int m_MinX, m_MinY, m_MinZ, m_MaxX, m_MaxY, m_MaxZ; // max exclusive; empty when min == max

        ITilemap Wrapper => m_ITilemap ?? (m_ITilemap = new ITilemap(this));

        public Grid layoutGrid => GetComponentInParent<Grid>();
        internal override Vector3 LayoutCellSize { get { var grid = layoutGrid; return grid != null ? grid.cellSize : base.LayoutCellSize; } }
        internal override Vector3 LayoutCellGap { get { var grid = layoutGrid; return grid != null ? grid.cellGap : base.LayoutCellGap; } }

        public BoundsInt cellBounds => new BoundsInt(new Vector3Int(m_MinX, m_MinY, m_MinZ), new Vector3Int(m_MaxX - m_MinX, m_MaxY - m_MinY, m_MaxZ - m_MinZ));

        public TileBase GetTile(Vector3Int position) { return m_Cells.TryGetValue(position, out var cell) ? cell.tile : null; }
        public T GetTile<T>(Vector3Int position) where T : TileBase { return GetTile(position) as T; }
        public bool HasTile(Vector3Int position) { return m_Cells.ContainsKey(position); }
        /// <summary>
        /// Of the stored tile data, only the sprite and the collider type can be read back. Unity's
        /// Tilemap also exposes each cell's colour, flags and transform matrix.
        /// </summary>
        public Sprite GetSprite(Vector3Int position) { return m_Cells.TryGetValue(position, out var cell) ? cell.data.sprite : null; }
        public Tile.ColliderType GetColliderType(Vector3Int position) { return m_Cells.TryGetValue(position, out var cell) ? cell.data.colliderType : Tile.ColliderType.None; }

        public void SetTile(Vector3Int position, TileBase tile)
        {
            TileBase old = GetTile(position);
            if (tile == null) m_Cells.Remove(position);
            else
            {
                m_Cells[position] = new Cell { tile = tile };
                Grow(position);
            }
            if (old != null) old.RefreshTile(position, Wrapper);
            if (tile != null) tile.RefreshTile(position, Wrapper);
            MarkDirty(position);
            Flush();
            // StartUp always receives a null GameObject here. Unity passes the GameObject it
            // instantiated for the cell when the tile data names one.
            if (tile != null) tile.StartUp(position, Wrapper, null);
        }

        public void RefreshTile(Vector3Int position)
        {
            TileBase tile = GetTile(position);
            if (tile != null) tile.RefreshTile(position, Wrapper);
            Flush();
        }

        public void RefreshAllTiles()
        {
            foreach (var position in new List<Vector3Int>(m_Cells.Keys))
            {
                TileBase tile = GetTile(position);
                if (tile != null) tile.RefreshTile(position, Wrapper);
            }
            Flush();
        }

        public void ClearAllTiles()
        {
            m_Cells.Clear();
            m_MinX = m_MinY = m_MinZ = m_MaxX = m_MaxY = m_MaxZ = 0;
        }

        // Shrinks cellBounds to the cells that hold a tile.
        public void CompressBounds()
        {
            m_MinX = m_MinY = m_MinZ = m_MaxX = m_MaxY = m_MaxZ = 0;
            foreach (var position in m_Cells.Keys) Grow(position);
        }

        internal void MarkDirty(Vector3Int position)
        {
            if (!m_Dirty.Contains(position)) m_Dirty.Add(position);
        }

        // Asks the tile of every cell marked for refresh for its data and stores it.
        void Flush()
        {
            for (int i = 0; i < m_Dirty.Count; i++)
            {
                if (!m_Cells.TryGetValue(m_Dirty[i], out var cell)) continue;
                var data = new TileData { color = Color.white, flags = TileFlags.None, colliderType = Tile.ColliderType.None };
                cell.tile.GetTileData(m_Dirty[i], Wrapper, ref data);
                cell.data = data;
            }
            m_Dirty.Clear();
        }

        void Grow(Vector3Int p)
        {
            if (m_MinX == m_MaxX)
            {
                m_MinX = p.x; m_MinY = p.y; m_MinZ = p.z; m_MaxX = p.x + 1; m_MaxY = p.y + 1; m_MaxZ = p.z + 1;
                return;
            }
            m_MinX = Math.Min(m_MinX, p.x); m_MaxX = Math.Max(m_MaxX, p.x + 1);
            m_MinY = Math.Min(m_MinY, p.y); m_MaxY = Math.Max(m_MaxY, p.y + 1);
            m_MinZ = Math.Min(m_MinZ, p.z); m_MaxZ = Math.Max(m_MaxZ, p.z + 1);
        }
    }

    public class ITilemap
    {
        readonly Tilemap m_Tilemap;
        internal ITilemap(Tilemap tilemap) { m_Tilemap = tilemap; }

        public BoundsInt cellBounds => m_Tilemap.cellBounds;
        public TileBase GetTile(Vector3Int position) { return m_Tilemap.GetTile(position); }
        public T GetTile<T>(Vector3Int position) where T : TileBase { return m_Tilemap.GetTile<T>(position); }
        public Sprite GetSprite(Vector3Int position) { return m_Tilemap.GetSprite(position); }
        public void RefreshTile(Vector3Int position) { m_Tilemap.MarkDirty(position); }
    }

    public class TilemapRenderer : Renderer
    {
        public enum SortOrder { BottomLeft, BottomRight, TopLeft, TopRight }
        public SortOrder sortOrder { get; set; }
    }
}
