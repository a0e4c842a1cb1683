// Stand-in for Unity's RectInt and BoundsInt: integer rectangles and boxes of cells.
namespace UnityEngine
{
    public struct RectInt
    {
        public RectInt(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int x { get; set; }

        public int y { get; set; }

        public int width { get; set; }

        public int height { get; set; }

        /// <summary>
        /// xMin through yMax can only be read in this stub, while Unity's RectInt also lets them be
        /// set.
        /// </summary>
        public int xMin => x;

        public int yMin => y;

        public int xMax => x + width;

        public int yMax => y + height;

        public bool Overlaps(RectInt other) => other.xMin < xMax && other.xMax > xMin && other.yMin < yMax && other.yMax > yMin;

        public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
    }

    public struct BoundsInt
    {
        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            this.position = position;
            this.size = size;
        }

        public Vector3Int position { get; set; }

        public Vector3Int size { get; set; }
    }
}
