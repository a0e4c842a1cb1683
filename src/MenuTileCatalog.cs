/*
 * Builds a palette that maps numeric block ids to Tile assets found in Resources. On first use
 * EnsureInitialized indexes every TileBase by normalized name, then fills one slot per block id
 * from BlockIdAliases, trying exact alias matches before substring matches.
 * TryGetPaletteFromTileAssets hands out that array and reports whether any non-air slot was
 * filled. Release drops the cached state so the next call rescans.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Custom_Structures
{
    internal static class MenuTileCatalog
    {
        /// <summary>
        /// Maps each block id to candidate tile names in priority order. Ids outside 0 to
        /// ExpectedBlockCount-1 are skipped when the palette is filled, and id 0 (air) is not
        /// counted as coverage.
        /// </summary>
        private static readonly Dictionary<int, string[]> BlockIdAliases = new Dictionary<int, string[]>
        {
            { 0, new[] { "air" } },
            { 1, new[] { "lightrock", "rock" } },
            { 2, new[] { "gravel" } },
            { 3, new[] { "scrappile", "scrap" } },
            { 4, new[] { "trashpile", "trash" } },
            { 5, new[] { "concretetile", "concrete" } },
            { 6, new[] { "steeltile", "steel" } },
            { 7, new[] { "glass" } },
            { 8, new[] { "rubber" } },
            { 9, new[] { "plastic" } },
            { 10, new[] { "heatresistantalloy" } },
            { 11, new[] { "wood" } },
            { 12, new[] { "sand" } },
            { 13, new[] { "sandstone" } },
            { 14, new[] { "infinirock", "indestructirock" } },
            { 15, new[] { "clay" } },
            { 16, new[] { "soil", "dirt" } },
            { 17, new[] { "granite" } },
            { 18, new[] { "marble" } },
            { 19, new[] { "limestone" } },
            { 20, new[] { "bricks", "brick" } },
            { 21, new[] { "scaffolding" } },
            { 22, new[] { "toxirock" } },
            { 23, new[] { "grass", "verdure" } },
            { 24, new[] { "log" } },
            { 25, new[] { "leaves" } },
            { 26, new[] { "snow" } },
            { 27, new[] { "ice" } },
            { 28, new[] { "thinice" } },
            { 29, new[] { "powdersnow" } },
            { 30, new[] { "heavyrock" } },
            { 31, new[] { "fungus" } },
            { 32, new[] { "mushroombody" } },
            { 33, new[] { "mushroomcap" } },
            { 34, new[] { "copper" } },
            { 35, new[] { "ilmenite" } },
            { 36, new[] { "heatedrock" } },
            { 37, new[] { "obsidian" } },
            { 38, new[] { "gabbro" } },
            { 39, new[] { "mantle" } },
            { 40, new[] { "crimsongrass" } },
            { 41, new[] { "mush" } },
            { 42, new[] { "indestructiblealloy" } }
        };

        /// <summary>
        /// Palette length, covering ids 0 through 42, one slot per alias entry.
        /// </summary>
        private const int ExpectedBlockCount = 43;
        private static bool _initialized;
        private static Dictionary<string, TileBase> _tilesByName;
        private static TileBase[] _paletteByBlockId;
        private static bool _loggedCoverage;

        /// <summary>
        /// Only clears references and flags; the tiles are Resources assets and are not destroyed
        /// here.
        /// </summary>
        public static void Release()
        {
            _initialized = false;
            _tilesByName = null;
            _paletteByBlockId = null;
            _loggedCoverage = false;
        }

        /// <summary>
        /// Hands back the shared palette array itself, indexed by block id, with null in unresolved
        /// slots, so a caller that modifies it changes the cache. The out value is assigned even
        /// when the result is false, which happens when no slot from index 1 upward is filled.
        /// </summary>
        public static bool TryGetPaletteFromTileAssets(out TileBase[] palette)
        {
            EnsureInitialized();
            palette = _paletteByBlockId;
            if (palette == null || palette.Length == 0)
            {
                return false;
            }

            var nonNull = 0;
            for (int i = 1; i < palette.Length; i++)
            {
                if (palette[i] != null)
                {
                    nonNull++;
                }
            }

            return nonNull > 0;
        }

        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            // The flag is set first, so an exception later in this method leaves the partial state
            // in place until Release.
            _initialized = true;
            _tilesByName = new Dictionary<string, TileBase>(StringComparer.OrdinalIgnoreCase);
            _paletteByBlockId = new TileBase[ExpectedBlockCount];

            TileBase[] tiles;
            try
            {
                // An empty path loads all TileBase assets in Resources; if that throws, every
                // palette slot stays null.
                tiles = Resources.LoadAll<TileBase>(string.Empty);
            }
            catch
            {
                tiles = Array.Empty<TileBase>();
            }

            for (int i = 0; i < tiles.Length; i++)
            {
                var tile = tiles[i];
                if (tile == null)
                {
                    continue;
                }

                var key = NormalizeName(tile.name);
                // When two tiles normalize to the same name, the first one loaded is kept.
                if (string.IsNullOrWhiteSpace(key) || _tilesByName.ContainsKey(key))
                {
                    continue;
                }

                _tilesByName.Add(key, tile);
            }

            foreach (var pair in BlockIdAliases)
            {
                if (pair.Key < 0 || pair.Key >= _paletteByBlockId.Length)
                {
                    continue;
                }

                _paletteByBlockId[pair.Key] = ResolveByAliases(pair.Value);
            }

            if (!_loggedCoverage)
            {
                var nonNull = 0;
                for (int i = 1; i < _paletteByBlockId.Length; i++)
                {
                    if (_paletteByBlockId[i] != null)
                    {
                        nonNull++;
                    }
                }

                _loggedCoverage = true;
            }
        }

        /// <summary>
        /// Makes two passes over the aliases: every alias is first tried as an exact key, and only
        /// then as a substring of tile names. For block 1 an exact "rock" tile wins over a
        /// "lightrockvariant" name. With no exact hit, "lightrock" is searched before "rock", so a
        /// "heavyrock" tile matches "rock" only if no name contains "lightrock". Among several
        /// substring matches, dictionary enumeration order decides.
        /// </summary>
        private static TileBase ResolveByAliases(string[] aliases)
        {
            if (aliases == null || aliases.Length == 0 || _tilesByName == null)
            {
                return null;
            }

            for (int i = 0; i < aliases.Length; i++)
            {
                var normalized = NormalizeName(aliases[i]);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                if (_tilesByName.TryGetValue(normalized, out var exact))
                {
                    return exact;
                }
            }

            for (int i = 0; i < aliases.Length; i++)
            {
                var normalized = NormalizeName(aliases[i]);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                foreach (var pair in _tilesByName)
                {
                    if (pair.Key.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return pair.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Trims, lowercases invariantly, and keeps only ASCII letters and digits; for example,
        /// "Light Rock" becomes "lightrock" and null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var chars = value
                .Trim()
                .ToLowerInvariant()
                .ToCharArray();
            var writeIndex = 0;
            for (int i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    chars[writeIndex++] = c;
                }
            }

            return new string(chars, 0, writeIndex);
        }
    }
}
