/*
 * Marks lobbies from hosts running this mod and adds a "+" after the layer title of those lobbies
 * in the multiplayer server browser. Initialize creates a hidden persistent driver object whose
 * Update keeps calling TryPatch until the multiplayer plugin's types can be resolved by reflection
 * and its methods patched. On the host side, a postfix on Server_UpdateLobbyData writes
 * MetadataKey = "1" into the current Steam lobby's data. On the browser side, the render prefix
 * takes the filtered server list and each BeginVertical with the box style moves to the next row.
 * Label prefixes then append the badge when the label equals a localized layer title and that
 * row's lobby has the key or matches the local server's name. The finalizer clears this render
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures;

internal static class MultiplayerLobbyBrowserBadgePatcher
{
    /// <summary>
    /// Lobby data key written by the host and read back from browser entries; only the exact value
    /// "1" counts as flagged.
    /// </summary>
    private const string MetadataKey = "CUSTOM_STRUCTURES_MOD_PRESENT";
    private const string LayerBadge = "+";
    private static ManualLogSource Logger;
    private static Harmony harmony;
    /// <summary>
    /// Only limits the "waiting" log message to a single line; it does not stop the driver from
    /// retrying.
    /// </summary>
    private static bool patchAttempted;
    private static bool patched;

    /// <summary>
    /// Reflection cache filled lazily by EnsureReflected; each member stays null until it resolves,
    /// and null members are looked up again on the next call.
    /// </summary>
    private static Type kSteamType;
    private static Type lobbyType;
    private static Type netType;
    private static Type netPublicServerInfoType;
    private static Type steamMatchmakingType;
    private static Type steamIdType;
    private static Type uiServerBrowserType;
    private static FieldInfo currentLobbyField;
    private static FieldInfo lobbyIdField;
    private static FieldInfo lobbyMetadataField;
    private static FieldInfo steamLobbyInfoField;
    private static FieldInfo curFilteredServerListField;
    private static FieldInfo serverNameField;
    private static FieldInfo myServerInfoField;
    private static MethodInfo setLobbyDataMethod;
    /// <summary>
    /// Per-render state: the render prefix sets it and the finalizer clears it. The GUILayout
    /// prefixes fire for every GUI call in the game, so they act only while this flag is true.
    /// </summary>
    private static bool renderingServerBrowser;
    private static IList renderingServers;
    /// <summary>
    /// -1 means no row box has started yet; the first box-styled BeginVertical moves it to 0.
    /// </summary>
    private static int currentServerIndex = -1;

    public static void Initialize(ManualLogSource logger)
    {
        Logger = logger;

        // Without the multiplayer plugin, no Harmony instance, driver or patch is created.
        if (!MoreStructuresMpCompat.IsPluginPresent)
            return;

        harmony = new Harmony("com.Valnora.morestructures.lobbybadge");

        // The driver survives scene loads and stays hidden, so its Update can keep retrying until
        // the browser types become resolvable.
        var driver = new GameObject("MoreStructuresLobbyBrowserBadgePatcher");
        UnityEngine.Object.DontDestroyOnLoad(driver);
        driver.hideFlags = HideFlags.HideAndDontSave;
        driver.AddComponent<PatchRetryDriver>();

        TryPatch();
    }

    private static void TryPatch()
    {
        if (patched)
            return;

        if (!MoreStructuresMpCompat.IsPluginPresent)
            return;

        try
        {
            // If the needed types are not resolvable yet, return quietly; the driver retries on
            // the next frame.
            if (!EnsureReflected())
                return;

            var publishMethod = AccessTools.Method(kSteamType, "Server_UpdateLobbyData");
            var renderMethod = AccessTools.Method(uiServerBrowserType, "_GUI_RenderServerBrowser");

            // Nothing is patched unless both target methods exist.
            if (publishMethod == null || renderMethod == null)
            {
                if (!patchAttempted)
                {
                    patchAttempted = true;
                    Logger?.LogInfo("More Structures lobby badge patch waiting for Zephyr MP browser.");
                }

                return;
            }

            harmony.Patch(
                publishMethod,
                postfix: new HarmonyMethod(typeof(MultiplayerLobbyBrowserBadgePatcher), nameof(KSteamServerUpdateLobbyData_Postfix)));

            // A Harmony finalizer runs whether or not the render method throws, so the render
            // state is always reset and badging stops outside the browser.
            harmony.Patch(
                renderMethod,
                prefix: new HarmonyMethod(typeof(MultiplayerLobbyBrowserBadgePatcher), nameof(UIServerBrowserRender_Prefix)),
                finalizer: new HarmonyMethod(typeof(MultiplayerLobbyBrowserBadgePatcher), nameof(UIServerBrowserRender_Finalizer)));

            // Only these overloads are patched: BeginVertical(GUIStyle, options), Label(string,
            // options) and Label(GUIContent, options); labels drawn through other overloads are
            // never badged.
            var beginVerticalStyleMethod = AccessTools.Method(
                typeof(GUILayout),
                nameof(GUILayout.BeginVertical),
                new Type[] { typeof(GUIStyle), typeof(GUILayoutOption[]) });

            var labelString = AccessTools.Method(
                typeof(GUILayout),
                nameof(GUILayout.Label),
                new Type[] { typeof(string), typeof(GUILayoutOption[]) });

            var labelContent = AccessTools.Method(
                typeof(GUILayout),
                nameof(GUILayout.Label),
                new Type[] { typeof(GUIContent), typeof(GUILayoutOption[]) });

            harmony.Patch(
                beginVerticalStyleMethod,
                prefix: new HarmonyMethod(typeof(MultiplayerLobbyBrowserBadgePatcher), nameof(GUILayoutBeginVertical_Prefix)));

            harmony.Patch(
                labelString,
                prefix: new HarmonyMethod(typeof(MultiplayerLobbyBrowserBadgePatcher), nameof(GUILayoutLabelString_Prefix)));

            harmony.Patch(
                labelContent,
                prefix: new HarmonyMethod(typeof(MultiplayerLobbyBrowserBadgePatcher), nameof(GUILayoutLabelContent_Prefix)));

            // Set only after all five patches are applied; an exception skips it, so the driver
            // tries again next frame.
            patched = true;
            Logger?.LogInfo("Structures with friends! Yay!");
        }
        catch (Exception ex)
        {
            Logger?.LogWarning($"More Structures lobby badge patch failed: {ex.Message}");
        }
    }

    private static void KSteamServerUpdateLobbyData_Postfix()
    {
        // Runs after every Server_UpdateLobbyData call, so the key is written again each time the
        // host republishes its lobby data.
        TrySetCurrentLobbyMetadata(MetadataKey, "1");
    }

    private static void UIServerBrowserRender_Prefix()
    {
        // If reflection is incomplete, renderingServerBrowser stays false and no label is touched
        // this frame.
        if (!EnsureReflected())
            return;

        renderingServerBrowser = true;
        currentServerIndex = -1;
        // This is the list the browser draws rows from; it is null if the field is missing or is
        // not an IList, and then no badge is shown.
        renderingServers = curFilteredServerListField?.GetValue(null) as IList;
    }

    private static void UIServerBrowserRender_Finalizer()
    {
        renderingServerBrowser = false;
        renderingServers = null;
        currentServerIndex = -1;
    }

    private static void GUILayoutBeginVertical_Prefix(GUIStyle style)
    {
        // A row box is recognised by reference equality with GUI.skin.box; verticals with any
        // other style never move the index.
        if (!renderingServerBrowser || renderingServers == null || style == null || style != GUI.skin.box)
            return;

        // The index is capped at the last entry. Example: with 3 servers it goes -1, 0, 1, 2 and
        // then stays at 2.
        if (currentServerIndex >= renderingServers.Count - 1)
            return;

        currentServerIndex++;
    }

    private static void GUILayoutLabelString_Prefix(ref string text)
    {
        // Runs for every GUILayout.Label(string) in the game; outside the browser render the text
        // comes back unchanged.
        text = AppendBadgeIfLayerTitle(text);
    }

    private static void GUILayoutLabelContent_Prefix(ref GUIContent content)
    {
        if (content == null)
            return;

        string updated = AppendBadgeIfLayerTitle(content.text);
        // A new GUIContent is built only when the text changed, keeping the image and tooltip and
        // leaving the caller's original instance unmodified.
        if (!string.Equals(updated, content.text, StringComparison.Ordinal))
            content = new GUIContent(updated, content.image, content.tooltip);
    }

    private static string AppendBadgeIfLayerTitle(string text)
    {
        // Empty labels and labels already containing "[Custom Structures" are returned unchanged.
        if (!renderingServerBrowser || string.IsNullOrEmpty(text) || text.Contains("[Custom Structures"))
            return text;

        // Example: a label equal to the "layertitle3" string, on a row whose lobby metadata has
        // the key set to "1", comes back with "+" appended.
        if (!IsLocalizedLayerTitle(text) || !IsCurrentRowCustomStructuresLobby())
            return text;

        return text + LayerBadge;
    }

    private static bool IsLocalizedLayerTitle(string text)
    {
        // If no language is loaded or it has no "other" table, nothing is treated as a layer
        // title.
        if (Locale.currentLang?.other == null)
            return false;

        // Checks keys layertitle1 through layertitle16 inclusive, skips missing keys, and needs an
        // exact case-sensitive match.
        for (int i = 1; i <= 16; i++)
        {
            if (!Locale.currentLang.other.TryGetValue($"layertitle{i}", out string title))
                continue;

            if (string.Equals(text, title, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static bool IsCurrentRowCustomStructuresLobby()
    {
        object currentServer = GetCurrentServerBrowserEntry();
        if (currentServer == null)
            return false;

        object lobby = steamLobbyInfoField?.GetValue(currentServer);
        if (LobbyHasCustomStructuresFlag(lobby))
            return true;

        // Fallback for the host's own listing: the row counts when its name is non-empty and
        // equals the name in MY_SERVER_INFO.
        return LooksLikeOwnLobby(currentServer);
    }

    private static object GetCurrentServerBrowserEntry()
    {
        // Before the first row box (index -1) or past the end, there is no entry, so no badge.
        if (renderingServers == null || currentServerIndex < 0 || currentServerIndex >= renderingServers.Count)
            return null;

        return renderingServers[currentServerIndex];
    }

    private static bool LobbyHasCustomStructuresFlag(object lobby)
    {
        object metadata = lobby != null ? lobbyMetadataField?.GetValue(lobby) : null;
        if (metadata == null)
            return false;

        try
        {
            // Dictionary metadata is read directly; any other type is tried through a string
            // "Item" indexer, and any exception, such as a missing key thrown by that indexer,
            // counts as not flagged.
            if (metadata is IDictionary<string, string> dictionary)
                return dictionary.TryGetValue(MetadataKey, out string value) && value == "1";

            Type metadataType = metadata.GetType();
            PropertyInfo item = metadataType.GetProperty("Item");
            return item?.GetValue(metadata, new object[] { MetadataKey }) is string indexedValue && indexedValue == "1";
        }
        catch
        {
            return false;
        }
    }

    private static bool LooksLikeOwnLobby(object currentServer)
    {
        try
        {
            // Null local server info means no row can match by name.
            object myServerInfo = myServerInfoField?.GetValue(null);
            if (myServerInfo == null)
                return false;

            string currentName = serverNameField?.GetValue(currentServer) as string;
            string myName = serverNameField?.GetValue(myServerInfo) as string;

            return !string.IsNullOrEmpty(currentName) && string.Equals(currentName, myName, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static void TrySetCurrentLobbyMetadata(string key, string value)
    {
        try
        {
            // With no current lobby, reading the instance field on null throws; the catch logs a
            // warning instead of letting the exception reach the game's publish method.
            object currentLobby = currentLobbyField?.GetValue(null);
            object lobbyId = lobbyIdField?.GetValue(currentLobby);

            if (lobbyId != null && setLobbyDataMethod != null)
                setLobbyDataMethod.Invoke(null, new object[] { lobbyId, key, value });
        }
        catch (Exception ex)
        {
            Logger?.LogWarning($"More Structures lobby metadata publish failed: {ex.Message}");
        }
    }

    private static bool EnsureReflected()
    {
        // Each value is resolved only while still null, so the per-frame calls from the render
        // prefix do almost nothing once everything is found.
        kSteamType = kSteamType ?? MultiplayerApi.ResolveKrokMpType("KSteam");
        lobbyType = lobbyType ?? kSteamType?.GetNestedType("Lobby", BindingFlags.Public | BindingFlags.NonPublic);
        netType = netType ?? MultiplayerApi.ResolveKrokMpType("Net");
        netPublicServerInfoType = netPublicServerInfoType ?? MultiplayerApi.ResolveKrokMpType("NetPublicServerInfo");
        steamMatchmakingType = steamMatchmakingType ?? MultiplayerApi.ResolveKrokMpType("Steamworks.SteamMatchmaking");
        steamIdType = steamIdType ?? MultiplayerApi.ResolveKrokMpType("Steamworks.CSteamID");
        uiServerBrowserType = uiServerBrowserType ?? MultiplayerApi.ResolveKrokMpType("UIServerBrowser");

        currentLobbyField = currentLobbyField ?? GetField(kSteamType, "CURRENT_LOBBY");
        lobbyIdField = lobbyIdField ?? GetField(lobbyType, "lobby_steamID");
        lobbyMetadataField = lobbyMetadataField ?? GetField(lobbyType, "metadata");
        steamLobbyInfoField = steamLobbyInfoField ?? GetField(netPublicServerInfoType, "steam_lobby_info");
        curFilteredServerListField = curFilteredServerListField ?? GetField(uiServerBrowserType, "CurFilteredServerList");
        serverNameField = serverNameField ?? GetField(netPublicServerInfoType, "name");
        // The cast gives null if the member found is not a field.
        myServerInfoField = myServerInfoField ?? MultiplayerApi.FindKrokMpMember(netType, "MY_SERVER_INFO") as FieldInfo;

        // SetLobbyData is looked up only after both Steamworks types have resolved, because its
        // parameter list needs the CSteamID type.
        setLobbyDataMethod = setLobbyDataMethod ?? (steamMatchmakingType != null && steamIdType != null
            ? GetMethod(steamMatchmakingType, "SetLobbyData", new Type[] { steamIdType, typeof(string), typeof(string) })
            : null);

        // Success needs only these five types; the fields and SetLobbyData can still be null, and
        // every user of them checks for null first.
        return kSteamType != null &&
               lobbyType != null &&
               netType != null &&
               netPublicServerInfoType != null &&
               uiServerBrowserType != null;
    }

    private static FieldInfo GetField(Type type, string name)
    {
        return type?.GetField(
            name,
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    }

    private static MethodInfo GetMethod(Type type, string name, Type[] parameters)
    {
        try
        {
            // Requires an exact parameter-type match; lookup exceptions are caught and return
            // null.
            return type?.GetMethod(
                name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                parameters,
                null);
        }
        catch
        {
            return null;
        }
    }

    private sealed class PatchRetryDriver : MonoBehaviour
    {
        /// <summary>
        /// After patching succeeds this is only a flag check each frame; the driver itself is never
        /// removed.
        /// </summary>
        private void Update()
        {
            if (!patched)
                TryPatch();
        }
    }
}
