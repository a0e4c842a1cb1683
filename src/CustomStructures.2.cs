using BepInEx;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BepInEx.Logging;
using BepInEx.Configuration;

namespace Custom_Structures
{
    // Persists generated structure placements in the save file so that
    // loading a save at this layer restores them.
    internal static class StructurePlacementSave
    {
        private const string SaveKey = "moreStructuresPlacements";

        internal static BepInEx.Logging.ManualLogSource Logger;

        private static string SavePath =>
            Path.Combine(Application.persistentDataPath, "save.sv");

        private static JObject pending;

        // Placements generated for the current layer, attached to the SaveGame
        // that follows generation.
        private static WorldGeneration recordedWorld;
        private static List<MoreStructuresMpCompat.StructurePlacementSync> recordedPlacements;
        private static int recordedBiome;
        private static int recordedTraveled;

        /// <summary>
        /// Clearing here stops a layer that never calls RecordLayer from saving the previous
        /// layer's placements.
        /// </summary>
        internal static void BeginLayer()
        {
            recordedWorld = null;
            recordedPlacements = null;
        }

        internal static void RecordLayer(WorldGeneration world,
            List<MoreStructuresMpCompat.StructurePlacementSync> placements)
        {
            recordedWorld = world;
            // Biome and distance are copied now so the saved key describes the layer as generated,
            // whatever the world fields hold later.
            recordedBiome = world.biomeDepth;
            recordedTraveled = world.totalTraveled;
            // Copied so later changes to the caller's list don't alter what gets saved.
            recordedPlacements = new List<MoreStructuresMpCompat.StructurePlacementSync>(placements);
        }

        internal static bool TryTakeSavedPlacements(WorldGeneration world,
            List<MoreStructuresMpCompat.StructurePlacementSync> into)
        {
            // Taking the payload clears it first, so a saved block is offered at most once. A
            // layer that doesn't match still throws it away.
            JObject payload = pending;
            pending = null;
            // While a network session runs, saved placements are never restored.
            if (payload == null || MoreStructuresMpCompat.IsNetworkRunning) return false;
            // Both the biome depth and the distance traveled must match the recorded layer. If
            // either key is missing, the comparison is against null and fails, so nothing is
            // restored.
            if (payload["biome"]?.Value<int>() != world.biomeDepth ||
                payload["totalTraveled"]?.Value<int>() != world.totalTraveled) return false;

            if (payload["placements"] is JArray arr)
                foreach (var item in arr)
                {
                    // Rows are read in the order SaveGame_Postfix writes them: id, x, y, seed.
                    // Rows that are too short or aren't arrays are skipped, not treated as errors.
                    if (!(item is JArray row) || row.Count < 4) continue;
                    into.Add(new MoreStructuresMpCompat.StructurePlacementSync
                    {
                        StructureId = row[0].Value<string>(),
                        Position = new Vector2(row[1].Value<float>(), row[2].Value<float>()),
                        Seed = row[3].Value<int>()
                    });
                }

            Logger?.LogInfo($"Restoring {into.Count} saved structure placement(s) for this layer.");
            // Returns true whenever the layer matches, even with zero rows. An empty saved list
            // still counts as restored and is kept apart from "nothing saved".
            return true;
        }

