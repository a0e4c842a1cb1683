/*
 * Carries one layer's structure placements through the game's save file. A postfix on
 * SaveSystem.SaveGame reopens the save just written, adds the placements last passed to
 * RecordLayer under a key of their own along with that layer's biome depth and distance, and
 * writes the file back. A prefix on SaveSystem.TryLoadGame reads that entry into pending before
 * the game loads. TryTakeSavedPlacements then hands pending over once, and only when the layer
 * being generated has the same biome depth and distance and no network session is running.
 * BeginLayer clears the record at the start of each layer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

        /// <summary>
        /// Holds the entry read at load time. TryTakeSavedPlacements clears it on its first call,
        /// whether or not the entry matches the layer.
        /// </summary>
        private static JObject pending;

        // Placements generated for the current layer, attached to the SaveGame
        // that follows generation.
        private static WorldGeneration recordedWorld;
        private static List<MoreStructuresMpCompat.StructurePlacementSync> recordedPlacements;
        private static int recordedBiome;
        private static int recordedTraveled;

        internal static void BeginLayer()
        {
            // Cleared at layer start so that a SaveGame made before this layer finishes placing
            // writes nothing for it.
            recordedWorld = null;
            recordedPlacements = null;
        }

        internal static void RecordLayer(WorldGeneration world,
            List<MoreStructuresMpCompat.StructurePlacementSync> placements)
        {
            recordedWorld = world;
            recordedBiome = world.biomeDepth;
            recordedTraveled = world.totalTraveled;
            // Copied, so later changes to the caller's list do not change what gets saved.
            recordedPlacements = new List<MoreStructuresMpCompat.StructurePlacementSync>(placements);
        }

        internal static bool TryTakeSavedPlacements(WorldGeneration world,
            List<MoreStructuresMpCompat.StructurePlacementSync> into)
        {
            JObject payload = pending;
            // Cleared before any check, so an entry that does not match cannot be applied to a
            // later layer.
            pending = null;
            if (payload == null || MoreStructuresMpCompat.IsNetworkRunning) return false;
            // A missing key gives null, which never equals an int, so an entry lacking biome or
            // distance is refused.
            if (payload["biome"]?.Value<int>() != world.biomeDepth ||
                payload["totalTraveled"]?.Value<int>() != world.totalTraveled) return false;

            if (payload["placements"] is JArray arr)
                foreach (var item in arr)
                {
                    // Each row is [id, x, y, seed], the layout SaveGame_Postfix writes; rows that
                    // are not arrays or are shorter than four are skipped.
                    if (!(item is JArray row) || row.Count < 4) continue;
                    into.Add(new MoreStructuresMpCompat.StructurePlacementSync
                    {
                        StructureId = row[0].Value<string>(),
                        Position = new Vector2(row[1].Value<float>(), row[2].Value<float>()),
                        Seed = row[3].Value<int>()
                    });
                }

            Logger?.LogInfo($"Restoring {into.Count} saved structure placement(s) for this layer.");
            return true;
        }

        [HarmonyPatch(typeof(SaveSystem), "TryLoadGame")]
        [HarmonyPrefix]
        private static void TryLoadGame_Prefix()
        {
            pending = null; // consumed at most once per load attempt
            // Only a run being loaded from an existing save file is read.
            if (!SaveSystem.loadedRun || !File.Exists(SavePath)) return;
            try
            {
                var root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(SavePath)));
                pending = root[SaveKey] as JObject;
            }
            catch (Exception e) { Logger?.LogWarning("Could not read saved structure placements: " + e.Message); }
        }

        [HarmonyPatch(typeof(SaveSystem), "SaveGame")]
        [HarmonyPostfix]
        private static void SaveGame_Postfix()
        {
            // Skips saving if the current world is not the one RecordLayer saw, so placements are
            // never written against another layer.
            if (recordedPlacements == null || recordedWorld == null || WorldGeneration.world != recordedWorld)
                return;
            if (MoreStructuresMpCompat.IsNetworkRunning || !File.Exists(SavePath)) return;
            try
            {
                var arr = new JArray();
                foreach (var p in recordedPlacements)
                    arr.Add(new JArray { p.StructureId, p.Position.x, p.Position.y, p.Seed });

                // The save is zipped JSON text: it is unzipped, parsed, given the placement key
                // and zipped back, which keeps every other entry in it.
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
}
