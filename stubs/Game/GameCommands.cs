// The stand-in game's own console commands: starting, loading and leaving a run, descending a layer,
// the debug world, and printing the world and the objects around a point so a user sees what was placed.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using CUCoreLib.Registries;
using UnityEngine;

namespace Game
{
    public static class GameCommands
    {
        /// <summary>Block characters of the printout: '.' is air, '#' block 1, 'A'..'Z' blocks 2-27, 'a'..'o' blocks 28-42.</summary>
        public static char BlockChar(int id) =>
            id <= 0 ? '.' : id == 1 ? '#' : id <= 27 ? (char)('A' + id - 2) : id <= 42 ? (char)('a' + id - 28) : '?';

        private const string LiquidChars = "~%&^=+-";

        public static void Register()
        {
            Add("startrun", "Starts a new run: startrun [seed]", args =>
            {
                RequireMenu();
                WorldGeneration.runSeed = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : new System.Random().Next();
                WorldGeneration.runDepth = 0;
                WorldGeneration.runTraveled = 0;
                WorldGeneration.runDebugWorld = false;
                PreRunScript.instance.StartRun();
            });
            Add("debugworld", "Starts a run in the debug world.", args =>
            {
                RequireMenu();
                WorldGeneration.runSeed = 1;
                WorldGeneration.runDepth = 0;
                WorldGeneration.runTraveled = 0;
                WorldGeneration.runDebugWorld = true;
                PreRunScript.instance.StartRun();
            });
            Add("loadrun", "Loads the saved run.", args =>
            {
                RequireMenu();
                PreRunScript.instance.LoadRun();
            });
            Add("descend", "Descends to the next layer.", args =>
            {
                var world = RequireWorld();
                WorldGeneration.runDepth = Math.Min(world.biomeDepth + 1, world.amountOfLayers - 1);
                WorldGeneration.runTraveled = world.totalTraveled + 1;
                SaveSystem.loadedRun = false;
                Scenes.LoadGameplay();
            });
            Add("menu", "Goes back to the main menu.", args => Scenes.LoadMainMenu());
            Add("tp", "Moves the player: tp <x> <y>", args =>
            {
                RequireWorld();
                var body = PlayerCamera.main.body;
                body.transform.position = new Vector2(ParseFloat(args, 1), ParseFloat(args, 2));
                Log($"Player at {(Vector2)body.transform.position}");
            });
            Add("world", "Prints the blocks around a point, top row first: world [x y] [radius]", args =>
            {
                var world = RequireWorld();
                Vector2 center = args.Length > 2 ? new Vector2(ParseFloat(args, 1), ParseFloat(args, 2)) : (Vector2)PlayerCamera.main.body.transform.position;
                int radius = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : args.Length == 2 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 8;
                Log(PrintWorld(world, center, radius));
            });
            Add("objects", "Lists the objects near a point: objects [x y] [radius]", args =>
            {
                RequireWorld();
                Vector2 center = args.Length > 2 ? new Vector2(ParseFloat(args, 1), ParseFloat(args, 2)) : (Vector2)PlayerCamera.main.body.transform.position;
                float radius = args.Length > 3 ? ParseFloat(args, 3) : 8f;
                foreach (var go in UnityEngine.StandIn.Engine.AllGameObjects()
                             .Where(g => g.activeInHierarchy && g.transform.parent == null && g.GetComponent<ChunkScript>() == null)
                             .Where(g => Vector2.Distance(g.transform.position, center) <= radius))
                {
                    var components = string.Join(", ", go.GetComponents<Component>().Skip(1).Select(c => c.GetType().Name));
                    Log($"{go.name} at {(Vector2)go.transform.position} [{components}]");
                }
            });
        }

        /// <summary>The world around a point: one line per row, top row first, liquids over blocks, '@' for a custom tile.</summary>
        public static string PrintWorld(WorldGeneration world, Vector2 center, int radius)
        {
            var c = world.WorldToBlockPos(center);
            var text = new StringBuilder();
            for (int y = c.y + radius; y >= c.y - radius; y--)
            {
                for (int x = c.x - radius; x <= c.x + radius; x++)
                {
                    var cell = new Vector2Int(x, y);
                    int liquid = FluidManager.main != null ? FluidManager.main.GetLiquid(x, y) : 0;
                    text.Append(liquid > 0 && liquid <= LiquidChars.Length ? LiquidChars[liquid - 1]
                        : TileRegistry.GetTileId(world, cell) != null ? '@'
                        : BlockChar(world.GetBlock(cell)));
                }
                if (y > c.y - radius) text.Append('\n');
            }
            return text.ToString();
        }

        private static void Add(string name, string description, Action<string[]> action) =>
            ConsoleScript.Commands.Add(new Command(name, description, action));

        private static void Log(string text) => ConsoleScript.instance.LogToConsole(text);

        private static float ParseFloat(string[] args, int index) =>
            index < args.Length ? ConsoleScript.instance.ParseFloat(args[index]) : throw new Exception("Missing argument " + index + ".");

        private static void RequireMenu()
        {
            if (PreRunScript.instance == null) throw new Exception("Only on the main menu.");
        }

        private static WorldGeneration RequireWorld()
        {
            ConsoleScript.instance.CheckForWorld();
            return WorldGeneration.world;
        }
    }
}
