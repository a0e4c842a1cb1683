// Stand-in for CUCoreLib's options registry (CUCoreLib.Registries): the options that mods register,
// grouped by tab (category), which the modoptions console command lists and sets.
using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Data;

namespace CUCoreLib.Registries
{
    public static class ModOptionsRegistry
    {
        public static readonly List<ModOptionDefinition> Options = new List<ModOptionDefinition>();

        /// <summary>A second registration with the same key replaces the first.</summary>
        public static void Register(ModOptionDefinition definition)
        {
            Options.RemoveAll(o => o.Key == definition.Key);
            Options.Add(definition);
        }

        public static List<ModOptionDefinition> InTab(string category)
        {
            return Options.Where(o => o.Category == category).ToList();
        }

        /// <summary>False when no option has the key or the text does not parse.</summary>
        public static bool Set(string key, string value)
        {
            ModOptionDefinition definition = Options.FirstOrDefault(o => o.Key == key);
            return definition != null && definition.Set(value);
        }
    }
}
