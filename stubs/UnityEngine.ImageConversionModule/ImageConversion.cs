// Stand-in for Unity's ImageConversion (UnityEngine.ImageConversionModule): decodes PNG and JPG into a
// Texture2D (StbImageSharp) and encodes a Texture2D as PNG (StbImageWriteSharp). Image files store the top
// row first; a Texture2D stores the bottom row first, so rows are flipped both ways.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Replaces the texture's size and pixels with the decoded image; false when the data is no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch
            {
                return false;
            }

            int w = image.Width;
            int h = image.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                {
                    pixels[y * w + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
                }
            }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width;
            int h = tex.height;
            Color32[] pixels = tex.GetPixels32();
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int dst = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, dst += 4)
                {
                    Color32 c = pixels[y * w + x];
                    data[dst] = c.r;
                    data[dst + 1] = c.g;
                    data[dst + 2] = c.b;
                    data[dst + 3] = c.a;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }
}
