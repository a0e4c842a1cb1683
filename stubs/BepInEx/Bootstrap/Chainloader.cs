// Stand-in for BepInEx 5's Chainloader (BepInEx.Bootstrap): PluginInfos lists the plugins that are
// present. The start registers the stand-in mods that are "already installed" with StandInAddBuiltIn
// and loads the plugin DLLs with StandInLoadPlugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Logger = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void StandInAddBuiltIn(string guid, string name, string version)
        {
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        }

        /// <summary>
        /// Loads every *.dll in the folder and starts each [BepInPlugin] type in it on its own
        /// GameObject, skipping a plugin whose hard dependency is not present.
        /// </summary>
        /// <summary>
        /// Loads into the load context that the game runs in; an assembly of the same name that is
        /// loaded there already is taken as it is.
        /// </summary>
        private static Assembly LoadAssembly(string file)
        {
            var context = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly);
            string name = AssemblyName.GetAssemblyName(file).Name;
            return context.Assemblies.FirstOrDefault(a => a.GetName().Name == name) ?? context.LoadFromAssemblyPath(Path.GetFullPath(file));
        }

        public static void StandInLoadPlugins(string pluginsDir)
        {
            var found = new List<(Type Type, BepInPlugin Metadata, string Location)>();
            foreach (string file in Directory.GetFiles(pluginsDir, "*.dll"))
            {
                try
                {
                    Assembly assembly = LoadAssembly(file);
                    foreach (Type type in LoadableTypes(assembly))
                    {
                        var metadata = type.GetCustomAttribute<BepInPlugin>();
                        if (metadata != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                            found.Add((type, metadata, file));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Could not load {Path.GetFileName(file)}: {ex.Message}");
                }
            }

            Logger.LogInfo($"{found.Count} plugins to load");
            int loaded = 0;
            foreach (var (type, metadata, location) in found)
            {
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID)
                    .ToArray();
                if (missing.Length > 0)
                {
                    Logger.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Logger.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                // Listed before Awake runs, so the plugin finds its own entry there.
                var info = new PluginInfo { Metadata = metadata, Location = location };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    var holder = new GameObject(metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
                    loaded++;
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Logger.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {ex}");
                }
            }

            Logger.LogMessage($"Chainloader startup complete: {loaded} of {found.Count} plugins loaded");
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
