/*
 * Puts a structure-browser entry on the main menu and keeps the game's own menu from reacting
 * while CommunityStructureBrowserUI is visible. Initialize runs once: it applies the nested
 * Harmony patch classes, makes a persistent runner and subscribes to scene loads. After that, the
 * runner's BeginSetup is called again after each scene load, after PreRunScript.Start and from
 * RefreshMenuButton. While the browser is visible on the main menu, the AdaptiveButton patches
 * report a far cursor, force overlayActive and skip Update, and whenever the browser is visible,
 * the guard patch skips PreRunScript's menu actions. IsMainMenuInputBlocked gathers every overlay
 * that should stop menu input, including menus from other assemblies that are found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using CUCoreLib.Networking;

namespace Custom_Structures;

internal static class MainMenuStructureBrowserButton
{
    private const string HarmonyId = "com.Valnora.morestructures.mainmenubutton";
    private static BepInEx.Logging.ManualLogSource Logger;
    private static bool _initialized;
    private static MainMenuStructureBrowserButtonRunner _runner;
    private static bool _sceneHooked;
    /// <summary>
    /// Resolved once by name when the class loads; it is null if PreRunScript has no such field,
    /// and IsTutorialWarningActive then reports false.
    /// </summary>
    private static readonly FieldInfo TutorialWarningField = AccessTools.Field(typeof(PreRunScript), "tutorialWarning");
    private static bool _clickActionEnabled;
    private static float _nextAdaptiveUpdateBlockLogTime;
    private static float _nextAdaptiveClickedLogTime;
    internal static bool ClickActionEnabled => _clickActionEnabled;

    private static Type KrokoshaUiMainMenuType;
    private static Type KrokoshaConsoleType;
    private static MethodInfo KrokoshaUiMainMenuIsOpenMethod;
    private static MethodInfo KrokoshaConsoleIsOpenMethod;
    /// <summary>
    /// The type lookups are redone the first time they are needed and again whenever the number of
    /// loaded assemblies changes, so an assembly loaded later is still found.
    /// </summary>
    private static bool _externalMenuTypesResolved;
    private static int _externalMenuResolvedAssemblyCount;

    /// <summary>
    /// The logger is replaced on every call, but patching, the runner and the scene hook are set up
    /// only on the first; an existing runner keeps the logger it was given when it was made.
    /// </summary>
    public static void Initialize(BepInEx.Logging.ManualLogSource logger)
    {
        Logger = logger;
        if (_initialized)
            return;

        _initialized = true;
        _clickActionEnabled = true;
        new Harmony(HarmonyId).PatchAll(typeof(MainMenuStructureBrowserButton));
        EnsureRunner();
        EnsureSceneHook();
        _runner.BeginSetup();
    }

    internal static void SetClickActionEnabled(bool enabled)
    {
        _clickActionEnabled = enabled;
    }

    internal static bool IsMenuButtonHidden()
    {
        // A missing key reads as 0, so the button is shown unless the stored value is exactly 1.
        return PlayerPrefs.GetInt("MoreStructures_HideMenuButton", 0) == 1;
    }

    internal static void RefreshMenuButton()
    {
        EnsureRunner();
        _runner.BeginSetup();
    }

    /// <summary>
    /// Made once and marked DontDestroyOnLoad, so the same runner survives every scene change and
    /// each later BeginSetup call reuses it.
    /// </summary>
    private static void EnsureRunner()
    {
        if (_runner != null)
            return;

        var runnerObject = new GameObject("MoreStructures_MenuButtonRunner");
        UnityEngine.Object.DontDestroyOnLoad(runnerObject);
        _runner = runnerObject.AddComponent<MainMenuStructureBrowserButtonRunner>();
        _runner.SetLogger(Logger);
    }

    private static void EnsureSceneHook()
    {
        if (_sceneHooked)
            return;

        _sceneHooked = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        EnsureRunner();
        // Any scene loaded while the main menu isn't active counts as gameplay starting. The
        // WaitLoad prefix below also calls OnGameplayStarting, so it can be reached by both paths.
        // Back on the main menu, the browser host that OnGameplayStarting destroyed is made again,
        // so F7 works there.
        if (!IsMainMenuActive())
            CommunityStructureBrowserUI.OnGameplayStarting();
        else
            CommunityStructureBrowserUI.Initialize(Logger);
        // Runs on every scene load, menu or gameplay, after the browser host has been torn down or
        // made again.
        _runner.BeginSetup();
    }

    /// <summary>
    /// Once the menu script has started, setup runs again so the button is built against the live
    /// PreRunScript.
    /// </summary>
    [HarmonyPatch(typeof(PreRunScript), "Start")]
    private static class PreRunScriptStartPatch
    {
        private static void Postfix()
        {
            EnsureRunner();
            _runner.BeginSetup();
        }
    }

    [HarmonyPatch]
    private static class PreRunScriptGameplayStartPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PreRunScript), "WaitLoad");
        }

        /// <summary>
        /// Runs before WaitLoad's own code, so the browser is told of gameplay before that method
        /// proceeds.
        /// </summary>
        private static void Prefix()
        {
            CommunityStructureBrowserUI.OnGameplayStarting();
        }
    }

    [HarmonyPatch]
    private static class AdaptiveButtonDistancePatch
    {
        /// <summary>
        /// Found by name; when the game has no AdaptiveButton, Prepare returns false and Harmony
        /// skips this patch class, as it does for the three AdaptiveButton patches that follow.
        /// </summary>
        private static readonly Type TargetType = AccessTools.TypeByName("AdaptiveButton");

        private static bool Prepare()
        {
            return TargetType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(TargetType, "GetDistanceToCursor");
        }

        private static void Postfix(object __instance, ref float __result)
        {
            if (!IsMainMenuActive())
                return;

            // 10000 replaces the real distance only while the browser is visible on the main menu,
            // so AdaptiveButton code that reads the distance sees the cursor as far away.
            if (CommunityStructureBrowserUI.IsVisible)
                __result = 10000f;
        }
    }

    [HarmonyPatch]
    private static class AdaptiveButtonOverlayActivePatch
    {
        private static readonly Type TargetType = AccessTools.TypeByName("AdaptiveButton");

        private static bool Prepare()
        {
            return TargetType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.PropertyGetter(TargetType, "overlayActive");
        }

        private static void Postfix(object __instance, ref bool __result)
        {
            if (!IsMainMenuActive())
                return;

            // Same condition as the distance patch; the getter then reports true whatever the
            // button's own state.
            if (CommunityStructureBrowserUI.IsVisible)
                __result = true;
        }
    }

    [HarmonyPatch]
    private static class AdaptiveButtonUpdatePatch
    {
        private static readonly Type TargetType = AccessTools.TypeByName("AdaptiveButton");

        private static bool Prepare()
        {
            return TargetType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(TargetType, "Update");
        }

        /// <summary>
        /// Returning false skips AdaptiveButton.Update entirely; outside the main menu, or with the
        /// browser hidden, the original always runs.
        /// </summary>
        private static bool Prefix()
        {
            if (!IsMainMenuActive())
                return true;

            if (CommunityStructureBrowserUI.IsVisible)
            {
                if (Time.unscaledTime >= _nextAdaptiveUpdateBlockLogTime)
                    _nextAdaptiveUpdateBlockLogTime = Time.unscaledTime + 0.5f;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch]
    private static class AdaptiveButtonClickedLogPatch
    {
        private static readonly Type TargetType = AccessTools.TypeByName("AdaptiveButton");

        private static bool Prepare()
        {
            return TargetType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(TargetType, "Clicked");
        }

        private static void Prefix(object __instance)
        {
            if (Time.unscaledTime < _nextAdaptiveClickedLogTime)
                return;
            _nextAdaptiveClickedLogTime = Time.unscaledTime + 0.2f;
            if (__instance == null || TargetType == null)
                return;

            FieldInfo actionField = AccessTools.Field(TargetType, "action");
            if (actionField == null)
                return;
            object actionName = actionField.GetValue(__instance);
            if (actionName != null)
                _ = actionName.ToString();
        }
    }

    [HarmonyPatch]
    private static class PreRunScriptMainMenuActionGuardPatch
    {
        private static readonly Type TargetType = AccessTools.TypeByName("PreRunScript");

        private static bool Prepare()
        {
            return TargetType != null;
        }

        /// <summary>
        /// Only names that resolve on PreRunScript are yielded, so a method the game lacks is left
        /// out instead of failing the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            if (TargetType == null)
                yield break;

            string[] guardedMethodNames =
            {
                "Quit",
                "StartRun",
                "LoadRun",
                "StartTutorial",
                "OpenBindsFile",
                "OpenCustomMusicFolder",
                "OpenURL"
            };

            foreach (string methodName in guardedMethodNames)
            {
                MethodBase method = AccessTools.Method(TargetType, methodName);
                if (method != null)
                    yield return method;
            }
        }

        /// <summary>
        /// __originalMethod lets one prefix serve every target above; returning false skips the
        /// action, such as Quit or StartRun, whenever the browser is visible, on or off the main
        /// menu.
        /// </summary>
        private static bool Prefix(MethodBase __originalMethod)
        {
            if (!CommunityStructureBrowserUI.IsVisible)
                return true;

            if (__originalMethod != null)
                _ = __originalMethod.Name;
            return false;
        }
    }

    /// <summary>
    /// True when the mouse lies over any enabled raycast-target Graphic under the run settings
    /// screen; inactive children are excluded by GetComponentsInChildren(false), and the null
    /// camera tests the point as on an overlay canvas.
    /// </summary>
    internal static bool IsPointerOverRunSettingsScreen(PreRunScript preRun)
    {
        if (preRun == null || preRun.runSettingsScreen == null || !preRun.runSettingsScreen.activeInHierarchy)
            return false;
        Graphic[] graphics = preRun.runSettingsScreen.GetComponentsInChildren<Graphic>(false);
        for (int i = 0; i < graphics.Length; i++)
        {
            Graphic graphic = graphics[i];
            if (graphic == null || !graphic.enabled || !graphic.raycastTarget)
                continue;
            RectTransform rect = graphic.transform as RectTransform;
            if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, null))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The main menu counts as active only when PreRunScript.instance exists and its object is
    /// active in the hierarchy, so a disabled parent makes it inactive.
    /// </summary>
    internal static bool IsMainMenuActive()
    {
        PreRunScript preRun = PreRunScript.instance;
        return preRun != null &&
               preRun.gameObject != null &&
               preRun.gameObject.activeInHierarchy;
    }

    internal static bool IsTutorialWarningActive(PreRunScript preRun)
    {
        if (preRun == null || TutorialWarningField == null)
            return false;

        GameObject tutorialWarning = TutorialWarningField.GetValue(preRun) as GameObject;
        // activeSelf is used, so a warning switched on under an inactive parent still counts.
        return tutorialWarning != null && tutorialWarning.activeSelf;
    }

    /// <summary>
    /// A visible browser blocks even when preRun is null, and a null preRun blocks on its own. The
    /// remaining checks run left to right and stop at the first true, so the reflective external
    /// check runs last.
    /// </summary>
    internal static bool IsMainMenuInputBlocked(PreRunScript preRun)
    {
        if (CommunityStructureBrowserUI.IsVisible)
            return true;

        if (preRun == null)
            return true;

        return IsActive(preRun.runSettingsScreen) ||
               CommunityStructureBrowserUI.IsBlockingGameMenuActive ||
               IsActive(preRun.contentWarning) ||
               IsTutorialWarningActive(preRun) ||
               IsQolGeofruitMenuActive() ||
               ScrollableText.textExists ||
               IsExternalMainMenuUiActive();
    }

    private static bool IsActive(GameObject gameObject)
    {
        return gameObject != null && (gameObject.activeSelf || gameObject.activeInHierarchy);
    }

    private static GameObject QolGeofruitOptionsList;
    private static bool IsQolGeofruitMenuActive()
    {
        if (!IsMainMenuActive())
        {
            QolGeofruitOptionsList = null;
            return false;
        }

        // Searched again only when the cached object is null or switched off; GameObject.Find
        // returns only active objects, so a hidden list stays unfound and reads as closed.
        if (!IsActive(QolGeofruitOptionsList))
            QolGeofruitOptionsList = GameObject.Find("QoLOptionsList");

        return IsActive(QolGeofruitOptionsList);
    }

    private static bool IsExternalMainMenuUiActive()
    {
        EnsureExternalMenuTypesResolved();
        // Either external menu being open blocks input; a type that did not resolve counts as
        // closed.
        return InvokeStaticBool(KrokoshaUiMainMenuType, "IsOpen") ||
               InvokeStaticBool(KrokoshaConsoleType, "IsConsoleOpen");
    }

    private static void EnsureExternalMenuTypesResolved()
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        if (_externalMenuTypesResolved && assemblies.Length == _externalMenuResolvedAssemblyCount)
            return;

        _externalMenuTypesResolved = true;
        _externalMenuResolvedAssemblyCount = assemblies.Length;

        KrokoshaUiMainMenuType = MultiplayerApi.ResolveKrokMpType("UIMainMenu");
        KrokoshaConsoleType = MultiplayerApi.ResolveKrokMpType("Con");
        KrokoshaUiMainMenuIsOpenMethod = KrokoshaUiMainMenuType != null
            ? MultiplayerApi.FindKrokMpMethod(KrokoshaUiMainMenuType, "IsOpen", Type.EmptyTypes)
            : null;
        KrokoshaConsoleIsOpenMethod = KrokoshaConsoleType != null
            ? MultiplayerApi.FindKrokMpMethod(KrokoshaConsoleType, "IsConsoleOpen", Type.EmptyTypes)
            : null;
    }

    private static bool InvokeStaticBool(Type type, string methodName)
    {
        if (type == null)
            return false;

        try
        {
            MethodInfo method = GetCachedExternalMenuMethod(type, methodName);
            // A missing method, a non-bool return or any exception from the call all count as
            // closed.
            return method != null && method.Invoke(null, null) is bool active && active;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The two known pairs return the MethodInfo cached at resolution; any other pair is looked up
    /// through AccessTools on every call.
    /// </summary>
    private static MethodInfo GetCachedExternalMenuMethod(Type type, string methodName)
    {
        if (type == KrokoshaUiMainMenuType && methodName == "IsOpen")
            return KrokoshaUiMainMenuIsOpenMethod;
        if (type == KrokoshaConsoleType && methodName == "IsConsoleOpen")
            return KrokoshaConsoleIsOpenMethod;

        return AccessTools.Method(type, methodName, Type.EmptyTypes);
    }
}
