/*
 * Plain data holders for a structure preview: per-cell foreground, background and liquid id grids
 * plus textured overlays placed over them.
 */
using System.Collections.Generic;

namespace Custom_Structures
{
    internal sealed class CommunityStructurePreviewGrid
    {
        public int Width;
        public int Height;
        public int[,] ForegroundBlockIds;
        public int[,] BackgroundBlockIds;
        public int[,] LiquidIds;
        public List<CommunityStructurePreviewOverlay> Overlays = new List<CommunityStructurePreviewOverlay>();
    }

    internal sealed class CommunityStructurePreviewOverlay
    {
        public string TextureId;
        public float X;
        public float Y;
        public float Rotation;
        public bool FlipX;
        public bool FlipY;
        /// <summary>
        /// Scale starts at 1 rather than 0 when not assigned.
        /// </summary>
        public float Scale = 1f;
    }
}
