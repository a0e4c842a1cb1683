/*
 * Checks once per game session whether a newer release of the mod has been published and, if so,
 * shows a notice in the game console. Initialize records the running version, looks up
 * ConsoleScript.LogToConsole by reflection and subscribes to scene loads. The first scene load
 * creates a persistent GameObject carrying this component, whose coroutines do the work. The
 * reply's tag name is found by text search and compared as a version number; a newer tag sets
 * static flags, which later scene loads read to retry the console notice until it succeeds.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Reflection;

namespace Custom_Structures
{
    public class UpdateChecker : MonoBehaviour
    {
        private const string API_URL = "https://releases.example/repos/mod-author/CU-Custom-Structures/releases/latest";
        /// <summary>
        /// Used to read this mod's own version from BepInEx's plugin list. Without a match the
        /// version stays empty, and IsNewer then never reports an update.
        /// </summary>
        private const string PLUGIN_GUID = "com.Valnora.morestructures";
        private static bool hasChecked = false;
        private static string newVersionTag = "";
        private static bool updateAvailable = false;
        private static string currentVersion = "";
        /// <summary>
        /// Set only after the console message has been written, so a failed attempt is retried on
        /// the next scene load.
        /// </summary>
        private static bool hasNotifiedConsole = false;
        private static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// The one component that runs the coroutines; the static scene-load handler starts them on
        /// it.
        /// </summary>
        private static UpdateChecker instance;

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PLUGIN_GUID))
                {
                    currentVersion = "v" + BepInEx.Bootstrap.Chainloader.PluginInfos[PLUGIN_GUID].Metadata.Version.ToString();
                }
                
                _logToConsole = HarmonyLib.AccessTools.Method(typeof(ConsoleScript), "LogToConsole", new System.Type[] { typeof(string) });
                
                // All further work happens on scene loads. An exception earlier in this try skips
                // the subscription, and then no check runs.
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
                    // The tag is found by plain text search, so it is only recognised in the exact
                    // form "tag_name":" with no space before the value. Otherwise nothing is
                    // logged.
                    string searchStr = "\"tag_name\":\"";
                    int startIndex = json.IndexOf(searchStr);
                    if (startIndex != -1)
                    {
                        startIndex += searchStr.Length;
                        int endIndex = json.IndexOf("\"", startIndex);
                        // An exception here, for example when the closing quote is missing, is
                        // swallowed by the catch below.
                        string latestTag = json.Substring(startIndex, endIndex - startIndex);
                        if (IsNewer(currentVersion, latestTag))
                        {
                            updateAvailable = true;
                            newVersionTag = latestTag;
                            Logger.LogWarning($"Update Available! {currentVersion} -> {newVersionTag}");
                            // Started here as well as on later scene loads because the console may
                            // not exist yet; TryNotifyConsole returns at once once it has
                            // notified.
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
            // A leading 'v' is dropped from both sides so that both parse as System.Version, which
            // compares numerically; for example, 1.10 counts as newer than 1.9.
            current = current.Trim().TrimStart('v');
            latest = latest.Trim().TrimStart('v');
            if (System.Version.TryParse(current, out var curVer) &&
                System.Version.TryParse(latest, out var latVer))
                return latVer > curVer;
            // If either side fails to parse, no update is reported.
            return false;
        }

        private static MethodInfo _logToConsole;

        private static void OnSceneLoadedStatic(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // DontDestroyOnLoad keeps the component across scenes, so it is created only once.
            if (instance == null)
            {
                GameObject go = new GameObject("MoreStructures_UpdateChecker");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<UpdateChecker>();
            }
            // The release check runs on the first scene load only.
            if (!hasChecked)
            {
                hasChecked = true;
                instance.StartCoroutine(instance.CheckForUpdates());
            }
            if (updateAvailable && !hasNotifiedConsole)
            {
                instance.StartCoroutine(instance.TryNotifyConsole());
            }
        }

        private IEnumerator TryNotifyConsole()
        {
            // Returns at once if the notice was already shown or no update exists, since several
            // scene loads can start this coroutine.
            if (hasNotifiedConsole || !updateAvailable) yield break;
            yield return new WaitForSeconds(1.0f);
            ConsoleScript console = null;
            int attempts = 0;
            // After a 1 s delay, polls up to 50 times at 0.2 s intervals, about 11 s in all, for a
            // console to appear.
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
                    hasNotifiedConsole = true;
                }
                catch (Exception) { }
            }
        }
    }
}
