/*
 * Resolves a texture id string to a preview Sprite for menu entities. On the first lookup
 * EnsureInitialized builds a name-keyed sprite table from three sources in order: explicit image
 * overrides (embedded resources, then image files in the plugin's Images folder), every sprite in
 * Resources, and the first SpriteRenderer sprite of each Resources prefab. When two sources
 * produce the same key, the earlier source keeps it. TryResolveSprite expands the id into
 * normalized candidate keys and tries the per-id cache, exact table hits, Resources.Load and
 * finally substring matches, caching each outcome (misses included) per normalized id. Release
 * destroys the sprites and textures this class created and resets all state so the next lookup
 * rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Custom_Structures
{
    internal static class MenuEntitySpriteCatalog
    {
        /// <summary>
        /// Textures created for override sprites, both file-loaded ones and those of embedded
        /// sprites. Release destroys only these; Resources assets are left alone.
        /// </summary>
        private static readonly List<Texture2D> _overrideTextures = new List<Texture2D>();
        /// <summary>
        /// Override sprites created here, tracked so Release can destroy them; sprites from
        /// Resources are never added.
        /// </summary>
        private static readonly List<Sprite> _overrideSprites = new List<Sprite>();
        /// <summary>
        /// Maps an entity id to the image name used for its override, with keys compared
        /// case-insensitively. Several ids can share one image: "trader" and "trader1" both use
        /// trader1, which PreloadExplicitImageOverrides loads only once.
        /// </summary>
        private static readonly Dictionary<string, string> ExplicitImageOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "trader1", "trader1" },
            { "trader2", "trader2" },
            { "trader3", "trader3" },
            { "trader", "trader1" }
        };
        /// <summary>
        /// A sprite whose rect rounds to exactly this width and UiBlacklistHeight is rejected by
        /// IsAllowedPreviewSprite, whatever its source.
        /// </summary>
        private const int UiBlacklistWidth = 54;
        private const int UiBlacklistHeight = 114;

        /// <summary>
        /// Set at the start of EnsureInitialized, before any loading, so an exception part way
        /// through does not cause a rebuild; only Release clears it.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Maps normalized asset or override names to sprites. EnsureInitialized fills it once and
        /// TryLoadImageOverrideSprite also writes to it.
        /// </summary>
        private static Dictionary<string, Sprite> _spriteByKey;
        /// <summary>
        /// Per-id result cache keyed by the normalized requested id. A null value records a miss,
        /// so an unresolved id returns false without rescanning.
        /// </summary>
        private static Dictionary<string, Sprite> _resolvedById;

        /// <summary>
        /// Destroys only the sprites and textures this class created, then drops both tables and
        /// clears the initialized flag. The next TryResolveSprite call rebuilds everything, so
        /// override sprites returned earlier must not be used afterwards.
        /// </summary>
        public static void Release()
        {
            for (int i = 0; i < _overrideSprites.Count; i++)
            {
                if (_overrideSprites[i] != null)
                {
                    UnityEngine.Object.Destroy(_overrideSprites[i]);
                }
            }

            for (int i = 0; i < _overrideTextures.Count; i++)
            {
                if (_overrideTextures[i] != null)
                {
                    UnityEngine.Object.Destroy(_overrideTextures[i]);
                }
            }

            _overrideSprites.Clear();
            _overrideTextures.Clear();
            _initialized = false;
            _spriteByKey = null;
            _resolvedById = null;
        }

        /// <summary>
        /// Returns true with a sprite that passes IsAllowedPreviewSprite, or false with null. A
        /// null or blank id, or one with no letters or digits such as "--", fails before
        /// initialization runs.
        /// </summary>
        public static bool TryResolveSprite(string textureId, out Sprite sprite)
        {
            sprite = null;
            var normalized = NormalizeName(textureId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // Initialization must come before the cache reads below. After it both dictionaries
            // are non-null, which the unguarded writes to _resolvedById depend on.
            EnsureInitialized();
            var candidates = BuildLookupCandidates(textureId, normalized);

            // A cached entry ends the lookup here, even a cached null from an earlier miss.
            if (_resolvedById != null && _resolvedById.TryGetValue(normalized, out var cached))
            {
                sprite = cached;
                return sprite != null;
            }

            // Reuses a result cached under another spelling and caches it under this id too. For
            // example, "trader.png" finds the entry cached for its candidate "trader".
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (_resolvedById != null && _resolvedById.TryGetValue(candidate, out var resolved) && resolved != null)
                {
                    _resolvedById[normalized] = resolved;
                    sprite = resolved;
                    return sprite != null;
                }
            }

            // Exact key hits in the prebuilt table, tried in candidate order so the full
            // normalized id wins over its fragments.
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (_spriteByKey != null
                    && _spriteByKey.TryGetValue(candidate, out var cachedSprite) && IsAllowedPreviewSprite(cachedSprite))
                {
                    _resolvedById[normalized] = cachedSprite;
                    sprite = cachedSprite;
                    return true;
                }
            }

            // Tries Resources paths in this order: the raw id as given, its normalized form, then
            // each candidate. The first non-null load is kept.
            Sprite direct = Resources.Load<Sprite>(textureId) ?? Resources.Load<Sprite>(normalized);
            if (direct == null)
            {
                for (int i = 0; i < candidates.Count && direct == null; i++)
                {
                    direct = Resources.Load<Sprite>(candidates[i]);
                }
            }

            // A loaded sprite with the rejected 54 by 114 size is not returned; the lookup falls
            // through to the fuzzy search.
            if (direct != null && IsAllowedPreviewSprite(direct))
            {
                _resolvedById[normalized] = direct;
                sprite = direct;
                return true;
            }

            // Fuzzy fallback: for each candidate in order, takes the first allowed table entry
            // whose key contains the candidate or is contained in it. When several keys match, the
            // winner depends on dictionary enumeration order, and short fragments like "object"
            // can match broadly.
            if (_spriteByKey != null)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    var candidate = candidates[i];
                    foreach (var pair in _spriteByKey)
                    {
                        if (pair.Value == null || !IsAllowedPreviewSprite(pair.Value))
                        {
                            continue;
                        }

                        if (pair.Key.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) < 0 && candidate.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        _resolvedById[normalized] = pair.Value;
                        sprite = pair.Value;
                        return true;
                    }
                }
            }

            // Caches the miss, so later calls for this id return false from the cache check until
            // Release.
            _resolvedById[normalized] = null;
            TryLogUnresolvedSprite(textureId, normalized, candidates);
            return false;
        }

        /// <summary>
        /// Loads the override image for one id: embedded resources first, then files named id.png,
        /// .jpg, .jpeg, .webp in the Images folder, in that extension order. On success the sprite
        /// is stored in _spriteByKey under the given id and tracked for Release. Requires
        /// EnsureInitialized to have created _spriteByKey.
        /// </summary>
        private static bool TryLoadImageOverrideSprite(string normalizedId, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                return false;
            }

            var sourceId = normalizedId;
            // Redirects the id through ExplicitImageOverrides when mapped; for example "trader"
            // loads "trader1" while the result is still stored under "trader".
            if (ExplicitImageOverrides.TryGetValue(normalizedId, out var mappedKey) && !string.IsNullOrWhiteSpace(mappedKey))
            {
                sourceId = NormalizeName(mappedKey);
            }

            var candidates = new[]
            {
                sourceId + ".png",
                sourceId + ".jpg",
                sourceId + ".jpeg",
                sourceId + ".webp"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                // Uses 100 pixels per unit and point filtering, matching the file-based sprites
                // below.
                var embedded = EmbeddedSpriteLoader.TryLoadEmbeddedSprite(candidates[i], 100f, FilterMode.Point);
                if (embedded != null && IsAllowedPreviewSprite(embedded))
                {
                    _spriteByKey[normalizedId] = embedded;
                    _overrideSprites.Add(embedded);
                    _overrideTextures.Add(embedded.texture);
                    sprite = embedded;
                    return true;
                }
            }

            // BepInEx.Paths.PluginPath is the BepInEx plugins folder; override images are looked
            // up in its Images subfolder.
            var imagesRoot = Path.Combine(BepInEx.Paths.PluginPath, "Images");
            var files = new[]
            {
                Path.Combine(imagesRoot, sourceId + ".png"),
                Path.Combine(imagesRoot, sourceId + ".jpg"),
                Path.Combine(imagesRoot, sourceId + ".jpeg"),
                Path.Combine(imagesRoot, sourceId + ".webp")
            };

            for (int i = 0; i < files.Length; i++)
            {
                var path = files[i];
                if (!File.Exists(path))
                {
                    continue;
                }

                // Any exception while reading or decoding a file is swallowed, and the next
                // extension is tried.
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    if (bytes == null || bytes.Length == 0)
                    {
                        continue;
                    }

                    // The 2x2 size is replaced when LoadImage succeeds, since it resizes the
                    // texture to the image. Point filtering and clamp wrap avoid smoothing and
                    // edge bleeding.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp
                    };

                    if (!TryLoadImageBytes(texture, bytes))
                    {
                        UnityEngine.Object.Destroy(texture);
                        continue;
                    }

                    // The sprite covers the whole texture, with a centered pivot at 100 pixels per
                    // unit.
                    var created = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                    if (created == null)
                    {
                        UnityEngine.Object.Destroy(texture);
                        continue;
                    }

                    // A rejected sprite is destroyed together with its texture, because neither
                    // has been tracked yet.
                    if (!IsAllowedPreviewSprite(created))
                    {
                        UnityEngine.Object.Destroy(created);
                        UnityEngine.Object.Destroy(texture);
                        continue;
                    }

                    // Tracking both here lets Release destroy them later.
                    _overrideTextures.Add(texture);
                    _overrideSprites.Add(created);
                    _spriteByKey[normalizedId] = created;
                    sprite = created;
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects null sprites and any sprite whose rect, rounded to whole pixels, is exactly
        /// UiBlacklistWidth by UiBlacklistHeight; every other size passes. For example, a 54.4 by
        /// 113.6 rect rounds to 54 by 114 and is rejected.
        /// </summary>
        private static bool IsAllowedPreviewSprite(Sprite sprite)
        {
            if (sprite == null)
            {
                return false;
            }

            var rect = sprite.rect;
            var width = Mathf.RoundToInt(rect.width);
            var height = Mathf.RoundToInt(rect.height);
            if (width == UiBlacklistWidth && height == UiBlacklistHeight)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an ordered, de-duplicated list of normalized keys, most specific first. For
        /// example, "Sprites/Object_Trader.png?v=2" yields "spritesobjecttraderpngv2",
        /// "spritesobjecttraderpng", "objecttraderpng", "objecttrader", "sprites", "object",
        /// "trader".
        /// </summary>
        private static List<string> BuildLookupCandidates(string rawTextureId, string normalized)
        {
            var candidates = new List<string>();
            AddCandidate(candidates, normalized);

            var value = rawTextureId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                var trimmed = value.Trim();
                // Cuts query and fragment suffixes so URL-like ids resolve to their path part.
                int queryStart = trimmed.IndexOf('?');
                if (queryStart >= 0)
                {
                    trimmed = trimmed.Substring(0, queryStart);
                }
                int fragmentStart = trimmed.IndexOf('#');
                if (fragmentStart >= 0)
                {
                    trimmed = trimmed.Substring(0, fragmentStart);
                }

                AddCandidate(candidates, trimmed);
                AddCandidate(candidates, Path.GetFileName(trimmed));
                AddCandidate(candidates, Path.GetFileNameWithoutExtension(trimmed));

                // Each segment split on '/', '\\' or ':' becomes its own candidate.
                var segments = trimmed.Split(new[] { '/', '\\', ':' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < segments.Length; i++)
                {
                    AddCandidate(candidates, segments[i]);
                }

                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(trimmed);
                if (!string.IsNullOrWhiteSpace(fileNameWithoutExtension))
                {
                    // Words of the file name separated by '_', '-' or space are added
                    // individually, after all fuller forms.
                    var split = fileNameWithoutExtension.Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < split.Length; i++)
                    {
                        AddCandidate(candidates, split[i]);
                    }
                }
            }

            // Normalization drops the dot, so "trader.png" arrives as "traderpng"; stripping a
            // trailing extension name recovers "trader". The length check skips an id that is
            // nothing but the extension.
            var extensions = new[] { "png", "jpg", "jpeg", "webp" };
            for (int i = 0; i < extensions.Length; i++)
            {
                var ext = extensions[i];
                if (normalized.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && normalized.Length > ext.Length)
                {
                    AddCandidate(candidates, normalized.Substring(0, normalized.Length - ext.Length));
                }
            }

            var underscore = normalized.LastIndexOf('_');
            if (underscore > 0 && underscore < normalized.Length - 1)
            {
                var prefix = normalized.Substring(0, underscore);
                if (prefix == "customobject" || prefix == "object" || prefix == "entity")
                {
                    AddCandidate(candidates, normalized.Substring(underscore + 1));
                }
            }

            return candidates;
        }

        /// <summary>
        /// Appends the normalized form of raw unless it is empty or already present (compared
        /// case-insensitively), keeping first-seen order.
        /// </summary>
        private static void AddCandidate(List<string> candidates, string raw)
        {
            var normalized = NormalizeName(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (string.Equals(candidates[i], normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            candidates.Add(normalized);
        }

        /// <summary>
        /// Loads every explicitly mapped image before the Resources scan, so override sprites take
        /// their keys first and the scan's ContainsKey checks keep them. resolvedByFile lets ids
        /// that share an image, like "trader" and "trader1", reuse one loaded sprite instead of
        /// creating a second copy.
        /// </summary>
        private static void PreloadExplicitImageOverrides()
        {
            if (_spriteByKey == null)
            {
                return;
            }

            var resolvedByFile = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in ExplicitImageOverrides)
            {
                var key = NormalizeName(pair.Key);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // A blank mapping falls back to the id itself as the image name.
                var imageKey = NormalizeName(string.IsNullOrWhiteSpace(pair.Value) ? pair.Key : pair.Value);
                if (string.IsNullOrWhiteSpace(imageKey))
                {
                    continue;
                }

                if (!resolvedByFile.TryGetValue(imageKey, out var sprite) || sprite == null)
                {
                    if (!TryLoadImageOverrideSprite(imageKey, out sprite) || sprite == null)
                    {
                        continue;
                    }

                    resolvedByFile[imageKey] = sprite;
                }

                _spriteByKey[key] = sprite;
                // Also seeds the per-id cache, so these ids resolve at TryResolveSprite's first
                // cache check.
                if (_resolvedById != null)
                {
                    _resolvedById[key] = sprite;
                }
            }
        }

        /// <summary>
        /// Builds the tables once, in an order that matters: each later source only fills keys not
        /// yet taken. The order is explicit overrides, then Resources sprites by sprite name, then
        /// prefab SpriteRenderer sprites by prefab name.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _spriteByKey = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            _resolvedById = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

            PreloadExplicitImageOverrides();

            Sprite[] sprites;
            try
            {
                // An empty path loads every Sprite from all Resources folders; if that throws, the
                // table holds only the overrides.
                sprites = Resources.LoadAll<Sprite>(string.Empty);
            }
            catch
            {
                sprites = Array.Empty<Sprite>();
            }

            for (int i = 0; i < sprites.Length; i++)
            {
                var sprite = sprites[i];
                if (sprite == null || !IsAllowedPreviewSprite(sprite))
                {
                    continue;
                }

                var key = NormalizeName(sprite.name);
                if (string.IsNullOrWhiteSpace(key) || _spriteByKey.ContainsKey(key))
                {
                    continue;
                }

                _spriteByKey[key] = sprite;
            }

            GameObject[] prefabs;
            try
            {
                prefabs = Resources.LoadAll<GameObject>(string.Empty);
            }
            catch
            {
                prefabs = Array.Empty<GameObject>();
            }

            for (int i = 0; i < prefabs.Length; i++)
            {
                var prefab = prefabs[i];
                if (prefab == null)
                {
                    continue;
                }

                var key = NormalizeName(prefab.name);
                if (string.IsNullOrWhiteSpace(key) || _spriteByKey.ContainsKey(key))
                {
                    continue;
                }

                // Takes the root SpriteRenderer if there is one, otherwise the first one among the
                // children, inactive ones included.
                var renderer = prefab.GetComponent<SpriteRenderer>() ?? prefab.GetComponentInChildren<SpriteRenderer>(true);
                if (renderer == null || renderer.sprite == null)
                {
                    continue;
                }

                if (!IsAllowedPreviewSprite(renderer.sprite))
                {
                    continue;
                }

                _spriteByKey[key] = renderer.sprite;
            }
        }

        /// <summary>
        /// Returns false for a null texture or empty bytes; otherwise decoding is delegated to the
        /// reflection-based loader.
        /// </summary>
        private static bool TryLoadImageBytes(Texture2D texture, byte[] bytes)
        {
            if (texture == null || bytes == null || bytes.Length == 0)
            {
                return false;
            }

            if (TryLoadImageBytesViaModule(texture, bytes))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds UnityEngine.ImageConversion.LoadImage by reflection, so no compile-time reference
        /// to that module is needed. It prefers the three-argument overload and passes
        /// markNonReadable false so pixel data stays readable, falling back to the two-argument
        /// overload. Returns false if the type or both overloads are missing, the call throws, or
        /// the load reports failure.
        /// </summary>
        private static bool TryLoadImageBytesViaModule(Texture2D texture, byte[] bytes)
        {
            try
            {
                var conversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (conversionType == null)
                {
                    return false;
                }

                var loadImage = conversionType.GetMethod(
                    "LoadImage",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) },
                    null);
                if (loadImage != null)
                {
                    var result = loadImage.Invoke(null, new object[] { texture, bytes, false });
                    return result is bool loaded && loaded;
                }

                loadImage = conversionType.GetMethod(
                    "LoadImage",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]) },
                    null);
                if (loadImage != null)
                {
                    var result = loadImage.Invoke(null, new object[] { texture, bytes });
                    return result is bool loaded && loaded;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Trims, lowercases invariantly, and keeps only ASCII letters and digits, compacting in
        /// place over the char array. For example, " Trader_1.PNG " becomes "trader1png"; null,
        /// blank or symbol-only input gives an empty string, which callers treat as no key.
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var lower = value
                .Trim()
                .ToLowerInvariant()
                .ToCharArray();
            var write = 0;
            for (int i = 0; i < lower.Length; i++)
            {
                var c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    lower[write++] = c;
                }
            }

            return new string(lower, 0, write);
        }

        private static void TryLogUnresolvedSprite(string rawTextureId, string normalized, List<string> candidates)
        {
        }
    }
}
