using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures;

internal class ConsoleScriptPatcher
{
    private static ManualLogSource Logger;
    private static readonly string[] NonLiquidContainerIds =
    {
        "trashbag", "plasticbag", "gravbag", "purse", "pouch",
        "brokenbag", "box", "toolbox", "medkit", "smallpack",
        "duffelbag", "bigpack", "legpouch", "materialpouch", "fannypack",
        "bandolier", "belt"
    };
    private const bool EnableCommunityWebappCommands = true;
    private static System.Reflection.MethodInfo _logToConsole;
    private static System.Reflection.MethodInfo _checkArgumentCount;
    private static System.Reflection.MethodInfo _checkForWorld;
    private static System.Reflection.MethodInfo _parseBool;
    private static System.Reflection.MethodInfo _parseFloat;
    
    public static void Initialize(ManualLogSource logger)
    {
        Logger = logger;
        
        // Cache methods once during initialization
        _logToConsole = AccessTools.Method(typeof(ConsoleScript), "LogToConsole", [typeof(string)]);
        _checkArgumentCount = AccessTools.Method(typeof(ConsoleScript), "CheckArgumentCount", [typeof(string[]), typeof(int)]);
        _checkForWorld = AccessTools.Method(typeof(ConsoleScript), "CheckForWorld");
        _parseBool = AccessTools.Method(typeof(ConsoleScript), "ParseBool", [typeof(string)]);
        _parseFloat = AccessTools.Method(typeof(ConsoleScript), "ParseFloat", [typeof(string)]);
        
        var harmony = new Harmony("com.Valnora.morestructures.console");
        harmony.PatchAll(typeof(ConsoleScriptPatcher));
    }
    
    // Helper methods using cached methods
    private static void LogToConsole(ConsoleScript instance, string text) => _logToConsole.Invoke(instance, [text]);
    private static void CheckArgumentCount(ConsoleScript instance, string[] args, int desired) => _checkArgumentCount.Invoke(instance, System.Reflection.BindingFlags.DoNotWrapExceptions, null, [args, desired], null);
    private static void CheckForWorld(ConsoleScript instance) => _checkForWorld.Invoke(instance, System.Reflection.BindingFlags.DoNotWrapExceptions, null, null, null);
    private static bool ParseBool(ConsoleScript instance, string s) => (bool)_parseBool.Invoke(instance, System.Reflection.BindingFlags.DoNotWrapExceptions, null, [s], null);
    private static float ParseFloat(ConsoleScript instance, string s) => (float)_parseFloat.Invoke(instance, System.Reflection.BindingFlags.DoNotWrapExceptions, null, [s], null);

    internal static int ReloadStructuresAndRefreshCommands()
    {
        var loadedStructures = StructureLoader.ReloadStructures();
        CommunityStructureBrowser.InvalidateInstalledEntries();
        InvalidateStructureCommandAliases();
        RefreshStructureCommandAutofill();
        return loadedStructures;
    }

    private static void RefreshStructureCommandAutofill()
    {
        if (ConsoleScript.Commands == null || ConsoleScript.Commands.Count == 0)
        {
            return;
        }

        var aliases = GetStructureCommandAliases();
        UpdateCommandAutofill("structure", aliases);
        UpdateCommandAutofill("locatestructure", aliases);
        UpdateCommandAutofill("structurespawns", aliases);
    }

    private static void UpdateCommandAutofill(string commandName, List<string> values)
    {
        var command = ConsoleScript.Commands.FirstOrDefault(cmd =>
            string.Equals(cmd.name, commandName, StringComparison.OrdinalIgnoreCase));
        if (command == null)
        {
            return;
        }

        command.argAutofill ??= new Dictionary<int, List<string>>();
        command.argAutofill[0] = values;
    }

    private static List<string> _cachedStructureAliases;
    private static int _cachedStructureAliasCount = -1;

    private static List<string> BuildStructureCommandAliases()
    {
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var structureId in WorldGenerationPatcher.StructureDefinitions.Keys)
        {
            if (structureId.IndexOf(' ') >= 0)
            {
                aliases.Add(structureId.Replace(' ', '_'));
            }
            else
            {
                aliases.Add(structureId);
            }
        }

