// The stand-in game's own console commands: starting, loading and leaving a run, descending a layer,
// the debug world, and printing the world and the objects around a point (with the values a structure
// file sets on them) so a user sees what was placed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using CUCoreLib.Registries;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;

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
                StartRun(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : new System.Random().Next(), false));
            Add("debugworld", "Starts a run in the debug world.", args => StartRun(1, true));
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
                // Root objects, and the objects under the world grid beside the chunks (the structures' tilemaps, lights, triggers...).
                var grid = WorldGeneration.world.worldGrid != null ? WorldGeneration.world.worldGrid.transform : null;
                foreach (var go in UnityEngine.StandIn.Engine.AllGameObjects()
                             .Where(g => g.activeInHierarchy && g.GetComponent<ChunkScript>() == null
                                         && (g.transform.parent == null || g.transform.parent == grid || g.GetComponent<Tilemap>() != null))
                             .Where(g => Vector2.Distance(PositionOf(g), center) <= radius))
                {
                    var components = string.Join(", ", go.GetComponents<Component>().Skip(1).Select(c => c.GetType().Name));
                    var facts = Describe(go);
                    Log($"{go.name.Replace("(Clone)", "")} at {PositionOf(go)} [{components}]{(facts.Length > 0 ? " " + facts : "")}");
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

        /// <summary>An object's position; a tilemap's is the middle of its tiles.</summary>
        private static Vector2 PositionOf(GameObject go) =>
            go.TryGetComponent(out Tilemap tilemap) ? tilemap.transform.TransformPoint(tilemap.localBounds.center) : go.transform.position;

        /// <summary>What a structure file can set on an object, plainly: ids, condition, contents, health, lights, text...</summary>
        public static string Describe(GameObject go)
        {
            var facts = new List<string>();
            var t = go.transform;
            if (t.eulerAngles.z != 0f) facts.Add("rotation " + F(t.eulerAngles.z));
            if (t.localScale != Vector3.one) facts.Add($"scale {F(t.localScale.x)},{F(t.localScale.y)}");
            if (go.TryGetComponent(out Tilemap tilemap))
            {
                var cells = tilemap.cellBounds;
                int count = 0;
                for (int x = 0; x < cells.size.x; x++)
                    for (int y = 0; y < cells.size.y; y++)
                        if (tilemap.HasTile(cells.position + new Vector3Int(x, y, 0))) count++;
                facts.Add($"tiles {count} alpha {F(tilemap.color.a)} tint {Hex(tilemap.color)} order {go.GetComponent<TilemapRenderer>()?.sortingOrder}");
            }
            if (go.TryGetComponent(out Item item)) facts.Add($"item {item.id} condition {F(item.condition)}");
            if (go.TryGetComponent(out AmmoScript ammo)) facts.Add($"rounds {ammo.rounds}/{ammo.maxRounds}");
            if (go.TryGetComponent(out PlushScript plush)) facts.Add($"visual {go.GetComponent<SpriteRenderer>()?.sprite?.name} sound {Private(plush, "selectedSound")}");
            if (go.TryGetComponent(out WaterContainerItem water))
                facts.Add("liquids " + (water.liquids.Count == 0 ? "none" : string.Join(", ", water.liquids.Select(l => $"{l.Key} {F(l.Value)}ml"))));
            if (go.TryGetComponent(out Container container))
            {
                var held = container.transform.Cast<Transform>().Select(c => c.GetComponent<Item>()).Where(i => i != null).ToList();
                facts.Add($"holds {(held.Count == 0 ? "nothing" : string.Join(", ", held.Select(i => $"{i.id} {F(i.condition)}")))} ({F(container.GetHoldingWeight())}/{F(container.maxWeight)})");
            }
            if (go.TryGetComponent(out BuildingEntity building))
            {
                facts.Add($"building {building.id} health {F(building.health)} on block {building.blockPlacedOn}{(building.isBackground ? " background" : "")}");
                if (building.alwaysDrop.Length + building.itemsDropOnDestroy.Length + building.itemCategoriesToAdd.Length > 0)
                    facts.Add("drops " + string.Join(", ", building.alwaysDrop.Select(d => d.id).Concat(building.itemsDropOnDestroy.Select(d => d.id + "?"))
                        .Concat(building.itemCategoriesToAdd.Select(c => building.guaranteedDropAmount + "x " + c))));
            }
            if (go.TryGetComponent(out CrystalBehaviour crystal))
            {
                var effects = Private(crystal, "effects") as List<CrystalEffect>;
                facts.Add($"effects {(effects == null || effects.Count == 0 ? "none" : string.Join(", ", effects.Select(e => e.GetType().Name.Substring("Crystal".Length))))} colour {Hex(crystal.sprite.color)}");
            }
            if (go.TryGetComponent(out GeyserScript geyser)) facts.Add($"liquid {Private(geyser, "liquidType")}");
            if (go.TryGetComponent(out TraderScript trader)) facts.Add($"moves {F(trader.MoveRange.min)}..{F(trader.MoveRange.max)}");
            if (go.TryGetComponent(out ColdPuffScript puff)) facts.Add($"blown {Private(puff, "blown")}");
            if (go.TryGetComponent(out PusSackScript sack)) facts.Add($"broke {Private(sack, "broke")}");
            if (go.TryGetComponent(out SurvivorNote note))
            {
                var text = go.GetComponentInChildren<TMP_Text>(true);
                facts.Add($"note {note.loreString} font {(note.fontAsset != null ? note.fontAsset.name : "default")}");
                if (text != null) facts.Add($"text {text.text} size {F(text.fontSize)} colour {Hex(text.color)}");
            }
            if (go.TryGetComponent(out Climbable climbable))
                facts.Add($"climbable {string.Join(" - ", climbable.points.Select(p => p.ToString()))} length {F(climbable.totalLength)}");
            foreach (var light in go.GetComponentsInChildren<Light2D>())
                facts.Add($"light intensity {F(light.intensity)} colour {Hex(light.color)}{(light.enabled ? "" : " off")}");
            if (go.TryGetComponent(out SpriteRenderer sprite) && sprite.sprite != null && plush == null)
                facts.Add($"sprite {sprite.sprite.name}{(sprite.sprite.rect.width != sprite.sprite.texture.width ? $" {sprite.sprite.rect.width}x{sprite.sprite.rect.height}" : "")}");
            return string.Join("; ", facts);
        }

        private static object Private(object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(target);

        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Hex(Color c) => $"#{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}";

        private static void StartRun(int seed, bool debugWorld)
        {
            RequireMenu();
            WorldGeneration.runSeed = seed;
            WorldGeneration.runDepth = 0;
            WorldGeneration.runTraveled = 0;
            WorldGeneration.runDebugWorld = debugWorld;
            PreRunScript.instance.StartRun();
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
