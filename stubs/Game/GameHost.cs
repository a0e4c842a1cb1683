// The start's boot code (shared by the executable and the tests): it lays out the game folder, installs the
// freshly built plug-in, does BepInEx's part (the chainloader), builds the main menu, runs frames on the
// simulated clock and takes input lines (the start's verbs, or the game console).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Game
{
    public sealed class GameHost
    {
        public const string PluginFileName = "CustomStructures.dll";

        public string Root { get; }
        public string StructuresFolder => Path.Combine(Root, "BepInEx", "plugins", "Structures");
        private bool _quit;
        /// <summary>Set by the quit verb, or when the game quits (Application.Quit).</summary>
        public bool Quit { get => _quit || Application.StandInQuitRequested; private set => _quit = value; }

        public GameHost(string root) => Root = Path.GetFullPath(root);

        /// <summary>Boots the game: folders, the plug-in, the chainloader, the console and the main menu.</summary>
        public void Start(bool withCuCoreLib = true, bool withQol = false, bool withKrokMp = false, bool installPlugin = true)
        {
            Engine.Reset();
            // Unity loads every assembly of the game; the plug-in finds URP's Light2D by name.
            _ = typeof(UnityEngine.Rendering.Universal.Light2D).Assembly;
            Paths.StandInSetGameRoot(Root);
            Application.StandInSetPersistentDataPath(Path.Combine(Root, "PersistentData"));
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.CachePath);
            Directory.CreateDirectory(StructuresFolder);
            if (installPlugin) InstallPlugin();

            Chainloader.PluginInfos.Clear();
            if (withCuCoreLib) Chainloader.StandInAddBuiltIn("net.cucorelib", "CUCoreLib", "1.0.0");
            if (withQol) Chainloader.StandInAddBuiltIn("org.bepinex.plugins.qol_unknown", "QoL", "1.0.0");
            if (withKrokMp) Chainloader.StandInAddBuiltIn("KrokMp", "KrokMp", "1.0.0");
            Prefabs.Register();
            if (withCuCoreLib) ExampleMod.Register();
            Chainloader.StandInLoadPlugins(Paths.PluginPath);

            var console = new GameObject("Console");
            UnityEngine.Object.DontDestroyOnLoad(console);
            console.AddComponent<ConsoleScript>();
            GameCommands.Register();
            if (withCuCoreLib) CUCoreLib.Registries.ModOptionsCommand.Register();
            if (withKrokMp) KrokMpCommands.Register();
            if (withQol) ConsoleScript.Commands.Add(new Command("seed", "QoL: makes the next runs seeded: seed <number>", Seed));

            Scenes.LoadMainMenu();
            Step();
        }

        /// <summary>The QoL seed command.</summary>
        private static void Seed(string[] args)
        {
            ConsoleScript.instance.CheckArgumentCount(args, 1);
            QoL_Unknown.SeedManager.SetSeed(int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture));
            ConsoleScript.instance.LogToConsole("Seed set to " + args[1] + ".");
        }

        private void InstallPlugin()
        {
            var built = new[] { Path.Combine(AppContext.BaseDirectory, "plugin", PluginFileName), Path.Combine(AppContext.BaseDirectory, PluginFileName) }
                .FirstOrDefault(File.Exists);
            if (built == null) throw new FileNotFoundException("The built plug-in was not found beside the start.", PluginFileName);
            File.Copy(built, Path.Combine(Paths.PluginPath, PluginFileName), true);
        }

        /// <summary>Runs frames on the simulated clock.</summary>
        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.Step();
                PrintDrawnGui();
            }
        }

        private List<string> _drawnGui = new List<string>();

        /// <summary>Prints what the immediate-mode GUI drew, when it differs from the frame before.</summary>
        private void PrintDrawnGui()
        {
            if (GUI.StandInDrawn.SequenceEqual(_drawnGui)) return;
            _drawnGui = GUI.StandInDrawn.ToList();
            foreach (var line in _drawnGui) Console.WriteLine("[GUI] " + line);
        }

        /// <summary>Runs frames until the condition holds (or the frame budget runs out); true when it held.</summary>
        public bool StepUntil(Func<bool> condition, int maxFrames = 6000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        public static readonly (string Verb, string Help)[] Verbs =
        {
            ("help", "lists the start's verbs and the console commands"),
            ("wait <frames>", "runs that many frames"),
            ("key <KeyCode>", "presses and releases a key (e.g. key F7, key Escape)"),
            ("mouse <x> <y>", "moves the mouse to a screen position"),
            ("click <target> [left|right|middle]", "clicks a UI object: a path (Card/EnableButton), a label it shows (\"Enable\"), or path:part of its text"),
            ("hover <target>", "moves the mouse onto a UI object"),
            ("type <target> <text>", "replaces the text of an input field, one character a frame (quote text with spaces)"),
            ("scroll <target> <amount>", "turns the mouse wheel over a UI object (negative scrolls down)"),
            ("slide <target> <value>", "drags a slider to a value"),
            ("screen", "prints the UI on screen, topmost first: each active object's text, picture and control"),
            ("quit", "ends the game"),
        };

        /// <summary>Takes one input line: a verb of the start, or else a line for the game console.</summary>
        public void Execute(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            switch (parts[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine("Input verbs:");
                    foreach (var (verb, help) in Verbs) Console.WriteLine($"  {verb} - {help}");
                    Console.WriteLine("Console commands:");
                    foreach (var command in ConsoleScript.Commands) Console.WriteLine($"  {command.name} - {command.description}");
                    return;
                case "quit":
                    Quit = true;
                    return;
                case "wait":
                    Step(parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 1);
                    return;
                case "key":
                    if (parts.Length > 1 && Enum.TryParse<KeyCode>(parts[1], true, out var key))
                    {
                        Input.StandInSetKey(key, true);
                        Step();
                        Input.StandInSetKey(key, false);
                    }
                    else Console.WriteLine("Usage: key <KeyCode>");
                    return;
                case "mouse":
                    if (parts.Length > 2 && float.TryParse(parts[1], out var x) && float.TryParse(parts[2], out var y))
                        Input.StandInSetMousePosition(new Vector3(x, y));
                    else Console.WriteLine("Usage: mouse <x> <y>");
                    return;
            }
            if (ScreenInput.Execute(this, line)) return;
            if (ConsoleScript.instance == null) Console.WriteLine("The console is not there.");
            else ConsoleScript.instance.ExecuteCommand(line);
        }
    }
}
