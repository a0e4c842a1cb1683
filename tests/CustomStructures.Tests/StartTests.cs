/*
 * Start-up tests boot a TestGame host and check what the plugin leaves behind: its ready line, its
 * version, five option keys in the Custom Structures tab and a single "structure" console command.
 * They also check that it refuses to load without CUCoreLib, and that legacy .txt and .ms2.json
 * structure files are read into WorldGenerationPatcher.StructureDefinitions. Every file is added
 * before Host.Start, because the definitions are checked straight after start.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Custom_Structures;
using CUCoreLib.Registries;
using Xunit;

namespace CustomStructures.Tests
{
    public class StartTests
    {
        [Fact]
        public void J1_ChainloaderLoadsThePluginWhichRegistersItsFiveOptions()
        {
            // The test body runs only when Isolated.Run() returns false; otherwise the test
            // returns at once.
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            Assert.Contains("All good to go! Enjoy the custom structures.", game.Output);
            Assert.Equal("1.4.0", Chainloader.PluginInfos["com.Valnora.morestructures"].Metadata.Version.ToString());
            // Keys are compared as an ordered sequence, so registering the options in another
            // order fails this assertion.
            Assert.Equal(
                new[] { "morestructures.enabled", "morestructures.vanillaStructureMultiplier", "morestructures.spawnInDebug", "morestructures.hideMenuButton", "morestructures.allowCommandTriggers" },
                ModOptionsRegistry.InTab("Custom Structures").Select(o => o.Key));
            Assert.Single(ConsoleScript.Commands, c => c.name == "structure");
        }

        [Fact]
        public void J1_WithoutCuCoreLibThePluginIsNotLoaded()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // Started without CUCoreLib, the chainloader must skip the plugin and log the missing
            // dependency instead of the ready line.
            game.Host.Start(withCuCoreLib: false);

            Assert.False(Chainloader.PluginInfos.ContainsKey("com.Valnora.morestructures"));
            Assert.Contains("missing dependencies: net.cucorelib", game.Output);
            Assert.DoesNotContain("All good to go!", game.Output);
        }

        [Fact]
        public void J3_LegacyAndV2StructureFilesAreLoadedAtStart()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // Legacy format: a C#-style assignment whose first SpawnCounts value, 2, is checked
            // below.
            game.AddStructureFile("hut.txt", @"StructureDefinitions[""Tiny Hut""] = new StructureDef {
  SpawnCounts = new int[] { 2, 2, 1, 1, 0 },
  Shape = new string[] { ""#####"", ""#...#"", ""#####"" }
};");
            game.AddStructureFile("tower.ms2.json", @"{""width"":3,""height"":2,
 ""metadata"":{""schemaVersion"":4,""name"":""Tower V2"",""spawnCounts"":[1,1,1]},
 ""layers"":[{""id"":""walls"",""kind"":""fg"",""rows"":[""#.#"",""###""]}]}");
            game.Host.Start();

            Assert.Equal(new[] { "#####", "#...#", "#####" }, WorldGenerationPatcher.StructureDefinitions["Tiny Hut"].Shape);
            Assert.Equal(new[] { "#.#", "###" }, WorldGenerationPatcher.StructureDefinitions["Tower V2"].Shape);
            Assert.Equal(2, WorldGenerationPatcher.StructureDefinitions["Tiny Hut"].SpawnCounts[0]);
        }
    }
}
