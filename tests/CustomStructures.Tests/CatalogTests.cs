/*
 * Tests for the community catalog: the browser's paging, searching, installing and disabling, the
 * query filter, the metadata parser and the release-version check. A local server set up by Serve
 * and Publish (from BrowserTests) stands behind these, and game frames are stepped until an
 * asynchronous callback fires or console output shows up. Every test returns at once when
 * Isolated.Run() reports true, so its body only runs in the other branch. Browser and patcher
 * state is static, so values such as "Loaded structures" build up across the steps of one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using Catalog;
using Custom_Structures;
using Xunit;
using static CustomStructures.Tests.BrowserTests;

namespace CustomStructures.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// The cache test writes this exact string as a cache file's catalogUrl. A cache is taken
        /// at start only when its address matches, so this must equal the catalog address the
        /// browser uses by default.
        /// </summary>
        private const string DefaultCatalogUrl = "https://firestore.googleapis.com/v1/projects/YOUR_PROJECT_ID/databases/(default)/documents/published_levels?pageSize=30&orderBy=score%20desc&key=YOUR_API_KEY";

        /// <summary>Calls the plug-in and runs frames until its callback answers.</summary>
        private static (bool, string) Await(TestGame game, Action<Action<bool, string>> call)
        {
            (bool, string)? answer = null;
            // The answer stays null until the callback fires. StepUntil keeps running frames until
            // then, and on a timeout the assert fails with "no answer", so answer.Value is only
            // read once it has been set.
            call((ok, message) => answer = (ok, message));
            Assert.True(StepUntil(game, () => answer != null), "no answer");
            return answer.Value;
        }

        /// <summary>Runs a console line and frames until the output shows the expected text.</summary>
        private static void RunUntil(TestGame game, string line, string expected)
        {
            // Marks where the output ends before the command runs, so only text this line produces
            // can satisfy the check. An identical earlier message does not count, and on failure
            // only the new output is shown.
            int from = game.Output.Length;
            game.Run(line);
            Assert.True(StepUntil(game, () => game.Output.IndexOf(expected, from, StringComparison.Ordinal) >= 0), game.Output.Substring(from));
        }

        [Fact]
        public void J34_CatalogPagesSearchesInstallsAndDisablesAgainstTheServer()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            // 31 huts with scores 0..30, plus the tower at 50, make 32 entries. With a page of 30,
            // the first refresh holds 30 and the next page adds the last 2.
            for (int i = 0; i < 31; i++) Publish(server, "hut" + i, "Hut " + i, "Bob", i);
            Publish(server, "tower", "Stone Tower", "Alice", 50, TowerV2, ".ms2.json");
            game.Host.Start();

            // Firestore compares case-sensitively: "sto" tries name, then author, then name "Sto";
            // "author:bob" tries author "bob", then "Bob" (ten rows at most).
            Assert.Equal((true, "Catalog search matched 1 structure(s)."), Await(game, cb => CommunityStructureBrowser.SearchRemoteCatalog("sto", cb)));
            // Ten huts match, the cap on rows from one search, even though 31 huts carry the
            // author "Bob".
            Assert.Equal((true, "Catalog search matched 10 structure(s)."), Await(game, cb => CommunityStructureBrowser.SearchRemoteCatalog("author:bob", cb)));
            Assert.Equal((true, "Catalog search found no additional matches."), Await(game, cb => CommunityStructureBrowser.SearchRemoteCatalog("name:castle", cb)));
            // 1 tower plus 10 huts: search results go into the cache before any refresh, and
            // "name:castle" adds nothing.
            Assert.Equal(11, CommunityStructureBrowser.CachedCount);

            Assert.Equal((true, "Catalog loaded: 30 entries. Scroll down or search to load more."), Await(game, CommunityStructureBrowser.RefreshCatalog));
            // The refresh orders by score descending, so the tower at 50 comes before every hut.
            Assert.Equal("Stone Tower", CommunityStructureBrowser.BrowseCached(1)[0].Name);
            Assert.Equal((true, "Catalog loaded: 32 entries."), Await(game, CommunityStructureBrowser.LoadNextCatalogPage));
            Assert.False(CommunityStructureBrowser.HasMoreCatalogEntries);

            // The file name is the display name with spaces turned to underscores, then "-" and
            // the id, then the extension: the tower was published as ".ms2.json", the huts keep
            // ".txt".
            Assert.Equal((true, "Installed 'Stone Tower' as 'Stone_Tower-tower.ms2.json'. Loaded structures: 1."), Await(game, cb => CommunityStructureBrowser.DownloadAndInstall("tower", cb)));
            Assert.Equal((true, "Installed 'Hut 3' as 'Hut_3-hut3.txt'. Loaded structures: 2."), Await(game, cb => CommunityStructureBrowser.DownloadAndInstall("hut3", cb)));
            // The file holds the published legacy text with its newlines converted to the
            // platform's line ending.
            Assert.Equal(Legacy("Hut 3").Replace("\n", Environment.NewLine), File.ReadAllText(Path.Combine(game.Host.StructuresFolder, "Hut_3-hut3.txt")));
            Assert.Equal(new[] { "#.#", "###" }, WorldGenerationPatcher.StructureDefinitions["Stone Tower"].Shape);
            Assert.True(CommunityStructureBrowser.IsInstalled("hut3"));
            // An unknown id fails with the server's HTTP status line in the message.
            Assert.Equal((false, "Download failed for 'nosuch': HTTP/1.1 404 Not Found"), Await(game, cb => CommunityStructureBrowser.DownloadAndInstall("nosuch", cb)));

            // Disabling deletes the downloaded file and unloads its definition, so the count falls
            // from 2 to 1. A second call finds no file and reports false.
            Assert.Equal((true, "Disabled 'hut3' by removing 1 file(s). Loaded structures: 1."), Await(game, cb => CommunityStructureBrowser.DisableInstalled("hut3", null, cb)));
            Assert.False(File.Exists(Path.Combine(game.Host.StructuresFolder, "Hut_3-hut3.txt")));
            Assert.False(WorldGenerationPatcher.StructureDefinitions.ContainsKey("Hut 3"));
            Assert.Equal((false, "No local downloaded files were found for 'hut3'."), Await(game, cb => CommunityStructureBrowser.DisableInstalled("hut3", null, cb)));
        }

        [Fact]
        public void J20_DownloadStructureTakesAnIdAShareLinkOrANameAndReportsAnUnknownOne()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "hut1", "Hut One", "Bob", 1);
            Publish(server, "hut2", "Hut Two", "Bob", 2);
            Publish(server, "hut3", "Hut Three", "Bob", 3);
            Publish(server, "hut4", "Hut Four", "Bob", 4);
            Publish(server, "tower", "Stone Tower", "Alice", 5);
            game.Host.Start();

            // A bare id, a share path ending in the id, a quoted link with an id query parameter
            // and a document path all reduce to the same id. The loaded count reaches 5 with the
            // tower.
            RunUntil(game, "downloadstructure hut1", "Installed 'Hut One' as 'Hut_One-hut1.txt'. Loaded structures: 1.");
            RunUntil(game, "downloadstructure https://share.example/s/hut2", "Installed 'Hut Two' as 'Hut_Two-hut2.txt'.");
            RunUntil(game, "downloadstructure \"https://share.example/view?id=hut3\"", "Installed 'Hut Three' as 'Hut_Three-hut3.txt'.");
            RunUntil(game, "downloadstructure https://share.example/v1/documents/published_levels/hut4", "Installed 'Hut Four' as 'Hut_Four-hut4.txt'.");
            // Not an id: the name is found by a remote search, then installed.
            RunUntil(game, "downloadstructure Stone Tower", "Installed 'Stone Tower' as 'Stone_Tower-tower.txt'. Loaded structures: 5.");
            Assert.True(WorldGenerationPatcher.StructureDefinitions.ContainsKey("Stone Tower"));
            Assert.True(File.Exists(Path.Combine(game.Host.StructuresFolder, "Stone_Tower-tower.txt")));

            // "hut" is no id, and the name search matches all four huts, so it lists candidates
            // rather than installing one.
            RunUntil(game, "downloadstructure hut", "'hut' matches several structures: ");
            RunUntil(game, "downloadstructure nosuch", "No structure found with the ID or name 'nosuch'.");
        }

        [Fact]
        public void J35_ANewerReleaseTagLogsUpdateAvailableAndTellsTheConsole()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // v1.10.0 has to count as newer than v1.4.0, which holds only when the version parts
            // compare as numbers: 10 > 4.
            using var server = Serve(game, "v1.10.0");
            game.Host.Start();

            // The game output and the console log receive the notice with different wording; the
            // console copy has a colour tag.
            Assert.True(StepUntil(game, () => ConsoleScript.instance.log.Any(line => line.Contains("update available!"))));
            Assert.Contains("Update Available! v1.4.0 -> v1.10.0", game.Output);
            Assert.Contains("<color=#FFA500>Custom Structures</color> update available! v1.4.0 -> v1.10.0", ConsoleScript.instance.log);
        }

        [Fact]
        public void J35_AnEqualReleaseTagIsUpToDate()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game, "v1.4.0");
            game.Host.Start();

            Assert.True(StepUntil(game, () => game.Output.Contains("More Structures is up to date! Current: v1.4.0, Latest: v1.4.0")));
            Assert.DoesNotContain("update available", game.Output, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void J35_WithTheReleaseFeedDownTheCheckWarns()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            // Serve is not called, so the release feed cannot be reached and the check reports a
            // warning.
            game.Host.Start();

            Assert.True(StepUntil(game, () => game.Output.Contains("No internet gaming")));
        }

        [Fact]
        public void CatalogCacheIsTakenAtStartOnlyForTheSameUrlWithin24Hours()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            string path = Path.Combine(game.Host.Root, "BepInEx", "cache", "MoreStructures", "CommunityCatalogCache.json");
            void WriteCache(string url, double hoursAgo, string id)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // savedAtUtc is written in round-trip "o" format, hoursAgo before now.
                // nextPageToken "30" is why HasMoreCatalogEntries is true after the cache loads.
                File.WriteAllText(path, $@"{{""catalogUrl"":""{url}"",""entries"":[{{""author"":""Bob"",""code"":"""",""createdAtUtc"":"""",""id"":""{id}"",""name"":""Hut"",""score"":3,""updatedAtUtc"":""""}}],""nextPageToken"":""30"",""savedAtUtc"":""{DateTime.UtcNow.AddHours(-hoursAgo):o}""}}");
            }
            string CachedIds() => string.Join(",", CommunityStructureBrowser.BrowseCached(5).Select(e => e.Id));

            // 23.9 hours is inside the 24-hour window, so the start takes this cache.
            WriteCache(DefaultCatalogUrl, 23.9, "hut1");
            game.Host.Start();
            Assert.Equal("hut1", CachedIds());
            Assert.True(CommunityStructureBrowser.HasMoreCatalogEntries);

            // The start reads the cache in Initialize: another catalog address or an older file is refused.
            WriteCache("http://127.0.0.1:9/v1/documents/published_levels?key=k", 1, "hut2");
            // Each Initialize rereads the file. A different catalog address, and next a file 24.1
            // hours old, are both refused, so hut1 stays.
            CommunityStructureBrowser.Initialize(new ManualLogSource("Custom Structures"));
            WriteCache(DefaultCatalogUrl, 24.1, "hut3");
            CommunityStructureBrowser.Initialize(new ManualLogSource("Custom Structures"));
            Assert.Equal("hut1", CachedIds());
            WriteCache(DefaultCatalogUrl, 1, "hut4");
            // A fresh file for the same address replaces the entries.
            CommunityStructureBrowser.Initialize(new ManualLogSource("Custom Structures"));
            Assert.Equal("hut4", CachedIds());

            // A failed refresh keeps the cached entries.
            Assert.Equal((false, "Catalog refresh failed: Cannot connect to destination host"), Await(game, CommunityStructureBrowser.RefreshCatalog));
            Assert.Equal("hut4", CachedIds());
        }

        [Fact]
        public void CatalogFilterReadsFieldsFlagsScoreBoundsAndQuotes()
        {
            if (Isolated.Run()) return;
            var entries = new List<CommunityStructureEntry>
            {
                new CommunityStructureEntry { Id = "a1", Name = "Stone Tower", Author = "Alice", Score = 5 },
                new CommunityStructureEntry { Id = "b2", Name = "Wood Hut", Author = "Bob", Score = 2 },
                new CommunityStructureEntry { Id = "local:Cave", Name = "Cave", Author = "Installed", Score = 0 },
            };
            // The enabled predicate marks only b2. An entry whose id starts "local:" shows up as
            // installed and enabled, which is why local:Cave meets "installed:yes" and
            // "enabled:true".
            string Ids(string query) => string.Join(",", CommunityStructureCatalogFilter.Apply(entries, query, e => e.Id == "b2").Select(e => e.Id));

            // Field and value compare case-insensitively, and "by" is read as author. installed:0
            // and enabled:no read as false, and an unreadable flag such as "maybe" matches
            // nothing.
            Assert.Equal("a1", Ids("name:TOWER"));
            Assert.Equal("b2", Ids("author:bob"));
            Assert.Equal("a1", Ids("BY:ali"));
            Assert.Equal("b2", Ids("id:B2"));
            Assert.Equal("local:Cave", Ids("installed:yes"));
            Assert.Equal("a1,b2", Ids("installed:0"));
            Assert.Equal("b2,local:Cave", Ids("enabled:true"));
            Assert.Equal("a1", Ids("enabled:no"));
            Assert.Equal("", Ids("installed:maybe"));
            // Terms combine with AND: both bounds together keep only score 2, and "stone hut"
            // finds no entry that has both words. An empty query keeps every entry in its order.
            Assert.Equal("b2", Ids("score>=2 score<=2"));
            Assert.Equal("b2,local:Cave", Ids("score<=2"));
            Assert.Equal("a1", Ids("\"stone tower\""));
            Assert.Equal("a1", Ids("name:\"stone tower\""));
            Assert.Equal("", Ids("stone hut"));
            Assert.Equal("a1,b2,local:Cave", Ids(""));

            // The remote search takes the first name, author or bare term of three or more characters.
            Assert.True(CommunityStructureCatalogFilter.TryGetRemoteSearchTerm("by:ab score>=3 \"stone tower\"", out string field, out string term, out bool isExplicit));
            // "by:ab" is skipped as shorter than three characters, and the score bound is no text
            // term, so the quoted phrase wins. It is a bare term, so it searches by name and is
            // not explicit.
            Assert.Equal(("name", "stone tower", false), (field, term, isExplicit));
            Assert.True(CommunityStructureCatalogFilter.TryGetRemoteSearchTerm("by:bob", out field, out term, out isExplicit));
            Assert.Equal(("author", "bob", true), (field, term, isExplicit));
            // id and installed terms never drive a remote search, so false is returned.
            Assert.False(CommunityStructureCatalogFilter.TryGetRemoteSearchTerm("id:abc installed:yes", out _, out _, out _));
        }

        [Fact]
        public void MetadataParserReadsLegacyAndV2Files()
        {
            if (Isolated.Run()) return;
            var legacy = CommunityStructureMetadataParser.Parse(new CommunityStructureEntry { Id = "x", Name = "Catalog Name", Author = " ", Code = Legacy("Hut") });
            // A blank author becomes "Anonymous". The display name comes from the catalog entry,
            // and the definition name from the code itself.
            Assert.Equal(("Hut", "Catalog Name", "Anonymous"), (legacy.DefinitionName, legacy.DisplayName, legacy.Author));
            Assert.Equal((3, 2, 1, 1), (legacy.Width, legacy.Height, legacy.ObjectCount, legacy.ItemCount));
            Assert.Equal(new[] { 2, 1, 4, 4, 4 }, legacy.SpawnCounts);
            Assert.Equal(new[] { "#0#", "#*." }, legacy.PreviewRows);

            // Foreground layers merge in order (data through the block palette, later cells win); the
            // background layer is left out while a foreground one is visible.
            var v2 = CommunityStructureMetadataParser.Parse(new CommunityStructureEntry
            {
                Name = "Catalog Name",
                Code = @"{""width"":3,""height"":2,""metadata"":{""schemaVersion"":4,""name"":""Tower V2"",""spawnCounts"":[1,2,3,4,5,6,7,8,9,10,11,12,13]},
 ""itemsByCell"":{""0,0"":{},""1,0"":{}},
 ""layers"":[{""kind"":""fg"",""data"":[1,2,0,0,0,0]},{""kind"":""fg"",""rows"":[""..#"",""0..""]},{""kind"":""bg"",""rows"":[""BBB"",""BBB""]}]}"
            });
            Assert.Equal("Tower V2", v2.DefinitionName);
            // The data layer gives row 0 as "#A." through the palette. The rows layer then sets
            // cell (2,0) to '#' and (0,1) to '0', while its '.' cells leave earlier ones alone:
            // "#A#", "0..".
            Assert.Equal(new[] { "#A#", "0.." }, v2.PreviewRows);
            Assert.Equal((3, 2, 1, 2), (v2.Width, v2.Height, v2.ObjectCount, v2.ItemCount));
            // Thirteen spawn counts are given; only the first twelve are kept.
            Assert.Equal(Enumerable.Range(1, 12), v2.SpawnCounts);
        }
    }
}
