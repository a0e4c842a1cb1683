using System;
using System.Collections;
using System.Reflection;
using CUCoreLib.Networking;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Custom_Structures;

/// <summary>Marks client-owned MoreStructures objects so KrokMP ignores them for networking.</summary>
internal sealed class MoreStructuresLocalObjectMarker : MonoBehaviour
{
}

[HarmonyPatch]
internal static class MoreStructuresKrokMpPatch
{
    private static ManualLogSource logger;
    private static MethodInfo ensureNetworkRegistered;
    private static bool ensureLookupDone;

    internal static void Initialize(ManualLogSource logSource) { logger = logSource; }

    /// <summary>
    /// Clears the cached lookup, so the next Register searches for the KrokMP method again.
    /// </summary>
    internal static void Reset()
    {
        ensureNetworkRegistered = null;
        ensureLookupDone = false;
    }

    internal static void Register(GameObject obj)
    {
        // Without a running network session, objects are left alone.
        if (obj == null || !MoreStructuresMpCompat.IsNetworkRunning) return;
        // Warehouse internals and radio placeholders must remain the local authority, otherwise KrokMP
        // ownership logic replaces the RPC sender with the host or latest remote user.
        if (obj.GetComponent<BackgroundObjectIdentity>() != null
            || obj.GetComponent("SurvivorNote") != null
            || (obj.GetComponent<CrystalBehaviour>() != null && !MoreStructuresMpCompat.IsHostOrServer))
        {
            MoreStructuresMpCompat.MarkLocalObject(obj);
            return;
        }
        if (MoreStructuresMpCompat.IsRemoteClient)
        {
            // Mirror minimap-detected loot: the server owns the object, but the client that found/
            // interacted with it must keep sending the resulting collect/parent RPCs.
            if (obj.GetComponent<MoreStructuresLocalObjectMarker>() == null) obj.AddComponent<MoreStructuresLocalObjectMarker>();
            return;
        }
        // Only the host or server registers objects past this point.
        if (!MoreStructuresMpCompat.IsHostOrServer) return;
        // Only items and buildings are network-registered.
        if (obj.GetComponent<Item>() == null && obj.GetComponent<BuildingEntity>() == null) return;
        // Looked up once. If the method is missing it stays null, the invoke below is skipped, and
        // there is no retry until Reset.
        if (!ensureLookupDone)
        {
            ensureLookupDone = true;
            ensureNetworkRegistered = MultiplayerApi.FindKrokMpMethod(
                "NetObjectRegistry", "Server_EnsureItemIsNetworkRegistered", typeof(GameObject));
        }
        // A failed registration is logged, and the object stays spawned.
        try { ensureNetworkRegistered?.Invoke(null, new object[] { obj }); }
        catch (Exception exception) { logger?.LogWarning("More Structures could not register a spawned object with KrokMP: " + exception.Message); }
    }
    internal static bool ClientCheatCommandsAllowed()
    {
        // Keep More Structures usable on vanilla/offline clients and older hosts that do not
        // expose KrokMP's optional rule. Newer hosts may still restrict this explicitly.
        var type = MultiplayerApi.ResolveKrokMpType("KrokoshaScavMultiplayer");
        if (type == null) return true;
        try
        {
            // Any missing field reads as false. Client cheats need both sv_cheats and
            // AllowClientCheatCommands to be true.
            var rules = type.GetField("rules", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            var rulesType = rules?.GetType();
            var cheatsOn = rulesType?.GetField("sv_cheats")?.GetValue(rules) is bool svCheats && svCheats;
            return cheatsOn
                && rulesType.GetField("AllowClientCheatCommands")?.GetValue(rules) is bool allowClientCheats
                && allowClientCheats;
        }
        catch { return false; }
    }

    /// <summary>
    /// Harmony skips this patch when the KrokMP method cannot be found.
    /// </summary>
    private static bool Prepare() { return FindTargetMethod() != null; }
    private static MethodBase TargetMethod() { return FindTargetMethod(); }

    private static MethodBase FindTargetMethod()
    {
        return MultiplayerApi.FindKrokMpMethod("NetObjectRegistry", "ObjectCanBeIgnoredForNetwork", typeof(GameObject));
    }

    /// <summary>
    /// Only ever turns a "must network" answer into "ignore", and only for objects carrying the
    /// local marker.
    /// </summary>
    private static void Postfix(GameObject __0, ref bool __result)
    {
        if (!__result && __0 != null && __0.GetComponent<MoreStructuresLocalObjectMarker>() != null)
        {
            __result = true;
        }
    }
}

/// <summary>KrokMP may replicate CrystalSpawner's already-built native crystal in addition to the desired crystal.</summary>
[HarmonyPatch]
internal static class MoreStructuresKrokMpCrystalReplicaPatch
{
    private static MethodInfo safeDestroy;
    private static bool safeDestroyLookupDone;

    private static bool Prepare() { return TargetMethod() != null; }

    private static MethodBase TargetMethod()
    {
        return MultiplayerApi.FindKrokMpMethod("NewCoolerObjectPacketWriteReadSystem", "LoadObjectResource", null);
    }

    /// <summary>
    /// Only a remote client drops a replicated crystal, and only when its own local crystal is
    /// already at that spot.
    /// </summary>
    private static void Postfix(GameObject __result)
    {
        if (__result == null || !MoreStructuresMpCompat.IsRemoteClient) return;
        if (__result.GetComponent<CrystalBehaviour>() == null) return;
        if (!HasLocalCrystalAt(__result.transform.position)) return;
        Plugin.Run(DiscardAfterRegistration(__result));
    }

    private static bool HasLocalCrystalAt(Vector2 position)
    {
        foreach (var crystal in UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>())
        {
            if (crystal == null || crystal.GetComponent<MoreStructuresLocalObjectMarker>() == null) continue;
            // The z axis is dropped, and anything within distance 1 matches. An offset of (0.6,
            // 0.8) has a squared length of 1.0, so it counts.
            if (((Vector2)crystal.transform.position - position).sqrMagnitude <= 1f) return true;
        }
        return false;
    }

    private static IEnumerator DiscardAfterRegistration(GameObject replica)
    {
        // KrokMP assigns and sends its network identity after this postfix returns.
        yield return null;
        // The replica may have been destroyed during the frame wait.
        if (replica == null) yield break;
        if (!safeDestroyLookupDone)
        {
            safeDestroyLookupDone = true;
            safeDestroy = MultiplayerApi.FindKrokMpMethod("NetObjectRegistry", "SafeDestroyObject", typeof(GameObject));
        }
        try { safeDestroy?.Invoke(null, new object[] { replica }); }
        catch (Exception exception) { Debug.LogWarning("[MoreStructures] Could not discard a duplicate crystal replica: " + exception.Message); }
    }
}

/// <summary>KrokMP intentionally reports this unused launcher resource; its source game has no log: reference.</summary>
[HarmonyPatch]
internal static class MoreStructuresKrokMpLogPatch
{
    private static bool Prepare() { return TargetMethod() != null; }

    private static MethodBase TargetMethod()
    {
        return MultiplayerApi.FindKrokMpMethod("log", "error", typeof(string), typeof(bool));
    }

    /// <summary>
    /// Returning false skips the original log call. The message is matched both with and without
    /// its trailing space.
    /// </summary>
    private static bool Prefix(string __0)
    {
        return __0 != "Resource does not exist: lifepodbuttonheat " && __0 != "Resource does not exist: lifepodbuttonheat";
    }
}
