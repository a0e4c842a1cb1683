/*
 * Turns a structure code string into a preview grid of foreground and background block ids, liquid
 * ids and positioned texture overlays. TryParse tries the JSON layer format when the text starts
 * with a brace and otherwise, or on failure, scrapes C#-style Shape, BackgroundShape,
 * BlockMapOverrides, EntityMap, SequentialItems and PrecisePlacements initializers out of the text
 * with regexes. Both paths share one output convention: grids are indexed [x, y] with y counted
 * from the bottom, so source row r becomes y = height - r - 1, and empty block cells hold -1.
 * Precise placements are keyed by the top-down linear index row * width + col. The static regexes
 * and the reverse block map are built once at type initialization and only read afterwards.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Custom_Structures
{
    // Parses community structure codes into world-editor preview grids.
    internal static class CommunityStructurePreviewGridParser
    {
        /// <summary>
        /// The body is captured lazily up to the first closing brace; ParseRows then takes each
        /// quoted string inside it as one row.
        /// </summary>
        private static readonly Regex ShapeRegex = new Regex(
            "Shape\\s*=\\s*new\\s*string\\[\\]\\s*\\{(?<body>.*?)\\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex BackgroundShapeRegex = new Regex(
            "BackgroundShape\\s*=\\s*new\\s*string\\[\\]\\s*\\{(?<body>.*?)\\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Group 1 is the text between a pair of double quotes, matched lazily so adjacent strings
        /// stay separate.
        /// </summary>
        private static readonly Regex QuotedStringRegex = new Regex(
            "\"(.*?)\"",
            RegexOptions.Compiled);

        /// <summary>
        /// The body alternates nested one-level brace pairs with non-brace text, so it spans every
        /// { 'c', n } entry up to the initializer's own closing brace.
        /// </summary>
        private static readonly Regex BlockMapOverrideRegex = new Regex(
            "BlockMapOverrides\\s*=\\s*new\\s*Dictionary\\s*<\\s*char\\s*,\\s*int\\s*>\\s*\\{(?<body>(?:\\{[^{}]*\\}|[^{}])*)\\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Matches one { 'c', n } pair: group 1 is the single key character, group 2 a signed
        /// integer.
        /// </summary>
        private static readonly Regex BlockMapEntryRegex = new Regex(
            "\\{\\s*'(.)'\\s*,\\s*(-?\\d+)\\s*\\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the comma-separated item list inside the quotes.
        /// </summary>
        private static readonly Regex SequentialItemsRegex = new Regex(
            "SequentialItems\\s*=\\s*\"(.*?)\"",
            RegexOptions.Compiled);

        /// <summary>
        /// Same nesting scheme as the block override pattern, but for a char-to-string dictionary.
        /// </summary>
        private static readonly Regex EntityMapBodyRegex = new Regex(
            "EntityMap\\s*=\\s*new\\s*Dictionary\\s*<\\s*char\\s*,\\s*string\\s*>\\s*\\{(?<body>(?:\\{[^{}]*\\}|[^{}])*)\\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Matches one { 'c', "text" } pair: group 1 is the key character, group 2 the quoted
        /// value.
        /// </summary>
        private static readonly Regex EntityMapEntryRegex = new Regex(
            "\\{\\s*'(.)'\\s*,\\s*\"(.*?)\"\\s*\\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Each entry body ends at its first closing brace, so one match covers one placement's
        /// field assignments.
        /// </summary>
        private static readonly Regex LegacyPreciseEntryRegex = new Regex(
            "new\\s*EntityPrecisePos\\s*\\{(?<body>.*?)\\}",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// A value is either a number with an optional trailing f, or true or false.
        /// </summary>
        private static readonly Regex LegacyPreciseFieldRegex = new Regex(
            "(GridX|GridY|OffsetX|OffsetY|Rotation|Scale|FlipX|FlipY)\\s*=\\s*([-\\d\\.]+f?|true|false)",
            RegexOptions.Compiled);

        /// <summary>
        /// Maps block id back to a marker char so JSON layers given as numeric data still yield
        /// composed characters; for an id shared by several chars the first one enumerated wins.
        /// </summary>
        private static readonly Dictionary<int, char> GlobalBlockReverseMap = BuildGlobalBlockReverseMap();

        /// <summary>
        /// Null or whitespace input returns false with grid null. A brace-led text that fails JSON
        /// parsing still goes to the legacy parser, which returns false when it finds no Shape
        /// rows.
        /// </summary>
        public static bool TryParse(string code, out CommunityStructurePreviewGrid grid)
        {
            grid = null;
            if (string.IsNullOrWhiteSpace(code)) return false;

            if (code.TrimStart().StartsWith("{", StringComparison.Ordinal) && TryParseV2(code, out grid))
                return true;

            return TryParseLegacy(code, out grid);
        }

        /// <summary>
        /// Builds the block, entity, trader and sequential-item maps from the code, sizes the grid
        /// from the longest rows, fills block grids, then scans the Shape rows again for liquids
        /// and overlays, and finally adds fallback overlays for precise placements that landed on
        /// no overlay.
        /// </summary>
        private static bool TryParseLegacy(string code, out CommunityStructurePreviewGrid grid)
        {
            grid = null;
            var shapeRows = ParseRows(ShapeRegex, code);
            // Background rows alone are not enough; without a Shape initializer the text is not
            // treated as a structure.
            if (shapeRows.Length == 0) return false;

            var bgRows = ParseRows(BackgroundShapeRegex, code);
            var blockMap = BuildLegacyBlockMap(code);
            var entityMap = BuildLegacyEntityMap(code);
            var traderEntityMap = BuildLegacyTraderMarkerMap(entityMap);
            var sequentialItems = BuildLegacySequentialItems(code);

            // Width is the longest row across both shapes: Shape rows "ab" and "abcd" with a
            // background row "abcdef" give width 6 and height max(2, 1) = 2.
            int width = Math.Max(shapeRows.Max(r => r?.Length ?? 0), bgRows.Length > 0 ? bgRows.Max(r => r?.Length ?? 0) : 0);
            int height = Math.Max(shapeRows.Length, bgRows.Length);
            // Clamping to 1 keeps the grid non-empty when every row is an empty string, e.g. Shape
            // = { "" } yields a 1 by 1 grid.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            // Uses the final width so the keys GridY * width + GridX line up with the row * width
            // + col index used by the overlay loop below.
            var precisePlacements = BuildLegacyPreciseMap(code, width);

            var fg = CreateEmptyGrid(width, height);
            var bg = CreateEmptyGrid(width, height);
            FillGridFromRows(shapeRows, width, height, blockMap, fg);
            FillGridFromRows(bgRows, width, height, blockMap, bg);

            // Cells without a liquid keep the default 0, unlike the block grids which use -1.
            var liquids = new int[width, height];
            for (int row = 0; row < Math.Min(height, shapeRows.Length); row++)
            {
                var line = shapeRows[row] ?? string.Empty;
                for (int col = 0; col < Math.Min(width, line.Length); col++)
                {
                    char marker = line[col];
                    // A char present in the block map, including code overrides, is a block and is
                    // never read as a liquid even if the liquid map also lists it.
                    if (blockMap.ContainsKey(marker)) continue;
                    if (!WorldGenerationPatcher.GlobalLiquidMap.TryGetValue(marker, out int liquidId)) continue;

                    // Flip Y to match Unity's grid coordinate system
                    liquids[col, height - row - 1] = liquidId;
                }
            }

            var overlays = new List<CommunityStructurePreviewOverlay>();
            for (int row = 0; row < Math.Min(height, shapeRows.Length); row++)
            {
                var line = shapeRows[row] ?? string.Empty;
                int len = Math.Min(width, line.Length);
                int flipYRow = height - row - 1;
                for (int col = 0; col < len; col++)
                {
                    char marker = line[col];
                    // A '*' cell dequeues the next sequential item, so items go to '*' cells in
                    // row-major order from the top row down; other markers resolve through the
                    // trader and entity maps.
                    string textureId = ResolveLegacyOverlayId(marker, entityMap, traderEntityMap, sequentialItems);
                    if (string.IsNullOrWhiteSpace(textureId)) continue;

                    int index = row * width + col;
                    LegacyPrecisePlacement placement = null;
                    precisePlacements?.TryGetValue(index, out placement);
                    // Offsets are added in cell units to the cell position; a missing placement or
                    // a scale under 0.0001 in magnitude gives scale 1.
                    overlays.Add(new CommunityStructurePreviewOverlay
                    {
                        TextureId = textureId,
                        X = col + (placement?.OffsetX ?? 0f),
                        Y = flipYRow + (placement?.OffsetY ?? 0f),
                        Rotation = placement?.Rotation ?? 0f,
                        Scale = placement == null || Math.Abs(placement.Scale) < 0.0001f ? 1f : placement.Scale,
                        FlipX = placement?.FlipX ?? false,
                        FlipY = placement?.FlipY ?? false
                    });
                }
            }

            // Runs only when precise placements exist and the entity map defines '0'; every
            // placement whose cell has no overlay yet receives an overlay with the '0' entity's
            // texture.
            if (precisePlacements != null && precisePlacements.Count > 0 && entityMap != null && entityMap.TryGetValue('0', out string legacyObjectFallbackRaw))
            {
                // Resolves through trader and ID_FOR_ references first, then falls back to the
                // normalized raw value.
                string legacyObjectFallbackId = ResolveLegacyEntityId('0', entityMap, traderEntityMap);
                if (string.IsNullOrWhiteSpace(legacyObjectFallbackId))
                    legacyObjectFallbackId = NormalizeId(legacyObjectFallbackRaw);

                if (!string.IsNullOrWhiteSpace(legacyObjectFallbackId))
                {
                    var occupied = new HashSet<int>();
                    for (int i = 0; i < overlays.Count; i++)
                    {
                        var ov = overlays[i];
                        if (ov == null) continue;
                        // Rounds each overlay back to its nearest cell: X 3.6 and Y 1.2 give cell
                        // (4, 1).
                        int ox = (int)Math.Floor(ov.X + 0.5f);
                        int oy = (int)Math.Floor(ov.Y + 0.5f);
                        // Overlay Y counts from the bottom; precise keys count rows from the top.
                        occupied.Add((height - oy - 1) * width + ox);
                    }

                    foreach (var kv in precisePlacements)
                    {
                        int idx = kv.Key;
                        var placement = kv.Value;
                        if (placement == null) continue;
                        // Skipping occupied cells keeps the fallback from stacking a second
                        // overlay on a cell; an overlay moved by its offsets marks the cell it
                        // rounds to, not its source cell.
                        if (occupied.Contains(idx)) continue;

                        // Decodes the top-down key: with width 10, key 34 is col 4, row 3, and
                        // with height 5 that becomes y = 1.
                        int col = idx % width;
                        int row = idx / width;
                        int flipYRow = height - row - 1;
                        overlays.Add(new CommunityStructurePreviewOverlay
                        {
                            TextureId = legacyObjectFallbackId,
                            X = col + placement.OffsetX,
                            Y = flipYRow + placement.OffsetY,
                            Rotation = placement.Rotation,
                            Scale = Math.Abs(placement.Scale) < 0.0001f ? 1f : placement.Scale,
                            FlipX = placement.FlipX,
                            FlipY = placement.FlipY
                        });
                    }
                }
            }

            grid = new CommunityStructurePreviewGrid
            {
                Width = width,
                Height = height,
                ForegroundBlockIds = fg,
                BackgroundBlockIds = bg,
                LiquidIds = liquids,
                Overlays = overlays
            };
            return true;
        }

        /// <summary>
        /// Deserializes the JSON, settles dimensions, snapshots each visible layer, composes them
        /// into block grids plus a per-cell top marker and layer id, then derives liquids from the
        /// top markers and one overlay per cell whose texture can be resolved.
        /// </summary>
        private static bool TryParseV2(string code, out CommunityStructurePreviewGrid grid)
        {
            grid = null;
            var parsed = DeserializeJson<V2StructureFile>(code);
            // Returning false here lets TryParse fall back to the legacy parser.
            if (parsed == null || parsed.layers == null || parsed.layers.Length == 0) return false;

            int width = parsed.width;
            int height = parsed.height;
            // Explicit width and height win; inference from layer contents runs only when either
            // is missing or not positive.
            InferDimensionsIfMissing(parsed.layers, ref width, ref height);
            if (width <= 0 || height <= 0) return false;

            var snapshots = new List<V2LayerSnapshot>();
            for (int i = 0; i < parsed.layers.Length; i++)
            {
                // Hidden or null layers yield no snapshot; the index i names layers that lack an
                // id.
                var snapshot = BuildLayerSnapshot(parsed.layers[i], width, height, i);
                if (snapshot != null) snapshots.Add(snapshot);
            }

            if (snapshots.Count == 0) return false;

            var fg = CreateEmptyGrid(width, height);
            var bg = CreateEmptyGrid(width, height);
            // composedFg holds the top visible marker of each cell in top-down row-major order,
            // and topFgLayerIds names the layer that supplied it, which scopes the item and object
            // lookups below.
            ComposeVisibleLayers(snapshots, width, height, fg, bg, out char[] composedFg, out string[] topFgLayerIds);

            var liquids = new int[width, height];
            // Converts the top-down linear index to flipped coordinates: with width 4 and height
            // 3, i = 9 is col 1, row 2, so y = 0.
            for (int i = 0; i < composedFg.Length; i++)
            {
                if (!WorldGenerationPatcher.GlobalLiquidMap.TryGetValue(composedFg[i], out int liquidId)) continue;
                liquids[i % width, height - i / width - 1] = liquidId;
            }

            // customIds maps single-character marker strings to texture ids; its "*" entry holds
            // the comma-separated sequential item list.
            var customIds = parsed.metadata?.customIds ?? new Dictionary<string, string>();
            var sequentialItems = (customIds.TryGetValue("*", out string rawSequential) ? rawSequential : string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => NormalizeId(token))
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .ToArray();
            // The n-th '*' cell in row-major order gets sequence n, which picks the n-th
            // sequential item.
            var sequentialIndex = BuildSequentialIndex(composedFg);
            // Cells named in any layer-scoped key ignore their plain index key, so an item or
            // object scoped to one layer does not leak into another.
            var scopedItems = BuildScopedIndexSet(parsed.itemsByCell);
            var scopedObjects = BuildScopedIndexSet(parsed.objectsByCell);
            var precisePlacements = BuildPreciseMap(parsed.precisePlacements, width, height);

            var overlays = new List<CommunityStructurePreviewOverlay>();
            int total = width * height;
            // Priority per cell: '*' uses its item assignment then the sequential list, '0' uses
            // its object, other markers use customIds, and anything still empty tries the object
            // assignment for that cell.
            for (int i = 0; i < total; i++)
            {
                char marker = composedFg[i];
                string textureId = string.Empty;
                if (marker == '*')
                {
                    // The first entry whose value has a non-empty first token wins.
                    var assignment = ResolveLayerAware(parsed.itemsByCell, scopedItems, topFgLayerIds[i], i);
                    if (assignment?.entries != null)
                    {
                        for (int e = 0; e < assignment.entries.Count; e++)
                        {
                            textureId = FirstItemToken(assignment.entries[e]?.value);
                            if (!string.IsNullOrWhiteSpace(textureId)) break;
                        }
                    }

                    // Example: the third '*' cell has sequence 2 and takes sequentialItems[2]; if
                    // the list has fewer items the cell gets no item texture.
                    if (string.IsNullOrWhiteSpace(textureId) && sequentialIndex.TryGetValue(i, out int sequence) && sequence >= 0 && sequence < sequentialItems.Length)
                        textureId = sequentialItems[sequence];
                }
                else if (marker == '0')
                {
                    textureId = ResolveV2ObjectTextureId(parsed, scopedObjects, topFgLayerIds[i], i);
                }
                else if (customIds.TryGetValue(marker.ToString(), out string customId))
                {
                    // A marker that is both a block and a customIds key produces a block in the
                    // grid and an overlay on top of it.
                    textureId = NormalizeId(customId);
                }

                // Lets an object assigned to any cell show even when the marker there is a block
                // or has no custom id; for '0' cells this repeats the same lookup.
                if (string.IsNullOrWhiteSpace(textureId))
                    textureId = ResolveV2ObjectTextureId(parsed, scopedObjects, topFgLayerIds[i], i);
                if (string.IsNullOrWhiteSpace(textureId)) continue;

                // Same flip as the liquids: the top source row becomes y = height - 1.
                int col = i % width;
                int row = i / width;
                int flipYRow = height - row - 1;
                V2PrecisePlacement placement = null;
                precisePlacements?.TryGetValue(i, out placement);
                // Missing placements or a scale under 0.0001 in magnitude give unit scale at the
                // cell position, matching the legacy overlays.
                overlays.Add(new CommunityStructurePreviewOverlay
                {
                    TextureId = textureId,
                    X = col + (placement?.offsetX ?? 0f),
                    Y = flipYRow + (placement?.offsetY ?? 0f),
                    Rotation = placement?.rotation ?? 0f,
                    Scale = placement == null || Math.Abs(placement.scale) < 0.0001f ? 1f : placement.scale,
                    FlipX = placement?.flipX ?? false,
                    FlipY = placement?.flipY ?? false
                });
            }

            grid = new CommunityStructurePreviewGrid
            {
                Width = width,
                Height = height,
                ForegroundBlockIds = fg,
                BackgroundBlockIds = bg,
                LiquidIds = liquids,
                Overlays = overlays
            };
            return true;
        }

        /// <summary>
        /// Resolves the cell's object id; a "corpse" object is refined by the cell's custom object
        /// properties, checking corpseSprite, then sprite, then spriteId. A positive integer n
        /// gives "corpse" followed by min(8, n): "3" gives corpse3, "12" gives corpse8, while "0"
        /// or non-numeric text keeps plain "corpse".
        /// </summary>
        private static string ResolveV2ObjectTextureId(V2StructureFile parsed, HashSet<int> scopedObject, string topLayerId, int index)
        {
            string id = NormalizeId(ResolveLayerAware(parsed?.objectsByCell, scopedObject, topLayerId, index)?.id);
            if (!string.Equals(id, "corpse", StringComparison.OrdinalIgnoreCase)) return id;

            // Custom properties are keyed only by the plain cell index string, never by a
            // layer-scoped key.
            if (parsed?.customPropertiesByCell == null
                || !parsed.customPropertiesByCell.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out V2CellCustomProperties properties)
                || properties?.@object == null)
                return id;

            string sprite = null;
            // A miss sets sprite to null, so the next key is tried.
            properties.@object.TryGetValue("corpseSprite", out sprite);
            if (string.IsNullOrWhiteSpace(sprite))
                properties.@object.TryGetValue("sprite", out sprite);
            if (string.IsNullOrWhiteSpace(sprite))
                properties.@object.TryGetValue("spriteId", out sprite);

            if (int.TryParse(sprite, NumberStyles.Integer, CultureInfo.InvariantCulture, out int spriteNumber) && spriteNumber > 0)
                return string.Format("corpse{0}", Math.Min(8, spriteNumber));

            return id;
        }

        /// <summary>
        /// Dequeue consumes the shared queue, so this must run exactly once per cell in scan order;
        /// an extra call would shift every later '*' onto the following item. An empty or null
        /// queue gives an empty id.
        /// </summary>
        private static string ResolveLegacyOverlayId(char marker, Dictionary<char, string> entityMap, Dictionary<char, string> traderMap, Queue<string> sequentialItems)
        {
            if (marker == '*')
            {
                if (sequentialItems == null || sequentialItems.Count <= 0) return string.Empty;
                return NormalizeId(sequentialItems.Dequeue());
            }

            return ResolveLegacyEntityId(marker, entityMap, traderMap);
        }

        /// <summary>
        /// Trimmed, invariant lower-case form used for every id comparison; null or whitespace
        /// becomes the empty string.
        /// </summary>
        private static string NormalizeId(string raw)
        {
            return string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Collects markers whose entity value normalizes to trader1, trader2 or trader3; returns
        /// null when there are none so lookups can skip it.
        /// </summary>
        private static Dictionary<char, string> BuildLegacyTraderMarkerMap(Dictionary<char, string> entityMap)
        {
            if (entityMap == null || entityMap.Count == 0) return null;
            var map = new Dictionary<char, string>();
            foreach (var kv in entityMap)
            {
                string id = NormalizeId(kv.Value);
                if (id == "trader1" || id == "trader2" || id == "trader3")
                    map[kv.Key] = id;
            }
            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// A fresh visited set per lookup bounds the reference chase for that marker alone.
        /// </summary>
        private static string ResolveLegacyEntityId(char marker, Dictionary<char, string> entityMap, Dictionary<char, string> traderMap)
        {
            return ResolveLegacyEntityIdInternal(marker, entityMap, traderMap, new HashSet<char>());
        }

        /// <summary>
        /// Order: trader markers, then the entity value, then a direct trader id, then an ID_FOR_
        /// reference followed recursively. With 'a' = "ID_FOR_b" and 'b' = "Chest", 'a' resolves to
        /// "chest"; if 'b' is missing it resolves to "id_for_b".
        /// </summary>
        private static string ResolveLegacyEntityIdInternal(char marker, Dictionary<char, string> entityMap, Dictionary<char, string> traderMap, HashSet<char> seen)
        {
            if (traderMap != null && traderMap.TryGetValue(marker, out string traderId))
                return traderId;

            if (entityMap == null || !entityMap.TryGetValue(marker, out string raw))
                return string.Empty;

            string normalized = NormalizeId(raw);
            if (normalized == "trader1" || normalized == "trader2" || normalized == "trader3")
                return normalized;

            if (!TryExtractLegacyIdForReference(raw, out char referencedMarker))
                return normalized;

            // Breaks cycles: with 'a' = "ID_FOR_b" and 'b' = "ID_FOR_a", the chase returns to 'a',
            // finds it already seen and yields "id_for_b", which propagates back as the result.
            if (!seen.Add(marker))
                return normalized;

            string resolved = ResolveLegacyEntityIdInternal(referencedMarker, entityMap, traderMap, seen);
            return string.IsNullOrWhiteSpace(resolved) ? normalized : resolved;
        }

        /// <summary>
        /// Accepts an ID_FOR_ prefix in any case followed by exactly one character after trimming:
        /// " id_for_ Q " gives 'Q', while "ID_FOR_AB" is rejected.
        /// </summary>
        private static bool TryExtractLegacyIdForReference(string raw, out char marker)
        {
            marker = '\0';
            if (string.IsNullOrWhiteSpace(raw)) return false;

            const string prefix = "ID_FOR_";
            string text = raw.Trim();
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;

            string suffix = text.Substring(prefix.Length).Trim();
            if (suffix.Length != 1) return false;

            marker = suffix[0];
            return true;
        }

        /// <summary>
        /// Only the first SequentialItems assignment is read; tokens are normalized, blanks
        /// dropped, and null is returned when no item remains.
        /// </summary>
        private static Queue<string> BuildLegacySequentialItems(string code)
        {
            var m = SequentialItemsRegex.Match(code ?? string.Empty);
            if (!m.Success || m.Groups.Count < 2) return null;

            string raw = m.Groups[1].Value ?? string.Empty;
            var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var queue = new Queue<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                var id = NormalizeId(parts[i]);
                if (!string.IsNullOrWhiteSpace(id))
                    queue.Enqueue(id);
            }

            return queue.Count > 0 ? queue : null;
        }

        /// <summary>
        /// Later entries with the same key overwrite earlier ones; blank values are skipped, and
        /// values are only trimmed, since normalization happens at resolution time.
        /// </summary>
        private static Dictionary<char, string> BuildLegacyEntityMap(string code)
        {
            var match = EntityMapBodyRegex.Match(code ?? string.Empty);
            if (!match.Success || match.Groups["body"] == null) return null;

            var map = new Dictionary<char, string>();
            var entries = EntityMapEntryRegex.Matches(match.Groups["body"].Value);
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry.Groups.Count < 3) continue;
                string key = entry.Groups[1].Value;
                string value = entry.Groups[2].Value;
                if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(value)) continue;
                map[key[0]] = value.Trim();
            }

            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// Takes the first "PrecisePlacements" occurrence in any case, then the first brace after
        /// it and its matching brace, and parses each entry inside. Entries without a valid GridX
        /// and GridY stay at -1 and are dropped; GridX 2 and GridY 3 with width 10 give key 32, and
        /// a later entry for the same cell replaces an earlier one.
        /// </summary>
        private static Dictionary<int, LegacyPrecisePlacement> BuildLegacyPreciseMap(string code, int widthHint)
        {
            if (string.IsNullOrWhiteSpace(code) || widthHint <= 0) return null;

            int tokenIndex = code.IndexOf("PrecisePlacements", StringComparison.OrdinalIgnoreCase);
            if (tokenIndex < 0) return null;

            int start = code.IndexOf('{', tokenIndex);
            if (start < 0) return null;
            int end = FindMatchingBraceIndex(code, start);
            if (end <= start) return null;

            string body = code.Substring(start + 1, end - start - 1);
            var entryMatches = LegacyPreciseEntryRegex.Matches(body);
            if (entryMatches.Count == 0) return null;

            var placements = new Dictionary<int, LegacyPrecisePlacement>();
            for (int i = 0; i < entryMatches.Count; i++)
            {
                var entry = entryMatches[i];
                var bodyGroup = entry.Groups["body"];
                if (bodyGroup == null) continue;

                var parsed = ParseLegacyPreciseEntry(bodyGroup.Value);
                if (parsed == null || parsed.GridX < 0 || parsed.GridY < 0) continue;

                int index = parsed.GridY * widthHint + parsed.GridX;
                placements[index] = parsed;
            }

            return placements.Count > 0 ? placements : null;
        }

        /// <summary>
        /// Starts from scale 1; a field whose value does not parse leaves its default, so GridX =
        /// 2.5 fails the integer parse, stays -1, and the caller drops the entry.
        /// </summary>
        private static LegacyPrecisePlacement ParseLegacyPreciseEntry(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;

            var placement = new LegacyPrecisePlacement
            {
                Scale = 1f
            };

            var fields = LegacyPreciseFieldRegex.Matches(body);
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (field.Groups.Count < 3) continue;

                string name = field.Groups[1].Value ?? string.Empty;
                // Strips the float suffix so "1.5f" parses as 1.5.
                string raw = (field.Groups[2].Value ?? string.Empty).Trim().TrimEnd('f', 'F');
                switch (name)
                {
                    case "GridX":
                        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gridX)) break;
                        placement.GridX = gridX;
                        break;
                    case "GridY":
                        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gridY)) break;
                        placement.GridY = gridY;
                        break;
                    case "OffsetX":
                        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetX)) break;
                        placement.OffsetX = offsetX;
                        break;
                    case "OffsetY":
                        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float offsetY)) break;
                        placement.OffsetY = offsetY;
                        break;
                    case "Rotation":
                        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float rot)) break;
                        placement.Rotation = rot;
                        break;
                    case "Scale":
                        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale)) break;
                        // A zero scale would make the overlay invisible, so it reads as 1.
                        placement.Scale = Math.Abs(scale) < 0.0001f ? 1f : scale;
                        break;
                    case "FlipX":
                        // Only the literal true, in any case, sets the flag; any other value
                        // clears it.
                        placement.FlipX = string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "FlipY":
                        placement.FlipY = string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }

            return placement;
        }

        /// <summary>
        /// Counts brace depth from the opening brace and returns the index where it drops back to
        /// zero: for "{a{b}c}" from 0 the result is 6. Returns -1 for an invalid start or
        /// unbalanced text.
        /// </summary>
        private static int FindMatchingBraceIndex(string text, int openBraceIndex)
        {
            if (string.IsNullOrEmpty(text) || openBraceIndex < 0 || openBraceIndex >= text.Length || text[openBraceIndex] != '{') return -1;
            int depth = 0;
            for (int i = openBraceIndex; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Example: markers ". * . * *" give {1: 0, 3: 1, 4: 2}.
        /// </summary>
        private static Dictionary<int, int> BuildSequentialIndex(char[] composedFg)
        {
            var map = new Dictionary<int, int>();
            int current = 0;
            if (composedFg == null) return map;

            for (int i = 0; i < composedFg.Length; i++)
            {
                if (composedFg[i] != '*') continue;
                map[i] = current++;
            }

            return map;
        }

        /// <summary>
        /// Returns the first non-blank comma token, normalized: "  , Sword ,x" gives "sword".
        /// </summary>
        private static string FirstItemToken(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var tokens = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                var id = NormalizeId(tokens[i]);
                if (!string.IsNullOrWhiteSpace(id))
                    return id;
            }

            return string.Empty;
        }

        /// <summary>
        /// Members carry no explicit Name, so JSON field names must match these lower-case property
        /// names exactly.
        /// </summary>
        [DataContract]
        private sealed class V2StructureFile
        {
            [DataMember] public int width { get; set; }
            [DataMember] public int height { get; set; }
            [DataMember] public V2Layer[] layers { get; set; }
            [DataMember] public V2Metadata metadata { get; set; }
            /// <summary>
            /// Keys are a plain cell index such as "12" or a layer-scoped "layerId:12".
            /// </summary>
            [DataMember] public Dictionary<string, V2ItemAssignment> itemsByCell { get; set; }
            [DataMember] public Dictionary<string, V2ObjectAssignment> objectsByCell { get; set; }
            /// <summary>
            /// Coordinates are zero-based from the top-left; entries outside the grid are ignored.
            /// </summary>
            [DataMember] public List<V2PrecisePlacement> precisePlacements { get; set; }
            /// <summary>
            /// Keyed by plain cell index string only.
            /// </summary>
            [DataMember] public Dictionary<string, V2CellCustomProperties> customPropertiesByCell { get; set; }
        }

        [DataContract]
        private sealed class V2Metadata
        {
            /// <summary>
            /// Keys are single-character markers, plus "*" for the sequential item list.
            /// </summary>
            [DataMember] public Dictionary<string, string> customIds { get; set; }
        }

        [DataContract]
        private sealed class V2Layer
        {
            [DataMember] public string id { get; set; }
            [DataMember] public string kind { get; set; }
            /// <summary>
            /// Nullable so that only an explicit false hides the layer; a missing value counts as
            /// visible.
            /// </summary>
            [DataMember] public bool? visible { get; set; }
            /// <summary>
            /// Top-down strings of marker chars; used only when data is absent or empty.
            /// </summary>
            [DataMember] public string[] rows { get; set; }
            /// <summary>
            /// Flat row-major block ids sized width * height; takes precedence over rows.
            /// </summary>
            [DataMember] public int[] data { get; set; }
        }

        [DataContract]
        private sealed class V2ItemAssignment
        {
            [DataMember] public List<V2ItemEntry> entries { get; set; }
        }

        [DataContract]
        private sealed class V2ItemEntry
        {
            [DataMember] public string value { get; set; }
        }

        [DataContract]
        private sealed class V2ObjectAssignment
        {
            [DataMember] public string id { get; set; }
        }

        [DataContract]
        private sealed class V2CellCustomProperties
        {
            [DataMember] public Dictionary<string, string> item { get; set; }
            /// <summary>
            /// The verbatim identifier makes the JSON member name "object".
            /// </summary>
            [DataMember] public Dictionary<string, string> @object { get; set; }
        }

        [DataContract]
        private sealed class V2PrecisePlacement
        {
            [DataMember] public int gridX { get; set; }
            [DataMember] public int gridY { get; set; }
            [DataMember] public float offsetX { get; set; }
            [DataMember] public float offsetY { get; set; }
            [DataMember] public float rotation { get; set; }
            /// <summary>
            /// A scale missing from the JSON reads as 0, which the overlay code treats as 1.
            /// </summary>
            [DataMember] public float scale { get; set; }
            [DataMember] public bool flipX { get; set; }
            [DataMember] public bool flipY { get; set; }
        }

        private sealed class LegacyPrecisePlacement
        {
            /// <summary>
            /// -1 marks a grid coordinate that never appeared in the entry.
            /// </summary>
            public int GridX = -1;
            public int GridY = -1;
            public float OffsetX;
            public float OffsetY;
            public float Rotation;
            public float Scale = 1f;
            public bool FlipX;
            public bool FlipY;
        }

        /// <summary>
        /// Cells holds block ids with -1 for none and Chars the marker chars with '.' for none,
        /// both width * height in top-down row-major order.
        /// </summary>
        private sealed class V2LayerSnapshot
        {
            public string Id;
            public string Kind;
            public int[] Cells;
            public char[] Chars;
        }

        /// <summary>
        /// Out-of-range entries are dropped, later duplicates for a cell win, and null is returned
        /// when nothing remains.
        /// </summary>
        private static Dictionary<int, V2PrecisePlacement> BuildPreciseMap(List<V2PrecisePlacement> placements, int width, int height)
        {
            if (placements == null || placements.Count == 0) return null;

            var map = new Dictionary<int, V2PrecisePlacement>();
            for (int i = 0; i < placements.Count; i++)
            {
                var p = placements[i];
                if (p == null) continue;
                if (p.gridX < 0 || p.gridX >= width || p.gridY < 0 || p.gridY >= height) continue;
                int idx = p.gridY * width + p.gridX;
                map[idx] = p;
            }

            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// Looks up "layerId:index" for the cell's top layer first; if any layer has a scoped key
        /// for this index the plain key is ignored; otherwise the plain index key is used. With
        /// keys "walls:5" and "7", cell 5 under top layer "floor" yields null and cell 7 yields the
        /// "7" entry.
        /// </summary>
        private static T ResolveLayerAware<T>(Dictionary<string, T> assignments, HashSet<int> scopedIndices, string activeLayerId, int index) where T : class
        {
            if (assignments == null || assignments.Count == 0) return null;

            string scopedKey = string.IsNullOrWhiteSpace(activeLayerId)
                ? null
                : string.Format("{0}:{1}", activeLayerId, index);

            T value;
            if (!string.IsNullOrWhiteSpace(scopedKey) && assignments.TryGetValue(scopedKey, out value))
                return value;

            if (scopedIndices != null && scopedIndices.Contains(index)) return null;
            if (assignments.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out value)) return value;

            return null;
        }

        /// <summary>
        /// Parses the number after the last colon, so "a:b:12" gives 12 and layer ids may contain
        /// colons; keys without a colon or with nothing after it are skipped, and null means no
        /// scoped keys.
        /// </summary>
        private static HashSet<int> BuildScopedIndexSet<T>(Dictionary<string, T> assignments) where T : class
        {
            if (assignments == null || assignments.Count == 0) return null;

            HashSet<int> scoped = null;
            foreach (var key in assignments.Keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                int colon = key.LastIndexOf(':');
                if (colon < 0 || colon >= key.Length - 1) continue;
                if (!int.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedIndex)) continue;
                if (scoped == null) scoped = new HashSet<int>();
                scoped.Add(parsedIndex);
            }

            return scoped;
        }

        /// <summary>
        /// Every quoted string in the matched body becomes one row, in order; no match gives an
        /// empty array.
        /// </summary>
        private static string[] ParseRows(Regex regex, string text)
        {
            var match = regex.Match(text ?? string.Empty);
            if (!match.Success || match.Groups["body"] == null) return Array.Empty<string>();

            var rows = new List<string>();
            var quotes = QuotedStringRegex.Matches(match.Groups["body"].Value);
            for (int i = 0; i < quotes.Count; i++)
            {
                if (quotes[i].Groups.Count <= 1) continue;
                rows.Add(quotes[i].Groups[1].Value ?? string.Empty);
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Copies the global map so code overrides never alter it; an override to 0 or a negative
        /// id removes that char's block, because only ids above 0 are written to the grid.
        /// </summary>
        private static Dictionary<char, int> BuildLegacyBlockMap(string code)
        {
            var map = new Dictionary<char, int>(WorldGenerationPatcher.GlobalBlockMap);
            var match = BlockMapOverrideRegex.Match(code ?? string.Empty);
            if (!match.Success || match.Groups["body"] == null) return map;

            var entries = BlockMapEntryRegex.Matches(match.Groups["body"].Value);
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry.Groups.Count <= 2) continue;
                string key = entry.Groups[1].Value;
                string rawValue = entry.Groups[2].Value;
                if (string.IsNullOrEmpty(key)) continue;
                if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) continue;
                map[key[0]] = parsed;
            }

            return map;
        }

        private static int[,] CreateEmptyGrid(int width, int height)
        {
            // -1 marks an empty cell in every block grid.
            var grid = new int[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    grid[x, y] = -1;
            return grid;
        }

        /// <summary>
        /// Rows beyond height and chars beyond width are ignored; with height 3, source row 0 lands
        /// at y = 2.
        /// </summary>
        private static void FillGridFromRows(string[] rows, int width, int height, Dictionary<char, int> blockMap, int[,] target)
        {
            if (rows == null || target == null || blockMap == null) return;

            int rowCount = Math.Min(height, rows.Length);
            for (int row = 0; row < rowCount; row++)
            {
                string line = rows[row] ?? string.Empty;
                int cols = Math.Min(width, line.Length);
                int flippedRow = height - row - 1;
                for (int col = 0; col < cols; col++)
                {
                    int id = ResolveLegacyChar(line[col], blockMap);
                    if (id > 0) target[col, flippedRow] = id;
                }
            }
        }

        private static int ResolveLegacyChar(char marker, Dictionary<char, int> blockMap)
        {
            // '.', space and NUL are empty cells.
            if (marker == '.' || marker == ' ' || marker == '\0') return -1;
            // '*' and '0' are reserved for items and objects and never become blocks, even if the
            // block map lists them.
            if (marker == '*' || marker == '0') return -1;
            return blockMap.TryGetValue(marker, out int id) ? id : -1;
        }

        /// <summary>
        /// Grows width and height from the longest rows and row count, keeping any positive given
        /// value as a lower bound. Data-only layers fill in height only when width is known: width
        /// 4 with 10 data values gives height 10 / 4 = 2. Both results are clamped to at least 1.
        /// </summary>
        private static void InferDimensionsIfMissing(V2Layer[] layers, ref int width, ref int height)
        {
            if (layers == null || layers.Length == 0) return;
            if (width > 0 && height > 0) return;

            int maxWidth = width;
            int maxHeight = height;

            for (int i = 0; i < layers.Length; i++)
            {
                var layer = layers[i];
                if (layer == null) continue;

                if (layer.rows != null && layer.rows.Length > 0)
                {
                    maxHeight = Math.Max(maxHeight, layer.rows.Length);
                    for (int rr = 0; rr < layer.rows.Length; rr++)
                        maxWidth = Math.Max(maxWidth, layer.rows[rr]?.Length ?? 0);
                }

                if (layer.data != null && layer.data.Length > 0 && maxWidth > 0 && maxHeight <= 0)
                {
                    maxHeight = Math.Max(1, layer.data.Length / Math.Max(1, maxWidth));
                }
            }

            width = Math.Max(1, maxWidth);
            height = Math.Max(1, maxHeight);
        }

        private static V2LayerSnapshot BuildLayerSnapshot(V2Layer layer, int width, int height, int index)
        {
            // Only an explicit visible = false hides a layer.
            if (layer == null || layer.visible == false) return null;

            var cells = new int[width * height];
            var chars = new char[width * height];
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = -1;
                chars[i] = '.';
            }

            // Data values of 0 or below become empty cells; chars come from the reverse block map,
            // so a data layer shows a marker only for ids that map back to one, and values beyond
            // width * height are ignored.
            if (layer.data != null && layer.data.Length > 0)
            {
                int count = Math.Min(cells.Length, layer.data.Length);
                for (int i = 0; i < count; i++)
                {
                    int id = layer.data[i];
                    cells[i] = id > 0 ? id : -1;
                    chars[i] = GlobalBlockReverseMap.TryGetValue(id, out char marker) ? marker : '.';
                }
            }
            else if (layer.rows != null && layer.rows.Length > 0)
            {
                int rowCount = Math.Min(height, layer.rows.Length);
                for (int row = 0; row < rowCount; row++)
                {
                    string line = layer.rows[row] ?? string.Empty;
                    int cols = Math.Min(width, line.Length);
                    for (int col = 0; col < cols; col++)
                    {
                        int idx = row * width + col;
                        char marker = line[col];
                        chars[idx] = marker;

                        // The char is kept even for non-block markers so '*', '0' and custom
                        // markers survive composition; blocks come from the global map alone,
                        // without code overrides.
                        if (marker == '.' || marker == ' ' || marker == '\0' || marker == '*' || marker == '0')
                            continue;
                        if (!WorldGenerationPatcher.GlobalBlockMap.TryGetValue(marker, out int id)) continue;
                        cells[idx] = id > 0 ? id : -1;
                    }
                }
            }

            // Default names use the index in the full layer array, hidden layers included, so
            // scoped keys such as "layer_2:14" stay stable when other layers are hidden.
            string layerId = string.IsNullOrWhiteSpace(layer.id) ? string.Format("layer_{0}", index) : layer.id.Trim();
            return new V2LayerSnapshot
            {
                Id = layerId,
                Kind = NormalizeLayerKind(layer.kind),
                Cells = cells,
                Chars = chars
            };
        }

        /// <summary>
        /// Anything other than bg or fg, including null, becomes "layer", which composition treats
        /// as foreground.
        /// </summary>
        private static string NormalizeLayerKind(string kind)
        {
            if (string.Equals(kind, "bg", StringComparison.OrdinalIgnoreCase)) return "bg";
            if (string.Equals(kind, "fg", StringComparison.OrdinalIgnoreCase)) return "fg";
            return string.Equals(kind, "layer", StringComparison.OrdinalIgnoreCase) ? "layer" : "layer";
        }

        private static void ComposeVisibleLayers(
            List<V2LayerSnapshot> layers,
            int width,
            int height,
            int[,] fg,
            int[,] bg,
            out char[] composedFg,
            out string[] topFgLayerIDs)
        {
            int total = width * height;
            composedFg = new char[total];
            topFgLayerIDs = new string[total];
            for (int i = 0; i < total; i++)
                composedFg[i] = '.';

            // File order is kept, so later layers sit above earlier ones.
            var fgLayers = layers.Where(layer => layer.Kind == "fg" || layer.Kind == "layer").ToList();
            var bgLayers = layers.Where(layer => layer.Kind == "bg").ToList();

            for (int linear = 0; linear < total; linear++)
            {
                int topFg = ResolveTopLayer(linear, fgLayers, out char fgChar, out string fgId);
                // Background markers are discarded; only background blocks reach the output.
                int topBg = ResolveTopLayer(linear, bgLayers, out _, out _);

                composedFg[linear] = fgChar;
                topFgLayerIDs[linear] = fgId;

                int x = linear % width;
                int y = linear / width;
                int flippedRow = height - y - 1;
                if (topFg > 0) fg[x, flippedRow] = topFg;
                if (topBg > 0) bg[x, flippedRow] = topBg;
            }
        }

        /// <summary>
        /// Scans from the topmost layer down and returns the first positive block id. A layer whose
        /// cell has a non-'.' marker but no block, such as '*' above a wall, stops the scan with -1
        /// and hides the blocks below; a '.' cell is transparent. A data cell with an unmapped id
        /// returns its block while leaving topChar as '.'.
        /// </summary>
        private static int ResolveTopLayer(int index, List<V2LayerSnapshot> layers, out char topChar, out string topId)
        {
            topChar = '.';
            topId = null;
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                var layer = layers[i];
                if (layer == null || layer.Cells == null || index < 0 || index >= layer.Cells.Length) continue;

                char marker = layer.Chars != null && index < layer.Chars.Length ? layer.Chars[index] : '.';
                if (marker != '.') { topChar = marker; topId = layer.Id; }

                if (layer.Cells[index] > 0) return layer.Cells[index];
                if (marker != '.') return -1;
            }

            return -1;
        }

        /// <summary>
        /// Enumeration order decides which char is kept when several chars share one block id.
        /// </summary>
        private static Dictionary<int, char> BuildGlobalBlockReverseMap()
        {
            var reverse = new Dictionary<int, char>();
            foreach (var kv in WorldGenerationPatcher.GlobalBlockMap)
                if (!reverse.ContainsKey(kv.Value)) reverse[kv.Value] = kv.Key;
            return reverse;
        }

        private static T DeserializeJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // The simple dictionary format reads JSON objects as plain key-value maps into the
            // Dictionary<string, T> members.
            var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            var serializer = new DataContractJsonSerializer(typeof(T), settings);
            // Text that is not valid JSON for T reads as null, so the caller falls back instead of
            // throwing out of TryParse.
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return serializer.ReadObject(stream) as T;
            }
            catch (SerializationException)
            {
                return null;
            }
        }
    }
}
