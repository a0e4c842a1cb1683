/*
 * Terrain-gen tests write structure and world-layer files as raw JSON and start the game. They
 * then either stamp structures with WorldGenerationPatcher.GenerateStructureWithSeed or descend
 * into layers, and check blocks, spawned objects and log lines. StructureFile, WorldFile, Tile,
 * Marker and Area build the JSON pieces. Region reads the blocks a structure covers back as
 * characters, top row first; Spawned collects root objects named after an id; and Solid tells
 * whether the block at an offset from a position is non-zero. Seeds are passed explicitly
 * throughout.
 */
using System.Collections.Generic;
using System.Linq;
using Custom_Structures;
using Game;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class TerrainGenTests
    {
        /// <summary>A V2 structure file with one foreground layer and the given terrain-gen areas.</summary>
        private static string StructureFile(string name, string[] rows, string areas, string spawnCounts = "0,0,0,0,0") =>
            $$"""{"metadata":{"schemaVersion":4,"name":"{{name}}","spawnCounts":[{{spawnCounts}}]},"layers":[{"id":"fg","kind":"fg","rows":[{{string.Join(",", rows.Select(r => "\"" + r + "\""))}}]}],"terrainGenAreas":[{{areas}}]}""";

        /// <summary>
        /// World project files always declare a 1024 x 1024 size; a file of another width is not
        /// counted as a world layer, as J15 shows.
        /// </summary>
        private static string WorldFile(int layer, float percent, string areas = "", int seedOffset = 0) =>
            $$"""{"width":1024,"height":1024,"metadata":{"schemaVersion":4,"name":"W{{layer}}","projectType":"world"},"world":{"targetLayer":{{layer}},"overridePercent":{{percent}},"seedOffset":{{seedOffset}},"title":"Layer {{layer}} {{percent}}"},"terrainGenAreas":[{{areas}}]}""";

        private static string Tile(char c, string noise = "") => $$"""{"enabled":true,"tileChar":"{{c}}"{{noise}}}""";

        /// <summary>
        /// Every marker rule tries 60 placements; density defaults to 1, and more carries extra
        /// JSON fields with a leading comma.
        /// </summary>
        private static string Marker(string ids, string mode, string more = "", float density = 1) =>
            $$"""{"enabled":true,"kind":"item","idList":"{{ids}}","placementMode":"{{mode}}","density":{{density}},"attemptCount":60{{more}}}""";

        private static string Area(string scope, string tiles = "", string markers = "", string structures = "", string more = "") =>
            $$"""{"enabled":true,"scope":"{{scope}}"{{more}},"tileRules":[{{tiles}}],"markerRules":[{{markers}}],"structureRules":[{{structures}}]}""";

        private static string[] Rows(int width, int height, char fill = '.') => Enumerable.Repeat(new string(fill, width), height).ToArray();

        /// <summary>The blocks a structure of this size covers when centred on the position, top row first.</summary>
        private static string[] Region(Vector2 position, int width, int height)
        {
            var world = WorldGeneration.world;
            var center = world.WorldToBlockPos(position);
            // Worked example for width 8 and height 4 around block c: columns run from c.x - 4 to
            // c.x + 3, and row 0 is c.y + 1, down to row 3 at c.y - 2.
            return Enumerable.Range(0, height).Select(row => new string(Enumerable.Range(0, width)
                .Select(x => GameCommands.BlockChar(world.GetBlock(new Vector2Int(center.x - width / 2 + x, center.y - height / 2 + height - 1 - row)))).ToArray())).ToArray();
        }

        /// <summary>
        /// Only root objects count, and the '(' right after the id keeps out objects whose names
        /// merely start with the id.
        /// </summary>
        private static List<GameObject> Spawned(string name) => UnityEngine.StandIn.Engine.AllGameObjects()
            .Where(g => g.transform.parent == null && g.name.StartsWith(name + "(")).ToList();

        private static bool Solid(Vector2 position, Vector2Int direction)
        {
            var world = WorldGeneration.world;
            // Any block value above 0 counts as solid.
            return world.GetBlock(world.WorldToBlockPos(position) + direction) > 0;
        }

        [Fact]
        public void J6_TerrainGenAreaFillsNoiseCellsAndMarkersPerPlacementSeed()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // A 16 x 8 shape of '.' with a floor row of E; spawn count 1 on the first layer places
            // one Garden per run.
            var rows = Rows(16, 8);
            rows[7] = new string('E', 16);
            game.AddStructureFile("garden.ms2.json", StructureFile("Garden", rows,
                Area("world", Tile('K', ",\"threshold\":0.5,\"frequency\":0.4"), Marker("scrap", "ground", ",\"minSpacing\":2", 0.05f)), "1,0,0,0,0"));
            game.Host.Start(withQol: true);

            (string Printout, string[] Cells, List<Vector2> Markers) Layer(int seed)
            {
                // Each call returns to the menu and starts a fresh run with the same seed for
                // world and run, so two calls with one seed must match.
                game.Run("menu");
                game.Run($"seed {seed}");
                game.Run($"startrun {seed}");
                game.Host.Step(5);
                var position = WorldGenerationPatcher.StructureLocations["Garden"].Single();
                // Only scrap within the 16 x 8 footprint counts: 8 units either side in x and 4 in
                // y of the structure position.
                var markers = Spawned("scrap").Select(g => (Vector2)g.transform.position)
                    .Where(p => Mathf.Abs(p.x - position.x) <= 8 && Mathf.Abs(p.y - position.y) <= 4).ToList();
                return (game.Run($"world {position.x} {position.y} 8"), Region(position, 16, 8), markers);
            }

            var first = Layer(42);
            var cells = string.Concat(first.Cells.Take(7));
            Assert.Contains('K', cells);
            // The noise may also cover floor cells with K, so the floor row is compared after
            // turning K back into E.
            Assert.Equal(new string('E', 16), first.Cells[7].Replace('K', 'E'));
            Assert.InRange(first.Markers.Count, 1, 7);
            Assert.All(first.Markers, p => Assert.True(Solid(p, Vector2Int.down)));
            Assert.Contains(first.Cells[0], first.Printout);

            var again = Layer(42);
            Assert.Equal(first.Printout, again.Printout);
            Assert.Equal(first.Markers, again.Markers);
            // A different seed must give a different noise pattern.
            Assert.NotEqual(first.Cells, Layer(43).Cells);
        }

        [Fact]
        public void TileRulesKeepToMaskBoundsThresholdAndInvert()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            var rows = Rows(8, 4);
            rows[3] = "E.......";
            // Threshold 0 lets every cell through, so the first two areas fill exactly their
            // masks: indices 1 to 3 are columns 1 to 3 of the top row, and the bounds cover
            // columns 4 and 5 of row 1. The inverted rule with threshold 0 and the world rule with
            // threshold 1 must fill no cell, as the expected rows hold neither M nor N.
            game.AddStructureFile("masks.ms2.json", StructureFile("Masks", rows,
                Area("mask", Tile('K', ",\"threshold\":0"), more: ",\"maskIndices\":[1,2,3]") + "," +
                Area("mask", Tile('L', ",\"threshold\":0"), more: ",\"bounds\":{\"minX\":4,\"minY\":1,\"maxX\":5,\"maxY\":1}") + "," +
                Area("mask", Tile('M', ",\"threshold\":0,\"invert\":true"), more: ",\"bounds\":{\"minX\":0,\"minY\":0,\"maxX\":7,\"maxY\":3}") + "," +
                Area("world", Tile('N', ",\"threshold\":1"))));
            var wide = Rows(40, 10);
            wide[9] = "E" + new string('.', 39);
            // Both wide structures share this noise and are stamped at the same spot with seed 9,
            // so their fills can be compared cell by cell.
            string noise = ",\"threshold\":0.5,\"frequency\":0.3,\"noiseType\":\"cellular\"";
            game.AddStructureFile("plain.ms2.json", StructureFile("Plain", wide, Area("world", Tile('K', noise))));
            game.AddStructureFile("inverted.ms2.json", StructureFile("Inverted", wide, Area("world", Tile('L', noise + ",\"invert\":true"))));
            game.Host.Start();
            game.Run("startrun 3");
            game.Host.Step(2);

            WorldGenerationPatcher.GenerateStructureWithSeed("Masks", new Vector2(0f, 0f), 5);
            Assert.Equal(new[] { ".KKK....", "....LL..", "........", "E......." }, Region(Vector2.zero, 8, 4));

            var far = new Vector2(0f, 100f);
            WorldGenerationPatcher.GenerateStructureWithSeed("Plain", far, 9);
            var plain = Region(far, 40, 10);
            WorldGenerationPatcher.GenerateStructureWithSeed("Inverted", far, 9);
            var inverted = Region(far, 40, 10);
            // The same seed gives the same noise: the inverted rule fills exactly the other cells
            // (the bottom-left 'E' of the shape aside).
            int Count(string[] region, char tile) => string.Concat(region).Remove(360, 1).Count(c => c == tile);
            // Index 360 is row 9, column 0 of the 40-wide region, i.e. the shape's own 'E'; it is
            // dropped, so 399 cells remain.
            int filled = Count(plain, 'K');
            Assert.InRange(filled, 20, 380);
            // Inverted is stamped over Plain and its '.' cells keep the K left there, so the K
            // count stays the same and L fills the other 399 - filled cells.
            Assert.Equal(filled, Count(inverted, 'K'));
            Assert.Equal(399 - filled, Count(inverted, 'L'));
        }

        [Fact]
        public void MarkerRulesKeepPlacementModeSpacingOffsetAndClearRadius()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            var rows = Rows(20, 10, 'E');
            // Rows 1 to 8 are open between E walls, leaving an 18 x 8 room.
            for (int row = 1; row < 9; row++) rows[row] = "E" + new string('.', 18) + "E";
            game.AddStructureFile("room.ms2.json", StructureFile("Room", rows,
                Area("world", markers: Marker("scrap", "ground", ",\"minSpacing\":3") + "," + Marker("bandage", "ceiling", ",\"offset\":2") + "," +
                    Marker("aquapple", "side", ",\"sideDirection\":\"left\"", 0.02f) + "," + Marker("popfruit", "embedded", ",\"clearRadius\":2", 0.01f))));
            var block = Rows(9, 9, 'E');
            // The 9 x 9 block has one open cell at row 4, column 4, which is mask index 40 (4 * 9
            // + 4).
            block[4] = "EEEE.EEEE";
            game.AddStructureFile("pocket.ms2.json", StructureFile("Pocket", block,
                Area("mask", markers: Marker("metalplate", "ground", ",\"clearRadius\":1"), more: ",\"maskIndices\":[40]")));
            game.Host.Start();
            game.Run("startrun 4");
            game.Host.Step(2);

            WorldGenerationPatcher.GenerateStructureWithSeed("Room", Vector2.zero, 11);
            // The room's blocks run from x -10 to 9 and y -5 to 4 (cell centres at .5).
            var scrap = Spawned("scrap").Select(g => (Vector2)g.transform.position).ToList();
            Assert.InRange(scrap.Count, 3, 7);
            // Ground markers rest on the floor: the lowest open row is y -4, with its centre at
            // -3.5.
            Assert.All(scrap, p => Assert.Equal(-3.5f, p.y));
            Assert.All(scrap, p => Assert.DoesNotContain(scrap, q => q != p && Vector2.Distance(p, q) < 3f));
            Assert.NotEmpty(Spawned("bandage"));
            // Ceiling markers start at the top open cell, centre 3.5, and offset 2 moves them down
            // to 1.5.
            Assert.All(Spawned("bandage"), g => Assert.Equal(1.5f, g.transform.position.y));
            Assert.NotEmpty(Spawned("aquapple"));
            // Left side markers hug the left wall: the first open column is x -9, with its centre
            // at -8.5.
            Assert.All(Spawned("aquapple"), g => Assert.Equal(-8.5f, g.transform.position.x));
            Assert.NotEmpty(Spawned("popfruit"));
            // Embedded markers must sit inside a solid block.
            Assert.All(Spawned("popfruit"), g => Assert.True(Solid(g.transform.position, Vector2Int.zero)));

            // The pocket's middle cell rests on the block below; clearing keeps that side and opens the rest.
            WorldGenerationPatcher.GenerateStructureWithSeed("Pocket", new Vector2(0f, 20f), 3);
            Assert.Equal(new Vector2(0.5f, 20.5f), (Vector2)Spawned("metalplate").Single().transform.position);
            // The marker cell is row 4; clear radius 1 opens rows 3 and 4 in columns 3 to 5 and
            // leaves row 5, the block it rests on, solid.
            Assert.Equal(new[] { "EEEEEEEEE", "EEEEEEEEE", "EEE...EEE", "EEE...EEE", "EEEEEEEEE" }, Region(new Vector2(0f, 20f), 9, 9).Skip(1).Take(5));
        }

        [Fact]
        public void StructureRulesPlaceResolvedNestedStructuresWithoutEndlessNesting()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // Template for one structure rule: '%' is replaced by a name, and Substring(1) drops
            // the leading comma for the first rule in a list.
            string nest = """,{"enabled":true,"structureName":"%","density":1,"attemptCount":5,"minSpacing":100}""";
            game.AddStructureFile("outer.ms2.json", StructureFile("Outer Shell", Rows(9, 5, 'E'),
                Area("mask", structures: nest.Substring(1).Replace("%", "inner_ROOM") + nest.Replace("%", "outer shell"), more: ",\"maskIndices\":[22]")));
            game.AddStructureFile("inner.ms2.json", StructureFile("Inner Room", new[] { "F" },
                Area("world", structures: nest.Substring(1).Replace("%", "Outer_Shell"))));
            game.Host.Start();
            game.Run("startrun 6");
            game.Host.Step(2);

            WorldGenerationPatcher.GenerateStructureWithSeed("Outer Shell", Vector2.zero, 1);

            Assert.Single(WorldGenerationPatcher.StructureLocations["Outer Shell"]);
            // 'inner_ROOM' resolves to Inner Room, placed once at (0.5, 0.5), while each rule that
            // would place Outer Shell again is skipped and logged.
            Assert.Equal(new Vector2(0.5f, 0.5f), WorldGenerationPatcher.StructureLocations["Inner Room"].Single());
            // Columns 1 to 4 of region rows 1 and 2 show the Inner Room's F at the centre cell,
            // row 2, column 4.
            Assert.Equal(new[] { "EEEE", "EEEF" }, Region(Vector2.zero, 9, 5).Skip(1).Take(2).Select(row => row.Substring(1, 4)));
            Assert.Contains("Structure 'Outer Shell' would nest 'Outer Shell' endlessly; skipped.", game.Output);
            Assert.Contains("Structure 'Inner Room' would nest 'Outer Shell' endlessly; skipped.", game.Output);
        }

        [Fact]
        public void J7_WorldProjectTakesOverItsLayerWithTerrainAndMarkers()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // Targets layer 2 with override 100, filling K by noise and scattering rare scrap
            // markers.
            game.AddStructureFile("deep.ms2.json", WorldFile(2, 100,
                Area("world", Tile('K', ",\"threshold\":0.6,\"frequency\":0.05"), Marker("scrap", "ground", ",\"minSpacing\":10", 0.0002f))));
            game.Host.Start();

            game.Run("startrun 8");
            game.Host.Step(2);
            // On the first layer the world file must leave no block of value 12 and no scrap.
            var blocks = WorldGeneration.world.blocks.Cast<ushort>().ToList();
            Assert.DoesNotContain((ushort)12, blocks);
            Assert.Empty(Spawned("scrap"));

            game.Run("descend");
            game.Host.Step(2);
            Assert.Contains("World layer 'Layer 2 100' from deep.ms2.json takes over layer 2.", game.Output);
            Assert.InRange(WorldGeneration.world.blocks.Cast<ushort>().Count(b => b == 12), 10000, 900000);
            Assert.InRange(Spawned("scrap").Count, 50, 210);
            // Every scrap marker lies in an open cell on top of a solid block.
            Assert.All(Spawned("scrap"), g => Assert.True(Solid(g.transform.position, Vector2Int.down) && !Solid(g.transform.position, Vector2Int.zero)));
        }

        [Fact]
        public void WorldLayerEntityRulesInheritOverrideDisableAndAdd()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // Legacy customWorldLayer: target layer 2 starts from layer 1's entity rules. The
            // second glowplant rule is itself disabled, pussack is turned off and corpse is added.
            game.AddStructureFile("legacy.ms2.json", """
                {"width":4,"height":4,"metadata":{"schemaVersion":4,"name":"Old","layoutMode":"layer"},
                 "customWorldLayer":{"targetLayer":2,"baseLayer":1,"title":"Puffs","entityRules":[
                  {"id":"glowplant","enabled":true,"behavior":"inherit","minPerChunk":5},
                  {"id":"coldpuff","enabled":true,"behavior":"override","minPerChunk":1,"maxPerChunk":1,"placement":"ground"},
                  {"id":"glowplant","enabled":false,"behavior":"disable"},
                  {"id":"pussack","enabled":true,"behavior":"disable"},
                  {"id":"corpse","enabled":true,"behavior":"add","minPerChunk":0.25,"maxPerChunk":0.25,"placement":"embedded",
                   "randomRotation":45,"forceFlip":true,"isTrap":true}]}}
                """);
            game.Host.Start();
            game.Run("startrun 2");
            game.Host.Step(2);
            // On layer 1 the game's own rules hold: pussacks spawn, no corpses appear, and the
            // coldpuff count is kept for comparison.
            Assert.NotEmpty(Spawned("pussack"));
            Assert.Empty(Spawned("corpse"));
            int puffs = Spawned("coldpuff").Count;

            game.Run("descend");
            game.Host.Step(2);
            var rules = WorldGeneration.world.entityRules;
            Assert.Equal(new[] { "glowplant", "coldpuff", "corpse" }, rules.Select(r => r.id));
            // Inherit keeps the base table's maxPerChunk for glowplant.
            Assert.Equal(WorldGeneration.EntityRuleTable[0].maxPerChunk, rules[0].maxPerChunk);
            // EntityRuleTable[1] is checked to have minPerChunk 0, and the override's fixed 1 per
            // chunk must give more than twice as many coldpuffs as layer 1.
            Assert.Equal(0f, WorldGeneration.EntityRuleTable[1].minPerChunk);
            Assert.Equal((1f, 1f, "ground"), (rules[1].minPerChunk, rules[1].maxPerChunk, rules[1].placement));
            Assert.True(rules[2].isTrap);
            Assert.NotEmpty(Spawned("glowplant"));
            Assert.Empty(Spawned("pussack"));
            Assert.True(Spawned("coldpuff").Count > 2 * puffs);
            Assert.All(Spawned("coldpuff"), g => Assert.True(Solid(g.transform.position, Vector2Int.down)));
            var corpses = Spawned("corpse");
            Assert.InRange(corpses.Count, 500, 1500);
            // forceFlip gives every corpse an x scale of -1 and embedded placement puts it in a
            // solid block; randomRotation 45 must turn at least one.
            Assert.All(corpses, g => Assert.True(g.transform.localScale.x == -1f && Solid(g.transform.position, Vector2Int.zero)));
            Assert.Contains(corpses, g => g.transform.eulerAngles.z != 0f);
        }

        [Fact]
        public void OverridePercentPicksAndTheCacheKeepsThePickUntilReload()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.AddStructureFile("a.ms2.json", WorldFile(1, 100));
            game.Host.Start();
            bool TakesOver(int seed)
            {
                game.Run("menu");
                int from = game.Output.Length;
                game.Run($"startrun {seed}");
                game.Host.Step(2);
                return game.Output.Substring(from).Contains("takes over layer 1.");
            }

            Assert.True(TakesOver(5));
            // Changing OverridePercent in memory does not change the pick already made for seed 5,
            // while a new seed, 6, now misses.
            WorldGenerationPatcher.WorldLayers[0][0].OverridePercent = 0f;
            Assert.True(TakesOver(5));
            Assert.False(TakesOver(6));

            // Above 100 in total the game's own layer has no chance.
            game.AddStructureFile("a.ms2.json", WorldFile(1, 70));
            game.AddStructureFile("b.ms2.json", WorldFile(1, 50));
            game.Run("reloadstructures");
            // 70 + 50 = 120 percent, more than 100, so seeds 5 to 10 all take over layer 1.
            Assert.All(Enumerable.Range(5, 6), seed => Assert.True(TakesOver(seed)));
            game.AddStructureFile("a.ms2.json", WorldFile(1, 0));
            game.AddStructureFile("b.ms2.json", WorldFile(1, 0));
            // With both files at 0 percent and reloaded, seed 5 gives no takeover.
            game.Run("reloadstructures");
            Assert.False(TakesOver(5));
        }

        [Fact]
        public void J15_ReloadStructuresCountsStructuresAndWorldLayerFiles()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.AddStructureFile("hut.txt", @"StructureDefinitions[""Hut""] = new StructureDef { Shape = new string[] { ""EE"" } };");
            game.AddStructureFile("room.ms2.json", StructureFile("Room", new[] { "EE" }, ""));
            game.AddStructureFile("deep.ms2.json", WorldFile(2, 40));
            game.AddStructureFile("wrong.ms2.json", WorldFile(2, 40).Replace("1024,\"height\"", "512,\"height\""));
            game.AddStructureFile("legacy.ms2.json", """{"metadata":{"schemaVersion":4,"name":"L","layoutMode":"layer"},"customWorldLayer":{"targetLayer":3,"baseLayer":1}}""");
            game.Host.Start();

            // hut.txt and room count as 2 structures, and deep and legacy as 2 world layer files;
            // the 512-wide wrong.ms2.json is not counted.
            Assert.Contains("Reloaded 2 structures and 2 World layer files from disk.", game.Run("reloadstructures"));
            game.AddStructureFile("shed.txt", @"StructureDefinitions[""Shed""] = new StructureDef { Shape = new string[] { ""E"" } };");
            game.AddStructureFile("more.ms2.json", WorldFile(2, 10));
            Assert.Contains("Reloaded 3 structures and 3 World layer files from disk.", game.Run("reloadstructures"));
        }
    }
}
