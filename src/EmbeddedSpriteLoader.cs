/*
 * Loads images embedded as manifest resources in the executing assembly and turns them into Unity
 * sprites. Every public overload funnels into LoadEmbeddedSpriteInternal. That method finds the
 * first resource name ending with the filename and reads its bytes. It decodes them into an RGBA32
 * texture through Unity's image-conversion module, located by reflection. It can enlarge the
 * texture by whole-number factors with nearest-neighbour sampling, then wraps it in a centred
 * sprite. Every failure returns null; most are logged through the plugin logger or Unity's
 * console.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Custom_Structures;

internal static class EmbeddedSpriteLoader
{
    public static Sprite LoadEmbeddedSprite(string filename) =>
        LoadEmbeddedSpriteInternal(filename, 100f, FilterMode.Point, 1, 1);

    public static Sprite LoadEmbeddedSprite(string filename, float ppu, FilterMode filterMode) =>
        LoadEmbeddedSpriteInternal(filename, ppu, filterMode, 1, 1);

    public static Sprite LoadEmbeddedSprite(string filename, float ppu, FilterMode filterMode, int widthMultiplier, int heightMultiplier) =>
        LoadEmbeddedSpriteInternal(filename, ppu, filterMode, widthMultiplier, heightMultiplier);

    /// <summary>
    /// Behaves like the three-argument overload but stays silent when no resource matches; an empty
    /// filename or a null stream is still logged.
    /// </summary>
    internal static Sprite TryLoadEmbeddedSprite(string filename, float ppu, FilterMode filterMode) =>
        LoadEmbeddedSpriteInternal(filename, ppu, filterMode, 1, 1, logMissing: false);

    private static Sprite LoadEmbeddedSpriteInternal(
        string filename,
        float ppu,
        FilterMode filterMode,
        int widthMultiplier,
        int heightMultiplier,
        bool logMissing = true)
    {
        if (string.IsNullOrWhiteSpace(filename))
        {
            LogError("LoadEmbeddedSprite called with an empty filename.");
            return null;
        }

        var assembly = Assembly.GetExecutingAssembly();
        // Matching is a case-insensitive suffix test, so "icon.png" also matches a resource ending
        // in "bigicon.png", and the first match in manifest order wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(filename, StringComparison.OrdinalIgnoreCase));

        if (resourceName == null)
        {
            if (logMissing)
            {
                LogError($"Image by the name of {filename} does not exist. Check capitalization and file extension (or location :p).");
            }
            return null;
        }

        byte[] imageData;
        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
        {
            if (resourceStream == null)
            {
                LogError($"Embedded stream for {resourceName} is null.");
                return null;
            }

            imageData = new byte[resourceStream.Length];
            resourceStream.Read(imageData, 0, imageData.Length);
        }

        // The 2x2 size does not matter, because LoadImage resizes the texture to the decoded
        // image's dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = filterMode,
            name = resourceName
        };

        if (!TryLoadImageIntoTexture(texture, imageData))
        {
            // A failed decode destroys the texture so no unused Unity object is left behind.
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        // For example, a 16x16 image with multipliers 2 and 3 becomes 32x48; the original texture
        // is destroyed once the enlarged copy exists.
        if (widthMultiplier > 1 || heightMultiplier > 1)
        {
            var resizedTexture = ResizeTextureNearest(texture, widthMultiplier, heightMultiplier);
            UnityEngine.Object.Destroy(texture);
            texture = resizedTexture;
        }

        var createdSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            Mathf.Max(1f, ppu));

        createdSprite.name = resourceName;

        return createdSprite;
    }

    private static Texture2D ResizeTextureNearest(Texture2D source, int widthMultiplier, int heightMultiplier)
    {
        // Multipliers below 1 are raised to 1, and when both end at 1 the source itself is
        // returned rather than a copy.
        widthMultiplier = Mathf.Max(1, widthMultiplier);
        heightMultiplier = Mathf.Max(1, heightMultiplier);

        if (widthMultiplier == 1 && heightMultiplier == 1)
        {
            return source;
        }

        var sourceWidth = source.width;
        var sourceHeight = source.height;
        var resizedWidth = sourceWidth * widthMultiplier;
        var resizedHeight = sourceHeight * heightMultiplier;

        var sourcePixels = source.GetPixels32();
        var resizedPixels = new Color32[resizedWidth * resizedHeight];

        for (int y = 0; y < resizedHeight; y++)
        {
            // Integer division maps each target pixel back to its source. With widthMultiplier 2,
            // target x 0 and 1 read source x 0, while x 2 and 3 read source x 1. Rows follow the
            // same rule, and both arrays share one row layout, so orientation is kept.
            var sourceY = y / heightMultiplier;
            var sourceRow = sourceY * sourceWidth;
            var targetRow = y * resizedWidth;

            for (int x = 0; x < resizedWidth; x++)
            {
                var sourceX = x / widthMultiplier;
                resizedPixels[targetRow + x] = sourcePixels[sourceRow + sourceX];
            }
        }

        var resizedTexture = new Texture2D(resizedWidth, resizedHeight, TextureFormat.RGBA32, false)
        {
            wrapMode = source.wrapMode,
            filterMode = source.filterMode,
            name = source.name
        };
        resizedTexture.SetPixels32(resizedPixels);
        // The enlarged texture has no mipmaps and stays readable after upload.
        resizedTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return resizedTexture;
    }

    private static bool TryLoadImageIntoTexture(Texture2D texture, byte[] bytes)
    {
        if (texture == null || bytes == null || bytes.Length == 0)
        {
            return false;
        }

        try
        {
            // Looking the type up by assembly-qualified name avoids a compile-time reference to
            // the image-conversion module; if the module is not loaded, decoding simply reports
            // failure.
            var imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (imageConversionType == null)
            {
                return false;
            }

            // The overload taking a markNonReadable flag is tried first with false so the texture
            // stays readable for resizing; the two-argument form is the fallback.
            var loadImageMethod = imageConversionType.GetMethod(
                "LoadImage",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) },
                null);

            if (loadImageMethod != null)
            {
                var result = loadImageMethod.Invoke(null, new object[] { texture, bytes, false });
                return result is bool loaded && loaded;
            }

            loadImageMethod = imageConversionType.GetMethod(
                "LoadImage",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { typeof(Texture2D), typeof(byte[]) },
                null);

            if (loadImageMethod != null)
            {
                var result = loadImageMethod.Invoke(null, new object[] { texture, bytes });
                return result is bool loaded && loaded;
            }
        }
        catch
        {
            // Any exception from reflection or decoding counts as a failed load.
            return false;
        }

        return false;
    }

    private static void LogError(string message)
    {
        // Until the plugin logger is set, errors go to Unity's console with a prefix instead.
        if (Plugin.Logger != null)
        {
            Plugin.Logger.LogError(message);
            return;
        }

        Debug.LogError($"[MoreStructures] {message}");
    }
}
