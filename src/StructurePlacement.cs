/*
 * Plain value records for what a structure places at an integer X,Y cell: a foreground block with
 * a custom tile id string, a background block, or a liquid identified by LiquidID.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Custom_Structures
{
    public struct StructureTilePlacement
    {
        public int X;
        public int Y;
        public int BlockID;
        public string CustomTileID;
    }

    public struct StructureBackgroundPlacement
    {
        public int X;
        public int Y;
        public int BlockID;
    }

    public struct StructureLiquidPlacement
    {
        public int X;
        public int Y;
        public int LiquidID;
    }
}
