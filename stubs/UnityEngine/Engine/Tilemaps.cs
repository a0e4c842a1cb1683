// Stand-in for Unity's Grid and Tilemaps (UnityEngine.Tilemaps): a Tilemap stores its tiles by cell and
// maps cells to world positions through its transform and its parent Grid's cell size.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
    }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
    }

    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
    }

    public class TilemapRenderer : Renderer
    {
    }

    public class Tilemap : Behaviour
    {
        private readonly Dictionary<Vector3Int, TileBase> _tiles = new();

        /// <summary>The tint over every tile.</summary>
        public Color color { get; set; } = Color.white;

        /// <summary>The smallest box of cells that holds every tile.</summary>
        public BoundsInt cellBounds
        {
            get
            {
                if (_tiles.Count == 0) return new BoundsInt(Vector3Int.zero, Vector3Int.zero);
                int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
                int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
                foreach (Vector3Int p in _tiles.Keys)
                {
                    minX = Math.Min(minX, p.x); minY = Math.Min(minY, p.y); minZ = Math.Min(minZ, p.z);
                    maxX = Math.Max(maxX, p.x); maxY = Math.Max(maxY, p.y); maxZ = Math.Max(maxZ, p.z);
                }
                return new BoundsInt(new Vector3Int(minX, minY, minZ), new Vector3Int(maxX - minX + 1, maxY - minY + 1, maxZ - minZ + 1));
            }
        }

        /// <summary>cellBounds in the tilemap's local space.</summary>
        public Bounds localBounds
        {
            get
            {
                BoundsInt cells = cellBounds;
                Vector3 min = CellToLocal(cells.position);
                Vector3 max = CellToLocal(cells.position + cells.size);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) _tiles.Remove(position);
            else _tiles[position] = tile;
        }

        public void SetTiles(Vector3Int[] positionArray, TileBase[] tileArray)
        {
            for (int i = 0; i < positionArray.Length; i++) SetTile(positionArray[i], tileArray[i]);
        }

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out TileBase tile) ? tile : null;

        public bool HasTile(Vector3Int position) => _tiles.TryGetValue(position, out TileBase tile) && tile != null;

        public void ClearAllTiles() => _tiles.Clear();

        /// <summary>In Unity this redraws the tiles; here there is nothing to redraw.</summary>
        public void RefreshAllTiles() { }

        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            Vector3 size = CellSize;
            return new Vector3Int(
                Mathf.FloorToInt(local.x / size.x),
                Mathf.FloorToInt(local.y / size.y),
                size.z == 0f ? 0 : Mathf.FloorToInt(local.z / size.z));
        }

        /// <summary>The world position of the cell's centre (tiles are anchored at the middle of their cell).</summary>
        public Vector3 GetCellCenterWorld(Vector3Int position)
        {
            Vector3 size = CellSize;
            Vector3 corner = CellToLocal(position);
            return transform.TransformPoint(new Vector3(corner.x + size.x * 0.5f, corner.y + size.y * 0.5f, corner.z));
        }

        private Vector3 CellSize
        {
            get
            {
                Grid grid = GetComponentInParent<Grid>(true);
                return grid != null ? grid.cellSize : new Vector3(1f, 1f, 0f);
            }
        }

        private Vector3 CellToLocal(Vector3Int cell)
        {
            Vector3 size = CellSize;
            return new Vector3(cell.x * size.x, cell.y * size.y, cell.z * size.z);
        }
    }
}
