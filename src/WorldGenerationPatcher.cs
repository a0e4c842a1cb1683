using System.Collections;
using System.Collections.Generic;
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

        public static void ClearWorldLayerSelectionCache()
        {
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
        /// parse rolls items, loot and sequential assignments.
        /// </summary>
        private static CustomStructure BuildStructure(StructureDef def)
        {
            var structure = StructureHelper.ParseStringGrid(def.Shape, def.EffectiveBlockMap, def.EntityMap, def.ItemAssignmentsByCell,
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
        private static IEnumerator PlaceStructure(string id, Vector2 position, int seed, System.Action<float> progress)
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
                IEnumerator placement = StructureHelper.PlaceStructureIncremental(position, BuildStructure(def), progress, def.Decay);
                while (placement.MoveNext()) yield return placement.Current;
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
            if (!ModEnabled || (__instance.debugWorld && !SpawnInDebugWorld)) return;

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
            foreach (var placement in placements)
            {
                if (WorldGeneration.world != world) yield break;
                IEnumerator routine = PlaceStructure(placement.StructureId, placement.Position, placement.Seed, null);
                while (routine.MoveNext()) yield return routine.Current;
            }
            StructurePlacementSave.RecordLayer(world, placements);
        }
    }
}
