// Stand-in for UnityEngine.GridLayout and UnityEngine.Grid (working): cell/world conversion from cell size, gap and the transform's position.
namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        internal virtual Vector3 LayoutCellSize => new Vector3(1f, 1f, 0f);
        internal virtual Vector3 LayoutCellGap => new Vector3(0f, 0f, 0f);

        public Vector3 cellSize => LayoutCellSize;
        public Vector3 cellGap => LayoutCellGap;

        public Vector3 CellToWorld(Vector3Int cellPosition)
        {
            // Only the transform's position is used. Unlike Unity, rotation and scale are ignored,
            // and cells are always rectangles, never hexagonal or isometric.
            Vector3 p = transform.position, s = LayoutCellSize, g = LayoutCellGap;
            return new Vector3(p.x + cellPosition.x * (s.x + g.x), p.y + cellPosition.y * (s.y + g.y), p.z + cellPosition.z * s.z);
        }

        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 p = transform.position, s = LayoutCellSize, g = LayoutCellGap;
            int z = s.z == 0f ? 0 : Mathf.FloorToInt((worldPosition.z - p.z) / s.z);
            return new Vector3Int(Mathf.FloorToInt((worldPosition.x - p.x) / (s.x + g.x)), Mathf.FloorToInt((worldPosition.y - p.y) / (s.y + g.y)), z);
        }

        public Vector3 GetCellCenterWorld(Vector3Int cellPosition)
        {
            Vector3 corner = CellToWorld(cellPosition), s = LayoutCellSize;
            return new Vector3(corner.x + s.x * 0.5f, corner.y + s.y * 0.5f, corner.z + s.z * 0.5f);
        }
    }

    public sealed class Grid : GridLayout
    {
        public new Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
        public new Vector3 cellGap { get; set; } = new Vector3(0f, 0f, 0f);

        internal override Vector3 LayoutCellSize => cellSize;
        internal override Vector3 LayoutCellGap => cellGap;
    }
}
