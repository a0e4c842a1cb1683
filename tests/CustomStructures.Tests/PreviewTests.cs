using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Custom_Structures;
using Game;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Xunit;
using static CustomStructures.Tests.BrowserTests;

namespace CustomStructures.Tests
{
    public class PreviewTests
    {
        private const string Camp = @"StructureDefinitions[""Camp""] = new StructureDef {
  EntityMap = new Dictionary<char, string> { {'t', ""trader""}, {'0', ""corpse""}, {'y', ""ID_FOR_t""} },
  BlockMapOverrides = new Dictionary<char, int> { {'#', 5}, {'Q', 7} },
  SequentialItems = ""scrap,Bandage"",
  PrecisePlacements = new List<EntityPrecisePos> {
    new EntityPrecisePos { GridX = 1, GridY = 0, OffsetX = 0.25f, Rotation = 90f },
    new EntityPrecisePos { GridX = 1, GridY = 2, OffsetY = 0.5f } },
  Shape = new string[] { ""#tQ"", ""*~0"", ""y.#"" },
  BackgroundShape = new string[] { ""AAA"" }
};";

        private const string Tower = @"{""width"":3,""height"":2,""metadata"":{""name"":""Tower"",""customIds"":{""*"":""scrap,bandage"",""x"":""Workbench""}},
 ""layers"":[{""id"":""back"",""kind"":""bg"",""rows"":[""AAA"",""..A""]},{""id"":""walls"",""kind"":""fg"",""rows"":[""#*0"",""x~*""]}],
 ""itemsByCell"":{""5"":{""entries"":[{""value"":""medkit,scrap""}]}},
 ""objectsByCell"":{""walls:2"":{""id"":""corpse""}},
 ""customPropertiesByCell"":{""2"":{""object"":{""corpseSprite"":""3""}}},
 ""precisePlacements"":[{""gridX"":0,""gridY"":1,""offsetX"":0.5,""rotation"":45,""scale"":2}]}";

        /// <summary>Rows top first, in the palette's characters ('.' for none).</summary>
        private static string Rows(int width, int height, Func<int, int, char> at) =>
            string.Join("/", Enumerable.Range(0, height).Reverse().Select(y => new string(Enumerable.Range(0, width).Select(x => at(x, y)).ToArray())));

        private static string Overlays(IEnumerable<(string id, float x, float y, float rotation, float scale)> overlays) =>
            string.Join(" ", overlays.Select(o => string.Format(CultureInfo.InvariantCulture, "{0}@{1},{2}{3}{4}",
                o.id, o.x, o.y, o.rotation != 0 ? " r" + o.rotation : "", o.scale != 1 ? " s" + o.scale : "")));

        /// <summary>A grid as text: foreground, background and liquid rows, then the overlays.</summary>
        private static string Describe(CommunityStructurePreviewGrid g) =>
            Rows(g.Width, g.Height, (x, y) => GameCommands.BlockChar(g.ForegroundBlockIds[x, y])) + " "
            + Rows(g.Width, g.Height, (x, y) => GameCommands.BlockChar(g.BackgroundBlockIds[x, y])) + " "
            + Rows(g.Width, g.Height, (x, y) => g.LiquidIds[x, y] > 0 ? (char)('0' + g.LiquidIds[x, y]) : '.') + " "
            + Overlays(g.Overlays.Select(o => (o.TextureId, o.X, o.Y, o.Rotation, o.Scale)));

        [Fact]
        public void TheGridParserReadsLegacyAndV2CodeAndABadJsonReadsAsNoGrid()
        {
            if (Isolated.Run()) return;

            // Legacy: the block overrides, the entity map (with an ID_FOR_ reference), sequential items, liquids and
            // precise placements (the '0' entity fills a placement on an empty cell, not one already taken).
            Assert.True(CommunityStructurePreviewGridParser.TryParse(Camp, out var grid));
            Assert.Equal("D.F/.../..D AAA/.../... .../.1./... trader@1.25,2 r90 scrap@0,1 corpse@2,1 trader@0,0 corpse@1,0.5", Describe(grid));

            // V2: layers, the items of a cell before the sequential ones, layer-scoped objects, corpse sprites,
            // custom ids and precise placements.
            Assert.True(CommunityStructurePreviewGridParser.TryParse(Tower, out grid));
            Assert.Equal("#../... AAA/..A .../.1. scrap@1,1 corpse3@2,1 workbench@0.5,0 r45 s2 medkit@2,0", Describe(grid));

            Assert.False(CommunityStructurePreviewGridParser.TryParse(@"{""width"":""x"",""layers"":[]}", out grid));
            Assert.False(CommunityStructurePreviewGridParser.TryParse(@"{""width"":3,", out grid));
        }

        [Fact]
        public void J33_InARunEachVisibleCardGetsARenderOfItsTilesAndEntitiesSavedAsPng()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            // A code that cannot be read comes first: it gets the marker image, and the queue goes on.
            Publish(server, "broken", "Broken", "Eve", 99, @"{""width"":""x"",""layers"":[]}", ".ms2.json");
            Publish(server, "camp", "Camp", "Bob", 50, Camp);
            Publish(server, "tower", "Tower", "Alice", 10, Tower, ".ms2.json");
            // An id that finds no sprite does not hide one found through another part of a later id.
            Publish(server, "duo", "Duo", "Dan", 5, "StructureDefinitions[\"Duo\"] = new StructureDef {\n  EntityMap = new Dictionary<char, string> { {'1', \"xyz\"}, {'2', \"xyz_trader\"} },\n  Shape = new string[] { \"12\" }\n};");
            game.Host.Start();
            game.Run("startrun 1");
            game.Run("wait 2");

            // What each render saw: the preview tilemaps (as block characters) and the overlay sprites.
            var renders = new List<string>();
            var tiles = WorldGeneration.world.tiles;
            Camera.CameraCallback seen = camera =>
            {
                var grid = camera.transform.parent.Find("GridRoot");
                var fg = grid.Find("ForegroundTilemap").GetComponent<Tilemap>();
                var bg = grid.Find("BackgroundTilemap").GetComponent<Tilemap>();
                char At(Tilemap map, int x, int y) => GameCommands.BlockChar(Array.IndexOf(tiles, map.GetTile(new Vector3Int(x, y, 0))));
                var overlays = grid.Find("EntityOverlayUnderlay").GetComponentsInChildren<SpriteRenderer>()
                    .Where(r => r.name.StartsWith("OverlaySprite_")).Select(r => (r.sprite.name, r.transform.localPosition.x, r.transform.localPosition.y, (360f - r.transform.localRotation.eulerAngles.z) % 360f, r.transform.localScale.x));
                var liquid = grid.Find("EntityOverlayUnderlay/LiquidOverlay")?.GetComponent<SpriteRenderer>();
                var wet = liquid != null && liquid.gameObject.activeSelf ? liquid.sprite.texture.GetPixels32() : new Color32[0];
                renders.Add(Rows(3, 3, (x, y) => At(fg, x, y)) + " " + Rows(3, 3, (x, y) => At(bg, x, y)) + " liquid "
                    + string.Join(",", Enumerable.Range(0, wet.Length).Where(i => wet[i].a > 0).Select(i => $"{i % 3}:{i / 3}")) + " " + Overlays(overlays));
            };
            Camera.onPostRender += seen;
            try
            {
                game.Run("structurebrowser");
                AwaitStatus(game, "Showing 4 of 4 loaded structure(s).");
                game.Run("wait 10");
            }
            finally
            {
                Camera.onPostRender -= seen;
            }

            // Overlays are centred in their cell and scaled to 8 sprite pixels a cell; the scrap item has no sprite of
            // its own, and its nearest name is the scrap eater's.
            Assert.Equal(new[]
            {
                "D.F/.../..D AAA/.../... liquid 1:1 trader@1.75,2.5 r90 s2 scrapeater@0.5,1.5 s2 corpse@2.5,1.5 s2 trader@0.5,0.5 s2 corpse@1.5,1 s2",
                ".../#../... .../AAA/..A liquid 1:0 scrapeater@1.5,1.5 s2 corpse3@2.5,1.5 s2 workbench@1,0.5 r45 s4",
                ".../.../... .../.../... liquid  trader@1.5,0.5 s2",
            }, renders);
            var textures = Enumerable.Range(0, 3).Select(i => (Texture2D)ScreenInput.Find($"StructureCard_{i}/StructureImage", out _).GetComponent<RawImage>().texture).ToList();
            Assert.Equal(new[] { (256, 256), (255, 255), (255, 170) }, textures.Select(t => (t.width, t.height)));
            // Nothing is drawn, so a render reads back blank; the marker shows the broken code's cells.
            Assert.Equal(new Color32(10, 10, 10, 255), textures[0].GetPixels32()[0]);
            Assert.All(textures[1].GetPixels32().Concat(textures[2].GetPixels32()), p => Assert.Equal(default, p));
            Assert.Contains("[MoreStructures] Preview fallback for 'broken': Code parse failed for entry 'broken'.", game.Output);

            var files = Directory.GetFiles(Path.Combine(game.Host.Root, "BepInEx", "cache", "MoreStructures", "PreviewCache")).Select(Path.GetFileName).OrderBy(f => f);
            Assert.Equal(new[] { "camp", "duo", "tower" }, files.Select(f => f.Split('_')[4]));
            Assert.All(files, f => Assert.Matches("^runtime_tiles_entities_v2_(camp|duo|tower)_[0-9A-F]{8}\\.png$", f));
        }

        [Fact]
        public void J33_OnTheMenuAPngCachedUnderTheKeyIsReadBackAndWithoutOneTheMarkerShows()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            using var server = Serve(game);
            Publish(server, "hut", "Tiny Hut", "Bob", 50);
            Publish(server, "tower", "Stone Tower", "Alice", 10, TowerV2, ".ms2.json");
            // The key is the scheme, the id and the hash of the code: a PNG of an older code of the hut is not taken.
            string cache = Path.Combine(game.Host.Root, "BepInEx", "cache", "MoreStructures", "PreviewCache");
            Directory.CreateDirectory(cache);
            string key = CommunityStructurePreviewService.GetCacheKey(CommunityStructureMetadataParser.Parse(new CommunityStructureEntry { Id = "tower", Code = TowerV2 }));
            var png = new Texture2D(2, 1, TextureFormat.RGBA32, false);
            png.SetPixels32(new[] { new Color32(255, 0, 0, 255), new Color32(0, 0, 255, 255) });
            File.WriteAllBytes(Path.Combine(cache, key.Replace(':', '_') + ".png"), png.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(cache, "runtime_tiles_entities_v2_hut_00000000.png"), png.EncodeToPNG());
            game.Host.Start();

            game.Run("structurebrowser");
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            game.Run("wait 10");
            Texture2D Preview(int card) => (Texture2D)ScreenInput.Find($"StructureCard_{card}/StructureImage", out _).GetComponent<RawImage>().texture;
            Assert.Equal(png.GetPixels32(), Preview(1).GetPixels32());

            // No tile palette on the menu: the hut's cells as coloured squares, 85 pixels each ('#' a colour of its
            // own, '0' orange, '*' green, '.' the background).
            var marker = Preview(0);
            Assert.Equal((255, 170), (marker.width, marker.height));
            Color32 Cell(int column, int row) => marker.GetPixels32()[(170 - 42 - row * 85) * 255 + column * 85 + 42];
            Assert.Equal(new Color32(220, 160, 90, 255), Cell(1, 0));
            Assert.Equal(new Color32(180, 230, 120, 255), Cell(1, 1));
            Assert.Equal(new Color32(10, 10, 10, 255), Cell(2, 1));
            Assert.Equal(Cell(0, 0), Cell(2, 0));
            Assert.Equal(Cell(0, 0), Cell(0, 1));
            Assert.Equal(1, game.Output.Split('\n').Count(l => l.Contains("[MoreStructures] Preview tile palette not found in Resources prefabs; will keep retrying.")));
            Assert.Contains("[MoreStructures] Preview fallback for 'hut': Tile palette is not ready yet.", game.Output);
            // The marker is not written to the cache.
            Assert.Equal(2, Directory.GetFiles(cache).Length);

            // Once the palette is there, the hut renders when a card asks for it again (the enabled tower comes first).
            var worldPrefab = new GameObject("WorldGeneration");
            worldPrefab.SetActive(false);
            worldPrefab.AddComponent<WorldGeneration>().tiles = new TileBase[] { null, ScriptableObject.CreateInstance<Tile>() };
            Resources.StandInRegister("WorldGeneration", worldPrefab);
            game.Run("wait 130");
            game.Run("click StructureCard_1/Enable");
            Assert.Equal("Installing 'Stone Tower'...", Status());
            AwaitStatus(game, "Showing 2 of 2 loaded structure(s).");
            game.Run("wait 10");
            Assert.Equal(default, Preview(1).GetPixels32()[0]);
        }
    }
}
