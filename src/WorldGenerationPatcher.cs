using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures
{
    /// <summary>
    /// The hub of world generation: holds the loaded structure definitions and world layers, the
    /// spawn settings read from the prefs, and the places where structures were put in this layer.
    /// </summary>
    public class WorldGenerationPatcher
    {
        internal static ManualLogSource Logger;

        public static Dictionary<string, StructureDef> StructureDefinitions = new Dictionary<string, StructureDef>();
        /// <summary>Keyed by the 0-based target layer.</summary>
        public static Dictionary<int, List<WorldLayerDef>> WorldLayers = new Dictionary<int, List<WorldLayerDef>>();
        public static Dictionary<string, List<Vector2>> StructureLocations = new Dictionary<string, List<Vector2>>();

        /// <summary>
        /// Structure file characters for the game's blocks 1 to 42: '#' is block 1 (the default
        /// terrain tile), 'A'..'Z' are blocks 2 to 27 and 'a'..'o' blocks 28 to 42. '.', '*' and '0'
        /// stay reserved for the grid parser.
        /// </summary>
        public static readonly Dictionary<char, int> GlobalBlockMap = BuildBlockMap();
        /// <summary>Structure file characters for the game's liquids 1 to 7.</summary>
        public static Dictionary<char, int> GlobalLiquidMap = new Dictionary<char, int>
        {
            { '~', 1 }, { '%', 2 }, { '&', 3 }, { '^', 4 }, { '=', 5 }, { '+', 6 }, { '-', 7 }
        };

        public static float StructureMultiplier = 1f;
        public static float VanillaStructureMultiplier = 1f;
        public static bool SpawnInDebugWorld;
        public static bool ModEnabled = true;

        private static Dictionary<char, int> BuildBlockMap()
        {
            var map = new Dictionary<char, int> { { '#', 1 } };
            for (int id = 2; id <= 27; id++) map[(char)('A' + id - 2)] = id;
            for (int id = 28; id <= 42; id++) map[(char)('a' + id - 28)] = id;
            return map;
        }

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            ModEnabled = PlayerPrefs.GetInt("MoreStructures_Enabled", 1) == 1;
            StructureMultiplier = PlayerPrefs.GetFloat("MoreStructures_Multiplier", 1f);
            VanillaStructureMultiplier = PlayerPrefs.GetFloat("MoreStructures_VanillaMultiplier", 1f);
            SpawnInDebugWorld = PlayerPrefs.GetInt("MoreStructures_SpawnInDebug", 0) == 1;
            StructurePlacementSave.Logger = logger;
            StructureLoader.LoadCustomStructures();
            var harmony = new Harmony("com.Valnora.morestructures.worldgen");
            harmony.PatchAll(typeof(WorldGenerationPatcher));
            harmony.PatchAll(typeof(StructurePlacementSave));
        }

        /// <summary>Scales a spawn count; the fractional part of the result is the chance of one more.</summary>
        public static int ApplyMultiplier(int count, float multiplier)
        {
            float scaled = count * multiplier;
            int whole = Mathf.FloorToInt(scaled);
            return whole + (SeededRandom.Value < scaled - whole ? 1 : 0);
        }

        /// <summary>The world layer picked per run seed, layer and distance; null keeps the game's own layer.</summary>
        private static readonly Dictionary<string, WorldLayerDef> WorldLayerSelections = new Dictionary<string, WorldLayerDef>();

        public static void ClearWorldLayerSelectionCache()
        {
            WorldLayerSelections.Clear();
        }

        /// <summary>
        /// Fills what the loader leaves empty: the effective block and custom-tile maps, whether the
        /// structure generates anew per placement, and the compiled grid of a static structure
        /// (which also checks that the grid parses). May throw on a bad grid.
        /// </summary>
        public static void PrepareStructureDefinition(string id, StructureDef def)
        {
            def.EffectiveBlockMap = new Dictionary<char, int>(GlobalBlockMap);
            if (def.BlockMapOverrides != null)
            {
                foreach (var pair in def.BlockMapOverrides) def.EffectiveBlockMap[pair.Key] = pair.Value;
            }
            // A multiplayer definition arrives with the host's map; otherwise entity-map ids that
            // CUCoreLib knows as tiles are custom tiles.
            if (def.EffectiveCustomTileMap == null && def.EntityMap != null)
            {
                var customTiles = new Dictionary<char, string>();
                foreach (var pair in def.EntityMap)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Value) && TileRegistry.TryGetIndex(pair.Value.Trim(), out _))
                        customTiles[pair.Key] = pair.Value.Trim();
                }
                def.EffectiveCustomTileMap = customTiles.Count > 0 ? customTiles : null;
            }
            foreach (var area in def.TerrainGenAreas ?? new List<TerrainGenAreaDef>())
            {
                if (area == null) continue;
                foreach (var rule in area.MarkerRules) if (rule != null) rule.ParsedIdList = ParseIdList(rule.IdList);
                foreach (var rule in area.StructureRules) if (rule != null) ResolveStructureName(rule);
            }
            def.HasDynamicGeneration = def.TerrainGenAreas != null && def.TerrainGenAreas.Exists(area => area != null && area.Enabled &&
                (area.TileRules.Exists(r => r.Enabled) || area.MarkerRules.Exists(r => r.Enabled) || area.StructureRules.Exists(r => r.Enabled)));
            if (!def.HasDynamicGeneration)
            {
                // Compiled under a fixed seed so that no layer's random stream is used up.
                using (SeededRandom.PushOverride(0))
                {
                    def.CompiledStructure = BuildStructure(def);
                }
            }
        }

        /// <summary>
        /// Builds one placement's grid. Call it inside the placement's SeededRandom override: the
        /// parse rolls items, loot and sequential assignments, and a structure with terrain-gen
        /// areas rolls its rules anew (tile rules write into the rows before the parse; markers
        /// become entities; nested structures go into the list, by cell).
        /// </summary>
        private static CustomStructure BuildStructure(StructureDef def, List<(string Name, Vector2Int Cell, int Seed)> nested = null)
        {
            string[] rowsToParse = def.Shape;
            if (def.HasDynamicGeneration)
            {
                char[][] rows = def.Shape.Select(row => (row ?? string.Empty).ToCharArray()).ToArray();
                RunTileRules(def.TerrainGenAreas, rows[0].Length, rows.Length, (x, y, c) =>
                {
                    char[] row = rows[rows.Length - 1 - y];
                    if (x < row.Length) row[x] = c;
                });
                rowsToParse = rows.Select(row => new string(row)).ToArray();
            }
            var structure = StructureHelper.ParseStringGrid(rowsToParse, def.EffectiveBlockMap, def.EntityMap, def.ItemAssignmentsByCell,
                def.ObjectAssignmentsByCell, def.TileAssignmentsByCell, def.ItemCustomPropertiesByCell, def.ObjectCustomPropertiesByCell,
                def.SequentialItems, def.PrecisePlacements, GlobalLiquidMap, def.LootRulesByMarker, def.LootPools, def.EffectiveCustomTileMap);
            if (def.BackgroundShape != null)
            {
                structure.BackgroundIDs = new int[structure.Width, structure.Height];
                ForEachCell(def.BackgroundShape, structure, (x, y, c) =>
                {
                    if (def.EffectiveBlockMap.TryGetValue(c, out int block)) structure.BackgroundIDs[x, y] = block;
                });
            }
            if (def.HasDynamicGeneration)
            {
                var markers = new List<(string Id, bool IsObject, Vector2Int Cell)>();
                bool Inside(int x, int y) => x >= 0 && y >= 0 && x < structure.Width && y < structure.Height;
                RunPlacementRules(def.TerrainGenAreas, new TerrainCanvas
                {
                    Width = structure.Width,
                    Height = structure.Height,
                    IsSolid = (x, y) => Inside(x, y) && (structure.BlockIDs[x, y] > 0 || structure.CustomTileIDs[x, y] != null),
                    Clear = (x, y) =>
                    {
                        if (!Inside(x, y)) return;
                        structure.BlockIDs[x, y] = 0;
                        structure.CustomTileIDs[x, y] = null;
                    }
                }, markers, nested ?? new List<(string, Vector2Int, int)>());
                foreach (var marker in markers)
                {
                    structure.Entities.Add(new StructureEntityDef
                    {
                        ItemID = marker.Id,
                        X = marker.Cell.x,
                        Y = marker.Cell.y,
                        GridX = marker.Cell.x,
                        GridY = marker.Cell.y,
                        PreferBuildingThenTile = marker.IsObject
                    });
                }
            }
            // BuildPlacementCaches clears the hidden foreground, so hidden tiles go in after it.
            StructureHelper.BuildPlacementCaches(structure);
            var hiddenShapes = def.HiddenForegroundShapes ?? (def.HiddenForegroundShape != null ? new List<string[]> { def.HiddenForegroundShape } : null);
            structure.HiddenForegroundLayerPlacements = new List<List<StructureTilePlacement>>();
            if (hiddenShapes != null)
            {
                foreach (var shape in hiddenShapes)
                {
                    var layer = new List<StructureTilePlacement>();
                    ForEachCell(shape, structure, (x, y, c) =>
                    {
                        string customTile = null;
                        if (def.EffectiveCustomTileMap != null && def.EffectiveCustomTileMap.TryGetValue(c, out customTile) ||
                            def.EffectiveBlockMap.ContainsKey(c))
                        {
                            layer.Add(new StructureTilePlacement
                            {
                                X = x,
                                Y = y,
                                BlockID = customTile != null ? 0 : def.EffectiveBlockMap[c],
                                CustomTileID = customTile
                            });
                        }
                    });
                    structure.HiddenForegroundLayerPlacements.Add(layer);
                }
            }
            structure.WallNotes = def.WallNotes ?? new List<WallNoteDef>();
            return structure;
        }

        /// <summary>Visits the cells of text rows (top row first) in the structure's bottom-up grid.</summary>
        private static void ForEachCell(string[] rows, CustomStructure structure, System.Action<int, int, char> visit)
        {
            for (int row = 0; row < rows.Length && row < structure.Height; row++)
            {
                string line = rows[row] ?? string.Empty;
                for (int x = 0; x < line.Length && x < structure.Width; x++)
                {
                    if (line[x] != '.') visit(x, structure.Height - 1 - row, line[x]);
                }
            }
        }

        public static IEnumerator GenerateStructureIncrementalWithSeedForConsole(string id, Vector2 position, int seed)
        {
            return PlaceStructure(id, position, seed, null);
        }

        public static void GenerateStructureWithSeed(string id, Vector2 position, int seed)
        {
            IEnumerator placement = PlaceStructure(id, position, seed, null);
            while (placement.MoveNext()) { }
        }

        /// <summary>Places one structure centred on the position, every roll drawn from its seed.</summary>
        private static IEnumerator PlaceStructure(string id, Vector2 position, int seed, System.Action<float> progress, List<string> ancestors = null)
        {
            if (id == null || !StructureDefinitions.TryGetValue(id, out StructureDef def))
            {
                Logger?.LogWarning($"Structure '{id}' is not loaded; nothing was placed.");
                yield break;
            }
            if (WorldGeneration.world == null)
            {
                Logger?.LogWarning($"No world to place '{id}' in.");
                yield break;
            }
            if (!StructureLocations.TryGetValue(id, out List<Vector2> locations))
                StructureLocations[id] = locations = new List<Vector2>();
            locations.Add(position);
            using (SeededRandom.PushOverride(seed))
            {
                var nested = new List<(string Name, Vector2Int Cell, int Seed)>();
                CustomStructure structure = BuildStructure(def, nested);
                IEnumerator placement = StructureHelper.PlaceStructureIncremental(position, structure, progress, def.Decay);
                while (placement.MoveNext()) yield return placement.Current;
                // Nested structures follow, each centred on its cell. One that is already being
                // placed further up the chain is skipped, so rules cannot nest endlessly.
                var chain = new List<string>(ancestors ?? new List<string>()) { id };
                Vector2Int start = WorldGeneration.world.WorldToBlockPos(position) - new Vector2Int(structure.Width / 2, structure.Height / 2);
                foreach (var inner in nested)
                {
                    if (chain.Contains(inner.Name))
                    {
                        Logger?.LogWarning($"Structure '{id}' would nest '{inner.Name}' endlessly; skipped.");
                        continue;
                    }
                    IEnumerator child = PlaceStructure(inner.Name, WorldGeneration.world.BlockToWorldPos(start + inner.Cell), inner.Seed, null, chain);
                    while (child.MoveNext()) yield return child.Current;
                }
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateLayer")]
        [HarmonyPrefix]
        private static void GenerateLayer_Prefix(WorldGeneration __instance)
        {
            __instance.structureCount = Mathf.RoundToInt(__instance.structureCount * Mathf.Clamp01(VanillaStructureMultiplier));
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateLayer")]
        [HarmonyPostfix]
        private static void GenerateLayer_Postfix(WorldGeneration __instance)
        {
            StructurePlacementSave.BeginLayer();
            StructureLocations.Clear();
            SeededRandom.InitializeForStructures();
            ModEnabled = PlayerPrefs.GetInt("MoreStructures_Enabled", 1) == 1;
            MoreStructuresMpCompat.PrepareForWorldGeneration(__instance);
            if (!ModEnabled || (__instance.debugWorld && !SpawnInDebugWorld))
            {
                // A host still tells its clients that this layer has no structures.
                MoreStructuresMpCompat.SendGeneratedStructuresToClients(__instance, new List<MoreStructuresMpCompat.StructurePlacementSync>());
                return;
            }

            WorldLayerDef worldLayer = SelectWorldLayer(__instance);
            if (worldLayer != null) ApplyWorldLayer(__instance, worldLayer);

            // A remote client rolls nothing of its own: it places what the host placed.
            if (MoreStructuresMpCompat.IsClientWorldgenAuthoritySuppressed)
            {
                Plugin.Run(PlaceHostLayer(__instance));
                return;
            }

            var placements = new List<MoreStructuresMpCompat.StructurePlacementSync>();
            if (!StructurePlacementSave.TryTakeSavedPlacements(__instance, placements))
                RollPlacements(__instance, placements);
            Plugin.Run(PlaceLayer(__instance, placements));
        }

        /// <summary>
        /// Each definition's count for this layer, scaled by the global and its own multiplier, at
        /// random free positions; an AvoidOverlap structure keeps clear of those placed before it.
        /// </summary>
        private static void RollPlacements(WorldGeneration world, List<MoreStructuresMpCompat.StructurePlacementSync> placements)
        {
            const int attemptsPerStructure = 40;
            var taken = new List<RectInt>();
            int layer = world.biomeDepth;
            foreach (var pair in StructureDefinitions)
            {
                StructureDef def = pair.Value;
                if (def?.Shape == null || def.Shape.Length == 0) continue;
                int baseCount = CommunityStructureLocalPrefs.GetBaseSpawnCount(pair.Key, def.SpawnCounts, layer);
                int count = ApplyMultiplier(baseCount, StructureMultiplier * CommunityStructureLocalPrefs.GetStructureMultiplier(pair.Key));
                int width = def.Shape[0].Length, height = def.Shape.Length;
                for (int i = 0; i < count; i++)
                {
                    for (int attempt = 0; attempt < attemptsPerStructure; attempt++)
                    {
                        int x = SeededRandom.Range(width / 2 + 1, world.width - width + width / 2 - 1);
                        int y = SeededRandom.Range(height / 2 + 1, world.height - height + height / 2 - 1);
                        var area = new RectInt(x - width / 2, y - height / 2, width, height);
                        if (def.AvoidOverlap && taken.Exists(other => other.Overlaps(area))) continue;
                        taken.Add(area);
                        Vector2 position = world.BlockToWorldPos(new Vector2Int(x, y));
                        placements.Add(new MoreStructuresMpCompat.StructurePlacementSync
                        {
                            StructureId = pair.Key,
                            Position = position,
                            Seed = MoreStructuresMpCompat.ComposePlacementSeed(world, pair.Key, position, placements.Count)
                        });
                        break;
                    }
                }
            }
        }

        private static IEnumerator PlaceLayer(WorldGeneration world, List<MoreStructuresMpCompat.StructurePlacementSync> placements)
        {
            for (int i = 0; i < placements.Count; i++)
            {
                if (WorldGeneration.world != world) yield break;
                var placement = placements[i];
                int done = i;
                // Clients waiting for this layer are shown how far the host got.
                MoreStructuresMpCompat.SetHostGenerationProgress(placement.StructureId, done, placements.Count);
                IEnumerator routine = PlaceStructure(placement.StructureId, placement.Position, placement.Seed,
                    fraction => MoreStructuresMpCompat.SetHostGenerationProgress(placement.StructureId, done + fraction, placements.Count));
                while (routine.MoveNext()) yield return routine.Current;
            }
            StructurePlacementSave.RecordLayer(world, placements);
            MoreStructuresMpCompat.SendGeneratedStructuresToClients(world, placements);
        }

        /// <summary>
        /// A remote client's layer: waits for the host's placements (asking again now and then, and
        /// showing the host's progress), takes none when the host does not answer at all, then places
        /// each with the host's seed.
        /// </summary>
        private static IEnumerator PlaceHostLayer(WorldGeneration world)
        {
            const float retrySeconds = 10f;
            float timeoutAt = MoreStructuresMpCompat.GetStructureSyncWaitTimeoutAt();
            float retryAt = Time.realtimeSinceStartup + retrySeconds;
            string shown = null;
            List<MoreStructuresMpCompat.StructurePlacementSync> placements;
            while (!MoreStructuresMpCompat.TryConsumePendingStructureSync(world, out placements))
            {
                if (WorldGeneration.world != world) yield break;
                if (MoreStructuresMpCompat.ShouldFallbackToEmptyHostSync(world))
                {
                    Logger?.LogWarning("The host sent no structures for this layer; none are placed until it does.");
                    MoreStructuresMpCompat.AcceptEmptyHostSync(world);
                    continue;
                }
                if (Time.realtimeSinceStartup >= timeoutAt)
                {
                    Logger?.LogWarning("The host's structures did not arrive in time; asking again later.");
                    MoreStructuresMpCompat.CancelStructureSync();
                    yield break;
                }
                if (Time.realtimeSinceStartup >= retryAt)
                {
                    retryAt = Time.realtimeSinceStartup + retrySeconds;
                    MoreStructuresMpCompat.RequestStructureSyncRetry(world);
                }
                if (MoreStructuresMpCompat.TryGetHostGenerationProgress(out string name, out float progress, out int total))
                {
                    string text = $"Waiting for the host: {name} ({Mathf.FloorToInt(progress)}/{total})";
                    if (text != shown) Logger?.LogInfo(shown = text);
                }
                yield return null;
            }
            foreach (var placement in placements)
            {
                if (WorldGeneration.world != world) yield break;
                IEnumerator routine = GenerateStructureIncrementalWithSeedForConsole(placement.StructureId, placement.Position, placement.Seed);
                while (routine.MoveNext()) yield return routine.Current;
            }
        }

        /// <summary>
        /// Picks the world layer that takes over this layer: each file for the layer by its override
        /// percent (a total above 100 is scaled down to 100), the rest of 100 keeps the game's own
        /// layer. The pick is kept per run seed, layer and distance, so a reloaded layer gets it again.
        /// </summary>
        private static WorldLayerDef SelectWorldLayer(WorldGeneration world)
        {
            string key = world.seed + ":" + world.biomeDepth + ":" + world.totalTraveled;
            if (WorldLayerSelections.TryGetValue(key, out WorldLayerDef picked)) return picked;
            if (WorldLayers.TryGetValue(world.biomeDepth, out List<WorldLayerDef> candidates) && candidates != null && candidates.Count > 0)
            {
                float roll;
                // Rolled under the layer's own seed, so the pick never uses up the structures' stream.
                using (SeededRandom.PushOverride(unchecked((world.seed * 31 + world.biomeDepth) * 31 + world.totalTraveled)))
                {
                    roll = SeededRandom.Range(0f, Mathf.Max(100f, candidates.Sum(candidate => candidate.OverridePercent)));
                }
                foreach (var candidate in candidates)
                {
                    if (roll < candidate.OverridePercent)
                    {
                        picked = candidate;
                        break;
                    }
                    roll -= candidate.OverridePercent;
                }
            }
            WorldLayerSelections[key] = picked;
            return picked;
        }

        /// <summary>
        /// Lays a world layer over the generated layer: its terrain-gen areas over the whole layer
        /// (under a seed from the run seed, the layer and its SeedOffset), then its entity rules
        /// over the game's entity spawning, which runs after the layer generation.
        /// </summary>
        private static void ApplyWorldLayer(WorldGeneration world, WorldLayerDef layer)
        {
            Logger?.LogInfo($"World layer '{layer.Title}' from {layer.SourceFile} takes over layer {world.biomeDepth + 1}.");
            var markers = new List<(string Id, bool IsObject, Vector2Int Cell)>();
            var nested = new List<(string Name, Vector2Int Cell, int Seed)>();
            using (SeededRandom.PushOverride(unchecked(world.seed * 31 + world.biomeDepth + layer.SeedOffset)))
            {
                RunTileRules(layer.TerrainGenAreas, world.width, world.height, (x, y, c) =>
                {
                    if (GlobalBlockMap.TryGetValue(c, out int block)) world.SetBlockNoUpdate(new Vector2Int(x, y), (ushort)block);
                });
                RunPlacementRules(layer.TerrainGenAreas, new TerrainCanvas
                {
                    Width = world.width,
                    Height = world.height,
                    IsSolid = (x, y) => world.GetBlock(new Vector2Int(x, y)) > 0,
                    Clear = (x, y) => world.SetBlockNoUpdate(new Vector2Int(x, y), 0)
                }, markers, nested);
                foreach (var marker in markers) StructureHelper.SpawnWorldgenEntity(marker.Id, world.BlockToWorldPos(marker.Cell));
                foreach (var inner in nested) GenerateStructureWithSeed(inner.Name, world.BlockToWorldPos(inner.Cell), inner.Seed);
            }

            // inherit keeps the game's rule, override replaces its amount per chunk and placement,
            // disable removes it, add adds a new rule.
            foreach (var rule in layer.LegacyEntityRules)
            {
                if (rule == null || !rule.Enabled) continue;
                bool SameId(EntitySpawnRule entry) => string.Equals(entry.id, rule.ID, System.StringComparison.OrdinalIgnoreCase);
                if (rule.Behavior == "override")
                {
                    foreach (var entry in world.entityRules.Where(SameId))
                    {
                        entry.minPerChunk = rule.MinPerChunk;
                        entry.maxPerChunk = rule.MaxPerChunk;
                        entry.placement = rule.Placement;
                    }
                }
                else if (rule.Behavior == "disable")
                {
                    world.entityRules.RemoveAll(SameId);
                }
                else if (rule.Behavior == "add")
                {
                    world.entityRules.Add(new EntitySpawnRule
                    {
                        id = rule.ID,
                        minPerChunk = rule.MinPerChunk,
                        maxPerChunk = rule.MaxPerChunk,
                        placement = rule.Placement,
                        spawnOffset = rule.SpawnOffset,
                        offsetDeviation = rule.OffsetDeviation,
                        randomRotation = rule.RandomRotation,
                        randomFlip = rule.RandomFlip,
                        forceFlip = rule.ForceFlip,
                        isTrap = rule.IsTrap
                    });
                }
            }
        }

        /// <summary>A grid that marker and structure rules work on; y = 0 is the bottom row.</summary>
        private sealed class TerrainCanvas
        {
            public int Width;
            public int Height;
            public System.Func<int, int, bool> IsSolid;
            public System.Action<int, int> Clear;
        }

        private static List<string> ParseIdList(string idList)
        {
            return (idList ?? string.Empty).Split(',').Select(id => id.Trim()).Where(id => id.Length > 0).ToList();
        }

        /// <summary>The loaded structure a rule names: exact, then ignoring case, then with '_' read as a space.</summary>
        private static string ResolveStructureName(TerrainGenStructureRuleDef rule)
        {
            string name = rule.StructureName?.Trim();
            rule.NormalizedStructureName = null;
            if (string.IsNullOrEmpty(name)) return null;
            foreach (string candidate in new[] { name, name.Replace('_', ' ') })
            {
                if (StructureDefinitions.ContainsKey(candidate)) return rule.NormalizedStructureName = candidate;
                string match = StructureDefinitions.Keys.FirstOrDefault(key => string.Equals(key, candidate, System.StringComparison.OrdinalIgnoreCase));
                if (match != null) return rule.NormalizedStructureName = match;
            }
            return null;
        }

        /// <summary>
        /// An area's cells, bottom-up: the whole grid for scope "world"; else its mask indices
        /// (row-major, row 0 on top) or, without any, its bounds (columns and rows from the top, inclusive).
        /// </summary>
        private static List<Vector2Int> AreaCells(TerrainGenAreaDef area, int width, int height)
        {
            var cells = new List<Vector2Int>();
            if (area.Scope == "world")
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++) cells.Add(new Vector2Int(x, y));
            }
            else if (area.MaskIndices != null && area.MaskIndices.Count > 0)
            {
                foreach (int index in area.MaskIndices)
                    if (index >= 0 && index < width * height) cells.Add(new Vector2Int(index % width, height - 1 - index / width));
            }
            else if (area.Bounds != null)
            {
                for (int row = Mathf.Max(0, area.Bounds.MinY); row <= Mathf.Min(height - 1, area.Bounds.MaxY); row++)
                    for (int x = Mathf.Max(0, area.Bounds.MinX); x <= Mathf.Min(width - 1, area.Bounds.MaxX); x++) cells.Add(new Vector2Int(x, height - 1 - row));
            }
            return cells;
        }

        /// <summary>
        /// The rule's noise as a test over cells; its offsets come from the current random stream, so
        /// each seed gives other noise. fbm sums octaves of Perlin noise, cellular is the distance to
        /// the nearest jittered feature point. A cell passes at or above the threshold, or, with
        /// stripes (the noise along one axis only), within half the band width of it; invert flips it.
        /// </summary>
        private static System.Func<int, int, bool> NoiseTest(TerrainGenNoiseSettingsDef noise)
        {
            float offsetX = SeededRandom.Range(0f, 10000f), offsetY = SeededRandom.Range(0f, 10000f);
            int salt = SeededRandom.Range(0, int.MaxValue);
            bool horizontal = noise.StripeDirection == "horizontal", vertical = noise.StripeDirection == "vertical";
            return (x, y) =>
            {
                float sx = (horizontal ? 0 : x) * noise.Frequency, sy = (vertical ? 0 : y) * noise.Frequency;
                float value = noise.NoiseType == "cellular" ? Cellular(sx, sy, salt) : Fbm(offsetX + sx, offsetY + sy, noise);
                bool pass = horizontal || vertical ? Mathf.Abs(value - noise.Threshold) <= noise.BandWidth / 2f : value >= noise.Threshold;
                return pass != noise.Invert;
            };
        }

        private static float Fbm(float x, float y, TerrainGenNoiseSettingsDef noise)
        {
            float sum = 0f, total = 0f, amplitude = 1f, scale = 1f;
            for (int octave = 0; octave < noise.Octaves; octave++)
            {
                sum += amplitude * Mathf.PerlinNoise(x * scale + octave * 31.7f, y * scale + octave * 17.3f);
                total += amplitude;
                amplitude *= noise.Gain;
                scale *= noise.Lacunarity;
            }
            return total > 0f ? sum / total : 0f;
        }

        private static float Cellular(float x, float y, int salt)
        {
            int cellX = Mathf.FloorToInt(x), cellY = Mathf.FloorToInt(y);
            float nearest = float.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int cx = cellX + dx, cy = cellY + dy;
                    float px = cx + Hash01(cx, cy, salt) - x, py = cy + Hash01(cy, cx, salt + 1) - y;
                    nearest = Mathf.Min(nearest, px * px + py * py);
                }
            }
            return Mathf.Clamp01(Mathf.Sqrt(nearest));
        }

        private static float Hash01(int x, int y, int salt)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + salt * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>Tile rules of every enabled area write their character into the cells where their noise passes.</summary>
        private static void RunTileRules(List<TerrainGenAreaDef> areas, int width, int height, System.Action<int, int, char> fill)
        {
            foreach (var area in areas ?? new List<TerrainGenAreaDef>())
            {
                if (area == null || !area.Enabled) continue;
                List<Vector2Int> cells = null;
                foreach (var rule in area.TileRules)
                {
                    if (rule == null || !rule.Enabled || string.IsNullOrEmpty(rule.TileChar)) continue;
                    cells = cells ?? AreaCells(area, width, height);
                    var passes = NoiseTest(rule);
                    foreach (var cell in cells)
                        if (passes(cell.x, cell.y)) fill(cell.x, cell.y, rule.TileChar[0]);
                }
            }
        }

        /// <summary>
        /// Marker and structure rules of every enabled area. Each places density × the area's cells
        /// (the fraction a chance), trying up to attemptCount random cells per place that pass its
        /// noise and keep minSpacing from the rule's earlier places. A marker also needs its
        /// placement (ground, ceiling, side, embedded, or all the open ones), clears clearRadius
        /// around it on its open side and sits offset cells away from the block it rests on.
        /// </summary>
        private static void RunPlacementRules(List<TerrainGenAreaDef> areas, TerrainCanvas canvas,
            List<(string Id, bool IsObject, Vector2Int Cell)> markers, List<(string Name, Vector2Int Cell, int Seed)> nested)
        {
            foreach (var area in areas ?? new List<TerrainGenAreaDef>())
            {
                if (area == null || !area.Enabled) continue;
                List<Vector2Int> cells = AreaCells(area, canvas.Width, canvas.Height);
                if (cells.Count == 0) continue;
                foreach (var rule in area.MarkerRules)
                {
                    if (rule == null || !rule.Enabled) continue;
                    List<string> ids = rule.ParsedIdList ?? (rule.ParsedIdList = ParseIdList(rule.IdList));
                    if (ids.Count == 0) continue;
                    PlaceByRule(rule, cells, rule.Density, rule.AttemptCount, rule.MinSpacing, cell =>
                    {
                        if (!TryFindSupport(canvas, cell, rule, out Vector2Int support)) return false;
                        for (int dx = -rule.ClearRadius; dx <= rule.ClearRadius && support != Vector2Int.zero; dx++)
                            for (int dy = -rule.ClearRadius; dy <= rule.ClearRadius; dy++)
                                if (dx * support.x + dy * support.y <= 0) canvas.Clear(cell.x + dx, cell.y + dy);
                        markers.Add((ids[SeededRandom.Range(0, ids.Count)], rule.Kind == "object", cell - support * rule.Offset));
                        return true;
                    });
                }
                foreach (var rule in area.StructureRules)
                {
                    if (rule == null || !rule.Enabled) continue;
                    string name = ResolveStructureName(rule);
                    if (name == null) continue;
                    PlaceByRule(rule, cells, rule.Density, rule.AttemptCount, rule.MinSpacing, cell =>
                    {
                        nested.Add((name, cell, SeededRandom.Range(int.MinValue, int.MaxValue)));
                        return true;
                    });
                }
            }
        }

        private static void PlaceByRule(TerrainGenNoiseSettingsDef noise, List<Vector2Int> cells, float density, int attempts, int minSpacing, System.Func<Vector2Int, bool> tryPlace)
        {
            var passes = NoiseTest(noise);
            // Earlier places by buckets of minSpacing cells, so a spacing check looks at 3 x 3 buckets.
            var placed = new Dictionary<Vector2Int, List<Vector2Int>>();
            int bucketSize = Mathf.Max(1, minSpacing);
            int count = ApplyMultiplier(cells.Count, density);
            for (int i = 0; i < count; i++)
            {
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    Vector2Int cell = cells[SeededRandom.Range(0, cells.Count)];
                    Vector2Int bucket = new Vector2Int(cell.x / bucketSize, cell.y / bucketSize);
                    bool tooClose = false;
                    for (int dx = -1; dx <= 1 && !tooClose && minSpacing > 0; dx++)
                        for (int dy = -1; dy <= 1 && !tooClose; dy++)
                            tooClose = placed.TryGetValue(bucket + new Vector2Int(dx, dy), out var near) && near.Exists(other => (other - cell).sqrMagnitude < minSpacing * minSpacing);
                    if (tooClose || !passes(cell.x, cell.y) || !tryPlace(cell)) continue;
                    if (!placed.TryGetValue(bucket, out var list)) placed[bucket] = list = new List<Vector2Int>();
                    list.Add(cell);
                    break;
                }
            }
        }

        /// <summary>
        /// The side a marker rests on: down (ground), up (ceiling), left or right (side; a "left"
        /// side direction wants the block on its left), zero inside a block (embedded). "all" (and
        /// any other mode) takes the first open one of ground, ceiling and side.
        /// </summary>
        private static bool TryFindSupport(TerrainCanvas canvas, Vector2Int cell, TerrainGenMarkerRuleDef rule, out Vector2Int support)
        {
            support = Vector2Int.zero;
            string mode = (rule.PlacementMode ?? string.Empty).ToLowerInvariant(), side = (rule.SideDirection ?? string.Empty).ToLowerInvariant();
            bool solid = canvas.IsSolid(cell.x, cell.y);
            if (mode == "embedded") return solid;
            if (solid) return false;
            bool any = mode != "ground" && mode != "ceiling" && mode != "side";
            var directions = new List<Vector2Int>();
            if (mode == "ground" || any) directions.Add(Vector2Int.down);
            if (mode == "ceiling" || any) directions.Add(Vector2Int.up);
            if ((mode == "side" || any) && side != "right") directions.Add(Vector2Int.left);
            if ((mode == "side" || any) && side != "left") directions.Add(Vector2Int.right);
            foreach (var direction in directions)
            {
                if (!canvas.IsSolid(cell.x + direction.x, cell.y + direction.y)) continue;
                support = direction;
                return true;
            }
            return false;
        }
    }
}
