/*
 * Runs a headless game through console commands to check that custom structures from text files
 * are placed during world generation, scaled by multipliers, gated by options, restored from saves
 * and repeated for the same seed. Each game test builds a TestGame, registers structure files,
 * starts the host, issues commands such as startrun, descend and menu, and steps the host a few
 * frames. It then reads the static WorldGenerationPatcher.StructureLocations dictionary. Most
 * tests return at once when Isolated.Run() returns true. The ApplyMultiplier test needs no game
 * and pins randomness with SeededRandom.PushOverride.
 */
using System.Collections.Generic;
using System.Linq;
using Custom_Structures;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class WorldGenerationTests
    {
        /// <summary>
        /// Spawn counts are per layer, so the tests expect 3 huts on the first layer, 1 on the
        /// second and 2 on the third before any multiplier.
        /// </summary>
        private const string Hut = @"StructureDefinitions[""Hut""] = new StructureDef {
  SpawnCounts = new int[] { 3, 1, 2, 2, 2 }, AvoidOverlap = true,
  Shape = new string[] { ""EEEEE"", ""E...E"", ""EEEEE"" }
};";

        /// <summary>
        /// Must match the Shape rows in Hut, because HasShapeAt compares the world's blocks against
        /// these rows.
        /// </summary>
        private static readonly string[] HutRows = { "EEEEE", "E...E", "EEEEE" };

        /// <summary>
        /// The structure file is registered before Host.Start, so it is already present when the
        /// host starts.
        /// </summary>
        private static TestGame StartGame(string structureFile = Hut, bool withQol = false)
        {
            var game = new TestGame();
            game.AddStructureFile("hut.txt", structureFile);
            game.Host.Start(withQol: withQol);
            return game;
        }

        /// <summary>
        /// ToList returns a new list, so a snapshot such as the saved list in J11 is kept apart
        /// from later generation. An id with no entry gives an empty list instead of throwing.
        /// </summary>
        private static List<Vector2> Locations(string id) =>
            WorldGenerationPatcher.StructureLocations.TryGetValue(id, out var list) ? list.ToList() : new List<Vector2>();

        [Fact]
        public void J4_EachLayerGetsItsSpawnCountTimesTheMultiplier()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();

            // First layer: SpawnCounts[0] = 3 times the default multiplier 1 gives 3 placements.
            game.Run("startrun 7");
            game.Host.Step(5);
            Assert.Equal(3, Locations("Hut").Count);
            Assert.All(Locations("Hut"), position => Assert.True(TestGame.HasShapeAt(position, HutRows)));

            // Second layer uses SpawnCounts[1] = 1.
            game.Run("descend");
            game.Host.Step(5);
            Assert.Single(Locations("Hut"));

            // The multiplier is set before descending, so it applies to the third layer:
            // SpawnCounts[2] = 2 times 2 gives 4.
            game.Run("structuremulti 2");
            game.Run("descend");
            game.Host.Step(5);
            Assert.Equal(4, Locations("Hut").Count);
        }

        [Fact]
        public void J8_VanillaAmountScalesTheGamesOwnStructuresInTheNextLayer()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();

            game.Run("startrun 1");
            game.Host.Step(2);
            // With the default vanilla multiplier, the first layer keeps the game's full structure
            // count.
            Assert.Equal(WorldGeneration.GameStructureCount, WorldGeneration.world.gameStructures.Count);

            // Set returns true when the option is accepted. The expected count of the next layer
            // is GameStructureCount / 2 in integer division.
            Assert.True(ModOptionsRegistry.Set("morestructures.vanillaStructureMultiplier", "0.5"));
            game.Run("descend");
            game.Host.Step(2);
            Assert.Equal(WorldGeneration.GameStructureCount / 2, WorldGeneration.world.gameStructures.Count);
        }

        [Fact]
        public void J9_DebugWorldGetsCustomStructuresOnlyWithItsOption()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();

            game.Run("debugworld");
            game.Host.Step(5);
            // A debug world gets no custom structures while spawnInDebug is off.
            Assert.Empty(Locations("Hut"));

            Assert.True(ModOptionsRegistry.Set("morestructures.spawnInDebug", "true"));
            // Going back to the menu lets the second debugworld build a fresh world with the
            // option now on.
            game.Run("menu");
            game.Run("debugworld");
            game.Host.Step(5);
            Assert.Equal(3, Locations("Hut").Count);
        }

        [Fact]
        public void J10_ToggleAndOptionTurnCustomStructuresOffForTheNextLayer()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();

            // The toggle takes effect before startrun, so the first layer has no huts.
            Assert.Contains("More Structures set to: False", game.Run("togglemorestructures false"));
            game.Run("startrun 3");
            game.Host.Step(5);
            Assert.Empty(Locations("Hut"));

            // The option turns them back on for the next layer, the second, where SpawnCounts[1] =
            // 1.
            Assert.True(ModOptionsRegistry.Set("morestructures.enabled", "true"));
            game.Run("descend");
            game.Host.Step(5);
            Assert.Single(Locations("Hut"));
        }

        [Fact]
        public void J11_LoadingASavedRunRestoresTheSamePlacements()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();
            game.Run("startrun 11");
            game.Host.Step(5);
            // The list is copied before save so it can be compared with the restored layer.
            var saved = Locations("Hut");
            game.Run("save");

            game.Run("menu");
            game.Run("loadrun");
            game.Host.Step(5);

            // The message counts the three first-layer placements. Assert.Equal compares the lists
            // in order, so the restore must keep their sequence.
            Assert.Contains("Restoring 3 saved structure placement(s) for this layer.", game.Output);
            Assert.Equal(saved, Locations("Hut"));
            Assert.All(saved, position => Assert.True(TestGame.HasShapeAt(position, HutRows)));
        }

        [Fact]
        public void J12_TheSameQolSeedGivesTheSamePlacements()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.AddStructureFile("hut.txt", Hut);
            // A world layer for the first layer is picked from its own seed, not from the structures' stream.
            game.AddStructureFile("layer.ms2.json", @"{""metadata"":{""schemaVersion"":4,""name"":""L"",""layoutMode"":""layer""},""customWorldLayer"":{""targetLayer"":1,""baseLayer"":1}}");
            // QoL is on here, so the seed command is available.
            game.Host.Start(withQol: true);

            // The same seed is set before each startrun; equal lists show placements depend only
            // on that seed.
            game.Run("seed 42");
            game.Run("startrun 5");
            game.Host.Step(5);
            var first = Locations("Hut");

            game.Run("menu");
            game.Run("seed 42");
            game.Run("startrun 5");
            game.Host.Step(5);

            Assert.Equal(3, first.Count);
            Assert.Equal(first, Locations("Hut"));
        }

        [Fact]
        public void J13_StructureCommandPlacesAtTheMiddleOrThePlayer()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();
            game.Run("startrun 2");
            game.Host.Step(5);

            // "middle" places the structure at the world origin.
            Assert.Contains("Spawned 'Hut' at (0.00, 0.00) (middle)", game.Run("structure Hut middle"));
            game.Host.Step(2);
            Assert.True(TestGame.HasShapeAt(Vector2.zero, HutRows));

            // After teleporting, "player" places the structure at the player's position, (20.5,
            // -3.5).
            game.Run("tp 20.5 -3.5");
            game.Run("structure Hut player");
            game.Host.Step(2);
            Assert.True(TestGame.HasShapeAt(new Vector2(20.5f, -3.5f), HutRows));

            // An unknown id only reports the error.
            Assert.Contains("Structure 'Shed' not found!", game.Run("structure Shed"));
        }

        [Fact]
        public void J14_LocateStructureMovesThePlayerToTheNearestPlacement()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();
            game.Run("startrun 4");
            game.Host.Step(5);
            var body = PlayerCamera.main.body.transform;
            // The nearest placement is worked out from the player's starting position, before the
            // teleport moves the body.
            var nearest = Locations("Hut").OrderBy(p => Vector2.Distance(body.position, p)).First();

            Assert.Contains("Teleported to nearest 'Hut'", game.Run("locatestructure Hut"));
            // The cast drops z, and the check needs exact equality with the stored placement.
            Assert.Equal(nearest, (Vector2)body.position);

            // Turned off, so the next layer has no huts to locate.
            game.Run("togglemorestructures false");
            game.Run("descend");
            game.Host.Step(2);
            Assert.Contains("No instances of 'Hut' found in this world generation.", game.Run("locatestructure Hut"));
        }

        [Fact]
        public void AvoidOverlapKeepsEveryPlacementApart()
        {
            if (Isolated.Run()) return;
            // A 40-by-2 block placed 60 times on one layer forces the placer to find room for each
            // one.
            using var game = StartGame(@"StructureDefinitions[""Block""] = new StructureDef {
  SpawnCounts = new int[] { 60 }, AvoidOverlap = true,
  Shape = new string[] { ""EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE"", ""EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE"" }
};");
            game.Run("startrun 9");
            game.Host.Step(10);

            // Each rect is centred on its placement: for p = (10, 5) it spans x from -10 to 30 and
            // y from 4 to 6. Rect.Overlaps uses strict comparisons, so touching edges pass.
            var areas = Locations("Block").Select(p => new Rect(p.x - 20f, p.y - 1f, 40f, 2f)).ToList();
            Assert.Equal(60, areas.Count);
            for (int i = 0; i < areas.Count; i++)
                for (int j = i + 1; j < areas.Count; j++)
                    Assert.False(areas[i].Overlaps(areas[j]));
        }

        [Fact]
        public void ApplyMultiplierTurnsTheFractionIntoAChance()
        {
            // A whole multiplier scales exactly (3 × 2 = 6), and 0 removes every spawn.
            Assert.Equal(6, WorldGenerationPatcher.ApplyMultiplier(3, 2f));
            Assert.Equal(0, WorldGenerationPatcher.ApplyMultiplier(5, 0f));
            // The override fixes the random stream. Each of 400 rolls with count 1 and fraction
            // 0.5 gives 0 or 1, so the sum should be near 200 and is accepted from 150 to 250.
            using (SeededRandom.PushOverride(5))
            {
                var rolls = Enumerable.Range(0, 400).Select(_ => WorldGenerationPatcher.ApplyMultiplier(1, 0.5f)).ToList();
                Assert.All(rolls, r => Assert.InRange(r, 0, 1));
                Assert.InRange(rolls.Sum(), 150, 250);
            }
        }

        [Fact]
        public void FullDecayLeavesNoSolidBlockAndUnknownIdsPlaceNothing()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // A spawn count of 0 keeps these out of normal generation, so only the explicit calls
            // below place them.
            game.AddStructureFile("ruin.txt", @"StructureDefinitions[""Ruin""] = new StructureDef {
  SpawnCounts = new int[] { 0 }, Decay = 1, Shape = new string[] { ""EEE"", ""EEE"" } };");
            game.AddStructureFile("wall.txt", @"StructureDefinitions[""Wall""] = new StructureDef {
  SpawnCounts = new int[] { 0 }, Shape = new string[] { ""EEE"", ""EEE"" } };");
            game.Host.Start();
            game.Run("startrun 5");
            game.Host.Step(2);

            // Both go into the open room in the middle of the layer.
            WorldGenerationPatcher.GenerateStructureWithSeed("Ruin", new Vector2(5f, 0f), 1);
            WorldGenerationPatcher.GenerateStructureWithSeed("Wall", new Vector2(-5f, 0f), 1);
            var world = WorldGeneration.world;
            // Decay 1 removes every block of Ruin, leaving block id 0. Wall keeps the block that
            // 'E' maps to in GlobalBlockMap.
            Assert.Equal(0, world.GetBlock(world.WorldToBlockPos(new Vector2(5f, 0f))));
            Assert.Equal(WorldGenerationPatcher.GlobalBlockMap['E'], world.GetBlock(world.WorldToBlockPos(new Vector2(-5f, 0f))));

            // An unloaded id logs a message and adds no entry to StructureLocations.
            WorldGenerationPatcher.GenerateStructureWithSeed("Nothing", Vector2.zero, 1);
            Assert.Contains("Structure 'Nothing' is not loaded; nothing was placed.", game.Output);
            Assert.False(WorldGenerationPatcher.StructureLocations.ContainsKey("Nothing"));
        }
    }
}
