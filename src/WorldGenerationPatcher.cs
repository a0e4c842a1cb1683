using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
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
            StructureLoader.LoadCustomStructures();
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

        public static void PrepareStructureDefinition(string id, StructureDef def)
        {
        }

        public static IEnumerator GenerateStructureIncrementalWithSeedForConsole(string id, Vector2 position, int seed)
        {
            yield break;
        }

        public static void GenerateStructureWithSeed(string id, Vector2 position, int seed)
        {
        }
    }
}
