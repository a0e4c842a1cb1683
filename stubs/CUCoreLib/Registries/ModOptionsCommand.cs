// Stand-in for CUCoreLib's options screen: a console command that lists the options of a tab and sets
// one, as a user would on the mods' options tabs.
using System;
using System.Linq;
using CUCoreLib.Data;

namespace CUCoreLib.Registries
{
    /// <summary>
    /// Adds a "modoptions" console command: alone it lists the option tabs, "set &lt;key&gt;
    /// &lt;value&gt;" sets one option through ModOptionsRegistry and prints its new value, and
    /// other arguments name a tab (any case, spaces allowed) whose options it lists; errors throw.
    /// </summary>
    public static class ModOptionsCommand
    {
        public static void Register()
        {
            ConsoleScript.Commands.Add(new Command("modoptions",
                "Mod options: modoptions (the tabs) | modoptions <tab> (its options) | modoptions set <key> <value>",
                Run));
        }

        private static void Run(string[] args)
        {
            ConsoleScript console = ConsoleScript.instance;
            if (args.Length == 1)
            {
                console.LogToConsole("Option tabs: " + string.Join(", ", ModOptionsRegistry.Options.Select(o => o.Category).Distinct()));
                return;
            }

            if (string.Equals(args[1], "set", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length != 4)
                    throw new Exception("Usage: modoptions set <key> <value>");
                ModOptionDefinition option = ModOptionsRegistry.Options.FirstOrDefault(o => o.Key == args[2])
                    ?? throw new Exception("No option '" + args[2] + "'.");
                if (!ModOptionsRegistry.Set(args[2], args[3]))
                    throw new Exception("'" + args[3] + "' is not a value for " + option.Label + ".");
                console.LogToConsole(option.Label + ": " + option.DisplayValue);
                return;
            }

            string tab = string.Join(" ", args.Skip(1));
            var options = ModOptionsRegistry.Options.Where(o => string.Equals(o.Category, tab, StringComparison.OrdinalIgnoreCase)).ToList();
            if (options.Count == 0)
                throw new Exception("No option tab '" + tab + "'.");
            console.LogToConsole(options[0].Category + ":");
            foreach (ModOptionDefinition option in options)
            {
                string range = option.ValueType == typeof(float) ? FormattableString.Invariant($" ({option.Min} to {option.Max})") : "";
                console.LogToConsole($"  {option.Key} - {option.Label}: {option.DisplayValue}{range} - {option.Description}");
            }
        }
    }
}
