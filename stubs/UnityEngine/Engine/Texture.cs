// Stand-in for Unity's Texture, Texture2D and RenderTexture: a Texture2D stores its pixels
// (RGBA, row 0 at the bottom); a RenderTexture holds nothing drawn, since nothing renders here.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        /// <summary>Gives the texture a new size; every pixel becomes transparent black.</summary>
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
            return true;
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length)
            {
                throw new ArgumentException($"{colors.Length} pixels do not fit a {width}x{height} texture.");
            }
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>In Unity this uploads the pixels to the GPU; here they are already where they are read from.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>
        /// Copies the source rectangle of RenderTexture.active to (destX, destY). Nothing is ever drawn
        /// into a render target here, so the copied area gets what the target holds: transparent black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int maxX = Math.Min(width, destX + (int)source.width);
            int maxY = Math.Min(height, destY + (int)source.height);
            for (int y = Math.Max(0, destY); y < maxY; y++)
            {
                for (int x = Math.Max(0, destX); x < maxX; x++)
                {
                    _pixels[y * width + x] = default;
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        public int antiAliasing { get; set; } = 1;

        public bool Create() => true;

        public void Release() { }
    }
}
