/*
 * Turns a community structure entry into summary metadata without building the structure: name,
 * author, size, spawn counts, object and item counts, a text preview and a content hash. Parse
 * fills defaults from the entry, then takes a JSON path when the code begins with '{' and a regex
 * path otherwise. The JSON path falls back to the regex path when deserialization or layer merging
 * throws. Both paths write into the same metadata object, after which Parse derives any missing
 * width or height from the preview rows and normalizes spawn counts. The reverse block map is
 * built once from WorldGenerationPatcher.GlobalBlockMap and turns numeric layer data into preview
 * characters.
 */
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
    internal static class CommunityStructureMetadataParser
    {
        /// <summary>
        /// Captures the text between StructureDefinitions[" and the next "]; only the first match
        /// in the code is used.
        /// </summary>
        private static readonly Regex LegacyNameRegex = new Regex("StructureDefinitions\\[\"(.*?)\"\\]", RegexOptions.Compiled);
        /// <summary>
        /// Captures the comma list inside a SpawnCounts = new int[] { ... } initializer; the list
        /// must be non-empty and cannot contain '}'.
        /// </summary>
        private static readonly Regex SpawnCountRegex = new Regex("SpawnCounts\\s*=\\s*new\\s*int\\[\\]\\s*\\{([^}]+)\\}", RegexOptions.Compiled);
        /// <summary>
        /// Singleline lets the shape body span lines, and the lazy body stops at the first '}', so
        /// a '}' inside a row string ends the shape early.
        /// </summary>
        private static readonly Regex ShapeRegex = new Regex("Shape\\s*=\\s*new\\s*string\\[\\]\\s*\\{(?<body>.*?)\\}", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Each quoted span in the shape body becomes one row, matched lazily up to the next double
        /// quote.
        /// </summary>
        private static readonly Regex QuotedStringRegex = new Regex("\"(.*?)\"", RegexOptions.Compiled);
        /// <summary>
        /// Built once at type initialization; maps a numeric block id back to the first character
        /// found for it in the global block map.
        /// </summary>
        private static readonly Dictionary<int, char> GlobalBlockReverseMap = BuildGlobalBlockReverseMap();

        /// <summary>
        /// Never returns null: a null entry yields Untitled, Anonymous, an empty id and a hash of
        /// the empty string. DefinitionName starts as the display name and is replaced only when
        /// the code supplies a name.
        /// </summary>
        public static CommunityStructureMetadata Parse(CommunityStructureEntry entry)
        {
            CommunityStructureMetadata metadata = new CommunityStructureMetadata
            {
                RemoteId = entry?.Id ?? string.Empty,
                DisplayName = string.IsNullOrWhiteSpace(entry?.Name) ? "Untitled" : entry.Name.Trim(),
                DefinitionName = string.IsNullOrWhiteSpace(entry?.Name) ? "Untitled" : entry.Name.Trim(),
                Author = string.IsNullOrWhiteSpace(entry?.Author) ? "Anonymous" : entry.Author.Trim(),
                CreatedAtUtc = entry?.CreatedAtUtc,
                ContentHash = ComputeHash(entry?.Code ?? string.Empty)
            };

            string code = entry?.Code ?? string.Empty;
            // Leading whitespace is ignored when detecting JSON; anything not starting with '{',
            // including empty code, goes to the regex parser.
            if (code.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                ParseV2(code, metadata);
            }
            else
            {
                ParseLegacy(code, metadata);
            }

            // From here dimensions are backfilled: preview rows supply width (longest row) and
            // height (row count), and anything still zero or negative becomes 1. For example, rows
            // "ab" and "abcd" with no declared size give Width 4 and Height 2; no rows give 1 by
            // 1.
            if (metadata.PreviewRows == null)
            {
                metadata.PreviewRows = Array.Empty<string>();
            }

            if (metadata.Width <= 0 && metadata.PreviewRows.Length > 0)
            {
                metadata.Width = metadata.PreviewRows.Max(row => row?.Length ?? 0);
            }

            if (metadata.Height <= 0)
            {
                metadata.Height = metadata.PreviewRows.Length;
            }

            if (metadata.Width <= 0)
            {
                metadata.Width = 1;
            }

            if (metadata.Height <= 0)
            {
                metadata.Height = 1;
            }

            // Run again because the JSON path without a metadata block and the legacy path on
            // blank code never assign SpawnCounts; a null there becomes five 4s.
            metadata.SpawnCounts = NormalizeSpawnCounts(metadata.SpawnCounts);
            // Only reachable when the legacy name capture was blank, e.g. StructureDefinitions["
            // "], which trims to empty.
            if (string.IsNullOrWhiteSpace(metadata.DefinitionName))
            {
                metadata.DefinitionName = metadata.DisplayName;
            }

            return metadata;
        }

        private static void ParseLegacy(string code, CommunityStructureMetadata metadata)
        {
            // Blank code returns before touching any field, so Parse's defaults and backfills
            // decide the result.
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            Match nameMatch = LegacyNameRegex.Match(code);
            if (nameMatch.Success && nameMatch.Groups.Count > 1)
            {
                metadata.DefinitionName = nameMatch.Groups[1].Value.Trim();
            }

            metadata.SpawnCounts = ParseLegacySpawnCounts(code);
            metadata.PreviewRows = ParseLegacyShapeRows(code);
            metadata.Height = metadata.PreviewRows.Length;
            // Rows come from regex captures and are never null, so row.Length needs no guard here.
            metadata.Width = metadata.PreviewRows.Length > 0 ? metadata.PreviewRows.Max(row => row.Length) : 0;
            // Legacy code carries no explicit counts, so they come from the preview: '0' counts as
            // an object and '*' as an item.
            CountMarkers(metadata.PreviewRows, out int objectCount, out int itemCount);
            metadata.ObjectCount = objectCount;
            metadata.ItemCount = itemCount;
        }

        /// <summary>
        /// Any exception, from malformed JSON or from layer merging, reruns the same text through
        /// ParseLegacy, which overwrites size, preview, counts and spawn counts but keeps a
        /// DefinitionName already taken from JSON unless its own name regex matches.
        /// </summary>
        private static void ParseV2(string code, CommunityStructureMetadata metadata)
        {
            try
            {
                V2StructureFile file = DeserializeJson<V2StructureFile>(code);
                if (file == null)
                {
                    ParseLegacy(code, metadata);
                    return;
                }

                if (file.metadata != null)
                {
                    if (!string.IsNullOrWhiteSpace(file.metadata.name))
                    {
                        metadata.DefinitionName = file.metadata.name.Trim();
                    }

                    // Spawn counts are read only when the metadata block exists; otherwise they
                    // stay unset until Parse normalizes them.
                    metadata.SpawnCounts = NormalizeSpawnCounts(file.metadata.spawnCounts);
                }

                // Width and height are taken as declared, 0 when absent; Parse backfills them
                // later if not positive.
                metadata.Width = file.width;
                metadata.Height = file.height;
                // Counts are the number of keys in each map; the assignment types have no members,
                // so entry contents are ignored.
                metadata.ObjectCount = file.objectsByCell != null ? file.objectsByCell.Count : 0;
                metadata.ItemCount = file.itemsByCell != null ? file.itemsByCell.Count : 0;

                metadata.PreviewRows = ResolvePreviewRowsFromLayers(file.layers, file.width, file.height) ?? Array.Empty<string>();
                // Only a count still at zero is filled from preview markers. For instance, three
                // objectsByCell keys and no itemsByCell keep ObjectCount 3 and set ItemCount to
                // the number of '*' characters in the preview.
                if (metadata.ObjectCount <= 0 || metadata.ItemCount <= 0)
                {
                    if (metadata.PreviewRows.Length > 0)
                    {
                        CountMarkers(metadata.PreviewRows, out int objectCount, out int itemCount);
                        if (metadata.ObjectCount <= 0)
                        {
                            metadata.ObjectCount = objectCount;
                        }

                        if (metadata.ItemCount <= 0)
                        {
                            metadata.ItemCount = itemCount;
                        }
                    }
                }
            }
            catch
            {
                ParseLegacy(code, metadata);
            }
        }

        /// <summary>
        /// Selects visible layers (a missing visible flag counts as visible), preferring fg-like
        /// kinds and falling back to every visible layer, then overlays them in file order into one
        /// width-by-height character grid.
        /// </summary>
        private static string[] ResolvePreviewRowsFromLayers(V2Layer[] layers, int width, int height)
        {
            if (layers == null || layers.Length == 0)
            {
                return Array.Empty<string>();
            }

            List<V2Layer> fgLayers = layers.Where(layer => layer != null && layer.visible != false && IsFgLikeLayer(layer.kind)).ToList();
            if (fgLayers.Count == 0)
            {
                fgLayers = layers.Where(layer => layer != null && layer.visible != false).ToList();
            }

            if (fgLayers.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Missing dimensions are inferred from the first selected layer that has rows: its row
            // count and its longest row.
            if (width <= 0 || height <= 0)
            {
                V2Layer template = fgLayers.FirstOrDefault(layer => layer.rows != null && layer.rows.Length > 0);
                if (template != null)
                {
                    height = Math.Max(height, template.rows.Length);
                    width = Math.Max(width, template.rows.Max(row => row?.Length ?? 0));
                }
            }

            width = Math.Max(1, width);
            height = Math.Max(1, height);
            long cellCount = (long)width * height;
            // A grid larger than int allows, or with more cells than the selected layers supply in
            // total, yields no preview. For example, a declared 100 by 100 grid with one layer of
            // two 100-character rows has 10000 cells against 200 and is rejected.
            if (cellCount > int.MaxValue || cellCount > CountLayerCells(fgLayers))
            {
                return Array.Empty<string>();
            }

            // '.' marks an empty cell throughout the merge.
            char[] merged = Enumerable.Repeat('.', width * height).ToArray();

            foreach (V2Layer layer in fgLayers)
            {
                char[] chars = LayerToChars(layer, width, height);
                if (chars == null)
                {
                    continue;
                }

                // Later layers overwrite earlier ones only where they hold a non-'.' character, so
                // their empty cells let earlier layers show through.
                for (int i = 0; i < merged.Length && i < chars.Length; i++)
                {
                    if (chars[i] != '.')
                    {
                        merged[i] = chars[i];
                    }
                }
            }

            return ToRows(merged, width, height);
        }

        /// <summary>
        /// Counts characters in rows when a layer has any, else the length of its data array,
        /// matching the precedence LayerToChars uses.
        /// </summary>
        private static long CountLayerCells(IEnumerable<V2Layer> layers)
        {
            long total = 0;
            foreach (V2Layer layer in layers)
            {
                if (layer?.rows != null && layer.rows.Length > 0)
                {
                    total += layer.rows.Sum(row => (long)(row?.Length ?? 0));
                }
                else if (layer?.data != null)
                {
                    total += layer.data.Length;
                }
            }

            return total;
        }

        /// <summary>
        /// Returns a row-major width*height buffer. Rows take precedence and are clipped to the
        /// grid; otherwise data is copied flat and each id maps through the reverse block map, with
        /// unknown ids as '.'. A layer with neither stays all '.'.
        /// </summary>
        private static char[] LayerToChars(V2Layer layer, int width, int height)
        {
            if (layer == null)
            {
                return null;
            }

            char[] chars = Enumerable.Repeat('.', width * height).ToArray();
            if (layer.rows != null && layer.rows.Length > 0)
            {
                int copyRows = Math.Min(height, layer.rows.Length);
                for (int row = 0; row < copyRows; row++)
                {
                    // A null row is treated as empty and leaves its grid row blank.
                    string sourceRow = layer.rows[row] ?? string.Empty;
                    int copyCols = Math.Min(width, sourceRow.Length);
                    for (int col = 0; col < copyCols; col++)
                    {
                        chars[(row * width) + col] = sourceRow[col];
                    }
                }

                return chars;
            }

            if (layer.data != null && layer.data.Length > 0)
            {
                int total = Math.Min(chars.Length, layer.data.Length);
                for (int i = 0; i < total; i++)
                {
                    chars[i] = GlobalBlockReverseMap.TryGetValue(layer.data[i], out char c) ? c : '.';
                }

                return chars;
            }

            return chars;
        }

        /// <summary>
        /// A missing or blank kind counts as foreground, as do fg and layer in any letter case.
        /// </summary>
        private static bool IsFgLikeLayer(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind))
            {
                return true;
            }

            return string.Equals(kind, "fg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(kind, "layer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the first Shape initializer is read; when none is found there are no rows.
        /// </summary>
        private static string[] ParseLegacyShapeRows(string code)
        {
            Match geometryMatch = ShapeRegex.Match(code ?? string.Empty);
            if (!geometryMatch.Success)
            {
                return Array.Empty<string>();
            }

            var shapeBodyGroup = geometryMatch.Groups["body"];
            if (shapeBodyGroup == null)
            {
                return Array.Empty<string>();
            }

            List<string> rows = new List<string>();
            foreach (Match stringMatch in QuotedStringRegex.Matches(shapeBodyGroup.Value))
            {
                if (stringMatch.Groups.Count > 1)
                {
                    rows.Add(stringMatch.Groups[1].Value ?? string.Empty);
                }
            }

            return rows.ToArray();
        }

        /// <summary>
        /// No SpawnCounts initializer gives five 4s. Tokens that are not integers are dropped
        /// before normalizing, so { 1, x, 3 } becomes [1, 3] and then [1, 3, 4, 4, 4].
        /// </summary>
        private static int[] ParseLegacySpawnCounts(string code)
        {
            Match spawnCountsMatch = SpawnCountRegex.Match(code ?? string.Empty);
            if (!spawnCountsMatch.Success || spawnCountsMatch.Groups.Count <= 1)
            {
                return new[] { 4, 4, 4, 4, 4 };
            }

            string[] tokens = spawnCountsMatch.Groups[1].Value.Split(',');
            List<int> parsed = new List<int>();
            foreach (string token in tokens)
            {
                if (int.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    parsed.Add(value);
                }
            }

            return NormalizeSpawnCounts(parsed.ToArray());
        }

        /// <summary>
        /// Every other character, including '.', is ignored; null rows or an empty array give zero
        /// for both counts.
        /// </summary>
        private static void CountMarkers(string[] rows, out int objectCount, out int itemCount)
        {
            objectCount = 0;
            itemCount = 0;
            if (rows == null)
            {
                return;
            }

            foreach (string row in rows)
            {
                if (string.IsNullOrEmpty(row))
                {
                    continue;
                }

                for (int i = 0; i < row.Length; i++)
                {
                    if (row[i] == '0')
                    {
                        objectCount++;
                    }
                    else if (row[i] == '*')
                    {
                        itemCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps length between 5 and 12: longer arrays are cut to their first 12, shorter ones
        /// padded with 4, and null becomes five 4s. Values themselves are not checked, and an array
        /// already within range is returned as the same instance.
        /// </summary>
        private static int[] NormalizeSpawnCounts(int[] counts)
        {
            int[] normalized = counts ?? new[] { 4, 4, 4, 4, 4 };
            if (normalized.Length > 12)
            {
                normalized = normalized.Take(12).ToArray();
            }

            if (normalized.Length < 5)
            {
                List<int> buffer = new List<int>(normalized);
                while (buffer.Count < 5)
                {
                    buffer.Add(4);
                }

                normalized = buffer.ToArray();
            }

            return normalized;
        }

        /// <summary>
        /// Slices the row-major buffer into height strings of width characters each; chars must
        /// hold at least width*height entries.
        /// </summary>
        private static string[] ToRows(char[] chars, int width, int height)
        {
            string[] rows = new string[height];
            for (int row = 0; row < height; row++)
            {
                char[] rowChars = new char[width];
                Array.Copy(chars, row * width, rowChars, 0, width);
                rows[row] = new string(rowChars);
            }

            return rows;
        }

        /// <summary>
        /// UseSimpleDictionaryFormat reads the cell maps as plain JSON objects keyed by cell
        /// string. Malformed JSON throws, which ParseV2 catches; a result that is not a T comes
        /// back null.
        /// </summary>
        private static T DeserializeJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T), settings);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// Seeded with 17 and multiplied by 31 per UTF-16 char, wrapping on overflow, then written
        /// as eight uppercase hex digits. For "A": 17*31+65 = 592 = 0x250, giving 00000250.
        /// </summary>
        private static string ComputeHash(string text)
        {
            unchecked
            {
                int hash = 17;
                string value = text ?? string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    hash = (hash * 31) + value[i];
                }

                return hash.ToString("X8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// When several characters share an id, the first one enumerated keeps it.
        /// </summary>
        private static Dictionary<int, char> BuildGlobalBlockReverseMap()
        {
            Dictionary<int, char> reverse = new Dictionary<int, char>();
            foreach (KeyValuePair<char, int> entry in WorldGenerationPatcher.GlobalBlockMap)
            {
                if (!reverse.ContainsKey(entry.Value))
                {
                    reverse[entry.Value] = entry.Key;
                }
            }

            return reverse;
        }

        /// <summary>
        /// Property names are lowercase to match the JSON keys; absent width or height deserialize
        /// to 0 and absent arrays or objects to null.
        /// </summary>
        [DataContract]
        private class V2StructureFile
        {
            [DataMember]
            public int width { get; set; }

            [DataMember]
            public int height { get; set; }

            [DataMember]
            public V2Layer[] layers { get; set; }

            [DataMember]
            public V2Metadata metadata { get; set; }

            [DataMember]
            public Dictionary<string, V2ItemAssignment> itemsByCell { get; set; }

            [DataMember]
            public Dictionary<string, V2ObjectAssignment> objectsByCell { get; set; }
        }

        [DataContract]
        private class V2Metadata
        {
            [DataMember]
            public string name { get; set; }

            [DataMember]
            public int[] spawnCounts { get; set; }
        }

        [DataContract]
        private class V2Layer
        {
            [DataMember]
            public string kind { get; set; }

            /// <summary>
            /// Nullable so an omitted flag stays null rather than false; only an explicit false
            /// hides a layer.
            /// </summary>
            [DataMember]
            public bool? visible { get; set; }

            [DataMember]
            public string[] rows { get; set; }

            [DataMember]
            public int[] data { get; set; }
        }

        /// <summary>
        /// Empty contract: only the number of map entries is used, not their contents.
        /// </summary>
        [DataContract]
        private class V2ItemAssignment
        {
        }

        [DataContract]
        private class V2ObjectAssignment
        {
        }
    }
}