        [HarmonyPatch(typeof(SaveSystem), "TryLoadGame")]
        [HarmonyPrefix]
        private static void TryLoadGame_Prefix()
        {
            // Reset before the early return, so a payload from an earlier load can't leak into a
            // load that isn't a resumed run.
            pending = null; // consumed at most once per load attempt
            if (!SaveSystem.loadedRun || !File.Exists(SavePath)) return;
            try
            {
                var root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(SavePath)));
                // If the key is absent or isn't an object, pending stays null.
                pending = root[SaveKey] as JObject;
            }
            catch (Exception e) { Logger?.LogWarning("Could not read saved structure placements: " + e.Message); }
        }

        [HarmonyPatch(typeof(SaveSystem), "SaveGame")]
        [HarmonyPostfix]
        private static void SaveGame_Postfix()
        {
            // Writes only while the recorded world is still the live one. A later layer's save
            // never gets an earlier layer's placements.
            if (recordedPlacements == null || recordedWorld == null || WorldGeneration.world != recordedWorld)
                return;
            // Only amends a save file that already exists. This postfix never creates one.
            if (MoreStructuresMpCompat.IsNetworkRunning || !File.Exists(SavePath)) return;
            try
            {
                var arr = new JArray();
                foreach (var p in recordedPlacements)
                    arr.Add(new JArray { p.StructureId, p.Position.x, p.Position.y, p.Seed });

                // Re-reads the file the game just wrote and replaces only this key, so all other
                // save data survives the rewrite.
                var root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(SavePath)));
                root[SaveKey] = new JObject
                {
                    ["biome"] = recordedBiome,
                    ["totalTraveled"] = recordedTraveled,
                    ["placements"] = arr
                };
                File.WriteAllBytes(SavePath, SaveSystem.Zip(JsonConvert.SerializeObject(root)));
            }
            catch (Exception e) { Logger?.LogWarning("Could not save structure placements: " + e.Message); }
        }
    }

    public class UpdateChecker : MonoBehaviour
    {
        private const string API_URL = "https://releases.example/repos/mod-author/CU-Custom-Structures/releases/latest";
        private const string PLUGIN_GUID = "com.Valnora.morestructures";
        private static bool hasChecked = false;
        private static string newVersionTag = "";
        private static bool updateAvailable = false;
        private static string currentVersion = "";
        private static bool hasNotifiedConsole = false;
        private static BepInEx.Logging.ManualLogSource Logger;
        private static UpdateChecker instance;

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            try
            {
                // If the GUID isn't loaded, currentVersion stays empty. IsNewer then fails to
                // parse it and never reports an update.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PLUGIN_GUID))
                {
                    currentVersion = "v" + BepInEx.Bootstrap.Chainloader.PluginInfos[PLUGIN_GUID].Metadata.Version.ToString();
                }
                
                // Resolved once. If it comes back null, console notification is skipped and only
                // the log warning remains.
                _logToConsole = HarmonyLib.AccessTools.Method(typeof(ConsoleScript), "LogToConsole", new System.Type[] { typeof(string) });
                
                // A static method can't start coroutines, so the first scene load creates the
                // persistent host object.
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoadedStatic;
            }
            catch (Exception) { }
        }

        private IEnumerator CheckForUpdates()
        {
            using (UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Get(API_URL))
            {
                www.SetRequestHeader("User-Agent", "MoreStructuresMod");
                yield return www.SendWebRequest();
                if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Logger.LogWarning("No internet gaming");
                    yield break;
                }
                try
                {
                    string json = www.downloadHandler.text;
                    // A plain text scan. It expects no space between the colon and the opening
                    // quote; otherwise the tag isn't found and no result is logged.
                    string searchStr = "\"tag_name\":\"";
                    int startIndex = json.IndexOf(searchStr);
                    if (startIndex != -1)
                    {
                        startIndex += searchStr.Length;
                        int endIndex = json.IndexOf("\"", startIndex);
                        string latestTag = json.Substring(startIndex, endIndex - startIndex);
                        if (IsNewer(currentVersion, latestTag))
                        {
                            updateAvailable = true;
                            newVersionTag = latestTag;
                            Logger.LogWarning($"Update Available! {currentVersion} -> {newVersionTag}");
                            StartCoroutine(TryNotifyConsole());
                        }
                        else
                        {
                            Logger.LogInfo($"More Structures is up to date! Current: {currentVersion}, Latest: {latestTag}");
                        }
                    }
                }
                catch { }
            }
        }
        
        private bool IsNewer(string current, string latest)
        {
            // The leading 'v' is stripped so tags like "v1.10.0" parse. System.Version compares
            // numerically, so 1.10.0 counts as newer than 1.2.0. A suffix such as "-beta" fails
            // TryParse and yields false.
            current = current.Trim().TrimStart('v');
            latest = latest.Trim().TrimStart('v');
            if (System.Version.TryParse(current, out var curVer) &&
                System.Version.TryParse(latest, out var latVer))
                return latVer > curVer;
            return false;
        }

        private static MethodInfo _logToConsole;

        private static void OnSceneLoadedStatic(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (instance == null)
            {
                GameObject go = new GameObject("MoreStructures_UpdateChecker");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<UpdateChecker>();
            }
            if (!hasChecked)
            {
                // Set before the request starts, so only one check runs per process even if it
                // fails.
                hasChecked = true;
                instance.StartCoroutine(instance.CheckForUpdates());
            }
            // A later scene load retries the notice when an earlier attempt found no console.
            if (updateAvailable && !hasNotifiedConsole)
            {
                instance.StartCoroutine(instance.TryNotifyConsole());
            }
        }

        private IEnumerator TryNotifyConsole()
        {
            if (hasNotifiedConsole || !updateAvailable) yield break;
            yield return new WaitForSeconds(1.0f);
            ConsoleScript console = null;
            int attempts = 0;
            // After the 1 s delay, polls up to 50 times at 0.2 s, roughly 10 s more, then gives up
            // until the next scene load.
            while (console == null && attempts < 50)
            {
                console = UnityEngine.Object.FindObjectOfType<ConsoleScript>();
                if (console == null)
                {
                    attempts++;
                    yield return new WaitForSeconds(0.2f);
                }
            }
            
            if (console != null && _logToConsole != null)
            {
                try
                {
                    string msg = $"<color=#FFA500>Custom Structures</color> update available! {currentVersion} -> {newVersionTag}";
                    _logToConsole.Invoke(console, new object[] { msg });
                    // Set only after a successful call, so a failed invoke is retried on a later
                    // scene load.
                    hasNotifiedConsole = true;
                }
                catch (Exception) { }
            }
        }
    }

    public static class SeededRandom
    {
        /// <summary>
        /// The two stacks move together. PushOverride pushes both and Dispose pops both, so the top
        /// seed always matches the top generator.
        /// </summary>
        private static readonly System.Collections.Generic.Stack<System.Random> _rngOverrides = new System.Collections.Generic.Stack<System.Random>();
        private static readonly System.Collections.Generic.Stack<int> _rngOverrideSeeds = new System.Collections.Generic.Stack<int>();

        private sealed class SeededRandomOverrideScope : System.IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                // Guarded so a second Dispose can't pop an entry that belongs to another scope.
                // Dispose removes the top entry, not its own, so nested scopes must be disposed in
                // reverse order.
                if (disposed) return;
                disposed = true;
                if (_rngOverrides.Count > 0) _rngOverrides.Pop();
                if (_rngOverrideSeeds.Count > 0) _rngOverrideSeeds.Pop();
            }
        }
        
        private static bool _initialized = false;
        private static bool _qolModPresent = false;
        private static Type _seedManagerType;
        private static FieldInfo _isSeededField;
        private static FieldInfo _currentSeedField;
        private static Type _seededRunPatcherType;
        private static MethodInfo _getSeededRangeInt;
        private static MethodInfo _getSeededRangeFloat;
        private static MethodInfo _getSeededValue;
        
        public static bool IsSeeded
        {
            get
            {
                EnsureInitialized();
                if (!_qolModPresent || _isSeededField == null) return false;
                // Network sessions always report unseeded, so the seeded-run add-on is never
                // consulted then. CurrentSeed has no such check.
                if (MoreStructuresMpCompat.IsNetworkRunning) return false;
                return (bool)_isSeededField.GetValue(null);
            }
        }
        
        public static int CurrentSeed
        {
            get
            {
                EnsureInitialized();
                if (!_qolModPresent || _currentSeedField == null) return 0;
                return (int)_currentSeedField.GetValue(null);
            }
        }
        
        private static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before the lookups, so they run once per process even if they throw.
            _initialized = true;
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.qol_unknown"))
                {
                    _seedManagerType = AccessTools.TypeByName("QoL_Unknown.SeedManager");
                    _seededRunPatcherType = AccessTools.TypeByName("QoL_Unknown.SeededRunPatcher");
                    if (_seedManagerType != null)
                    {
                        _isSeededField = AccessTools.Field(_seedManagerType, "IsSeeded");
                        _currentSeedField = AccessTools.Field(_seedManagerType, "CurrentSeed");
                    }
                    if (_seededRunPatcherType != null)
                    {
                        _getSeededRangeInt = AccessTools.Method(_seededRunPatcherType, "GetSeededRange", new Type[] { typeof(int), typeof(int) });
                        _getSeededRangeFloat = AccessTools.Method(_seededRunPatcherType, "GetSeededRange", new Type[] { typeof(float), typeof(float) });
                        _getSeededValue = AccessTools.Method(_seededRunPatcherType, "GetSeededValue");
                    }
                    // Counts as present with just the type and the IsSeeded field. The range
                    // methods may still be null, which each call checks.
                    _qolModPresent = _seedManagerType != null && _isSeededField != null;
                }
            }
            catch { _qolModPresent = false; }
        }
        
        public static void InitializeForStructures()
        {
            EnsureInitialized();
            if (IsSeeded && WorldGeneration.world != null)
            {
                int traveled = WorldGeneration.world.totalTraveled;
                // Mixes the run seed with distance traveled, so each layer gets its own
                // reproducible stream. For example, seed 1 and traveled 2 give 1 + 530887152 +
                // 99999 = 530987152. From traveled 9 the product exceeds int.MaxValue and wraps in
                // the default unchecked context.
                _isolatedRng = new System.Random(CurrentSeed + (traveled * 265443576) + 99999);
            }
            else 
            {
                _isolatedRng = null;
            }
        }
        
        private static System.Random _isolatedRng;
        
        public static int Range(int min, int max)
        {
            EnsureInitialized();
            // Source priority is: pushed override, then the per-layer isolated stream, then the
            // seeded-run add-on, then Unity. System.Random.Next treats max as exclusive and throws
            // when min > max.
            if (_rngOverrides.Count > 0) return _rngOverrides.Peek().Next(min, max);
            if (_isolatedRng != null) return _isolatedRng.Next(min, max);
            // If the reflective call throws, the code falls through to Unity's generator, so that
            // roll is no longer seeded.
            if (_qolModPresent && IsSeeded && _getSeededRangeInt != null) { try { return (int)_getSeededRangeInt.Invoke(null, new object[] { min, max }); } catch { } }
            return UnityEngine.Random.Range(min, max);
        }
        
        public static float Range(float min, float max)
        {
            EnsureInitialized();
            // Yields values in [min, max), never max itself. UnityEngine.Random.Range(float,
            // float) can return max.
            if (_rngOverrides.Count > 0) return min + (float)_rngOverrides.Peek().NextDouble() * (max - min);
            if (_isolatedRng != null) return min + (float)_isolatedRng.NextDouble() * (max - min);
            if (_qolModPresent && IsSeeded && _getSeededRangeFloat != null) { try { return (float)_getSeededRangeFloat.Invoke(null, new object[] { min, max }); } catch { } }
            return UnityEngine.Random.Range(min, max);
        }
        
        public static float Value
        {
            get 
            { 
                EnsureInitialized(); 
                if (_rngOverrides.Count > 0) return (float)_rngOverrides.Peek().NextDouble();
                if (_isolatedRng != null) return (float)_isolatedRng.NextDouble();
                if (_qolModPresent && IsSeeded && _getSeededValue != null) { try { return (float)_getSeededValue.Invoke(null, null); } catch { } } 
                return UnityEngine.Random.value; 
            }
        }

        public static System.IDisposable PushOverride(int seed)
        {
            _rngOverrides.Push(new System.Random(seed));
            _rngOverrideSeeds.Push(seed);
            // Until this scope is disposed, every Range and Value call draws from the override.
            return new SeededRandomOverrideScope();
        }

        /// <summary>
        /// Peeks without consuming. Reports 0 and false when no override is active.
        /// </summary>
        public static bool TryGetOverrideSeed(out int seed)
        {
            if (_rngOverrideSeeds.Count > 0)
            {
                seed = _rngOverrideSeeds.Peek();
                return true;
            }

            seed = 0;
            return false;
        }
    }

    public class EntityPrecisePos
    {
        public int GridX;
        public int GridY;
        public float OffsetX;
        public float OffsetY;
        public float Rotation;
        public bool FlipX;
        public bool FlipY;
        public float Scale = 1f;
    }

    public class StructureDef
    {
        public string[] Shape;
        public string[] BackgroundShape;
        public string[] HiddenForegroundShape;
        public System.Collections.Generic.List<string[]> HiddenForegroundShapes;
        public bool AvoidOverlap;
        public float Decay;
        public System.Collections.Generic.Dictionary<char, string> EntityMap;
        public System.Collections.Generic.Dictionary<int, ItemAssignmentDef> ItemAssignmentsByCell;
        public System.Collections.Generic.Dictionary<int, string> ObjectAssignmentsByCell;
        public System.Collections.Generic.Dictionary<int, string> TileAssignmentsByCell;
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, string>> ItemCustomPropertiesByCell;
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, string>> ObjectCustomPropertiesByCell;
        public string SequentialItems;
        public System.Collections.Generic.Dictionary<char, int> BlockMapOverrides;
        public System.Collections.Generic.List<EntityPrecisePos> PrecisePlacements;
        public int[] SpawnCounts;
        public System.Collections.Generic.Dictionary<char, LootRuleDef> LootRulesByMarker;
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LootPoolEntryDef>> LootPools;
        public System.Collections.Generic.List<WallNoteDef> WallNotes;
        public System.Collections.Generic.List<TerrainGenAreaDef> TerrainGenAreas;
        public System.Collections.Generic.Dictionary<char, int> EffectiveBlockMap;
        public System.Collections.Generic.Dictionary<char, string> EffectiveCustomTileMap;
        public CustomStructure CompiledStructure;
        public bool HasDynamicGeneration;
    }

    public class TerrainGenMaskBoundsDef
    {
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }

    public class TerrainGenNoiseSettingsDef
    {
        public string NoiseType = "fbm";
        public float Frequency = 0.08f;
        public int Octaves = 4;
        public float Lacunarity = 2f;
        public float Gain = 0.5f;
        public float Threshold = 0.55f;
        public bool Invert = false;
        public float BandWidth = 0.2f;
        public string StripeDirection = "none";
    }

    public class TerrainGenTileRuleDef : TerrainGenNoiseSettingsDef
    {
        public string Id;
        public string Name;
        public bool Enabled = true;
        public string TileChar = "#";
    }

    public class TerrainGenMarkerRuleDef : TerrainGenNoiseSettingsDef
    {
        public string Id;
        public string Name;
        public bool Enabled = true;
        public string Kind = "item";
        public string IdList;
        public System.Collections.Generic.List<string> ParsedIdList;
        public string PlacementMode = "all";
        public string SideDirection = "both";
        public float Density = 0.02f;
        public int AttemptCount = 48;
        public int MinSpacing = 3;
        public int ClearRadius = 1;
        public int Offset = 0;
    }

    public class TerrainGenStructureRuleDef : TerrainGenNoiseSettingsDef
    {
        public string Id;
        public string Name;
        public bool Enabled = true;
        public string StructureName;
        public string NormalizedStructureName;
        public float Density = 0.005f;
        public int AttemptCount = 24;
        public int MinSpacing = 12;
    }

    public class TerrainGenAreaDef
    {
        public string Id;
        public string Name;
        public TerrainGenMaskBoundsDef Bounds;
        public System.Collections.Generic.List<int> MaskIndices = new System.Collections.Generic.List<int>();
        public bool Enabled = true;
        public string Scope = "mask";
        public System.Collections.Generic.List<TerrainGenTileRuleDef> TileRules = new System.Collections.Generic.List<TerrainGenTileRuleDef>();
        public System.Collections.Generic.List<TerrainGenMarkerRuleDef> MarkerRules = new System.Collections.Generic.List<TerrainGenMarkerRuleDef>();
        public System.Collections.Generic.List<TerrainGenStructureRuleDef> StructureRules = new System.Collections.Generic.List<TerrainGenStructureRuleDef>();
    }

    public class ItemAssignmentEntryDef
    {
        public string Value;
        public float Percent = 100f;
        public float ConditionPercent = 100f;
    }

    public class ItemAssignmentDef
    {
        public string Mode = "single";
        public System.Collections.Generic.List<ItemAssignmentEntryDef> Entries = new System.Collections.Generic.List<ItemAssignmentEntryDef>();
        public int MaxDrops = 1;
        public bool RollIndependent = true;
    }

    public class LootPoolEntryDef
    {
        public string ItemID;
        public int Weight = 1;
    }

    public class LootRuleDef
    {
        public char Marker;
        public string PoolID;
        public float Chance = 1f;
        public int Min = 1;
        public int Max = 1;
    }

    public class WallNoteDef
    {
        public int X;
        public int Y;
        public float OffsetX;
        public float OffsetY;
        public string Text;
        public string Font;
        public string LayerID;
        public int Size = 14;
        public string Color = "#FFFFFF";
    }

    public class CustomWorldLayerEntityRuleDef
    {
        public string ID;
        public float MinPerChunk;
        public float MaxPerChunk;
        public float SpawnOffset;
        public float OffsetDeviation;
        public float RandomRotation;
        public bool RandomFlip;
        public bool ForceFlip;
        public bool IsTrap;
        public bool Enabled = true;
        public string Behavior = "inherit";
        public string Placement = "ground";
    }

    public class WorldLayerDef
    {
        public int TargetDepth;
        public float OverridePercent;
        public int SeedOffset;
        public string Title;
        public string SourceFile;
        public System.Collections.Generic.List<TerrainGenAreaDef> TerrainGenAreas = new System.Collections.Generic.List<TerrainGenAreaDef>();
        public System.Collections.Generic.List<CustomWorldLayerEntityRuleDef> LegacyEntityRules = new System.Collections.Generic.List<CustomWorldLayerEntityRuleDef>();
    }
}
