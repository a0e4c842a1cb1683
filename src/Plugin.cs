/*
 * BepInEx entry point that initializes every patcher and helper with the shared logger in Awake.
 * It then applies attribute-based Harmony patches and registers five entries in the mod options
 * tab. Each option reads its starting value from PlayerPrefs or a static setting and, on change,
 * writes back to the same place and saves immediately. Update drives two per-frame multiplayer
 * compatibility steps, and Run lets static code start coroutines on this instance.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures
{
    /// <summary>
    /// The Harmony ids used by the patchers are built from this GUID.
    /// </summary>
    [BepInPlugin("com.Valnora.morestructures", "Custom Structures", "1.4.0")]
    [BepInDependency("net.cucorelib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; until then Run returns null.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Logger;
        private const string OptionsTab = "Custom Structures";

        /// <summary>
        /// Called every frame for the plugin's lifetime; the disconnected-session reset runs before
        /// the late-join sync within the same frame.
        /// </summary>
        private void Update()
        {
            MoreStructuresMpCompat.ResetDisconnectedSession();
            MoreStructuresMpCompat.UpdateLateJoinSync();
        }

        private void Awake()
        {
            // Instance and Logger are set before any Initialize call, so Run and Plugin.Logger
            // already work while the patchers initialize.
            Instance = this;
            Logger = base.Logger;

            // All patchers must Initialize first so their internal state is set before
            // any of their Harmony patches can fire.
            MoreStructuresMpCompat.Initialize(Logger);
            WorldGenerationPatcher.Initialize(Logger);
            ConsoleScriptPatcher.Initialize(Logger);
            MiscellaneousScriptPatcher.Initialize(Logger);
            MultiplayerLobbyBrowserBadgePatcher.Initialize(Logger);
            StructureSignalPatcher.Initialize(Logger);
            UpdateChecker.Initialize(Logger);
            CommunityStructureBrowser.Initialize(Logger);
            CommunityStructureBrowserUI.Initialize(Logger);
            MainMenuStructureBrowserButton.Initialize(Logger);

            base.Logger.LogInfo("All good to go! Enjoy the custom structures.");
            // PatchAll and option registration happen only after every Initialize call above has
            // returned.
            StartUp();
        }

        // ── Coroutine helper ─────────────────────────────────────────────────

        internal static Coroutine Run(IEnumerator routine)
        {
            // Returns null if called before Awake or with a null routine, so callers must accept a
            // null Coroutine.
            if (Instance == null || routine == null)
                return null;

            return Instance.StartCoroutine(routine);
        }

        // ── Mod startup ──────────────────────────────────────────────────────

        private void StartUp()
        {
            // Applies every [HarmonyPatch]-annotated class in this assembly under the base plugin
            // id.
            new Harmony("com.Valnora.morestructures").PatchAll();

            ModOptionsRegistry.Register(
                ModOptionDefinition.Bool(
                    key: "morestructures.enabled",
                    label: "Enable custom structures",
                    description: "Whether to enable the Custom Structures mod during world generation. Requires a new game/layer to be loaded to take effect.",
                    category: OptionsTab,
                    currentValue: PlayerPrefs.GetInt("MoreStructures_Enabled", 1) == 1,
                    onChanged: newValue =>
                    {
                        PlayerPrefs.SetInt("MoreStructures_Enabled", newValue ? 1 : 0);
                        PlayerPrefs.Save();
                    }
                )
            );

            ModOptionsRegistry.Register(
                ModOptionDefinition.Float(
                    key: "morestructures.vanillaStructureMultiplier",
                    label: "Vanilla structure amount",
                    description: "Scales how many vanilla structures (pods, bridges, buildings, etc.) generate. Requires a new game/layer to be loaded to take effect.",
                    category: OptionsTab,
                    currentValue: WorldGenerationPatcher.VanillaStructureMultiplier,
                    min: 0f,
                    max: 1f,
                    onChanged: newValue =>
                    {
                        // Clamped to 0..1 before storing, so the static value and the saved value
                        // always stay in that range.
                        WorldGenerationPatcher.VanillaStructureMultiplier = Mathf.Clamp01(newValue);
                        PlayerPrefs.SetFloat("MoreStructures_VanillaMultiplier", WorldGenerationPatcher.VanillaStructureMultiplier);
                        PlayerPrefs.Save();
                    },
                    format: value => Mathf.RoundToInt(value * 100f) + "%"
                )
            );

            ModOptionsRegistry.Register(
                ModOptionDefinition.Bool(
                    key: "morestructures.spawnInDebug",
                    label: "Spawn structures in debug world",
                    description: "Lets custom structures generate in the debug world. Requires a new game/layer to be loaded to take effect.",
                    category: OptionsTab,
                    currentValue: WorldGenerationPatcher.SpawnInDebugWorld,
                    onChanged: newValue =>
                    {
                        WorldGenerationPatcher.SpawnInDebugWorld = newValue;
                        PlayerPrefs.SetInt("MoreStructures_SpawnInDebug", newValue ? 1 : 0);
                        PlayerPrefs.Save();
                    }
                )
            );

            ModOptionsRegistry.Register(
                ModOptionDefinition.Bool(
                    key: "morestructures.hideMenuButton",
                    label: "Hide main menu structure browser button",
                    description: "Removes the adaptive Structure Browser button from the main menu background. Useful if the button blocks clicks on other menu UI.",
                    category: OptionsTab,
                    currentValue: PlayerPrefs.GetInt("MoreStructures_HideMenuButton", 0) == 1,
                    onChanged: newValue =>
                    {
                        PlayerPrefs.SetInt("MoreStructures_HideMenuButton", newValue ? 1 : 0);
                        PlayerPrefs.Save();
                        // The button is refreshed right after saving, so it reads the new
                        // preference.
                        MainMenuStructureBrowserButton.RefreshMenuButton();
                    }
                )
            );

            ModOptionsRegistry.Register(
                ModOptionDefinition.Bool(
                    key: "morestructures.allowCommandTriggers",
                    label: "Allow structure command triggers",
                    description: "Lets ID triggers inside structures run console commands. Off by default because shared structures could run any command. Host only in multiplayer.",
                    category: OptionsTab,
                    currentValue: StructureTriggerRuntime.AllowCommandTriggers,
                    onChanged: newValue =>
                    {
                        StructureTriggerRuntime.AllowCommandTriggers = newValue;
                        PlayerPrefs.SetInt("MoreStructures_AllowCommandTriggers", newValue ? 1 : 0);
                        PlayerPrefs.Save();
                    }
                )
            );
        }
    }
}
