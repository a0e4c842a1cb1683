/*
 * Finds structure files in a plugin folder, parses each one into a structure definition or a world
 * layer definition, and registers the result in the dictionaries held by WorldGenerationPatcher.
 * LoadCustomStructures picks the folder, lists the files in a fixed order and sends each file to
 * one of two parsers: ParseAndRegister pulls fields out of legacy .txt text with regexes and brace
 * matching, and ParseAndRegisterV2 reads .ms2.json through DataContractJsonSerializer. The JSON
 * path normalizes each layer into a flat char grid, merges the visible layers into foreground and
 * background grids, and then resolves per-cell item, object, property, note and loot data against
 * those merged grids. World and migrated-layer documents skip the grid work and produce
 * WorldLayerDef entries keyed by depth. All parsing state is local to a call; the shared state is
 * StructurePath and the WorldGenerationPatcher collections, which ReloadStructures clears before
 * loading again.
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
using UnityEngine;
using BepInEx; // Required for the Paths class

namespace Custom_Structures
{

    /// <summary>
    /// Stateless apart from the mutable StructurePath and the registries it writes into, so load
    /// calls should not run at the same time.
    /// </summary>
    public static class StructureLoader
    {
        // Points to BepInEx/plugins
        // https://bepinex.github.io/bepinex_docs/v6.0.0-pre.1/articles/dev_guide/api/BepInEx.Paths.html
        private static readonly string DefaultStructurePath = System.IO.Path.Combine(Paths.PluginPath, "Structures");
        /// <summary>
        /// Second folder checked when neither the current path nor the default folder exists.
        /// </summary>
        private static readonly string LegacyStructurePath = System.IO.Path.Combine(Paths.PluginPath, "CustomStructures/Structures");
        /// <summary>
        /// Public and mutable; LoadCustomStructures resets it to the default or legacy folder only
        /// when the current value does not exist on disk.
        /// </summary>
        public static string StructurePath = DefaultStructurePath;

        // Regex to extract the ["Key"] block and the full Spawn Counts array in one go
        private static readonly Regex NameRegex = new Regex(@"StructureDefinitions\[""(.*?)""\]", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 captures everything between the braces of the first int array literal, which
        /// ParseLegacySpawnCounts then splits on commas.
        /// </summary>
        private static readonly Regex SpawnCountRegex = new Regex(@"SpawnCounts\s*=\s*new\s*int\[\]\s*\{([^}]+)\}", RegexOptions.Compiled);
        /// <summary>
        /// Only the first match in the text is used, so a second AvoidOverlap assignment further
        /// down a file is ignored.
        /// </summary>
        private static readonly Regex AvoidOverlapRegex = new Regex(@"AvoidOverlap\s*=\s*(true|false)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The word boundary keeps a longer identifier that merely ends in "Decay" from matching; a
        /// trailing f suffix is allowed but left outside the captured number.
        /// </summary>
        private static readonly Regex DecayRegex = new Regex(@"\bDecay\s*=\s*([0-9]*\.?[0-9]+)f?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the quoted value of the first SequentialItems assignment with a lazy match, so
        /// the value stops at the next double quote.
        /// </summary>
        private static readonly Regex SeqItemsRegex = new Regex(@"SequentialItems\s*=\s*""(.*?)""", RegexOptions.Compiled);
        /// <summary>
        /// Used on an already extracted block, so each double-quoted string inside it becomes one
        /// row in order of appearance.
        /// </summary>
        private static readonly Regex StringArrayRegex = new Regex(@"""(.*?)""", RegexOptions.Compiled);
        /// <summary>
        /// Matches one entry of the form { 'c', "value" }, capturing exactly one character for the
        /// key and the quoted text for the value.
        /// </summary>
        private static readonly Regex EntityMapRegex = new Regex(@"\{\s*'(.)'\s*,\s*""(.*?)""\s*\}", RegexOptions.Compiled);
        /// <summary>
        /// The value group accepts a signed decimal with an optional f suffix or a boolean literal;
        /// ExtractPrecisePlacements strips the suffix before parsing.
        /// </summary>
        private static readonly Regex PreciseFieldRegex = new Regex(@"(GridX|GridY|OffsetX|OffsetY|Rotation|Scale|FlipX|FlipY)\s*=\s*([-\d\.]+f?|true|false)", RegexOptions.Compiled);
        
        // Pre-build the reverse lookup map from WorldGenerationPatcher's GlobalBlockMap
        // GlobalBlockMap is char->int, we need int->char for serialization
        private static readonly Dictionary<int, char> GlobalBlockReverseMap = BuildGlobalBlockReverseMap();
        /// <summary>
        /// Number of world depths supported; spawn count arrays are cut to this length and world
        /// layer targets are checked against 1..MaxLayerCount.
        /// </summary>
        public const int MaxLayerCount = 12;

        /// <summary>
        /// Root shape of a .ms2.json document as read by DataContractJsonSerializer; property names
        /// match the JSON keys, and absent keys leave value types at their defaults and references
        /// null.
        /// </summary>
        [DataContract]
        private class V2StructureFile
        {
            /// <summary>
            /// Declared grid width; zero or negative makes ParseAndRegisterV2 infer it from the
            /// first layer that has rows.
            /// </summary>
            [DataMember] public int width { get; set; }
            [DataMember] public int height { get; set; }
            [DataMember] public V2Layer[] layers { get; set; }
            [DataMember] public V2Metadata metadata { get; set; }
            /// <summary>
            /// Keys are cell indices as strings, either a bare index ("12") or scoped to a layer
            /// ("layerId:12"); see ResolveLayerAwareAssignment.
            /// </summary>
            [DataMember] public Dictionary<string, V2ItemAssignment> itemsByCell { get; set; }
            [DataMember] public Dictionary<string, V2ObjectAssignment> objectsByCell { get; set; }
            [DataMember] public Dictionary<string, List<V2LootPoolEntry>> lootPools { get; set; }
            [DataMember] public List<V2LootRule> lootRules { get; set; }
            [DataMember] public List<V2WallNote> notes { get; set; }
            [DataMember] public List<V2PrecisePlacement> precisePlacements { get; set; }
            /// <summary>
            /// Keys are parsed by TryParseCellIndex, which keeps only the number after the last
            /// colon, so the layer scope in a key is dropped here.
            /// </summary>
            [DataMember] public Dictionary<string, V2CellCustomProperties> customPropertiesByCell { get; set; }
            [DataMember] public List<V2TerrainGenArea> terrainGenAreas { get; set; }
            [DataMember] public V2Worldgen worldgen { get; set; }
            [DataMember] public V2CustomWorldLayer customWorldLayer { get; set; }
            /// <summary>
            /// Presence of this object alone routes the document to ParseAndRegisterWorldLayer,
            /// whatever metadata.projectType says.
            /// </summary>
            [DataMember] public V2WorldProject world { get; set; }
        }

        /// <summary>
        /// Per-cell string properties, split by whether they apply to the item or the object in
        /// that cell.
        /// </summary>
        [DataContract]
        private class V2CellCustomProperties
        {
            [DataMember] public Dictionary<string, string> item { get; set; }
            /// <summary>
            /// The @ prefix lets the C# property be named object so it matches the JSON key.
            /// </summary>
            [DataMember] public Dictionary<string, string> @object { get; set; }
        }

        /// <summary>
        /// One editor layer, carrying its cells either as text rows (one char per cell) or as a
        /// flat array of tile ids.
        /// </summary>
        [DataContract]
        private class V2Layer
        {
            [DataMember] public string id { get; set; }
            [DataMember] public string kind { get; set; }
            /// <summary>
            /// Takes priority over data when both are present; rows shorter or fewer than the grid
            /// are padded with '.'.
            /// </summary>
            [DataMember] public string[] rows { get; set; }
            /// <summary>
            /// Row-major tile ids turned into chars through GlobalBlockReverseMap; ids with no
            /// entry become '.'.
            /// </summary>
            [DataMember] public int[] data { get; set; }
            /// <summary>
            /// Nullable so that an absent key counts as visible; only an explicit false hides the
            /// layer.
            /// </summary>
            [DataMember] public bool? visible { get; set; }
            [DataMember] public bool? locked { get; set; }
            /// <summary>
            /// When true on a non-bg layer, the layer is left out of the composed foreground and
            /// kept as a separate hidden foreground shape.
            /// </summary>
            [DataMember] public bool hiddenForeground { get; set; }
            [DataMember] public string runtimeTarget { get; set; }
            /// <summary>
            /// One of fill, replace or overlay after NormalizeOverrideMode; see ComposeLayerCell
            /// for how each combines with the layers beneath.
            /// </summary>
            [DataMember] public string overrideMode { get; set; }
        }

        /// <summary>
        /// Item rule for one '*' cell; mode is treated as "list" only on an exact case-insensitive
        /// match, anything else becomes "single".
        /// </summary>
        [DataContract]
        private class V2ItemAssignment
        {
            [DataMember] public string mode { get; set; }
            [DataMember] public List<V2ItemAssignmentEntry> entries { get; set; }
            /// <summary>
            /// Clamped to at least 1 by NormalizeItemAssignment, so 0 from a missing key means one
            /// drop.
            /// </summary>
            [DataMember] public int maxDrops { get; set; }
            [DataMember] public bool rollIndependent { get; set; }
        }

        [DataContract]
        private class V2ItemAssignmentEntry
        {
            [DataMember] public string value { get; set; }
            [DataMember] public float percent { get; set; }
            /// <summary>
            /// Clamped to 0..200 when normalized, a wider range than percent's 0..100.
            /// </summary>
            [DataMember] public float conditionPercent { get; set; }
        }

        [DataContract]
        private class V2ObjectAssignment
        {
            [DataMember] public string id { get; set; }
        }

        /// <summary>
        /// Structure-level settings; schemaVersion gates whether the file is accepted at all.
        /// </summary>
        [DataContract]
        private class V2Metadata
        {
            [DataMember] public string name { get; set; }
            [DataMember] public int[] spawnCounts { get; set; }
            [DataMember] public bool? avoidOverlap { get; set; }
            [DataMember] public float? decay { get; set; }
            /// <summary>
            /// Maps single-character keys to ids; the key "*" is special and becomes the sequential
            /// item list.
            /// </summary>
            [DataMember] public Dictionary<string, string> customIds { get; set; }
            [DataMember] public int schemaVersion { get; set; }
            /// <summary>
            /// A value of "layer" sends the document through the migration path even without a
            /// customWorldLayer block.
            /// </summary>
            [DataMember] public string layoutMode { get; set; }
            [DataMember] public string projectType { get; set; }
        }

        /// <summary>
        /// Settings for a full-depth world replacement; targetLayer is 1-based and is stored as
        /// TargetDepth = targetLayer - 1.
        /// </summary>
        [DataContract]
        private class V2WorldProject
        {
            [DataMember] public int targetLayer { get; set; }
            /// <summary>
            /// Clamped to 0..100 when registered; totals above 100 across one depth only trigger a
            /// warning here.
            /// </summary>
            [DataMember] public float overridePercent { get; set; }
            [DataMember] public int seedOffset { get; set; }
            [DataMember] public string title { get; set; }
            [DataMember] public string template { get; set; }
        }
        /// <summary>
        /// Older layer document format that ParseAndRegisterMigratedWorldLayer converts into a
        /// WorldLayerDef with a 100% override chance.
        /// </summary>
        [DataContract]
        private class V2CustomWorldLayer
        {
            [DataMember] public int targetLayer { get; set; }
            [DataMember] public int baseLayer { get; set; }
            [DataMember] public string title { get; set; }
            [DataMember] public string description { get; set; }
            /// <summary>
            /// Each rule is kept only if it has an id; unknown behaviors fall back to "inherit" and
            /// unknown placements to "ground".
            /// </summary>
            [DataMember] public List<V2CustomWorldLayerEntityRule> entityRules { get; set; }
        }

        /// <summary>
        /// Per-entity override for a migrated layer; the numeric fields are clamped non-negative,
        /// and maxPerChunk is raised to at least minPerChunk.
        /// </summary>
        [DataContract]
        private class V2CustomWorldLayerEntityRule
        {
            [DataMember] public string id { get; set; }
            [DataMember] public bool enabled { get; set; }
            [DataMember] public string behavior { get; set; }
            [DataMember] public string placement { get; set; }
            [DataMember] public float minPerChunk { get; set; }
            [DataMember] public float maxPerChunk { get; set; }
            [DataMember] public float spawnOffset { get; set; }
            [DataMember] public float offsetDeviation { get; set; }
            [DataMember] public float randomRotation { get; set; }
            [DataMember] public bool randomFlip { get; set; }
            [DataMember] public bool forceFlip { get; set; }
            [DataMember] public bool isTrap { get; set; }
        }

        /// <summary>
        /// Deserialized but not read by any method shown here.
        /// </summary>
        [DataContract]
        private class V2Worldgen
        {
            [DataMember] public bool enabled { get; set; }
        }

        /// <summary>
        /// Raw rectangle copied field by field into TerrainGenMaskBoundsDef without validation or
        /// reordering.
        /// </summary>
        [DataContract]
        private class V2TerrainGenBounds
        {
            [DataMember] public int minX { get; set; }
            [DataMember] public int minY { get; set; }
            [DataMember] public int maxX { get; set; }
            [DataMember] public int maxY { get; set; }
        }

        /// <summary>
        /// Shared noise fields inherited by tile, marker and structure rules; ApplyNoiseSettings
        /// replaces zero or missing values with defaults.
        /// </summary>
        [DataContract]
        private class V2TerrainGenNoiseSettings
        {
            [DataMember] public string noiseType { get; set; }
            [DataMember] public float frequency { get; set; }
            [DataMember] public int octaves { get; set; }
            [DataMember] public float lacunarity { get; set; }
            [DataMember] public float gain { get; set; }
            [DataMember] public float threshold { get; set; }
            [DataMember] public float bandWidth { get; set; }
            [DataMember] public bool invert { get; set; }
            [DataMember] public string stripeDirection { get; set; }
        }

        /// <summary>
        /// Rule that paints a tile character; only the first character of tileChar is kept, and an
        /// empty value becomes "#".
        /// </summary>
        [DataContract]
        private class V2TerrainGenTileRule : V2TerrainGenNoiseSettings
        {
            [DataMember] public string id { get; set; }
            [DataMember] public string name { get; set; }
            [DataMember] public bool enabled { get; set; }
            [DataMember] public string tileChar { get; set; }
        }

        /// <summary>
        /// Rule that scatters items or objects; the counts and distances are clamped so none goes
        /// below its minimum.
        /// </summary>
        [DataContract]
        private class V2TerrainGenMarkerRule : V2TerrainGenNoiseSettings
        {
            [DataMember] public string id { get; set; }
            [DataMember] public string name { get; set; }
            [DataMember] public bool enabled { get; set; }
            [DataMember] public string kind { get; set; }
            [DataMember] public string idList { get; set; }
            [DataMember] public string placementMode { get; set; }
            [DataMember] public string sideDirection { get; set; }
            [DataMember] public float density { get; set; }
            [DataMember] public int attemptCount { get; set; }
            [DataMember] public int minSpacing { get; set; }
            [DataMember] public int offset { get; set; }
            [DataMember] public int clearRadius { get; set; }
        }

        /// <summary>
        /// Rule that places other registered structures by name; density defaults to 0.005 when
        /// zero or negative.
        /// </summary>
        [DataContract]
        private class V2TerrainGenStructureRule : V2TerrainGenNoiseSettings
        {
            [DataMember] public string id { get; set; }
            [DataMember] public string name { get; set; }
            [DataMember] public bool enabled { get; set; }
            [DataMember] public string structureName { get; set; }
            [DataMember] public float density { get; set; }
            [DataMember] public int attemptCount { get; set; }
            [DataMember] public int minSpacing { get; set; }
        }

        /// <summary>
        /// One terrain generation region: scope "world" covers everything, any other value is
        /// treated as "mask" using maskIndices or bounds.
        /// </summary>
        [DataContract]
        private class V2TerrainGenArea
        {
            [DataMember] public string id { get; set; }
            [DataMember] public string name { get; set; }
            [DataMember] public bool enabled { get; set; }
            [DataMember] public string scope { get; set; }
            /// <summary>
            /// Flat cell indices into the width x height grid; out-of-range and repeated values are
            /// dropped and the rest sorted.
            /// </summary>
            [DataMember] public List<int> maskIndices { get; set; }
            [DataMember] public V2TerrainGenBounds bounds { get; set; }
            [DataMember] public List<V2TerrainGenTileRule> tileRules { get; set; }
            [DataMember] public List<V2TerrainGenMarkerRule> markerRules { get; set; }
            [DataMember] public List<V2TerrainGenStructureRule> structureRules { get; set; }
        }

        /// <summary>
        /// Weighted pool entry; weights below 1 are raised to 1.
        /// </summary>
        [DataContract]
        private class V2LootPoolEntry
        {
            [DataMember] public string itemId { get; set; }
            [DataMember] public int weight { get; set; }
        }

        /// <summary>
        /// Loot rule keyed by the first character of marker; a later rule for the same character
        /// replaces the earlier one.
        /// </summary>
        [DataContract]
        private class V2LootRule
        {
            [DataMember] public string marker { get; set; }
            [DataMember] public float chance { get; set; }
            [DataMember] public string poolId { get; set; }
            [DataMember] public int min { get; set; }
            [DataMember] public int max { get; set; }
        }

        /// <summary>
        /// Text note drawn on a wall; x and y use the compiled coordinate system where y counts up
        /// from the bottom row.
        /// </summary>
        [DataContract]
        private class V2WallNote
        {
            [DataMember] public int x { get; set; }
            [DataMember] public int y { get; set; }
            [DataMember] public float offsetX { get; set; }
            [DataMember] public float offsetY { get; set; }
            [DataMember] public string text { get; set; }
            [DataMember] public string font { get; set; }
            [DataMember] public int size { get; set; }
            [DataMember] public string color { get; set; }
            /// <summary>
            /// Copied into WallNoteDef.LayerID without being used by any method shown here.
            /// </summary>
            [DataMember] public string layerId { get; set; }
        }

        /// <summary>
        /// Sub-cell adjustment for the entity in one grid cell; a scale of 0 (including a missing
        /// key) is read as 1.
        /// </summary>
        [DataContract]
        private class V2PrecisePlacement
        {
            [DataMember] public int gridX { get; set; }
            [DataMember] public int gridY { get; set; }
            [DataMember] public float offsetX { get; set; }
            [DataMember] public float offsetY { get; set; }
            [DataMember] public float rotation { get; set; }
            [DataMember] public float scale { get; set; }
            [DataMember] public bool flipX { get; set; }
            [DataMember] public bool flipY { get; set; }
        }

        /// <summary>
        /// Intermediate layer form with every optional field resolved and Cells holding exactly
        /// width * height chars in row-major order, row 0 first.
        /// </summary>
        private class NormalizedLayer
        {
            public string ID;
            public string Kind;
            public string RuntimeTarget;
            public string OverrideMode;
            public bool Visible;
            public bool HiddenForeground;
            public char[] Cells;
        }

        /// <summary>
        /// Entry point for loading from disk; it never clears the structure or world layer
        /// registries itself, so repeated calls overwrite same-named entries and ReloadStructures
        /// does the clearing.
        /// </summary>
        public static void LoadCustomStructures()
        {
            // Runtime caches are cleared before any file is read, so they cannot keep entries for
            // structures that are about to be replaced.
            StructureHelper.ClearRuntimeCaches();
            // Falls back in order: the current StructurePath, then the default folder, then the
            // legacy folder, then creates the default folder.
            if (!Directory.Exists(StructurePath))
            {
                // Reached when a caller set StructurePath to a folder that no longer exists.
                if (Directory.Exists(DefaultStructurePath))
                {
                    StructurePath = DefaultStructurePath;
                }
                else if (Directory.Exists(LegacyStructurePath))
                {
                    StructurePath = LegacyStructurePath;
                }
                else
                {
                    // Create the default structures directory on first run so mods/users have a place to put .txt/.ms2.json
                    try
                    {
                        // On a fresh install this leaves an empty folder, so the load below finds
                        // no files and registers nothing.
                        Directory.CreateDirectory(DefaultStructurePath);
                        StructurePath = DefaultStructurePath;
                        Debug.Log($"[MoreStructures] Created structures folder at {StructurePath}");
                    }
                    catch (Exception ex)
                    {
                        // Without a folder there is nothing to read, so the whole load is
                        // abandoned, including the registry reload below.
                        Debug.LogError($"We couldn't create the structures folder at {DefaultStructurePath}: {ex.Message}");
                        return;
                    }
                }
            }
            // Runs against the resolved folder before the structure files are parsed.
            BackgroundObjectRegistry.Reload(StructurePath);

            // Lists the top folder only, not subfolders; the suffix checks are case-insensitive,
            // so "Castle.MS2.JSON" is accepted.
            string[] structureFiles = Directory.GetFiles(StructurePath, "*.*")
                .Where(file => file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Prefer v2 (.ms2.json) structures if both formats exist for the same base filename.
            string[] preferredFiles = structureFiles
                .Where(file => file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)
                .Concat(structureFiles
                    .Where(file => file.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                .ToArray();

            // Because every .txt file comes before every .ms2.json file, a JSON structure with the
            // same name registers second and wins in RegisterStructureDefinition, which is how the
            // v2 format takes precedence.
            foreach (string filepath in preferredFiles)
            {
                // Each file has its own try block, so a malformed file or a parse exception only
                // skips that file and the loop continues.
                try
                {
                    string text = File.ReadAllText(filepath);
                    string filename = Path.GetFileName(filepath);

                    // The extension check decides the parser; a .txt file is always read as legacy
                    // text, whatever its content.
                    if (filepath.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase))
                        ParseAndRegisterV2(text, filename);
                    else
                        ParseAndRegister(text, filename);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the stack trace.
                    Debug.LogError($"We failed to load structure from file {Path.GetFileName(filepath)}: {ex.Message}!");
                }
            }
        }

        /// <summary>
        /// Clears all registered structures and world layers, then re-reads structure files from disk.
        /// </summary>
        /// <returns>Count of loaded structures after reloading.</returns>
        public static int ReloadStructures()
        {
            // All three clears must run before loading, otherwise structures and layers from
            // deleted files would stay registered and cached layer selections could point at
            // definitions that no longer exist.
            WorldGenerationPatcher.StructureDefinitions.Clear();
            WorldGenerationPatcher.WorldLayers.Clear();
            WorldGenerationPatcher.ClearWorldLayerSelectionCache();

            LoadCustomStructures();

            // Return count of registered structures
            return WorldGenerationPatcher.StructureDefinitions.Count;
        }

        /// <summary>
        /// Central registration point for both formats; the last registration of a name wins, and
        /// PrepareStructureDefinition runs on every stored definition, including replacements.
        /// </summary>
        private static void RegisterStructureDefinition(string structName, StructureDef definition, string filename, bool isV2)
        {
            // Blank names and null definitions are dropped without a log entry.
            if (string.IsNullOrWhiteSpace(structName) || definition == null) return;

            // The warning is only informational; the new definition still replaces the old one
            // below.
            if (WorldGenerationPatcher.StructureDefinitions.ContainsKey(structName))
            {
                string conflictLoadType = isV2 ? "v2 (.ms2.json) overriding an existing definition" : "legacy overriding an existing definition";
                Debug.LogWarning($"[MoreStructures] Duplicate structure \"{structName}\" detected in {filename}; using {conflictLoadType}.");
            }

            WorldGenerationPatcher.StructureDefinitions[structName] = definition;
            WorldGenerationPatcher.PrepareStructureDefinition(structName, definition);
        }

        /// <summary>
        /// Parses a v2 JSON document and registers it as a world layer, a migrated world layer or a
        /// structure, in that order of checks.
        /// </summary>
        private static void ParseAndRegisterV2(string text, string filename)
        {
            // Null comes back for empty text; malformed JSON throws out of here and is logged by
            // LoadCustomStructures.
            V2StructureFile parsed = DeserializeV2Structure(text);
            if (parsed == null || parsed.metadata == null)
            {
                Debug.LogWarning($"Could not parse v2 structure file {filename}");
                return;
            }

            // Schema versions 2, 3 and 4 are all read the same way by this method.
            if (parsed.metadata.schemaVersion != 2 && parsed.metadata.schemaVersion != 3 && parsed.metadata.schemaVersion != 4)
            {
                Debug.LogWarning($"Skipping {filename}: unsupported schemaVersion {parsed.metadata.schemaVersion} (I'm too lazy to backfill, please do bug me)");
                return;
            }

            // World projects are checked before the migration path, so a file that has both a
            // world block and a customWorldLayer block becomes a World project.
            if (string.Equals(parsed.metadata.projectType, "world", StringComparison.OrdinalIgnoreCase) || parsed.world != null)
            {
                ParseAndRegisterWorldLayer(parsed, filename);
                return;
            }

            if (parsed.customWorldLayer != null || string.Equals(parsed.metadata.layoutMode, "layer", StringComparison.OrdinalIgnoreCase))
            {
                ParseAndRegisterMigratedWorldLayer(parsed, filename);
                return;
            }

            // From here on the document is treated as a structure, which needs at least one layer.
            if (parsed.layers == null || parsed.layers.Length == 0)
            {
                Debug.LogWarning($"Skipping {filename}: no layers[] found what.");
                return;
            }

            // Falls back to the file name with both extensions removed: "castle.ms2.json" becomes
            // "castle.ms2" and then "castle".
            string structName = !string.IsNullOrWhiteSpace(parsed.metadata.name) ? parsed.metadata.name.Trim() : Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(filename));
            int inferredWidth = parsed.width;
            int inferredHeight = parsed.height;
            // Inference only reads the first layer that has rows; a document that stores cells
            // only in data arrays cannot have its size inferred.
            if (inferredWidth <= 0 || inferredHeight <= 0)
            {
                V2Layer firstRowLayer = parsed.layers.FirstOrDefault(layer => layer?.rows != null && layer.rows.Length > 0);
                if (firstRowLayer != null)
                {
                    // With height 0 and first-layer rows ["##..", "#"], height becomes 2 and width
                    // becomes 4, the length of the longest row.
                    inferredHeight = Math.Max(1, inferredHeight > 0 ? inferredHeight : firstRowLayer.rows.Length);
                    inferredWidth = Math.Max(
                        1,
                        inferredWidth > 0
                            ? inferredWidth
                            : firstRowLayer.rows.Where(row => row != null).DefaultIfEmpty(string.Empty).Max(row => row.Length));
                }
            }

            // Still invalid here only when no layer had rows to infer from.
            if (inferredWidth <= 0 || inferredHeight <= 0)
            {
                Debug.LogWarning($"Skipping {filename}: invalid dimensions ({parsed.width}x{parsed.height}).");
                return;
            }

            var normalizedLayers = new List<NormalizedLayer>();
            for (int layerIndex = 0; layerIndex < parsed.layers.Length; layerIndex++)
            {
                // The layer index is passed so that unnamed layers get the stable id
                // "layer_<index>", which scoped assignment keys can refer to.
                NormalizedLayer normalized = NormalizeV2Layer(parsed.layers[layerIndex], inferredWidth, inferredHeight, filename, layerIndex);
                if (normalized != null)
                {
                    normalizedLayers.Add(normalized);
                }
            }

            if (normalizedLayers.Count == 0)
            {
                Debug.LogWarning($"Skipping {filename}: no valid layers after normalization.");
                return;
            }

            // topFgLayerIDs records which layer supplied each composed foreground cell, which the
            // assignment lookups below need to choose layer-scoped keys.
            ComposeVisibleLayers(normalizedLayers, inferredWidth, inferredHeight, out char[] composedFg, out char[] composedBg, out string[] topFgLayerIDs);

            // '.' is the empty cell everywhere in the composed grids.
            bool compositeHasFg = composedFg.Any(ch => ch != '.');
            bool compositeHasBg = composedBg.Any(ch => ch != '.');
            if (!compositeHasFg && !compositeHasBg)
            {
                Debug.LogWarning($"Skipping {filename}: all visible runtime layers compose to empty.");
                return;
            }

            // The foreground shape is always emitted even when only the background has content,
            // whereas the background shape is null when it is empty.
            string[] fgShape = LayerCharsToRows(composedFg, inferredWidth, inferredHeight);
            string[] bgShape = composedBg.Any(ch => ch != '.') ? LayerCharsToRows(composedBg, inferredWidth, inferredHeight) : null;
            // Hidden foreground layers were kept out of composition, so each visible, non-empty
            // one becomes its own shape here.
            var hiddenForegroundShapes = normalizedLayers
                .Where(layer => layer.Visible && layer.HiddenForeground && layer.Cells.Any(ch => ch != '.'))
                .Select(layer => LayerCharsToRows(layer.Cells, inferredWidth, inferredHeight))
                .ToList();
            // The single-shape field is filled only when exactly one hidden layer exists; with two
            // or more, only the list carries them.
            string[] hiddenForegroundShape = hiddenForegroundShapes.Count == 1 ? hiddenForegroundShapes[0] : null;

            int[] spawnCounts = NormalizeSpawnCounts(parsed.metadata.spawnCounts);
            ParseCustomIds(parsed.metadata.customIds, out Dictionary<char, string> entityMap, out string sequentialItems);

            // Item and object assignments are resolved against the composed foreground, so a
            // marker covered by a higher layer gets no assignment.
            Dictionary<int, ItemAssignmentDef> itemAssignmentsByCell = BuildItemAssignmentsByCell(parsed.itemsByCell, topFgLayerIDs, composedFg, inferredWidth, inferredHeight, filename);
            Dictionary<int, string> objectAssignmentsByCell = BuildObjectAssignmentsByCell(parsed.objectsByCell, topFgLayerIDs, composedFg, inferredWidth, inferredHeight, filename);
            List<EntityPrecisePos> precisePositions = BuildPrecisePlacements(parsed.precisePlacements);
            Dictionary<char, LootRuleDef> lootRulesByMarker = BuildLootRulesByMarker(parsed.lootRules);
            Dictionary<string, List<LootPoolEntryDef>> lootPools = BuildLootPools(parsed.lootPools);
            List<WallNoteDef> wallNotes = BuildWallNotes(parsed.notes);
            // Custom properties must be built before wall note extraction, which reads the note
            // text and style from the object properties.
            BuildCustomPropertiesByCell(parsed.customPropertiesByCell, out Dictionary<int, Dictionary<string, string>> itemCustomPropertiesByCell, out Dictionary<int, Dictionary<string, string>> objectCustomPropertiesByCell);
            // Passed by ref because this call can remove note markers from the object assignments,
            // set that dictionary to null, and create the notes list.
            ExtractWallNotesFromObjectAssignments(ref objectAssignmentsByCell, objectCustomPropertiesByCell, precisePositions, inferredWidth, inferredHeight, filename, ref wallNotes);

            // Decay is clamped to 0..1 and AvoidOverlap defaults to false when the metadata omits
            // them.
            StructureDef definition = new StructureDef
            {
                SpawnCounts = spawnCounts,
                Shape = fgShape,
                BackgroundShape = bgShape,
                HiddenForegroundShape = hiddenForegroundShape,
                HiddenForegroundShapes = hiddenForegroundShapes.Count > 0 ? hiddenForegroundShapes : null,
                AvoidOverlap = parsed.metadata.avoidOverlap ?? false,
                Decay = Mathf.Clamp01(parsed.metadata.decay ?? 0f),
                EntityMap = entityMap,
                ItemAssignmentsByCell = itemAssignmentsByCell,
                ObjectAssignmentsByCell = objectAssignmentsByCell,
                ItemCustomPropertiesByCell = itemCustomPropertiesByCell,
                ObjectCustomPropertiesByCell = objectCustomPropertiesByCell,
                SequentialItems = sequentialItems,
                BlockMapOverrides = null,
                PrecisePlacements = precisePositions,
                LootRulesByMarker = lootRulesByMarker,
                LootPools = lootPools,
                WallNotes = wallNotes,
                TerrainGenAreas = BuildTerrainGenAreas(parsed.terrainGenAreas, inferredWidth, inferredHeight)
            };

            RegisterStructureDefinition(structName, definition, filename, true);
        }

        /// <summary>
        /// Registers a World project: a full 1024x1024 replacement for one depth that carries only
        /// terrain generation areas and no grid layers.
        /// </summary>
        private static void ParseAndRegisterWorldLayer(V2StructureFile parsed, string filename)
        {
            V2WorldProject project = parsed.world;
            // targetLayer is 1-based, so a value of 0 (including a missing key) is rejected.
            if (project == null || project.targetLayer < 1 || project.targetLayer > MaxLayerCount)
            {
                Debug.LogWarning($"Skipping {filename}: World projects require world.targetLayer from 1 through {MaxLayerCount}.");
                return;
            }
            // Width and height must both be exactly 1024; no inference from layers happens on this
            // path.
            if (parsed.width != 1024 || parsed.height != 1024)
            {
                Debug.LogWarning($"Skipping {filename}: World projects must be exactly 1024x1024, got {parsed.width}x{parsed.height}.");
                return;
            }

            // A blank project title falls back to metadata.name, which can itself be null.
            var definition = new WorldLayerDef
            {
                TargetDepth = project.targetLayer - 1,
                OverridePercent = Mathf.Clamp(project.overridePercent, 0f, 100f),
                SeedOffset = project.seedOffset,
                Title = string.IsNullOrWhiteSpace(project.title) ? parsed.metadata.name : project.title.Trim(),
                SourceFile = filename,
                TerrainGenAreas = BuildTerrainGenAreas(parsed.terrainGenAreas, parsed.width, parsed.height)
            };
            RegisterWorldLayer(definition);
        }

        /// <summary>
        /// Converts the older customWorldLayer document into a WorldLayerDef at load time without
        /// changing the file on disk.
        /// </summary>
        private static void ParseAndRegisterMigratedWorldLayer(V2StructureFile file, string filename)
        {
            V2CustomWorldLayer legacy = file.customWorldLayer;
            if (legacy == null)
            {
                Debug.LogWarning($"Skipping {filename}: legacy layoutMode 'layer' cannot be migrated because customWorldLayer metadata is missing.");
                return;
            }
            // baseLayer is checked for range but is not copied into the definition.
            if (legacy.targetLayer < 1 || legacy.targetLayer > MaxLayerCount || legacy.baseLayer < 1 || legacy.baseLayer > MaxLayerCount)
            {
                Debug.LogWarning($"Skipping {filename}: targetLayer and baseLayer must be between 1 and {MaxLayerCount}.");
                return;
            }

            // Migrated layers always use a 100% override chance; the Max(1, ...) calls keep the
            // area grid size positive when the document has no dimensions.
            var definition = new WorldLayerDef
            {
                TargetDepth = legacy.targetLayer - 1,
                OverridePercent = 100f,
                Title = string.IsNullOrWhiteSpace(legacy.title) ? $"Custom Layer {legacy.targetLayer}" : legacy.title.Trim(),
                SourceFile = filename,
                TerrainGenAreas = BuildTerrainGenAreas(file.terrainGenAreas, Math.Max(1, file.width), Math.Max(1, file.height))
            };
            // The ?? lets a missing entityRules list produce a layer with no entity rules instead
            // of failing.
            foreach (V2CustomWorldLayerEntityRule rule in legacy.entityRules ?? new List<V2CustomWorldLayerEntityRule>())
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.id)) continue;
                // A missing behavior is "inherit"; unknown values also become "inherit" but,
                // unlike placement, they are logged.
                string behavior = (rule.behavior ?? "inherit").Trim().ToLowerInvariant();
                if (behavior != "inherit" && behavior != "override" && behavior != "disable" && behavior != "add")
                {
                    Debug.LogWarning($"[{filename}] Entity rule '{rule.id}' has unknown behavior '{rule.behavior}'; using inherit.");
                    behavior = "inherit";
                }
                string placement = (rule.placement ?? "ground").Trim().ToLowerInvariant();
                // Unknown placement values are silently replaced with "ground".
                if (placement != "ground" && placement != "ceiling" && placement != "side" && placement != "embedded") placement = "ground";
                // MaxPerChunk is at least the clamped minimum: min 3, max 1 gives MinPerChunk 3
                // and MaxPerChunk 3.
                definition.LegacyEntityRules.Add(new CustomWorldLayerEntityRuleDef
                {
                    ID = rule.id.Trim(),
                    Enabled = rule.enabled,
                    Behavior = behavior,
                    Placement = placement,
                    MinPerChunk = Mathf.Max(0f, rule.minPerChunk),
                    MaxPerChunk = Mathf.Max(Mathf.Max(0f, rule.minPerChunk), rule.maxPerChunk),
                    SpawnOffset = rule.spawnOffset,
                    OffsetDeviation = Mathf.Max(0f, rule.offsetDeviation),
                    RandomRotation = Mathf.Max(0f, rule.randomRotation),
                    RandomFlip = rule.randomFlip,
                    ForceFlip = rule.forceFlip,
                    IsTrap = rule.isTrap
                });
            }
            RegisterWorldLayer(definition);
            Debug.LogWarning($"[MoreStructures] Migrated interim customWorldLayer document {filename} into a World project at runtime. Re-save it in the editor to update its schema.");
        }
        /// <summary>
        /// Several World projects can target one depth; each depth keeps a list, and the chances
        /// are combined by code that reads WorldLayers.
        /// </summary>
        private static void RegisterWorldLayer(WorldLayerDef definition)
        {
            if (!WorldGenerationPatcher.WorldLayers.TryGetValue(definition.TargetDepth, out List<WorldLayerDef> list))
            {
                list = new List<WorldLayerDef>();
                WorldGenerationPatcher.WorldLayers[definition.TargetDepth] = list;
            }
            list.Add(definition);
            // Sorting by file name after each add keeps the list order independent of the order in
            // which files were read.
            list.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.SourceFile, right.SourceFile));
            // The small tolerance keeps totals such as 50 + 50 from warning because of float
            // rounding.
            float totalConfiguredChance = list.Sum(entry => entry.OverridePercent);
            if (totalConfiguredChance > 100.0001f)
            {
                // For example 80% and 40% on one depth total 120%, so this warning is logged.
                Debug.LogWarning($"[MoreStructures] World Layer {definition.TargetDepth + 1} override chances total {totalConfiguredChance:0.##}%. They will be proportionally normalized to 100%; vanilla has no chance.");
            }
            Debug.Log($"[MoreStructures] Loaded World Layer {definition.TargetDepth + 1} from {definition.SourceFile} ({definition.OverridePercent:0.##}% override chance, {definition.TerrainGenAreas.Count} terrain areas).");
        }

        /// <summary>
        /// Copies noise parameters with defaults for zero or negative input: frequency 0.08,
        /// octaves 4, lacunarity 2, gain 0.5, band width 0.2; a null target or raw leaves
        /// everything untouched.
        /// </summary>
        private static void ApplyNoiseSettings(TerrainGenNoiseSettingsDef target, V2TerrainGenNoiseSettings raw)
        {
            if (target == null || raw == null) return;
            // Only "cellular" is recognized; every other value, including null, becomes "fbm".
            target.NoiseType = string.Equals(raw.noiseType, "cellular", StringComparison.OrdinalIgnoreCase) ? "cellular" : "fbm";
            target.Frequency = raw.frequency > 0f ? raw.frequency : 0.08f;
            target.Octaves = Math.Max(1, raw.octaves > 0 ? raw.octaves : 4);
            target.Lacunarity = raw.lacunarity > 0f ? raw.lacunarity : 2.0f;
            target.Gain = raw.gain > 0f ? raw.gain : 0.5f;
            target.Threshold = Mathf.Clamp01(raw.threshold);
            // The 0.2 default and any input are then clamped to 0.001..1, so a band width of 5
            // becomes 1.
            target.BandWidth = Mathf.Clamp(raw.bandWidth > 0f ? raw.bandWidth : 0.2f, 0.001f, 1f);
            target.Invert = raw.invert;
            // Any stripe direction other than horizontal or vertical becomes "none", and the
            // accepted value is lower-cased.
            target.StripeDirection = string.Equals(raw.stripeDirection, "horizontal", StringComparison.OrdinalIgnoreCase) || string.Equals(raw.stripeDirection, "vertical", StringComparison.OrdinalIgnoreCase)
                ? raw.stripeDirection.ToLowerInvariant()
                : "none";
        }

        /// <summary>
        /// Null in gives null out, so an area without bounds keeps Bounds null.
        /// </summary>
        private static TerrainGenMaskBoundsDef BuildTerrainGenBounds(V2TerrainGenBounds raw)
        {
            if (raw == null) return null;
            return new TerrainGenMaskBoundsDef
            {
                MinX = raw.minX,
                MinY = raw.minY,
                MaxX = raw.maxX,
                MaxY = raw.maxY
            };
        }

        /// <summary>
        /// Always returns a list, empty when there is no input, so callers can read Count without a
        /// null check.
        /// </summary>
        private static List<TerrainGenAreaDef> BuildTerrainGenAreas(List<V2TerrainGenArea> rawAreas, int width, int height)
        {
            var areas = new List<TerrainGenAreaDef>();
            if (rawAreas == null) return areas;
            // Max(1, ...) keeps the mask range positive for zero dimensions; then only index 0
            // passes the range check.
            int totalCells = Math.Max(1, width * height);
            foreach (V2TerrainGenArea rawArea in rawAreas)
            {
                if (rawArea == null) continue;
                var area = new TerrainGenAreaDef
                {
                    Id = rawArea.id,
                    Name = rawArea.name,
                    Enabled = rawArea.enabled,
                    Scope = string.Equals(rawArea.scope, "world", StringComparison.OrdinalIgnoreCase) ? "world" : "mask",
                    Bounds = BuildTerrainGenBounds(rawArea.bounds)
                };
                if (rawArea.maskIndices != null)
                {
                    var seen = new HashSet<int>();
                    foreach (int maskIndex in rawArea.maskIndices)
                    {
                        // HashSet.Add returns false for a repeat, so in [5, 5, -1, 9999] on a
                        // 10x10 grid only 5 survives.
                        if (maskIndex < 0 || maskIndex >= totalCells || !seen.Add(maskIndex)) continue;
                        area.MaskIndices.Add(maskIndex);
                    }
                    area.MaskIndices.Sort();
                }
                if (rawArea.tileRules != null)
                {
                    foreach (V2TerrainGenTileRule rawRule in rawArea.tileRules)
                    {
                        if (rawRule == null) continue;
                        var rule = new TerrainGenTileRuleDef
                        {
                            Id = rawRule.id,
                            Name = rawRule.name,
                            Enabled = rawRule.enabled,
                            TileChar = string.IsNullOrEmpty(rawRule.tileChar) ? "#" : rawRule.tileChar.Substring(0, 1)
                        };
                        ApplyNoiseSettings(rule, rawRule);
                        area.TileRules.Add(rule);
                    }
                }
                if (rawArea.markerRules != null)
                {
                    foreach (V2TerrainGenMarkerRule rawRule in rawArea.markerRules)
                    {
                        if (rawRule == null) continue;
                        var rule = new TerrainGenMarkerRuleDef
                        {
                            Id = rawRule.id,
                            Name = rawRule.name,
                            Enabled = rawRule.enabled,
                            Kind = string.Equals(rawRule.kind, "object", StringComparison.OrdinalIgnoreCase) ? "object" : "item",
                            IdList = rawRule.idList ?? string.Empty,
                            PlacementMode = string.IsNullOrWhiteSpace(rawRule.placementMode) ? "all" : rawRule.placementMode.Trim(),
                            SideDirection = string.IsNullOrWhiteSpace(rawRule.sideDirection) ? "both" : rawRule.sideDirection.Trim(),
                            Density = rawRule.density > 0f ? rawRule.density : 0.02f,
                            AttemptCount = Math.Max(1, rawRule.attemptCount),
                            MinSpacing = Math.Max(0, rawRule.minSpacing),
                            Offset = Math.Max(0, rawRule.offset),
                            ClearRadius = Math.Max(0, rawRule.clearRadius)
                        };
                        ApplyNoiseSettings(rule, rawRule);
                        area.MarkerRules.Add(rule);
                    }
                }
                if (rawArea.structureRules != null)
                {
                    foreach (V2TerrainGenStructureRule rawRule in rawArea.structureRules)
                    {
                        if (rawRule == null) continue;
                        var rule = new TerrainGenStructureRuleDef
                        {
                            Id = rawRule.id,
                            Name = rawRule.name,
                            Enabled = rawRule.enabled,
                            StructureName = rawRule.structureName ?? string.Empty,
                            Density = rawRule.density > 0f ? rawRule.density : 0.005f,
                            AttemptCount = Math.Max(1, rawRule.attemptCount),
                            MinSpacing = Math.Max(0, rawRule.minSpacing)
                        };
                        ApplyNoiseSettings(rule, rawRule);
                        area.StructureRules.Add(rule);
                    }
                }
                areas.Add(area);
            }
            return areas;
        }

        /// <summary>
        /// Deserializes the JSON text into V2StructureFile; the result is null for blank text or
        /// when the root does not convert.
        /// </summary>
        private static V2StructureFile DeserializeV2Structure(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Simple dictionary format reads a JSON object such as {"12": {...}} straight into
            // Dictionary<string, T>, which the cell-keyed maps need.
            var settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };
            var serializer = new DataContractJsonSerializer(typeof(V2StructureFile), settings);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                return serializer.ReadObject(ms) as V2StructureFile;
            }
        }

        /// <summary>
        /// Reads the legacy SpawnCounts array; entries that do not parse as integers are skipped,
        /// and a missing array gives the default counts.
        /// </summary>
        private static int[] ParseLegacySpawnCounts(string text)
        {
            Match match = SpawnCountRegex.Match(text);
            if (!match.Success) return NormalizeSpawnCounts(null);

            // For "{ 1, x, 3 }" the split gives three parts, "x" fails TryParse, and the result
            // [1, 3] is padded by NormalizeSpawnCounts to [1, 3, 4, 4, 4].
            string[] parts = match.Groups[1].Value.Split(',');
            var values = new List<int>(parts.Length);
            foreach (string part in parts)
            {
                if (int.TryParse(part.Trim(), out int val)) values.Add(val);
            }
            return NormalizeSpawnCounts(values.ToArray());
        }

        /// <summary>
        /// Keeps the array length between 5 and MaxLayerCount: null becomes five 4s, longer arrays
        /// are cut to 12, and shorter ones are padded with 4.
        /// </summary>
        private static int[] NormalizeSpawnCounts(int[] raw)
        {
            int[] spawnCounts = raw ?? new[] { 4, 4, 4, 4, 4 };
            if (spawnCounts.Length > MaxLayerCount) spawnCounts = spawnCounts.Take(MaxLayerCount).ToArray();
            if (spawnCounts.Length < 5)
            {
                var expanded = new List<int>(spawnCounts);
                while (expanded.Count < 5) expanded.Add(4);
                spawnCounts = expanded.ToArray();
            }
            return spawnCounts;
        }

        /// <summary>
        /// Splits the customIds map into single-character entity mappings and the sequential item
        /// string; both outputs are null when there is nothing to return.
        /// </summary>
        private static void ParseCustomIds(Dictionary<string, string> customIds, out Dictionary<char, string> entityMap, out string sequentialItems)
        {
            entityMap = null;
            sequentialItems = null;

            if (customIds == null || customIds.Count == 0) return;

            var localMap = new Dictionary<char, string>();
            foreach (KeyValuePair<string, string> kvp in customIds)
            {
                // The "*" key is handled before the length check; a null value becomes an empty
                // string.
                if (kvp.Key == "*")
                {
                    sequentialItems = kvp.Value ?? string.Empty;
                    continue;
                }

                // Keys that are not exactly one character are dropped without a log entry.
                if (string.IsNullOrEmpty(kvp.Key) || kvp.Key.Length != 1) continue;
                localMap[kvp.Key[0]] = kvp.Value;
            }

            entityMap = localMap.Count > 0 ? localMap : null;
        }

        /// <summary>
        /// Converts precise placements one to one, skipping null entries; the result is null for
        /// empty input so the definition does not carry an empty list.
        /// </summary>
        private static List<EntityPrecisePos> BuildPrecisePlacements(List<V2PrecisePlacement> source)
        {
            if (source == null || source.Count == 0) return null;
            var results = new List<EntityPrecisePos>(source.Count);
            foreach (V2PrecisePlacement item in source)
            {
                if (item == null) continue;
                results.Add(new EntityPrecisePos
                {
                    GridX = item.gridX,
                    GridY = item.gridY,
                    OffsetX = item.offsetX,
                    OffsetY = item.offsetY,
                    Rotation = item.rotation,
                    Scale = item.scale == 0f ? 1f : item.scale,
                    FlipX = item.flipX,
                    FlipY = item.flipY
                });
            }
            return results.Count > 0 ? results : null;
        }

        /// <summary>
        /// Keys rules by the first character of marker, so "chest" and "c" share key 'c' and the
        /// later one wins.
        /// </summary>
        private static Dictionary<char, LootRuleDef> BuildLootRulesByMarker(List<V2LootRule> source)
        {
            if (source == null || source.Count == 0) return null;

            var result = new Dictionary<char, LootRuleDef>();
            foreach (V2LootRule rule in source)
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.marker)) continue;
                // Non-blank is checked above, but a marker that starts with whitespace still keys
                // on that whitespace character.
                char marker = rule.marker[0];
                result[marker] = new LootRuleDef
                {
                    Marker = marker,
                    Chance = Mathf.Clamp01(rule.chance),
                    PoolID = rule.poolId,
                    Min = Mathf.Max(1, rule.min),
                    Max = Mathf.Max(Mathf.Max(1, rule.min), rule.max)
                };
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Copies pools by id, dropping blank ids, null lists, entries without an item id, and
        /// pools left with no entries.
        /// </summary>
        private static Dictionary<string, List<LootPoolEntryDef>> BuildLootPools(Dictionary<string, List<V2LootPoolEntry>> source)
        {
            if (source == null || source.Count == 0) return null;

            var result = new Dictionary<string, List<LootPoolEntryDef>>();
            foreach (KeyValuePair<string, List<V2LootPoolEntry>> pair in source)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null) continue;

                var entries = new List<LootPoolEntryDef>();
                foreach (V2LootPoolEntry entry in pair.Value)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.itemId)) continue;
                    entries.Add(new LootPoolEntryDef
                    {
                        ItemID = entry.itemId,
                        Weight = Mathf.Max(1, entry.weight)
                    });
                }

                if (entries.Count > 0) result[pair.Key] = entries;
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Converts explicit notes and drops those with blank text; sizes of 0 or below become 14
        /// and a blank color becomes white.
        /// </summary>
        private static List<WallNoteDef> BuildWallNotes(List<V2WallNote> source)
        {
            if (source == null || source.Count == 0) return null;

            var notes = new List<WallNoteDef>(source.Count);
            foreach (V2WallNote item in source)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.text)) continue;
                notes.Add(new WallNoteDef
                {
                    X = item.x,
                    Y = item.y,
                    OffsetX = item.offsetX,
                    OffsetY = item.offsetY,
                    Text = item.text,
                    Font = item.font,
                    Size = item.size <= 0 ? 14 : item.size,
                    Color = string.IsNullOrWhiteSpace(item.color) ? "#FFFFFF" : item.color,
                    LayerID = item.layerId
                });
            }

            return notes.Count > 0 ? notes : null;
        }

        /// <summary>
        /// Splits the cell property map into item and object dictionaries keyed by numeric cell
        /// index; both outputs are null when empty.
        /// </summary>
        private static void BuildCustomPropertiesByCell(Dictionary<string, V2CellCustomProperties> source, out Dictionary<int, Dictionary<string, string>> itemCustomPropertiesByCell, out Dictionary<int, Dictionary<string, string>> objectCustomPropertiesByCell)
        {
            itemCustomPropertiesByCell = null;
            objectCustomPropertiesByCell = null;
            if (source == null || source.Count == 0) return;

            var itemCustomProperties = new Dictionary<int, Dictionary<string, string>>();
            var objectCustomProperties = new Dictionary<int, Dictionary<string, string>>();
            foreach (KeyValuePair<string, V2CellCustomProperties> pair in source)
            {
                // Keys such as "layer_0:12" and "12" both land on index 12, so a later key for the
                // same index replaces the earlier one's properties.
                if (!TryParseCellIndex(pair.Key, out int index) || index < 0) continue;

                var item = CleanPropertyDictionary(pair.Value?.item);
                if (item != null) itemCustomProperties[index] = item;
                var obj = CleanPropertyDictionary(pair.Value?.@object);
                if (obj != null) objectCustomProperties[index] = obj;
            }

            itemCustomPropertiesByCell = itemCustomProperties.Count > 0 ? itemCustomProperties : null;
            objectCustomPropertiesByCell = objectCustomProperties.Count > 0 ? objectCustomProperties : null;
        }

        /// <summary>
        /// Trims keys and values, drops blank pairs, and returns null when nothing remains so
        /// callers only test for null.
        /// </summary>
        private static Dictionary<string, string> CleanPropertyDictionary(Dictionary<string, string> source)
        {
            if (source == null || source.Count == 0) return null;
            var result = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in source)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
                result[pair.Key.Trim()] = pair.Value.Trim();
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Accepts a bare non-negative integer or any prefix followed by ":&lt;int&gt;"; "walls:7"
        /// gives 7, while "7:" and "walls" give false.
        /// </summary>
        private static bool TryParseCellIndex(string rawKey, out int index)
        {
            index = -1;
            if (string.IsNullOrWhiteSpace(rawKey)) return false;
            string key = rawKey.Trim();

            // On this path the result is true only for non-negative numbers; a parsed "-3" still
            // leaves index set to -3.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) return index >= 0;

            int colon = key.LastIndexOf(':');
            // Rejects a missing colon and a colon in last position, since there would be no number
            // after it.
            if (colon < 0 || colon >= key.Length - 1) return false;
            if (!int.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) return false;
            return index >= 0;
        }

        /// <summary>
        /// Turns wall note object markers into WallNoteDef entries and removes those markers from
        /// the object assignments, so notes are not also spawned as objects.
        /// </summary>
        private static void ExtractWallNotesFromObjectAssignments(ref Dictionary<int, string> objectAssignmentsByCell, Dictionary<int, Dictionary<string, string>> objectCustomPropertiesByCell, List<EntityPrecisePos> precisePositions, int width, int height, string filename, ref List<WallNoteDef> wallNotes)
        {
            // Explicit notes and markers are matched by cell index, which needs positive
            // dimensions to compute.
            if (width <= 0 || height <= 0) return;

            var notedCells = new HashSet<int>();
            if (wallNotes != null)
            {
                foreach (WallNoteDef note in wallNotes)
                {
                    if (note == null) continue;
                    // Notes outside the grid are kept in the list but are not recorded as
                    // occupying a cell.
                    if (note.X < 0 || note.X >= width || note.Y < 0 || note.Y >= height) continue;

                    // Resolve legacy exports where the live offset came from PrecisePlacements.
                    if (Mathf.Approximately(note.OffsetX, 0f)) note.OffsetX = ResolvePreciseOffsetX(precisePositions, note.X, note.Y);
                    // A zero offset is taken to mean "not set", so the offset from a precise
                    // placement at the same cell is used instead.
                    if (Mathf.Approximately(note.OffsetY, 0f)) note.OffsetY = ResolvePreciseOffsetY(precisePositions, note.X, note.Y);

                    // Note Y counts up from the bottom while grid rows count down from the top:
                    // with height 10, Y = 2 is visual row 7, so X = 3 on width 5 is index 38.
                    int visualRow = (height - 1) - note.Y;
                    if (visualRow < 0 || visualRow >= height) continue;
                    notedCells.Add((visualRow * width) + note.X);
                }
            }

            // Explicit notes have already been adjusted above, even when there are no object
            // markers to convert.
            if (objectAssignmentsByCell == null || objectAssignmentsByCell.Count == 0) return;

            var cellsToRemove = new List<int>();
            foreach (KeyValuePair<int, string> pair in objectAssignmentsByCell)
            {
                string objectId = pair.Value?.Trim();
                if (string.IsNullOrWhiteSpace(objectId)) continue;
                // Only object ids that IsWallNoteObjectId accepts are converted; other objects
                // stay as they are.
                if (!IsWallNoteObjectId(objectId)) continue;

                int idx = pair.Key;
                // The reverse of the mapping above: index 38 on a 5 x 10 grid is x 3, visual row 7
                // and compiled Y 2.
                int x = idx % width;
                int visualRow = idx / width;
                int compiledY = (height - 1) - visualRow;
                if (x < 0 || x >= width || compiledY < 0 || compiledY >= height) continue;

                // A cell that already has an explicit note keeps that note, and its marker is only
                // removed.
                if (notedCells.Contains(idx))
                {
                    cellsToRemove.Add(idx);
                    continue;
                }

                Dictionary<string, string> props = null;
                objectCustomPropertiesByCell?.TryGetValue(idx, out props);
                string text = null;
                props?.TryGetValue("text", out text);
                string trimmedText = text?.Trim();
                // A marker without text stays in the object assignments, because it is not added
                // to cellsToRemove.
                if (string.IsNullOrWhiteSpace(trimmedText))
                {
                    Debug.LogWarning($"[MoreStructures] {filename}: wall note marker at index {idx} is missing customPropertiesByCell.object.text and will be ignored.");
                    continue;
                }

                // The list is created only here, which is why wallNotes is passed by ref.
                if (wallNotes == null) wallNotes = new List<WallNoteDef>();
                wallNotes.Add(new WallNoteDef
                {
                    X = x,
                    Y = compiledY,
                    OffsetX = ResolvePreciseOffsetX(precisePositions, x, compiledY),
                    OffsetY = ResolvePreciseOffsetY(precisePositions, x, compiledY),
                    Text = trimmedText,
                    Font = props != null && props.TryGetValue("font", out string rawFont) && !string.IsNullOrWhiteSpace(rawFont) ? rawFont.Trim() : "EPDA",
                    Size = props != null && props.TryGetValue("size", out string rawSize) && int.TryParse(rawSize, out int size) ? Mathf.Max(1, size) : 14,
                    Color = props != null && props.TryGetValue("color", out string rawColor) && !string.IsNullOrWhiteSpace(rawColor) ? rawColor.Trim() : "#FFFFFF"
                });
                // Recording the cell keeps a second marker resolving to the same index from making
                // a duplicate note.
                notedCells.Add(idx);
                cellsToRemove.Add(idx);
            }

            // Removal is deferred to this point because a dictionary cannot change while the
            // foreach above is enumerating it.
            for (int i = 0; i < cellsToRemove.Count; i++) objectAssignmentsByCell.Remove(cellsToRemove[i]);
            // A null dictionary signals "no object assignments" to the definition, the same
            // convention the builders use.
            if (objectAssignmentsByCell.Count == 0) objectAssignmentsByCell = null;
        }

        /// <summary>
        /// Returns the X offset of the first precise placement at the given cell, or 0 when none
        /// matches.
        /// </summary>
        private static float ResolvePreciseOffsetX(List<EntityPrecisePos> precisePositions, int x, int y)
        {
            if (precisePositions == null || precisePositions.Count == 0) return 0f;
            for (int i = 0; i < precisePositions.Count; i++)
            {
                EntityPrecisePos precise = precisePositions[i];
                if (precise == null) continue;
                if (precise.GridX == x && precise.GridY == y) return precise.OffsetX;
            }
            return 0f;
        }

        /// <summary>
        /// Same lookup as ResolvePreciseOffsetX but returns the Y offset.
        /// </summary>
        private static float ResolvePreciseOffsetY(List<EntityPrecisePos> precisePositions, int x, int y)
        {
            if (precisePositions == null || precisePositions.Count == 0) return 0f;
            for (int i = 0; i < precisePositions.Count; i++)
            {
                EntityPrecisePos precise = precisePositions[i];
                if (precise == null) continue;
                if (precise.GridX == x && precise.GridY == y) return precise.OffsetY;
            }
            return 0f;
        }

        /// <summary>
        /// Case-insensitive match on the accepted wall note ids, so any casing of these ids counts
        /// as a note marker.
        /// </summary>
        private static bool IsWallNoteObjectId(string objectId)
        {
            return string.Equals(objectId, "lorenote", StringComparison.OrdinalIgnoreCase)
                || string.Equals(objectId, "wallnote", StringComparison.OrdinalIgnoreCase)
                || string.Equals(objectId, "wallnotes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(objectId, "LoreNote", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a width * height char grid for one layer, filled with '.' first so short rows,
        /// short data arrays and missing content all read as empty cells.
        /// </summary>
        private static NormalizedLayer NormalizeV2Layer(V2Layer source, int width, int height, string filename, int layerIndex)
        {
            if (source == null) return null;

            string id = string.IsNullOrWhiteSpace(source.id) ? $"layer_{layerIndex}" : source.id.Trim();
            string kind = NormalizeLayerKind(source.kind);
            string runtimeTarget = NormalizeRuntimeTarget(source.runtimeTarget, kind);
            string overrideMode = NormalizeOverrideMode(source.overrideMode);
            // Only an explicit false hides the layer; null from a missing key is visible.
            bool visible = source.visible != false;

            char[] chars = new char[width * height];
            for (int i = 0; i < chars.Length; i++) chars[i] = '.';

            if (source.rows != null && source.rows.Length > 0)
            {
                // Extra rows and extra columns beyond the grid are ignored; for example, a
                // 6-character row on a width-4 grid keeps its first four chars.
                int rowCount = Math.Min(height, source.rows.Length);
                for (int y = 0; y < rowCount; y++)
                {
                    string row = source.rows[y] ?? string.Empty;
                    int colCount = Math.Min(width, row.Length);
                    for (int x = 0; x < colCount; x++)
                    {
                        chars[(y * width) + x] = row[x];
                    }
                }
            }
            else if (source.data != null && source.data.Length > 0)
            {
                // Data is copied in row-major order up to the shorter of the two lengths.
                int cellCount = Math.Min(chars.Length, source.data.Length);
                for (int i = 0; i < cellCount; i++)
                {
                    chars[i] = ResolvePaletteChar(source.data[i]);
                }
            }
            else
            {
                Debug.LogWarning($"[MoreStructures] {filename}: layer '{id}' has no rows/data; treating as empty.");
            }

            return new NormalizedLayer
            {
                ID = id,
                Kind = kind,
                RuntimeTarget = runtimeTarget,
                OverrideMode = overrideMode,
                Visible = visible,
                HiddenForeground = source.hiddenForeground && kind != "bg",
                Cells = chars
            };
        }

        /// <summary>
        /// Maps kind to "bg", "fg" or "layer"; unknown and missing values become "layer".
        /// </summary>
        private static string NormalizeLayerKind(string value)
        {
            if (string.Equals(value, "bg", StringComparison.OrdinalIgnoreCase)) return "bg";
            if (string.Equals(value, "fg", StringComparison.OrdinalIgnoreCase)) return "fg";
            if (string.Equals(value, "layer", StringComparison.OrdinalIgnoreCase)) return "layer";
            return "layer";
        }

        /// <summary>
        /// bg and fg kinds fix the target; a generic layer goes to the background only when it asks
        /// for "background", otherwise to the foreground.
        /// </summary>
        private static string NormalizeRuntimeTarget(string value, string kind)
        {
            if (kind == "bg") return "background";
            if (kind == "fg") return "foreground";
            if (string.Equals(value, "background", StringComparison.OrdinalIgnoreCase)) return "background";
            return "foreground";
        }

        /// <summary>
        /// Unknown and missing modes become "overlay".
        /// </summary>
        private static string NormalizeOverrideMode(string value)
        {
            if (string.Equals(value, "fill", StringComparison.OrdinalIgnoreCase)) return "fill";
            if (string.Equals(value, "replace", StringComparison.OrdinalIgnoreCase)) return "replace";
            return "overlay";
        }

        /// <summary>
        /// Tile ids missing from the reverse map become '.', so they read as empty cells.
        /// </summary>
        private static char ResolvePaletteChar(int tileId)
        {
            if (!GlobalBlockReverseMap.TryGetValue(tileId, out char mapped)) return '.';
            return mapped;
        }

        /// <summary>
        /// Composes the visible layers into one foreground and one background grid, recording which
        /// layer supplied each foreground cell.
        /// </summary>
        private static void ComposeVisibleLayers(List<NormalizedLayer> layers, int width, int height, out char[] fg, out char[] bg, out string[] topFgLayerIDs)
        {
            int total = width * height;
            fg = new char[total];
            bg = new char[total];
            topFgLayerIDs = new string[total];
            for (int i = 0; i < total; i++)
            {
                fg[i] = '.';
                bg[i] = '.';
            }

            List<NormalizedLayer> visible = layers.Where(layer => layer.Visible).ToList();
            // Hidden foreground layers are excluded here and emitted as separate shapes by
            // ParseAndRegisterV2.
            List<NormalizedLayer> fgLayers = visible.Where(layer => layer.RuntimeTarget == "foreground" && !layer.HiddenForeground).ToList();
            List<NormalizedLayer> bgLayers = visible.Where(layer => layer.RuntimeTarget == "background").ToList();

            for (int i = 0; i < total; i++)
            {
                ComposeLayerCell(fgLayers, i, out fg[i], out string fgSourceLayerID);
                topFgLayerIDs[i] = fgSourceLayerID;
                // The background's source layer is discarded because only foreground cells are
                // looked up by layer.
                ComposeLayerCell(bgLayers, i, out bg[i], out _);
            }
        }

        /// <summary>
        /// Walks the layers from last to first, so layer 0 is applied last and acts as the top.
        /// </summary>
        private static void ComposeLayerCell(List<NormalizedLayer> layers, int index, out char result, out string sourceLayerID)
        {
            result = '.';
            sourceLayerID = null;

            // Example with layers [A overlay 'x', B fill 'y'] at one cell: B runs first and fills
            // the empty result with 'y', then A overlays 'x', so the cell is 'x' from A.
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                NormalizedLayer layer = layers[i];
                char value = layer.Cells[index];

                // Replace takes the value even when it is '.', which blanks whatever lower layers
                // placed there and clears the source id.
                if (layer.OverrideMode == "replace")
                {
                    result = value;
                    sourceLayerID = value == '.' ? null : layer.ID;
                    continue;
                }

                // Fill only writes into a cell that is still empty at this point of the walk.
                if (layer.OverrideMode == "fill")
                {
                    if (result == '.' && value != '.')
                    {
                        result = value;
                        sourceLayerID = layer.ID;
                    }
                    continue;
                }

                // Overlay writes any non-empty value over what lies beneath.
                if (value != '.')
                {
                    result = value;
                    sourceLayerID = layer.ID;
                }
            }
        }

        /// <summary>
        /// Splits a row-major char array back into height strings of width chars each.
        /// </summary>
        private static string[] LayerCharsToRows(char[] chars, int width, int height)
        {
            var rows = new string[height];
            for (int y = 0; y < height; y++)
            {
                char[] row = new char[width];
                Array.Copy(chars, y * width, row, 0, width);
                rows[y] = new string(row);
            }
            return rows;
        }

        /// <summary>
        /// Resolves item assignments only for cells whose composed foreground char is '*'; cells
        /// with no assignment or no valid entries are left out.
        /// </summary>
        private static Dictionary<int, ItemAssignmentDef> BuildItemAssignmentsByCell(Dictionary<string, V2ItemAssignment> rawAssignments, string[] topFgLayerIDs, char[] composedFg, int width, int height, string filename)
        {
            if (rawAssignments == null || rawAssignments.Count == 0) return null;

            var results = new Dictionary<int, ItemAssignmentDef>();
            // Precomputed once so that each cell can tell whether any layer-scoped key exists for
            // it.
            HashSet<int> scopedIndices = BuildScopedAssignmentIndexSet(rawAssignments);
            int totalCells = width * height;
            for (int i = 0; i < totalCells; i++)
            {
                if (composedFg[i] != '*') continue;
                V2ItemAssignment rawAssignment = ResolveLayerAwareAssignment(rawAssignments, scopedIndices, topFgLayerIDs[i], i);
                if (rawAssignment == null) continue;
                ItemAssignmentDef normalized = NormalizeItemAssignment(rawAssignment, filename, i);
                if (normalized != null && normalized.Entries.Count > 0) results[i] = normalized;
            }

            return results.Count > 0 ? results : null;
        }

        /// <summary>
        /// Normalizes one item assignment; null is returned when no entry has a value, and the
        /// caller then drops the cell.
        /// </summary>
        private static ItemAssignmentDef NormalizeItemAssignment(V2ItemAssignment source, string filename, int index)
        {
            if (source == null) return null;
            var result = new ItemAssignmentDef
            {
                Mode = string.Equals(source.mode, "list", StringComparison.OrdinalIgnoreCase) ? "list" : "single",
                MaxDrops = Math.Max(1, source.maxDrops),
                RollIndependent = source.rollIndependent
            };

            if (source.entries != null)
            {
                foreach (V2ItemAssignmentEntry entry in source.entries)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.value)) continue;
                    result.Entries.Add(new ItemAssignmentEntryDef
                    {
                        Value = entry.value.Trim(),
                        Percent = float.IsNaN(entry.percent) ? 100f : Mathf.Clamp(entry.percent, 0f, 100f),
                        ConditionPercent = float.IsNaN(entry.conditionPercent) ? 100f : Mathf.Clamp(entry.conditionPercent, 0f, 200f)
                    });
                }
            }

            if (result.Entries.Count == 0)
            {
                Debug.LogWarning($"[MoreStructures] {filename}: item assignment at index {index} had no valid entries.");
                return null;
            }

            return result;
        }

        /// <summary>
        /// Resolves object ids only for cells whose composed foreground char is '0', counting
        /// markers so it can warn when none of them resolved.
        /// </summary>
        private static Dictionary<int, string> BuildObjectAssignmentsByCell(Dictionary<string, V2ObjectAssignment> rawAssignments, string[] topFgLayerIDs, char[] composedFg, int width, int height, string filename)
        {
            if (rawAssignments == null || rawAssignments.Count == 0) return null;

            var results = new Dictionary<int, string>();
            int objectMarkerCount = 0;
            HashSet<int> scopedIndices = BuildScopedAssignmentIndexSet(rawAssignments);
            int totalCells = width * height;
            for (int i = 0; i < totalCells; i++)
            {
                if (composedFg[i] != '0') continue;
                objectMarkerCount++;

                V2ObjectAssignment rawAssignment = ResolveLayerAwareAssignment(rawAssignments, scopedIndices, topFgLayerIDs[i], i);
                if (rawAssignment != null && !string.IsNullOrWhiteSpace(rawAssignment.id))
                {
                    // Ids are trimmed, and blank ids leave the marker without an assignment.
                    results[i] = rawAssignment.id.Trim();
                }
            }

            if (objectMarkerCount > 0 && results.Count == 0)
            {
                Debug.LogWarning($"[MoreStructures] {filename}: no usable object assignments resolved for visible object markers.");
            }

            return results.Count > 0 ? results : null;
        }

        /// <summary>
        /// Looks up an assignment for one cell, preferring a key scoped to the layer that supplied
        /// the cell, then the bare index key.
        /// </summary>
        private static T ResolveLayerAwareAssignment<T>(Dictionary<string, T> assignments, HashSet<int> scopedIndices, string activeLayerID, int index) where T : class
        {
            if (!string.IsNullOrWhiteSpace(activeLayerID))
            {
                string layerSpecificKey = $"{activeLayerID}:{index}";
                if (assignments.TryGetValue(layerSpecificKey, out T layerAssignment)) return layerAssignment;
            }

            // Once any layer-scoped key names this index, the bare key is not used: with keys
            // "A:5" and "5" and layer B on top, cell 5 resolves to null instead of the bare "5"
            // entry.
            if (scopedIndices != null && scopedIndices.Contains(index)) return null;

            string globalKey = index.ToString(CultureInfo.InvariantCulture);
            return assignments.TryGetValue(globalKey, out T fallbackAssignment) ? fallbackAssignment : null;
        }

        /// <summary>
        /// Collects every index that appears after the last colon of some key; returns null when no
        /// key is scoped.
        /// </summary>
        private static HashSet<int> BuildScopedAssignmentIndexSet<T>(Dictionary<string, T> assignments) where T : class
        {
            if (assignments == null || assignments.Count == 0) return null;
            HashSet<int> result = null;

            foreach (string key in assignments.Keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                int separator = key.LastIndexOf(':');
                if (separator < 0 || separator >= key.Length - 1) continue;
                if (!int.TryParse(key.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)) continue;

                if (result == null) result = new HashSet<int>();
                result.Add(index);
            }

            return result;
        }

        /// <summary>
        /// Inverts GlobalBlockMap from char-to-id into id-to-char; when several chars share an id,
        /// the first one enumerated is kept.
        /// </summary>
        private static Dictionary<int, char> BuildGlobalBlockReverseMap()
        {
            var reverse = new Dictionary<int, char>();
            foreach (KeyValuePair<char, int> pair in WorldGenerationPatcher.GlobalBlockMap)
            {
                if (!reverse.ContainsKey(pair.Value)) reverse[pair.Value] = pair.Key;
            }
            return reverse;
        }

        /// <summary>
        /// Parses a legacy text structure by locating each known field with regexes and brace
        /// matching; only the name and the Shape array are required.
        /// </summary>
        private static void ParseAndRegister(string text, string filename)
        {
            // Extract structure name from ["Name"]
            Match nameMatch = NameRegex.Match(text); // Find the name first
            if (!nameMatch.Success)
            {
                Debug.LogWarning($"We could not find structure name in {filename}. Invalid file/paste?");
                return;
            }
            // The lazy group stops at the first closing quote, so the name is the text between the
            // first pair of quotes after StructureDefinitions[.
            string structName = nameMatch.Groups[1].Value;

            // Extract Spawn Counts
            int[] spawnCounts = ParseLegacySpawnCounts(text);

            // Extract Shape
            string[] shapeRaw = ExtractStringArray(text, "Shape");
            // An empty Shape block gives an empty array, which is treated the same as a missing
            // one.
            if (shapeRaw == null || shapeRaw.Length == 0)
            {
                Debug.LogError($"No shape[] found in {filename}? If manually editing, ensure the grid isn't lacking data or has extra data. ");
                return;
            }

            // Extract BackgroundShape
            string[] bgShapeRaw = ExtractStringArray(text, "BackgroundShape");

            // Extract HiddenForegroundShape (hidden/truncated terrain)
            string[] hiddenFgShapeRaw = ExtractStringArray(text, "HiddenForegroundShape");

            // Extract EntityMap
            Dictionary<char, string> entityMap = ExtractEntityMap(text);

            // Extract AvoidOverlap (defaults to false for backward compat)
            bool avoidOverlap = false;
            Match avoidMatch = AvoidOverlapRegex.Match(text);
            // A failed TryParse sets avoidOverlap to false, which matches the default.
            if (avoidMatch.Success)
                bool.TryParse(avoidMatch.Groups[1].Value, out avoidOverlap);

            // Extract Decay (defaults to 0)
            float decay = 0f;
            Match decayMatch = DecayRegex.Match(text);
            if (decayMatch.Success)
                float.TryParse(decayMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out decay);

            // Extract Sequential Items
            string seqItems = null;
            Match seqItemsMatch = SeqItemsRegex.Match(text);
            if (seqItemsMatch.Success)
            {
                seqItems = seqItemsMatch.Groups[1].Value;
            }

            // Extract PrecisePlacements
            List<EntityPrecisePos> precisePositions = ExtractPrecisePlacements(text);

            // Legacy files have no per-cell assignments, custom properties, loot or notes, so
            // those fields are set to null.
            StructureDef definition = new StructureDef
            {
                SpawnCounts = spawnCounts,
                Shape = shapeRaw,
                BackgroundShape = bgShapeRaw,
                HiddenForegroundShape = hiddenFgShapeRaw,
                AvoidOverlap = avoidOverlap,
                Decay = Mathf.Clamp01(decay),
                EntityMap = entityMap,
                ItemAssignmentsByCell = null,
                ObjectAssignmentsByCell = null,
                ItemCustomPropertiesByCell = null,
                ObjectCustomPropertiesByCell = null,
                SequentialItems = seqItems,
                BlockMapOverrides = null,
                PrecisePlacements = precisePositions,
                LootRulesByMarker = null,
                LootPools = null,
                WallNotes = null
            };

            RegisterStructureDefinition(structName, definition, filename, false);
        }

        /// <summary>
        /// Reads entries of the form "new EntityPrecisePos { GridX = ..., ... }" from the
        /// PrecisePlacements block; entries without both GridX and GridY are dropped.
        /// </summary>
        private static List<EntityPrecisePos> ExtractPrecisePlacements(string text)
        {
            if (!TryExtractBracedBlock(text, "PrecisePlacements", out string block)) return null;

            var results = new List<EntityPrecisePos>();
            // Splitting on the constructor text gives one segment per entry plus any leading text,
            // which the GridX check filters out.
            string[] segments = block.Split(new[] { "new EntityPrecisePos" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string segment in segments)
            {
                if (segment.IndexOf("GridX", StringComparison.Ordinal) == -1) continue;

                var entry = new EntityPrecisePos();
                // Set before parsing so that an entry without Scale keeps a scale of 1.
                entry.Scale = 1f;

                MatchCollection fields = PreciseFieldRegex.Matches(segment);
                int? gx = null, gy = null;

                foreach (Match fMatch in fields)
                {
                    string key = fMatch.Groups[1].Value;
                    // TrimEnd('f') turns "1.5f" into "1.5"; "false" is unchanged because it ends
                    // in 'e'.
                    string val = fMatch.Groups[2].Value.TrimEnd('f'); // C# float cleaner

                    switch (key)
                    {
                        // int.Parse throws on a value such as "2.5"; the exception leaves this
                        // method and the file is logged and skipped by LoadCustomStructures.
                        case "GridX": gx = int.Parse(val); break;
                        case "GridY": gy = int.Parse(val); break;
                        case "OffsetX": entry.OffsetX = float.Parse(val, CultureInfo.InvariantCulture); break;
                        case "OffsetY": entry.OffsetY = float.Parse(val, CultureInfo.InvariantCulture); break;
                        case "Rotation": entry.Rotation = float.Parse(val, CultureInfo.InvariantCulture); break;
                        case "Scale": entry.Scale = float.Parse(val, CultureInfo.InvariantCulture); break;
                        case "FlipX": entry.FlipX = bool.Parse(val); break;
                        case "FlipY": entry.FlipY = bool.Parse(val); break;
                    }
                }

                if (gx.HasValue && gy.HasValue)
                {
                    entry.GridX = gx.Value;
                    entry.GridY = gy.Value;
                    results.Add(entry);
                }
            }

            return results.Count > 0 ? results : null;
        }

        /// <summary>
        /// Returns every double-quoted string inside the braces after the first occurrence of
        /// keyword, or null when the block is not found.
        /// </summary>
        private static string[] ExtractStringArray(string fullText, string keyword)
        {
            if (!TryExtractBracedBlock(fullText, keyword, out string block)) return null;

            MatchCollection matches = StringArrayRegex.Matches(block);
            var results = new List<string>(matches.Count);
            foreach (Match match in matches)
            {
                results.Add(match.Groups[1].Value);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Builds a char-to-id map from the EntityMap block, with later duplicate keys replacing
        /// earlier ones and null returned when no entry matches.
        /// </summary>
        private static Dictionary<char, string> ExtractEntityMap(string fullText)
        {
            if (!TryExtractBracedBlock(fullText, "EntityMap", out string block)) return null;

            MatchCollection entryMatches = EntityMapRegex.Matches(block);
            var map = new Dictionary<char, string>(entryMatches.Count);
            foreach (Match em in entryMatches)
            {
                char key = em.Groups[1].Value[0];
                string value = em.Groups[2].Value;
                map[key] = value;
            }

            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// Finds the first ordinal occurrence of keyword, then the next '{' after it, and returns
        /// the text strictly between that brace and its matching '}'.
        /// </summary>
        private static bool TryExtractBracedBlock(string text, string keyword, out string block)
        {
            block = null;

            int start = text.IndexOf(keyword, StringComparison.Ordinal);
            if (start == -1) return false;

            int open = text.IndexOf('{', start);
            if (open == -1) return false;

            int close = FindClosingBrace(text, open);
            if (close == -1) return false;

            // For "Shape = { \"ab\" }" the block is " \"ab\" ", without either brace.
            block = text.Substring(open + 1, close - open - 1);
            return true;
        }

        /// <summary>
        /// Scans forward from the opening brace and counts nesting depth, so nested braces inside
        /// the block are skipped; returns -1 if the braces never balance.
        /// </summary>
        private static int FindClosingBrace(string text, int openIndex)
        {
            int depth = 0;
            for (int i = openIndex; i < text.Length; i++)
            {
                // Braces inside string literals are counted as well, because the scan does not
                // track quotes.
                if (text[i] == '{') depth++;
                else if (text[i] == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }
    }
}
