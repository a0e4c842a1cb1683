/*
 * Drives the mod's five options and its console commands through a freshly started TestGame,
 * checking both the text each command prints and the state it leaves behind. Each test adds any
 * structure files before Host.Start, then works only through game.Run and Host.Step. The
 * assertions read static fields on WorldGenerationPatcher and StructureTriggerRuntime and the
 * PlayerPrefs keys behind them, so the order of Run calls within a test matters. Two fixtures feed
 * the structure commands: a text-form hut and a JSON relay whose middle cell holds a command
 * trigger.
 */
using System.IO;
using Custom_Structures;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class OptionsAndCommandsTests
    {
        /// <summary>
        /// The five SpawnCounts entries are the hut's base spawns for layers 1 to 5, which the
        /// structurespawns listing later reports as 1:2 2:2 3:1 4:1 5:0.
        /// </summary>
        private const string Hut = @"StructureDefinitions[""Tiny Hut""] = new StructureDef {
  SpawnCounts = new int[] { 2, 2, 1, 1, 0 },
  Shape = new string[] { ""#####"", ""#...#"", ""#####"" }
};";

        // An ID trigger that runs a console command when the signal "go" arrives.
        private const string Relay = @"{""width"":3,""height"":1,
 ""metadata"":{""schemaVersion"":4,""name"":""Relay"",""spawnCounts"":[0]},
 ""layers"":[{""id"":""walls"",""kind"":""fg"",""rows"":[""#0#""]}],
 ""objectsByCell"":{""1"":{""id"":""idtrigger""}},
 ""customPropertiesByCell"":{""1"":{""object"":{""triggerType"":""command"",""input"":""go"",""command"":""structuremulti 3""}}}}";

        /// <summary>
        /// The null-conditional makes this false while no Canvas exists yet, so StepUntil can poll
        /// it from the very first frame.
        /// </summary>
        private static bool MenuButtonShown() =>
            GameObject.Find("Canvas")?.transform.Find("MenuBackground/MoreStructures_StructureBrowserButton") != null;

        [Fact]
        public void J2_TheOptionsTabListsTheFiveOptionsAndSettingOneRunsItsOnChanged()
        {
            // When Isolated.Run returns true the test body is skipped entirely.
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            // Tabs are listed first; the option list is then asked for by the full tab name,
            // spaces included.
            Assert.Contains("Option tabs: Custom Structures", game.Run("modoptions"));
            string list = game.Run("modoptions Custom Structures");
            Assert.Contains("morestructures.enabled - Enable custom structures: True", list);
            Assert.Contains("morestructures.vanillaStructureMultiplier - Vanilla structure amount: 100% (0 to 1)", list);
            Assert.Contains("morestructures.spawnInDebug - Spawn structures in debug world: False", list);
            Assert.Contains("morestructures.hideMenuButton - Hide main menu structure browser button: False", list);
            Assert.Contains("morestructures.allowCommandTriggers - Allow structure command triggers: False", list);

            // The value 0.35 is echoed back as 35% and must land in both the static field and its
            // pref.
            Assert.Contains("Vanilla structure amount: 35%", game.Run("modoptions set morestructures.vanillaStructureMultiplier 0.35"));
            Assert.Equal(0.35f, WorldGenerationPatcher.VanillaStructureMultiplier);
            Assert.Equal(0.35f, PlayerPrefs.GetFloat("MoreStructures_VanillaMultiplier"));
            // The slider's value comes through as it is; the plug-in keeps 0..1.
            game.Run("modoptions set morestructures.vanillaStructureMultiplier 1.5");
            // The clamp also reaches the stored pref, so 1.5 is never saved.
            Assert.Equal(1f, WorldGenerationPatcher.VanillaStructureMultiplier);
            Assert.Equal(1f, PlayerPrefs.GetFloat("MoreStructures_VanillaMultiplier"));

            Assert.Contains("Spawn structures in debug world: True", game.Run("modoptions set morestructures.spawnInDebug true"));
            Assert.True(WorldGenerationPatcher.SpawnInDebugWorld);
            Assert.Equal(1, PlayerPrefs.GetInt("MoreStructures_SpawnInDebug"));
            game.Run("modoptions set morestructures.enabled false");
            // The default of 1 makes this pass only if a 0 was really written.
            Assert.Equal(0, PlayerPrefs.GetInt("MoreStructures_Enabled", 1));

            // Reading the JSON file on disk shows the set commands saved the prefs, not just
            // updated them in memory.
            string prefsFile = File.ReadAllText(Path.Combine(game.Host.Root, "PersistentData", "PlayerPrefs.json"));
            Assert.Contains("\"MoreStructures_SpawnInDebug\": 1", prefsFile);
            Assert.Contains("\"MoreStructures_Enabled\": 0", prefsFile);

            // Bad values, unknown option ids and unknown tabs all come back as messages rather
            // than exceptions.
            Assert.Contains("'maybe' is not a value for Enable custom structures.", game.Run("modoptions set morestructures.enabled maybe"));
            Assert.Contains("No option 'nope'.", game.Run("modoptions set nope 1"));
            Assert.Contains("No option tab 'Other'.", game.Run("modoptions Other"));
        }

        [Fact]
        public void J2_HidingTheMenuButtonAndAllowingCommandTriggersTakeEffectAtOnce()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.AddStructureFile("relay.ms2.json", Relay);
            game.Host.Start();

            // The 120-step budget gives the main menu time to build before the button is looked
            // for.
            Assert.True(game.Host.StepUntil(MenuButtonShown, 120));
            game.Run("modoptions set morestructures.hideMenuButton true");
            // One step after hiding is enough for the button to be gone.
            game.Host.Step();
            Assert.False(MenuButtonShown());
            game.Run("modoptions set morestructures.hideMenuButton false");
            Assert.True(game.Host.StepUntil(MenuButtonShown, 5));

            game.Run("startrun 1");
            game.Host.Step(5);
            game.Run("structure Relay middle");
            game.Host.Step(5);
            // With command triggers off by default, the signal reports the skipped command and the
            // multiplier keeps its default of 1.
            Assert.Contains("Command trigger skipped (disabled in mod options): structuremulti 3", game.Run("triggersignal go"));
            Assert.Equal(1f, WorldGenerationPatcher.StructureMultiplier);

            // No restart follows, so the next signal proves the option is read each time a trigger
            // fires.
            game.Run("modoptions set morestructures.allowCommandTriggers true");
            Assert.Equal(1, PlayerPrefs.GetInt("MoreStructures_AllowCommandTriggers"));
            Assert.Contains("Structure spawn multiplier set to 3.00x.", game.Run("triggersignal go"));
            Assert.Equal(3f, WorldGenerationPatcher.StructureMultiplier);
        }

        [Fact]
        public void J2_SavedOptionValuesAreTheValuesOfTheNextStart()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // What an earlier start left in the prefs.
            Application.StandInSetPersistentDataPath(Path.Combine(game.Host.Root, "PersistentData"));
            PlayerPrefs.SetInt("MoreStructures_Enabled", 0);
            PlayerPrefs.SetFloat("MoreStructures_VanillaMultiplier", 0.25f);
            PlayerPrefs.SetInt("MoreStructures_SpawnInDebug", 1);
            PlayerPrefs.SetInt("MoreStructures_HideMenuButton", 1);
            PlayerPrefs.SetInt("MoreStructures_AllowCommandTriggers", 1);
            PlayerPrefs.Save();
            game.Host.Start();

            string list = game.Run("modoptions Custom Structures");
            Assert.Contains("Enable custom structures: False", list);
            Assert.Contains("Vanilla structure amount: 25%", list);
            Assert.Contains("Spawn structures in debug world: True", list);
            Assert.Contains("Hide main menu structure browser button: True", list);
            Assert.Contains("Allow structure command triggers: True", list);
            Assert.Equal(0.25f, WorldGenerationPatcher.VanillaStructureMultiplier);
            Assert.True(WorldGenerationPatcher.SpawnInDebugWorld);
            Assert.True(StructureTriggerRuntime.AllowCommandTriggers);
            // StepUntil returning false after 30 steps shows the saved hide option held from the
            // first frame.
            Assert.False(game.Host.StepUntil(MenuButtonShown, 30));
        }

        [Fact]
        public void J16_StructureMultiSetsTheMultiplierAndItsPrefAndRefusesBadValues()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            // The message's example follows from the factor: 16 spawns times 0.5 gives about 8.
            Assert.Contains("Structure spawn multiplier set to 0.50x. (e.g., 16 spawns -> ~8 spawns, changes apply on next generation)",
                game.Run("structuremulti 0.5"));
            Assert.Equal(0.5f, WorldGenerationPatcher.StructureMultiplier);
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("MoreStructures_Multiplier"));

            Assert.Contains("I can't have a negative structure now can I? :>", game.Run("structuremulti -1"));
            Assert.Contains("'lots' is not a number.", game.Run("structuremulti lots"));
            // Both rejected calls leave the earlier 0.5 in place.
            Assert.Equal(0.5f, WorldGenerationPatcher.StructureMultiplier);
        }

        [Fact]
        public void ConsoleChecksThrowTheGamesOwnErrors()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            // Four failing calls are joined so one output can be searched for every expected
            // message.
            string output = game.Run("togglemorestructures") + game.Run("togglemorestructures maybe") + game.Run("structuremulti")
                + game.Run("locatestructure Anything");
            Assert.Contains("Expected 1 argument(s) but got 0.", output);
            Assert.Contains("'maybe' is not true or false.", output);
            Assert.Contains("No world is loaded.", output);
            // The phrase belongs to TargetInvocationException's message, so its absence shows
            // errors are not wrapped by reflection.
            Assert.DoesNotContain("target of an invocation", output);
        }

        [Fact]
        public void J17_StructureSpawnsShowsAndSetsLayerOverridesWhichTheNextLayerUses()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.AddStructureFile("hut.txt", Hut);
            game.Host.Start();

            // The underscore form names "Tiny Hut"; layer 6 lies past the five-entry array and
            // shows 0, and a star marks an override.
            Assert.Contains("'Tiny Hut' base spawns per layer ( * = your override, changes apply on next generation): 1:2  2:2  3:1  4:1  5:0  6:0",
                game.Run("structurespawns Tiny_Hut"));
            // The second call's listing carries both overrides, 1:0* from the first call and 3:7*
            // from this one.
            Assert.Contains("1:0*  2:2  3:7*  4:1", game.Run("structurespawns Tiny Hut 1 0") + game.Run("structurespawns Tiny_Hut 3 7"));
            // Resetting one layer drops only that layer's override, so layer 3 is back to its base
            // of 1.
            Assert.Contains("1:0*  2:2  3:1  4:1", game.Run("structurespawns Tiny_Hut 3 reset"));

            game.Run("startrun 2");
            game.Host.Step(5);
            // The layer 1 override of 0 is meant to stop the run's generation from placing any
            // Tiny Hut.
            Assert.False(WorldGenerationPatcher.StructureLocations.TryGetValue("Tiny Hut", out var placed) && placed.Count > 0);

            // A reset with no layer clears every override at once.
            Assert.Contains("1:2  2:2  3:1", game.Run("structurespawns Tiny_Hut reset"));
        }

        [Fact]
        public void J17_StructureSpawnsRefusesLayersAndCountsOutOfRangeAndUnknownIds()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.AddStructureFile("hut.txt", Hut);
            game.Host.Start();

            // Layers are accepted only from 1 to 12, and counts only from 0 to 99, both inclusive.
            Assert.Contains("Layer must be between 1 and 12.", game.Run("structurespawns Tiny_Hut 0 3"));
            Assert.Contains("Layer must be between 1 and 12.", game.Run("structurespawns Tiny_Hut 13 3"));
            Assert.Contains("Count must be between 0 and 99.", game.Run("structurespawns Tiny_Hut 2 100"));
            Assert.Contains("Count must be between 0 and 99.", game.Run("structurespawns Tiny_Hut 2 -1"));
            Assert.Contains("Structure 'Castle' not found!", game.Run("structurespawns Castle"));
            // The edge values 12 and 99 are accepted and leave the lower layers untouched.
            Assert.Contains("1:2  2:2  3:1", game.Run("structurespawns Tiny_Hut 12 99"));
            Assert.Contains("12:99*", game.Run("structurespawns Tiny_Hut"));
        }
    }
}
