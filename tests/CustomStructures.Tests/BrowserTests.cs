/*
 * Drives the structure browser end to end through a TestGame, sending it text commands ("screen",
 * "click", "type", "wait", "key", "slide", "scroll") and reading back the status text or the
 * printed screen. Serve starts a CatalogServer on a folder under the game's root and points the
 * plug-in's web addresses at it. Publish drops a structure file and its .info file into that
 * folder before the host starts or before a refresh. Status, Line and Card pull single values out
 * of what the game shows, and StepUntil and AwaitStatus run frames in real time until a background
 * web request has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Catalog;
using Custom_Structures;
using Game;
using TMPro;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class BrowserTests
    {
        /// <summary>
        /// A 3 by 2 structure in the JSON format with one foreground layer; published with the
        /// ".ms2.json" extension, its card reads "Size 3x2; Objects 0; Items 0" with 4 spawns on
        /// each of the five layers shown.
        /// </summary>
        internal const string TowerV2 = @"{""width"":3,""height"":2,""metadata"":{""schemaVersion"":4,""name"":""Stone Tower""},""layers"":[{""kind"":""fg"",""rows"":[""#.#"",""###""]}]}";

        /// <summary>Starts the catalog server on a folder in the game's root and maps the plug-in's web addresses to it.</summary>
        internal static CatalogServer Serve(TestGame game, string tag = "v1.4.0")
        {
            Directory.CreateDirectory(Path.Combine(game.Host.Root, "catalog"));
            var server = new CatalogServer(Path.Combine(game.Host.Root, "catalog"), 0, tag);
            Environment.SetEnvironmentVariable("UNITY_URL_MAP", $"https://firestore.googleapis.com/={server.BaseUrl};https://releases.example/={server.BaseUrl}");
            return server;
        }

        /// <summary>
        /// Builds the older C#-style definition text; for example, Legacy("Tiny Hut") gives
        /// SpawnCounts { 2, 1 } and a shape of two 3-character rows, which the cards show as "Size
        /// 3x2".
        /// </summary>
        internal static string Legacy(string name, string spawns = "2, 1", string shape = "\"#0#\", \"#*.\"") =>
            "StructureDefinitions[\"" + name + "\"] = new StructureDef {\n  SpawnCounts = new int[] { " + spawns + " },\n  Shape = new string[] { " + shape + " }\n};";

        internal static void Publish(CatalogServer server, string id, string name, string author, int score, string code = null, string extension = ".txt")
        {
            // The id becomes the file name in the catalog folder, and when no code is given the
            // default Legacy text for the name is written.
            File.WriteAllText(Path.Combine(server.Folder, id + extension), code ?? Legacy(name));
            // The catalog's listing data, one key=value per line; the score decides nothing here
            // by itself, but the search tests filter on it (score>=195).
            File.WriteAllText(Path.Combine(server.Folder, id + ".info"), $"name={name}\nauthor={author}\nscore={score}\n");
        }

        /// <summary>Runs frames (in real time, so web requests can finish) until the condition holds.</summary>
        internal static bool StepUntil(TestGame game, Func<bool> condition) =>
            game.Host.StepUntil(() => { Thread.Sleep(1); return condition(); });

        /// <summary>
        /// Gives null while no object named StatusText exists, which is why callers compare with ?.
        /// and == true.
        /// </summary>
        internal static string Status() => GameObject.Find("StatusText")?.GetComponent<TMP_Text>().text;

        /// <summary>Runs frames until the browser's status text starts with the text.</summary>
        internal static void AwaitStatus(TestGame game, string start) =>
            Assert.True(StepUntil(game, () => Status()?.StartsWith(start, StringComparison.Ordinal) == true), "status: " + Status());

        /// <summary>The line of the printed screen for the object of that name, without its indent.</summary>
        internal static string Line(string screen, string name) =>
            screen.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l == name || l.StartsWith(name + " ", StringComparison.Ordinal));

        /// <summary>The texts shown on a printed card, in order, joined by "; ".</summary>
        internal static string Card(string screen, int index)
        {
            // Drops every printed line before the card's own line; a card index that is not on the
            // screen leaves the list empty, and lines[0] then throws.
            var lines = screen.Split('\n').SkipWhile(l => l.Trim() != "StructureCard_" + index).ToList();
            // The card line's indent; every object under the card is printed deeper than this.
            int indent = lines[0].Length - lines[0].TrimStart().Length;
            // Takes only the lines below the card that are indented more than it (its
            // descendants), keeps those with a quoted text, and cuts each one from its first
            // quote, trimming the quotes; a line such as Title "Stone Tower / By Alice" gives
            // Stone Tower / By Alice.
            var texts = lines.Skip(1).TakeWhile(l => l.Length - l.TrimStart().Length > indent)
                .Where(l => l.Contains('"')).Select(l => l.Substring(l.IndexOf('"')).Trim().Trim('"'));
            // The card's title comes first, so many callers use Split(';')[0] to compare only
            // "Name / By Author".
            return string.Join("; ", texts);
        }

        [Fact]
        public void J31_TheMenuPictureShowsItsLabelOnHoverOpensTheBrowserOnAClickAndTheOptionHidesIt()
        {
            // Returns at once when Isolated.Run() is true; the checks below run only on the other
            // path.
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            string screen = game.Run("screen");
            // The picture is printed with its embedded resource name; the hover label starts out
            // transparent.
            Assert.Equal("MoreStructures_StructureBrowserButton [picture Custom_Structures.Resources.superStructure.png]", Line(screen, "MoreStructures_StructureBrowserButton"));
            Assert.Equal("HoverLabel \"Structure Browser\" (transparent)", Line(screen, "HoverLabel"));
            // The picture sits right above the back mountains.
            var background = GameObject.Find("Canvas/MenuBackground").transform;
            // UI children later in the list are drawn over earlier ones, so one index past
            // BackMountains puts the picture in front of that layer and behind the ones that
            // follow.
            Assert.Equal(background.Find("BackMountains").GetSiblingIndex() + 1, background.Find("MoreStructures_StructureBrowserButton").GetSiblingIndex());

            game.Run("hover AdaptiveClickable");
            // The label needs these 30 frames to fade in, and after them it no longer prints
            // "(transparent)".
            game.Run("wait 30");
            Assert.Equal("HoverLabel \"Structure Browser\"", Line(game.Run("screen"), "HoverLabel"));
            // AdaptiveClickable is the child of the picture that takes the click (see the last
            // assertion below).
            game.Run("click AdaptiveClickable");
            Assert.True(CommunityStructureBrowserUI.IsVisible);
            // Hidden by the open browser: the label fades and clicks there do nothing.
            game.Run("wait 30");
            Assert.Equal("HoverLabel \"Structure Browser\" (transparent)", Line(game.Run("screen"), "HoverLabel"));
            game.Run("key Escape");
            Assert.False(CommunityStructureBrowserUI.IsVisible);

            game.Run("modoptions set morestructures.hideMenuButton true");
            game.Run("wait 2");
            Assert.Null(Line(game.Run("screen"), "MoreStructures_StructureBrowserButton"));
            game.Run("modoptions set morestructures.hideMenuButton false");
            game.Run("wait 2");
            // Turning the option back on must leave exactly one picture, not a second copy next to
            // an old one.
            Assert.Equal(1, GameObject.Find("Canvas/MenuBackground").transform.Cast<Transform>().Count(t => t.name == "MoreStructures_StructureBrowserButton"));

            // A mountain layer not made yet: the picture waits for it.
            game.Run("modoptions set morestructures.hideMenuButton true");
            game.Run("wait 2");
            var mid = background.Find("MidMountains");
            // Renaming the layer makes it impossible to find by name, which is how the code sees
            // it as not made yet.
            mid.name = "Later";
            game.Run("modoptions set morestructures.hideMenuButton false");
            game.Run("wait 2");
            Assert.Null(background.Find("MoreStructures_StructureBrowserButton"));
            mid.name = "MidMountains";
            // Once the name is back, two frames are enough for the picture to appear with its
            // clickable child.
            game.Run("wait 2");
            Assert.NotNull(background.Find("MoreStructures_StructureBrowserButton/AdaptiveClickable"));
        }

        [Fact]
        public void J21_StructureBrowserTogglesAndRefreshesAndClosingGivesBackWhatItSwitchedOff()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "tower", "Stone Tower", "Alice", 50, TowerV2, ".ms2.json");
            game.Host.Start();

            Assert.Contains("Structure browser opened.", game.Run("structurebrowser"));
            AwaitStatus(game, "Showing 1 of 1 loaded structure(s).");
            // The open browser takes the menu's input: its raycaster and its Quit button are off.
            Assert.Equal("QuitButton [button] (off)", Line(game.Run("screen"), "QuitButton"));

            // Published after the first load, so only a refresh can bring the hut in.
            Publish(server, "hut", "Tiny Hut", "Bob", 5);
            Assert.Contains("Structure browser refresh requested.", game.Run("structurebrowser refresh"));
            // Read before any frame runs: the refresh command sets this status at once, and the
            // request is still in flight.
            Assert.Equal("Refreshing community catalog...", Status());
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            Assert.Equal("Tiny Hut / By Bob", Card(game.Run("screen"), 1).Split(';')[0]);

            Assert.Contains("Structure browser closed.", game.Run("structurebrowser toggle"));
            // Closing gives the Quit button back, and a click on it now quits the host.
            Assert.Equal("QuitButton [button]", Line(game.Run("screen"), "QuitButton"));
            game.Run("click Quit");
            Assert.True(game.Host.Quit);
        }

        [Fact]
        public void J32_F7EscapeThePictureAndExitOpenAndCloseTheBrowserWhoseCardsShowTheirTexts()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "tower", "Stone Tower", "Alice", 50, TowerV2, ".ms2.json");
            Publish(server, "hut", "Tiny Hut", "Bob", 5, Legacy("Tiny Hut", "2, 1, 3, 0, 6"));
            game.Host.Start();

            game.Run("key F7");
            Assert.True(CommunityStructureBrowserUI.IsVisible);
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            string screen = game.Run("screen");
            // The JSON tower shows 4 on each layer, and the legacy hut shows its own five counts,
            // in file order.
            Assert.Equal("Stone Tower / By Alice; Size 3x2; Objects 0; Items 0; Spawns 4 | 4 | 4 | 4 | 4; Enable", Card(screen, 0));
            Assert.Equal("Tiny Hut / By Bob; Size 3x2; Objects 1; Items 1; Spawns 2 | 1 | 3 | 0 | 6; Enable", Card(screen, 1));
            Assert.Equal("PercentText \"100%\"", Line(screen, "PercentText"));
            game.Run("key F7");
            Assert.False(CommunityStructureBrowserUI.IsVisible);

            game.Run("click AdaptiveClickable");
            Assert.True(CommunityStructureBrowserUI.IsVisible);
            game.Run("key Escape");
            Assert.False(CommunityStructureBrowserUI.IsVisible);
            game.Run("click AdaptiveClickable");
            game.Run("click Exit");
            Assert.False(CommunityStructureBrowserUI.IsVisible);

            // F7 belongs to the main menu: not in a run, and again after going back to the menu.
            game.Run("startrun 1");
            // Two frames let the run scene load before F7 is tried.
            game.Run("wait 2");
            game.Run("key F7");
            Assert.False(CommunityStructureBrowserUI.IsVisible);
            game.Run("menu");
            game.Run("wait 2");
            game.Run("key F7");
            Assert.True(CommunityStructureBrowserUI.IsVisible);
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
        }

        [Fact]
        public void J32_TheSearchAppliesAfterTheDebounceAndFallsBackToOneRemoteSearchThenTwoPages()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "tower", "Stone Tower", "Alice", 500, TowerV2, ".ms2.json");
            // Huts score from 200 down to 106, the tower 500 and the castle 1, which makes 97
            // entries; the first load shows 15 of a 30-entry page.
            for (int i = 0; i < 95; i++) Publish(server, "hut" + i, "Hut " + i, "Bob", 200 - i);
            Publish(server, "castle", "Castle Keep", "Zed", 1);
            game.Host.Start();

            game.Run("structurebrowser");
            AwaitStatus(game, "Showing 15 of 30 loaded structure(s). Scroll down for more.");

            // Each letter pushes the search 0.18 s ahead; it applies once, 11 frames after the last one.
            game.Run("type SearchBar author:alice");
            // Nine frames after the last letter the search is still pending, so only its status
            // shows.
            game.Run("wait 9");
            Assert.Equal("Searching...", Status());
            game.Run("wait 2");
            Assert.Equal("Showing 1 of 1 loaded structure(s). Scroll down for more.", Status());
            Assert.Equal("Stone Tower / By Alice", Card(game.Run("screen"), 0).Split(';')[0]);
            // Replaces the earlier query; the entries with a score of 195 or more are the tower
            // and huts 0 to 5 (200 to 195), which makes 7.
            game.Run("type SearchBar score>=195");
            game.Run("wait 11");
            Assert.Equal("Showing 7 of 7 loaded structure(s). Scroll down for more.", Status());

            // Nothing loaded matches "castle": the server is searched, and its answer is shown.
            game.Run("type SearchBar castle");
            game.Run("wait 10");
            Assert.Equal("Searching all published structures...", Status());
            AwaitStatus(game, "Showing 1 of 1 loaded structure(s).");
            Assert.Equal("Castle Keep / By Zed", Card(game.Run("screen"), 0).Split(';')[0]);

            // No match anywhere: one remote search, then two more catalog pages, and no further.
            var seen = new List<string>();
            // Records each status the first time it appears, skipping repeats, so seen holds the
            // order in which the messages changed.
            void Watch() { if (seen.LastOrDefault() != Status()) seen.Add(Status()); }
            game.Run("type SearchBar nothing");
            // 91 is the first page of 30, plus the castle found by the remote search, plus two
            // more pages of 30; the browser then stops loading even though entries remain.
            Assert.True(StepUntil(game, () => { Watch(); return CommunityStructureBrowser.CachedCount == 91 && Status().StartsWith("No matches"); }), string.Join(" | ", seen));
            Assert.Equal(new[] { "Searching...", "Searching all published structures...", "Loading more community structures...",
                "No matches in the loaded catalog pages. Refine or clear the search to browse farther." }, seen);

            // The same query again (case aside) is not searched remotely again: the page budget starts anew.
            game.Run("type SearchBar \"\"");
            game.Run("wait 11");
            seen.Clear();
            game.Run("type SearchBar NOTHING");
            Assert.True(StepUntil(game, () => { Watch(); return !CommunityStructureBrowser.HasMoreCatalogEntries && Status().StartsWith("No entries"); }), string.Join(" | ", seen));
            Assert.DoesNotContain("Searching all published structures...", seen);
            // All 97 published entries are now cached, and no page is left to load.
            Assert.Equal(97, CommunityStructureBrowser.CachedCount);
        }

        [Fact]
        public void J32_ScrollingToTheBottomShowsFifteenMoreRowsThenLoadsTheNextPage()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            for (int i = 0; i < 40; i++) Publish(server, "hut" + i, "Hut " + i, "Bob", 100 - i);
            game.Host.Start();

            game.Run("structurebrowser");
            AwaitStatus(game, "Showing 15 of 30 loaded structure(s). Scroll down for more.");
            // A small scroll does not reach the bottom, so no more rows are shown.
            game.Run("scroll \"Scroll View\" -1");
            Assert.Equal("Showing 15 of 30 loaded structure(s). Scroll down for more.", Status());
            game.Run("scroll \"Scroll View\" -100");
            // At the bottom, the 15 rows still hidden of the loaded 30 are shown without a new
            // request.
            Assert.Equal("Showing 30 of 30 loaded structure(s). Scroll down for more.", Status());
            Assert.Equal("Hut 29 / By Bob", Card(game.Run("screen"), 29).Split(';')[0]);
            game.Run("scroll \"Scroll View\" -100");
            // Scrolling at the bottom once every loaded row is shown loads the next page, here the
            // last 10, and the "Scroll down" hint goes away.
            AwaitStatus(game, "Showing 40 of 40 loaded structure(s).");
            Assert.Equal("Hut 39 / By Bob", Card(game.Run("screen"), 39).Split(';')[0]);
            Assert.False(CommunityStructureBrowser.HasMoreCatalogEntries);
        }

        [Fact]
        public void J32_EnableInstallsTheStructureAndDisableRemovesIt()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "tower", "Stone Tower", "Alice", 50, TowerV2, ".ms2.json");
            Publish(server, "hut", "Tiny Hut", "Bob", 5);
            game.Host.Start();

            game.Run("structurebrowser");
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            // The installed file is named after the structure, with spaces turned into
            // underscores, followed by "-" and the catalog id.
            string file = Path.Combine(game.Host.StructuresFolder, "Tiny_Hut-hut.txt");
            game.Run("click StructureCard_1/Enable");
            // The status changes as soon as the click is handled, before the install request
            // finishes.
            Assert.Equal("Installing 'Tiny Hut'...", Status());
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            Assert.True(File.Exists(file));
            Assert.True(WorldGenerationPatcher.StructureDefinitions.ContainsKey("Tiny Hut"));
            // Enabled structures come first.
            string screen = game.Run("screen");
            // The hut shows its file's 2 and 1 for the first two layers and 4 for the others; its
            // button now reads Disable.
            Assert.Equal("Tiny Hut / By Bob; Size 3x2; Objects 1; Items 1; Spawns 2 | 1 | 4 | 4 | 4; Disable", Card(screen, 0));
            Assert.Equal("Stone Tower / By Alice", Card(screen, 1).Split(';')[0]);

            game.Run("click StructureCard_0/Disable");
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            Assert.False(File.Exists(file));
            Assert.False(WorldGenerationPatcher.StructureDefinitions.ContainsKey("Tiny Hut"));
            // Disabled, the hut drops back behind the tower and its button reads Enable again.
            Assert.EndsWith("; Enable", Card(game.Run("screen"), 1));
            Assert.Equal("Tiny Hut / By Bob", Card(game.Run("screen"), 1).Split(';')[0]);
        }

        [Fact]
        public void J32_TheFrequencySliderSnapsToOneAndTheGlobalSliderSetsTheMultiplierWithItsEstimate()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "hut", "Tiny Hut", "Bob", 5, Legacy("Tiny Hut", "2, 1, 3, 0, 4"));
            // The same hut is already installed locally, so its card has a frequency slider.
            game.AddStructureFile("Tiny_Hut-hut.txt", Legacy("Tiny Hut", "2, 1, 3, 0, 4"));
            game.Host.Start();

            game.Run("structurebrowser");
            AwaitStatus(game, "Showing 1 of 1 loaded structure(s).");
            var spawns = ScreenInput.Find("StructureCard_0/SpawnTag/Text (TMP)", out _).GetComponent<TMP_Text>();
            game.Run("slide StructureCard_0/FrequencySlider 2");
            Assert.Equal("FrequencySlider [slider 2]", Line(game.Run("screen"), "FrequencySlider"));
            // At 2 each count is doubled, and every changed number is wrapped in a colour tag.
            Assert.Equal("Spawns <color=#4FA7FF>4</color> | <color=#4FA7FF>2</color> | <color=#4FA7FF>6</color> | <color=#4FA7FF>0</color> | <color=#4FA7FF>8</color>", spawns.text);
            // The multiplier can be read both by id and name and by name alone.
            Assert.Equal(2f, CommunityStructureLocalPrefs.GetStructureMultiplier("hut", "Tiny Hut"));
            Assert.Equal(2f, CommunityStructureLocalPrefs.GetStructureMultiplier("Tiny Hut"));
            // Within 0.08 of 1 the value snaps to 1; farther away it stays.
            game.Run("slide StructureCard_0/FrequencySlider 1.05");
            Assert.Equal("FrequencySlider [slider 1]", Line(game.Run("screen"), "FrequencySlider"));
            Assert.Equal(1f, CommunityStructureLocalPrefs.GetStructureMultiplier("hut", "Tiny Hut"));
            // At exactly 1 the counts are shown plain again, without colour tags.
            Assert.Equal("Spawns 2 | 1 | 3 | 0 | 4", spawns.text);
            game.Run("slide StructureCard_0/FrequencySlider 1.1");
            Assert.Equal(1.1f, CommunityStructureLocalPrefs.GetStructureMultiplier("hut", "Tiny Hut"));
            // Back to 1, so that below only the global multiplier changes the counts.
            game.Run("slide StructureCard_0/FrequencySlider 1");

            // 10 spawns over 12 layers at 200%: 1.67 a chunk, 20 in a run.
            game.Run("slide GlobalStructureMultiSlider 2");
            string screen = game.Run("screen");
            Assert.Equal("PercentText \"200%\"", Line(screen, "PercentText"));
            Assert.Equal("Label \"Global Structure Multiplier (20, 1.67/chunk)\"", Line(screen, "Label"));
            // Doubled by the global multiplier alone, the counts show no colour tags, unlike the
            // per-structure case above.
            Assert.Equal("Spawns 4 | 2 | 6 | 0 | 8", spawns.text);
            Assert.Equal(2f, WorldGenerationPatcher.StructureMultiplier);
            Assert.Equal(2f, PlayerPrefs.GetFloat("MoreStructures_Multiplier", 0f));
            // The multiplier is also written to PlayerPrefs.json under PersistentData in the
            // game's root.
            Assert.Contains("\"MoreStructures_Multiplier\"", File.ReadAllText(Path.Combine(game.Host.Root, "PersistentData", "PlayerPrefs.json")));
        }

        [Fact]
        public void J32_SpawnClicksRaiseLowerAndResetALayerWithinItsBounds()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            // Twelve layers; the 98 on layer 2 tests the upper bound and the 0 on layer 3 the
            // lower one.
            Publish(server, "hut", "Tiny Hut", "Bob", 5, Legacy("Tiny Hut", "3, 98, 0, 5, 6, 7, 8, 9, 10, 11, 12, 13"));
            game.Host.Start();

            game.Run("structurebrowser");
            AwaitStatus(game, "Showing 1 of 1 loaded structure(s).");
            var spawns = ScreenInput.Find("StructureCard_0/SpawnTag/Text (TMP)", out _).GetComponent<TMP_Text>();
            string Shown() => System.Text.RegularExpressions.Regex.Replace(spawns.text, "<[^>]+>", "");
            int[] Overrides() => CommunityStructureLocalPrefs.GetLayerSpawnOverrides("Tiny Hut");
            // The text after the colon picks the word clicked in the spawn text; the spaced forms
            // such as " 0 " are passed exactly as written.
            const string Spawn = "StructureCard_0/SpawnTag/Text (TMP):";

            game.Run("click \"" + Spawn + "3\"");
            Assert.Equal("'Tiny Hut' layer 1: 4 base spawns (your override). Applies on next generation.", Status());
            // Only the changed layer is coloured; layer 2 still reads plain 98.
            Assert.StartsWith("Spawns <color=#4FA7FF>4</color> | 98 |", spawns.text);
            game.Run("click \"" + Spawn + "4\" right");
            // Back at the file's count, the override is dropped.
            Assert.Equal("'Tiny Hut' layer 1: 3 base spawns (default). Applies on next generation.", Status());
            Assert.Null(Overrides());
            // Lowering a layer already at 0 leaves it at 0.
            game.Run("click \"" + Spawn + " 0 \" right");
            Assert.Equal("'Tiny Hut' layer 3: 0 base spawns (default). Applies on next generation.", Status());

            game.Run("click \"" + Spawn + "98\"");
            // Layer 2 now shows 99, and a further left click keeps it at 99.
            game.Run("click \"" + Spawn + "99\"");
            Assert.Equal("'Tiny Hut' layer 2: 99 base spawns (your override). Applies on next generation.", Status());
            // Layers without an override hold -1.
            Assert.Equal(new[] { -1, 99, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 }, Overrides());
            // A middle click drops the override and restores the file's 98.
            game.Run("click \"" + Spawn + "99\" middle");
            Assert.Equal("'Tiny Hut' layer 2: 98 base spawns (default). Applies on next generation.", Status());

            game.Run("click \"" + Spawn + " 5 \"");
            Assert.Equal(new[] { -1, -1, -1, 6, -1, -1, -1, -1, -1, -1, -1, -1 }, Overrides());
            Input.StandInSetKey(KeyCode.LeftShift, true);
            // With Left Shift held, the click brings layer 4 from 6 back to the file's 5, and no
            // override is left.
            game.Run("click \"" + Spawn + " 6 \"");
            Input.StandInSetKey(KeyCode.LeftShift, false);
            Assert.Equal("'Tiny Hut' layer 4: 5 base spawns (default). Applies on next generation.", Status());
            Assert.Null(Overrides());

            // The "Spawns" word belongs to no layer.
            game.Run("click \"" + Spawn + "Spawns\"");
            Assert.Equal("Spawns 3 | 98 | 0 | 5 | 6 | 7 | 8 | 9 | 10 | 11 | 12 | 13", Shown());
            Assert.Null(Overrides());
        }

        [Fact]
        public void J32_TheOpenBrowserRefusesMenuActionsFreezesARunAndStartingARunTearsItDown()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();
            // Writes an empty save file at the save path before any menu action is tried.
            File.WriteAllText(SaveSystem.SavePath, "");

            game.Run("key F7");
            game.Run("startrun 1");
            game.Run("click \"Start Run\"");
            game.Run("click \"Load Run\"");
            game.Run("click Quit");
            game.Run("wait 3");
            // With the browser open, the startrun command and the Start Run, Load Run and Quit
            // clicks all leave the pre-run menu in place and the game running.
            Assert.NotNull(PreRunScript.instance);
            Assert.False(game.Host.Quit);

            game.Run("key Escape");
            // Escape hides the browser, but its canvas object stays until a run starts.
            Assert.NotNull(GameObject.Find("MoreStructures_CommunityBrowserUICanvas"));
            game.Run("click \"Start Run\"");
            game.Run("wait 3");
            Assert.Null(PreRunScript.instance);
            Assert.Null(GameObject.Find("MoreStructures_CommunityBrowserUICanvas"));

            // In the run: the player hovers a workbench; while the browser is open, time stands still and input is ignored.
            UnityEngine.Object.Instantiate(Resources.Load<GameObject>("workbench"), new Vector3(3f, 0f), Quaternion.identity);
            // The workbench is placed at (3, 0) and the mouse is moved onto its screen position,
            // so a tooltip would normally show.
            var point = Camera.main.WorldToScreenPoint(new Vector3(3f, 0f));
            game.Run($"mouse {point.x} {point.y}");
            game.Run("structurebrowser");
            float time = Time.time;
            game.Run("wait 10");
            // Over ten frames the time scale stays at 0 and Time.time does not move.
            Assert.Equal((0f, time), (Time.timeScale, Time.time));
            Assert.Equal(PlayerCamera.SpeedType.Fastest, PlayerCamera.main.curTimeScale);
            // While the browser is open, the tooltip has no name, and it shows "Workbench" again
            // one frame after the browser closes.
            Assert.Null(GlobalDark.main.tooltip.name);
            game.Run("key Escape");
            Assert.False(CommunityStructureBrowserUI.IsVisible);
            Assert.False(PauseHandler.paused);
            game.Run("wait 1");
            Assert.Equal((1f, PlayerCamera.SpeedType.Normal), (Time.timeScale, PlayerCamera.main.curTimeScale));
            Assert.Equal("Workbench", GlobalDark.main.tooltip.name);
            Assert.True(Time.time > time);

            // Going down a layer with the browser open tears it down.
            game.Run("structurebrowser");
            game.Run("descend");
            Assert.False(CommunityStructureBrowserUI.IsVisible);
            // Descending restores the time scale at once; the canvas is gone two frames later.
            Assert.Equal(1f, Time.timeScale);
            game.Run("wait 2");
            Assert.Null(GameObject.Find("MoreStructures_CommunityBrowserUICanvas"));
        }
    }
}
