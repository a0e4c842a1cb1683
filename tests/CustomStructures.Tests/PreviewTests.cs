using System;
using System.Globalization;
using System.Linq;
using Custom_Structures;
using Game;
using Xunit;

namespace CustomStructures.Tests
{
    public class PreviewTests
    {
        /// <summary>A grid as text: the foreground, background and liquid rows top first, then the overlays.</summary>
        private static string Describe(CommunityStructurePreviewGrid g)
        {
            string Rows(int[,] ids, Func<int, char> ch) => string.Join("/", Enumerable.Range(0, g.Height).Reverse()
                .Select(y => new string(Enumerable.Range(0, g.Width).Select(x => ch(ids[x, y])).ToArray())));
            return Rows(g.ForegroundBlockIds, GameCommands.BlockChar) + " " + Rows(g.BackgroundBlockIds, GameCommands.BlockChar) + " "
                + Rows(g.LiquidIds, id => id > 0 ? (char)('0' + id) : '.') + " "
                + string.Join(" ", g.Overlays.Select(o => string.Format(CultureInfo.InvariantCulture, "{0}@{1},{2}{3}{4}",
                    o.TextureId, o.X, o.Y, o.Rotation != 0 ? " r" + o.Rotation : "", o.Scale != 1 ? " s" + o.Scale : "")));
        }

        [Fact]
        public void Scratch()
        {
            if (Isolated.Run()) return;
            const string legacy = @"StructureDefinitions[""Camp""] = new StructureDef {
  EntityMap = new Dictionary<char, string> { {'t', ""trader""}, {'0', ""corpse""}, {'y', ""ID_FOR_t""} },
  BlockMapOverrides = new Dictionary<char, int> { {'#', 5}, {'Q', 7} },
  SequentialItems = ""scrap,Bandage"",
  PrecisePlacements = new List<EntityPrecisePos> { new EntityPrecisePos { GridX = 1, GridY = 0, OffsetX = 0.25f, Rotation = 90f } },
  Shape = new string[] { ""#tQ"", ""*~0"", ""y*#"" },
  BackgroundShape = new string[] { ""AAA"" }
};";
            Assert.True(CommunityStructurePreviewGridParser.TryParse(legacy, out var grid));
            Console.Error.WriteLine("LEGACY " + Describe(grid));
            const string v2 = @"{""width"":3,""height"":2,""metadata"":{""customIds"":{""*"":""scrap,bandage"",""x"":""Box""}},
 ""layers"":[{""id"":""back"",""kind"":""bg"",""rows"":[""AAA"",""..A""]},{""id"":""walls"",""kind"":""fg"",""rows"":[""#*0"",""x~*""]}],
 ""itemsByCell"":{""5"":{""entries"":[{""value"":""medkit,scrap""}]}},
 ""objectsByCell"":{""walls:2"":{""id"":""corpse""}},
 ""customPropertiesByCell"":{""2"":{""object"":{""corpseSprite"":""3""}}},
 ""precisePlacements"":[{""gridX"":0,""gridY"":1,""offsetX"":0.5,""rotation"":45,""scale"":2}]}";
            Assert.True(CommunityStructurePreviewGridParser.TryParse(v2, out grid));
            Console.Error.WriteLine("V2 " + Describe(grid));
            try { Console.Error.WriteLine("BAD " + CommunityStructurePreviewGridParser.TryParse(@"{""width"":3,", out grid)); }
            catch (Exception e) { Console.Error.WriteLine("BAD threw " + e.GetType()); }
            try { Console.Error.WriteLine("BAD2 " + CommunityStructurePreviewGridParser.TryParse(@"{""width"":""x""}", out grid)); }
            catch (Exception e) { Console.Error.WriteLine("BAD2 threw " + e.GetType()); }
        }
    }
}