        return aliases.ToList();
    }

    private static List<string> GetStructureCommandAliases()
    {
        var currentCount = WorldGenerationPatcher.StructureDefinitions.Count;
        if (_cachedStructureAliases != null && _cachedStructureAliasCount == currentCount)
        {
            return _cachedStructureAliases;
        }

        _cachedStructureAliases = BuildStructureCommandAliases()
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _cachedStructureAliasCount = currentCount;

        return _cachedStructureAliases;
    }

    private static void InvalidateStructureCommandAliases()
    {
        _cachedStructureAliases = null;
        _cachedStructureAliasCount = -1;
    }

    private static bool TryResolveStructureId(string rawInput, out string resolvedId)
    {
        resolvedId = null;
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return false;
        }

        var trimmedInput = rawInput.Trim();
        if (WorldGenerationPatcher.StructureDefinitions.ContainsKey(trimmedInput))
        {
            resolvedId = trimmedInput;
            return true;
        }

        var spacedVariant = trimmedInput.Replace('_', ' ');
        if (WorldGenerationPatcher.StructureDefinitions.ContainsKey(spacedVariant))
        {
            resolvedId = spacedVariant;
            return true;
        }

        return false;
    }

    private enum StructureSpawnAnchor
    {
        Cursor,
        Player,
        Middle
    }

    private static bool TryParseStructureSpawnAnchor(string rawInput, out StructureSpawnAnchor anchor)
    {
        anchor = StructureSpawnAnchor.Cursor;
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return false;
        }

        switch (rawInput.Trim().ToLowerInvariant())
        {
            case "player":
                anchor = StructureSpawnAnchor.Player;
                return true;
            case "middle":
                anchor = StructureSpawnAnchor.Middle;
                return true;
            default:
                return false;
        }
    }

    private static Vector2 GetStructureSpawnPosition(StructureSpawnAnchor anchor)
    {
        switch (anchor)
        {
            case StructureSpawnAnchor.Player:
                if (PlayerCamera.main == null || PlayerCamera.main.body == null)
                {
                    throw new Exception("Player position is unavailable.");
                }

                return PlayerCamera.main.body.transform.position;
            case StructureSpawnAnchor.Middle:
                return Vector2.zero;
            default:
                if (Camera.main == null)
                {
                    throw new Exception("Main camera is unavailable.");
                }

                return Camera.main.ScreenToWorldPoint(Input.mousePosition);
        }
    }

    [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    [HarmonyPostfix]
    private static void RegisterAllCommands_Postfix(ConsoleScript __instance)
    {
        var console = __instance;
    
        ConsoleScript.Commands.Add(new Command("structure", 
            "Spawns a structure at your cursor, player, or world middle.", 
            (args) =>
            {
                if (args.Length < 2) throw new Exception("Usage: structure <id> [player|middle]");
                var inputParts = args.Skip(1).ToList();
                var spawnAnchor = StructureSpawnAnchor.Cursor;
                var structureInput = string.Join(" ", inputParts);

                if (inputParts.Count >= 2 &&
                    TryParseStructureSpawnAnchor(inputParts[^1], out var parsedAnchor))
                {
                    var structurePrefix = string.Join(" ", inputParts.Take(inputParts.Count - 1));
                    if (MoreStructuresMpCompat.IsRemoteClient || TryResolveStructureId(structurePrefix, out _))
                    {
                        spawnAnchor = parsedAnchor;
                        structureInput = structurePrefix;
                    }
                }

                if (MoreStructuresMpCompat.IsRemoteClient)
                {
                    var remoteSpawnPosition = GetStructureSpawnPosition(spawnAnchor);
                    var cleanId = structureInput.Trim();
                    if (MoreStructuresMpCompat.TryRequestConsoleStructureSpawn(cleanId, remoteSpawnPosition))
                    {
                        LogToConsole(console,
                            $"Requested host spawn for '{cleanId}' at {remoteSpawnPosition} ({spawnAnchor.ToString().ToLowerInvariant()})");
                    }
                    else
                    {
                        LogToConsole(console, $"Could not send host spawn request for '{cleanId}'.");
                    }

                    return;
                }

                if (TryResolveStructureId(structureInput, out var id))
                {
                    var spawnPosition = GetStructureSpawnPosition(spawnAnchor);
                    var spawnSeed = MoreStructuresMpCompat.ComposeConsoleSeed(id, spawnPosition);
                    Plugin.Run(WorldGenerationPatcher.GenerateStructureIncrementalWithSeedForConsole(id, spawnPosition, spawnSeed));
                    MoreStructuresMpCompat.RecordAuthoritativePlacement(id, spawnPosition, spawnSeed);
                    MoreStructuresMpCompat.RelayConsoleStructureSpawn(id, spawnPosition, spawnSeed);
                    LogToConsole(console, $"Spawned '{id}' at {spawnPosition} ({spawnAnchor.ToString().ToLowerInvariant()})");
                }
                else throw new Exception($"Structure '{structureInput}' not found!");
            },
            new Dictionary<int, List<string>> { [0] = GetStructureCommandAliases() }));
        
        ConsoleScript.Commands.Add(new Command("locatestructure", 
            "Teleports to the nearest generated instance of a structure.", 
            (args) =>
            {
                if (args.Length < 2) throw new Exception("Usage: locatestructure <id>");
                CheckForWorld(console);
            
                var input = string.Join(" ", args.Skip(1).ToArray());
                if (!TryResolveStructureId(input, out var id)) 
                    throw new Exception($"Structure '{input}' not found!");
            
                var playerPos = PlayerCamera.main.body.transform.position;
                Vector2 nearestLoc = Vector2.zero;
                bool found = false;
                float minDistance = float.MaxValue;
            
                if (WorldGenerationPatcher.StructureLocations.TryGetValue(id, out var locations) && locations.Count > 0)
                {
                    foreach (var loc in locations)
                    {
                        float dist = Vector2.Distance(playerPos, loc);
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                            nearestLoc = loc;
                            found = true;
                        }
                    }
                }
            
                if (found)
                {
                    PlayerCamera.main.body.transform.position = nearestLoc;
                    PlayerCamera.main.transform.position = nearestLoc;
                    LogToConsole(console, $"Teleported to nearest '{id}' at {nearestLoc} ({minDistance:F1}m away).");
                }
                else
                {
                    throw new Exception($"No instances of '{id}' found in this world generation.");
                }
            },
            new Dictionary<int, List<string>> { [0] = GetStructureCommandAliases() }));

        ConsoleScript.Commands.Add(new Command("togglemorestructures", 
            "Enables or disables custom structure generation.", 
            (args) =>
            {
                CheckArgumentCount(console, args, 1);
                bool state = ParseBool(console, args[1]);
                WorldGenerationPatcher.ModEnabled = state;
                PlayerPrefs.SetInt("MoreStructures_Enabled", state ? 1 : 0);
                PlayerPrefs.Save();
                LogToConsole(console, $"More Structures set to: {state}. (Changes apply on next generation/restart)");
            },
            new Dictionary<int, List<string>> { [0] = new List<string> { "true", "false" } }));
        
        ConsoleScript.Commands.Add(new Command(
            "reloadstructures",
            "Reloads structure and custom layer files without restarting.",
            (_) =>
            {
                var loadedStructures = ReloadStructuresAndRefreshCommands();
                var loadedLayerEntries = WorldGenerationPatcher.WorldLayers.Values.Sum(entries => entries?.Count ?? 0);
                LogToConsole(console, $"Reloaded {loadedStructures} structures and {loadedLayerEntries} World layer files from disk.");
            }));
            
        ConsoleScript.Commands.Add(new Command(
            "structuremulti",
            "Sets a multiplier for all structure spawn rates. Fractional results become probabilities.",
            (args) =>
            {
                CheckArgumentCount(console, args, 1);
                float mult = ParseFloat(console, args[1]);
                if (mult < 0) throw new Exception("I can't have a negative structure now can I? :>");
                
                WorldGenerationPatcher.StructureMultiplier = mult;
                PlayerPrefs.SetFloat("MoreStructures_Multiplier", mult);
                PlayerPrefs.Save();
                LogToConsole(
                    console,
                    $"Structure spawn multiplier set to {mult:F2}x. (e.g., 16 spawns -> ~{WorldGenerationPatcher.ApplyMultiplier(16, mult)} spawns, changes apply on next generation)");
            },
            null,
            new (string name, string description)[]
            {
                ("float multiplier", "The multiplier to apply to all structure spawn counts (e.g., 0.5 = half, 2.0 = double)")
            }));

        ConsoleScript.Commands.Add(new Command(
            "structurespawns",
            "Shows or overrides a structure's per-layer spawn counts. Usage: structurespawns <id> [<layer> <count|reset> | reset]",
            (args) =>
            {
                if (args.Length < 2) throw new Exception("Usage: structurespawns <id> [<layer> <count|reset> | reset]");
                var inputParts = args.Skip(1).ToList();

                int? targetLayer = null;
                var spawnCount = -1;
                var resetAll = false;
                var structureInput = string.Join(" ", inputParts);

                var lastLayerToken = inputParts[^1];
                var lastIsReset = string.Equals(lastLayerToken, "reset", StringComparison.OrdinalIgnoreCase);
                if (inputParts.Count >= 3 &&
                    int.TryParse(inputParts[^2], out var parsedLayerNumber) &&
                    (lastIsReset || int.TryParse(lastLayerToken, out spawnCount)) &&
                    TryResolveStructureId(string.Join(" ", inputParts.Take(inputParts.Count - 2)), out _))
                {
                    targetLayer = parsedLayerNumber - 1;
                    if (lastIsReset)
                    {
                        spawnCount = -1;
                    }
                    structureInput = string.Join(" ", inputParts.Take(inputParts.Count - 2));
                }
                else if (inputParts.Count >= 2 && lastIsReset &&
                         TryResolveStructureId(string.Join(" ", inputParts.Take(inputParts.Count - 1)), out _))
                {
                    resetAll = true;
                    structureInput = string.Join(" ", inputParts.Take(inputParts.Count - 1));
                }

                if (!TryResolveStructureId(structureInput, out var id))
                {
                    throw new Exception($"Structure '{structureInput}' not found!");
                }

                if (resetAll)
                {
                    CommunityStructureLocalPrefs.ClearLayerSpawnOverrides(id);
                }
                else if (targetLayer != null)
                {
                    var layerIndex = targetLayer.Value;
                    if (layerIndex < 0 || layerIndex >= StructureLoader.MaxLayerCount)
                    {
                        throw new Exception($"Layer must be between 1 and {StructureLoader.MaxLayerCount}.");
                    }
                    if (spawnCount > CommunityStructureLocalPrefs.MaxLayerSpawnCount || (spawnCount < 0 && !lastIsReset))
                    {
                        throw new Exception($"Count must be between 0 and {CommunityStructureLocalPrefs.MaxLayerSpawnCount}.");
                    }

                    CommunityStructureLocalPrefs.SetLayerSpawnOverride(id, layerIndex, spawnCount);
                }

                StructureDef definition = null;
                var definitionFound = WorldGenerationPatcher.StructureDefinitions.TryGetValue(id, out definition);
                var definitionSpawnCounts = definitionFound ? definition?.SpawnCounts : null;
                var values = new List<string>();
                for (var i = 0; i < StructureLoader.MaxLayerCount; i++)
                {
                    var baseCount = CommunityStructureLocalPrefs.GetBaseSpawnCount(id, definitionSpawnCounts, i);
                    values.Add(CommunityStructureLocalPrefs.HasLayerSpawnOverride(id, i)
                        ? $"{i + 1}:{baseCount}*"
                        : $"{i + 1}:{baseCount}");
                }

                LogToConsole(
                    console,
                    $"'{id}' base spawns per layer ( * = your override, changes apply on next generation): " + string.Join("  ", values));
            },
            new Dictionary<int, List<string>> { [0] = GetStructureCommandAliases() }));

        ConsoleScript.Commands.Add(new Command(
            "triggersignal",
            "Dispatches a MoreStructures signal ID to listeners.",
            (args) =>
            {
                CheckArgumentCount(console, args, 1);
                var signalId = args[1]?.Trim();
                if (string.IsNullOrWhiteSpace(signalId))
                    throw new Exception("Signal ID cannot be empty.");

                var listeners = StructureSignalRuntime.EmitManual(signalId);
                LogToConsole(console, $"Signal '{signalId}' dispatched to {listeners} listener(s).");
            },
            null,
            new (string name, string description)[]
            {
                ("string signalId", "Signal ID to dispatch (for testing wiring/logic).")
            }));

        ConsoleScript.Commands.Add(new Command(
            "dumpcontainercaps",
            "Prints maxWeight/maxWeightPerItem for known non-liquid container prefabs.",
            (args) =>
            {
                var inspected = 0;
                var missing = 0;

                LogToConsole(console, "Container caps:");
                foreach (var id in NonLiquidContainerIds)
                {
                    var prefab = Resources.Load<GameObject>(id);
                    if (prefab == null)
                    {
                        missing++;
                        LogToConsole(console, $"{{ id: \"{id}\", missing: true }}");
                        continue;
                    }

                    var inspectedInstance = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                    if (inspectedInstance != null && inspectedInstance.TryGetComponent(out Container container))
                    {
                        inspected++;
                        LogToConsole(console, $"{{ id: \"{id}\", maxWeight: {container.maxWeight:0.###}, maxWeightPerItem: {container.maxWeightPerItem:0.###} }}");
                    }
                    else
                    {
                        missing++;
                        LogToConsole(console, $"{{ id: \"{id}\", missingContainer: true }}");
                    }

                    if (inspectedInstance != null)
                    {
                        UnityEngine.Object.Destroy(inspectedInstance);
                    }
                }

                LogToConsole(console, $"dumpcontainercaps complete. found={inspected}, missing={missing}");
            }));

        ConsoleScript.Commands.Add(new Command(
            "downloadstructure",
            "Downloads and installs a community structure. Usage: downloadstructure <share link|id|name>",
            (args) =>
            {
                if (args.Length < 2)
                {
                    throw new Exception("Usage: downloadstructure <share link|id|name>");
                }

                var query = string.Join(" ", args.Skip(1));
                LogToConsole(console, $"Downloading '{query}'...");
                CommunityStructureBrowser.DownloadFromConsoleInput(query, (success, message) =>
                {
                    if (console != null)
                    {
                        LogToConsole(console, message);
                    }

                    Logger?.Log(success ? LogLevel.Info : LogLevel.Warning, message);
                });
            },
            null,
            new (string name, string description)[]
            {
                ("string query", "A webapp share link, structure ID, or structure name.")
            }));

        ConsoleScript.Commands.Add(new Command(
            "structurebrowser",
            "Controls the in-game community structure browser UI. Usage: structurebrowser [toggle|refresh]",
            (args) =>
            {
                var mode = args.Length > 1 ? (args[1] ?? string.Empty).Trim().ToLowerInvariant() : "toggle";
                switch (mode)
                {
                    case "toggle":
                        var wasOpen = CommunityStructureBrowserUI.IsVisible;
                        CommunityStructureBrowserUI.Toggle();
                        if (CommunityStructureBrowserUI.IsVisible)
                        {
                            LogToConsole(console, "Structure browser opened.");
                        }
                        else
                        {
                            LogToConsole(console, wasOpen
                                ? "Structure browser closed."
                                : string.IsNullOrWhiteSpace(CommunityStructureBrowserUI.LastError)
                                    ? "Structure browser failed to open."
                                    : $"Structure browser failed to open. {CommunityStructureBrowserUI.LastError}");
                        }
                        break;
                    case "refresh":
                        CommunityStructureBrowserUI.Show();
                        CommunityStructureBrowserUI.RefreshFromUi();
                        LogToConsole(console, CommunityStructureBrowserUI.IsVisible
                            ? $"Structure browser refresh requested."
                            : $"Structure browser failed to open for refresh. {CommunityStructureBrowserUI.LastError}");
                        break;
                    default:
                        throw new Exception("Usage: structurebrowser [toggle|refresh]");
                }
            }));
    }
}
