/*
 * Content tests spawn structures into a running game and read the result back from the printouts
 * of the "world" and "objects" console commands. StartWith adds files, starts the host, begins a
 * run with seed 5 and steps two frames. Spawn then places one structure at (0, 0), steps three
 * frames and prints the objects within a radius, and Lines picks out the printout lines for one
 * object name. Json and V2 let the V2 files be written compactly in single quotes. The last tests
 * call StructureHelper.ParseStringGrid directly under SeededRandom.PushOverride for 400 seeds and
 * check that rolled counts fall inside ranges around their expected share.
 */
using System.Collections.Generic;
using System.Linq;
using Custom_Structures;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class StructureContentTests
    {
        /// <summary>JSON written with ' for " and ` for \" (a quote inside a JSON string).</summary>
        private static string Json(string text) => text.Replace("`", "\\\"").Replace('\'', '"');

        /// <summary>A V2 structure file with one foreground layer of the rows and the rest of its JSON.</summary>
        private static string V2(string name, string customIds, string rows, string rest = "") =>
            Json("{'metadata':{'schemaVersion':4,'name':'" + name + "','spawnCounts':[0],'customIds':{" + customIds + "}}," +
                 "'layers':[{'id':'fg','kind':'fg','rows':[" + rows + "]}" + rest + "}");

        /// <summary>
        /// Files must be added before Host.Start because they are read at start; the caller owns
        /// the returned game and disposes it with using.
        /// </summary>
        private static TestGame StartWith(params (string File, string Text)[] files)
        {
            var game = new TestGame();
            foreach (var (file, text) in files) game.AddStructureFile(file, text);
            game.Host.Start();
            // A fixed run seed, so the expected world printouts do not depend on a random start.
            game.Run("startrun 5");
            game.Host.Step(2);
            return game;
        }

        /// <summary>Places the structure in the middle of the layer and returns the objects printout around it.</summary>
        private static string Spawn(TestGame game, string id, float radius = 9f)
        {
            // Asserting the spawn message first makes a failed placement fail here, before any
            // printout lookup.
            Assert.Contains($"Spawned '{id}' at (0.00, 0.00)", game.Run($"structure {id} middle"));
            game.Host.Step(3);
            return game.Run($"objects 0 0 {radius}");
        }

        /// <summary>
        /// Matching on the name followed by " at " means a name that merely starts with the
        /// requested one, such as 'corpse3' for 'corpse', is not matched.
        /// </summary>
        private static string[] Lines(string printout, string name) =>
            printout.Split('\n').Where(l => l.StartsWith(name + " at ")).ToArray();

        [Fact]
        public void J5_BlocksLiquidsBackgroundAndHiddenForegroundThatFadesWhileThePlayerTouchesIt()
        {
            if (Isolated.Run()) return;
            using var game = StartWith(
                ("solid.txt", @"StructureDefinitions[""Solid""] = new StructureDef { SpawnCounts = new int[] { 0 },
  Shape = new string[] { ""FFFFF"", ""FFFFF"", ""FFFFF"", ""FFFFF"", ""FFFFF"" } };"),
                ("frame.ms2.json", V2("Frame", "", "'EEEEE','E.~.E','E*.0E','E...E','EEEEE'",
                    ",{'id':'back','kind':'bg','rows':['.....','.DDD.','.DDD.','.DDD.','.....']}" +
                    ",{'id':'roof','kind':'fg','hiddenForeground':true,'rows':['.....','.##..','...#.','.....','.....']}" +
                    ",{'id':'cellar','kind':'fg','hiddenForeground':true,'rows':['.....','.....','.....','.#...','.....']}]")));
            // Solid fills the 5x5 area with F first, so the '.' cells of Frame show that F kept in
            // the world printout below.
            Spawn(game, "Solid");
            var objects = Spawn(game, "Frame");

            // '.' keeps the world's block, '*' and '0' without an id clear their cell, '~' is liquid 1.
            Assert.Equal("EEEEE\nEF~FE\nE.F.E\nEFFFE\nEEEEE", game.Run("world 0 0 2").Split('\n', 2)[1].TrimEnd());
            // The 3x3 of D in the bg layer gives one background tilemap of 9 tiles, drawn at order
            // -998.
            Assert.Contains("StructureBackgroundTilemap at (0.50, 0.50) [Tilemap, TilemapRenderer] tiles 9 alpha 1 tint #595959 order -998", objects);
            // Each 4-connected group of a hidden layer is its own tilemap; the first layer draws on top.
            var hidden = Lines(objects, "HiddenForegroundTilemap");
            // Roof row 1 '.##..' makes one group of 2 tiles, and row 2 '...#.' touches it only
            // diagonally, so it is a second group of 1; the cellar's single tile is the third.
            Assert.Equal(3, hidden.Length);
            Assert.Contains(hidden, l => l.StartsWith("HiddenForegroundTilemap at (0.00, 1.50)") && l.EndsWith("tiles 2 alpha 1 tint #FFFFFF order 3001"));
            Assert.Contains(hidden, l => l.StartsWith("HiddenForegroundTilemap at (1.50, 0.50)") && l.EndsWith("tiles 1 alpha 1 tint #FFFFFF order 3001"));
            Assert.Contains(hidden, l => l.StartsWith("HiddenForegroundTilemap at (-0.50, -0.50)") && l.EndsWith("order 3000"));

            // The player is moved into the roof's two-tile group; after 60 steps only that group
            // has faded to alpha 0, and the other two stay at 1.
            game.Run("tp 0 1.2");
            game.Host.Step(60);
            var touched = Lines(game.Run("objects 0 0 3"), "HiddenForegroundTilemap");
            Assert.Contains(touched, l => l.StartsWith("HiddenForegroundTilemap at (0.00, 1.50)") && l.Contains("alpha 0 "));
            Assert.Equal(2, touched.Count(l => l.Contains("alpha 1 ")));

            // Once the player is far away, every hidden tilemap returns to full alpha.
            game.Run("tp 8 0");
            game.Host.Step(60);
            Assert.All(Lines(game.Run("objects 0 0 3"), "HiddenForegroundTilemap"), l => Assert.Contains("alpha 1 ", l));
        }

        [Fact]
        public void J5_ItemCellsSequentialItemsLootAndObjectsWithPrecisePlacements()
        {
            if (Isolated.Run()) return;
            // Cells are numbered row by row from the top left, row * 9 + column here. So '1', '3'
            // and '5' are the first three '*' of row 0, '10' is the '0' of row 1, and '$' sits at
            // cell 14. The precise placement at gridX 1, gridY 1 targets that same workbench cell.
            using var game = StartWith(("stash.ms2.json", V2("Stash", "'K':'medcrate','*':'scrap,bandage'",
                "'.*.*.*.*.','.0.K.$...','.........'", "]," +
                "'itemsByCell':{'1':{'mode':'single','entries':[{'value':'aquapple','percent':0,'conditionPercent':100}," +
                "{'value':'medkit','percent':100,'conditionPercent':40},{'value':'flashlight','percent':100,'conditionPercent':100}]}," +
                "'3':{'mode':'list','maxDrops':2,'entries':[{'value':'bandage','percent':100,'conditionPercent':100}," +
                "{'value':'flashlight','percent':100,'conditionPercent':100},{'value':'scrap','percent':100,'conditionPercent':100}]}," +
                "'5':{'mode':'single','entries':[{'value':'flashlight','percent':0,'conditionPercent':100}]}}," +
                "'objectsByCell':{'10':{'id':'workbench'}}," +
                "'lootPools':{'snacks':[{'itemId':'aquapple','weight':1}]}," +
                "'lootRules':[{'marker':'$','poolId':'snacks','chance':1,'min':2,'max':2}]," +
                "'precisePlacements':[{'gridX':1,'gridY':1,'offsetX':0.5,'offsetY':0.25,'rotation':90,'scale':2,'flipY':true}]")));
            var objects = Spawn(game, "Stash");

            // Single mode takes the first entry that passed, with its condition.
            Assert.Contains("medkit at (-2.50, 1.50) [Item, Container, StructurePlacementTag] item medkit condition 0.4", objects);
            // List mode keeps maxDrops of the entries that passed.
            Assert.Equal(2, objects.Split('\n').Count(l => l.Contains(" at (-0.50, 1.50) [Item")));
            // A single cell where nothing passed, and a cell without an assignment, take the sequential items in order.
            Assert.Contains("scrap at (1.50, 1.50)", objects);
            Assert.Contains("bandage at (3.50, 1.50)", objects);
            // The '$' rule always fires (chance 1) with min = max = 2, so exactly two aquapples
            // from the one-entry snacks pool lie on that cell.
            Assert.Equal(2, Lines(objects, "aquapple").Count(l => l.StartsWith("aquapple at (1.50, 0.50)")));
            // customIds map 'K' to the medcrate object, which is placed in its own cell.
            Assert.Contains("medcrate at (-0.50, 0.50)", objects);
            // The offset moves it, the rotation turns it clockwise, the flip mirrors its scale.
            Assert.Contains("workbench at (-2.00, 0.75) [SpriteRenderer, BoxCollider2D, BuildingEntity, StructurePlacementTag] rotation 270; scale 2,-2", objects);
        }

        [Fact]
        public void J5_WallNotesCustomTilesCustomBuildingsAndTheClimbingRope()
        {
            if (Isolated.Run()) return;
            // customIds turn 'R' into the extended climbing rope and 'M' into the mossbrick tile;
            // cells 23 and 26 are the two '0' cells of row 3 (3 * 7 + 2 and 3 * 7 + 5).
            using var game = StartWith(("camp.ms2.json", V2("Camp", "'R':'climbingropeextended','M':'mossbrick'",
                "'EEEEEEE','E.R...E','E...M.E','E.0..0E','EEEEEEE'", "]," +
                "'objectsByCell':{'23':{'id':'campstove'},'26':{'id':'wallnote'}}," +
                "'customPropertiesByCell':{'26':{'object':{'text':'Hello'}}}," +
                "'notes':[{'x':5,'y':3,'text':'Keep out','font':'dune','size':18,'color':'#00FF00'}]")));
            var objects = Spawn(game, "Camp");

            // Index 4 is the header line plus three rows, i.e. the centre row at y 0, which is
            // shape row 'E...M.E' with mossbrick printed as '@'.
            Assert.Equal("E...@.E", game.Run("world 0 0 3").Split('\n')[4]);
            Assert.Contains("campstove at (-0.50, -0.50) [SpriteRenderer, BoxCollider2D, BuildingEntity, StructurePlacementTag] building campstove", objects);
            // The rope hangs from its cell down to the floor.
            Assert.Contains("climbingropeextended at (-0.50, 1.50) [Climbable] climbable (-0.50, -1.00) - (-0.50, 1.50) length 2.5", objects);
            // The free note is placed by its grid position x 5, y 3 and keeps its own font, size
            // and colour.
            Assert.Contains("LoreNote at (2.50, 1.50) [SurvivorNote] note \"Keep out\" font dune; text Keep out size 18 colour #00FF00", objects);
            // The wallnote object in cell 26 takes its text from the cell's custom properties and
            // falls back to font default, size 14 and white.
            Assert.Contains("LoreNote at (2.50, -0.50) [SurvivorNote] note Hello font default; text Hello size 14 colour #FFFFFF", objects);
        }

        [Fact]
        public void J5_CustomPropertiesConfigureTheObjectsTheyAreSetOn()
        {
            if (Isolated.Run()) return;
            // Builds one customPropertiesByCell entry that sets object properties on the given
            // cell.
            string Props(int cell, string props) => "'" + cell + "':{'object':{" + props + "}}";
            // Row 1 is '.' followed by thirteen '0' cells numbered 16 to 28 (15 + column), each
            // given one object id; cell 1 is the '*' that becomes a metalplate.
            using var game = StartWith(("props.ms2.json", V2("Props", "'*':'metalplate'",
                "'.*.............','.0000000000000.','EEEEEEEEEEEEEEE'", "]," +
                "'objectsByCell':{'16':{'id':'workbench'},'17':{'id':'smallmagazine'},'18':{'id':'plushie'},'19':{'id':'corpse'}," +
                "'20':{'id':'corpse'},'21':{'id':'lifepodlight'},'22':{'id':'wallholes'},'23':{'id':'geyser'},'24':{'id':'waterbottle'}," +
                "'25':{'id':'foodcrate'},'26':{'id':'coldpuffopen'},'27':{'id':'pussackopen'},'28':{'id':'trader'}}," +
                "'customPropertiesByCell':{'1':{'item':{'conditionPercent':'150'}}," + string.Join(",",
                    Props(16, "'health':'250','backgroundify':'true','attachToBlock':'true'"), Props(17, "'ammoAmount':'5'"),
                    Props(18, "'Visual':'plushiefrog'"), Props(19, "'Visual':'corpse3'"), Props(20, "'corpseSprite':'12'"),
                    Props(21, "'lightDirection':'left','intensity':'50%','lightColorR':'0','lightColorG':'0','lightColorB':'255'"),
                    Props(22, "'shape':'medium'"), Props(23, "'liquidType':'3'"),
                    Props(24, "'liquidFillRows':'[{`chancePercent`:100,`maxMl`:600,`liquidId`:`water`},{`chancePercent`:100,`maxMl`:600,`liquidId`:`Water`}]'"),
                    Props(25, "'lootboxDropRows':'[{`chancePercent`:100,`name`:`blueprint`},{`chancePercent`:100,`name`:`Category:medical`},{`chancePercent`:100,`name`:`nothing`}]'")) +
                "}")));
            var objects = Spawn(game, "Props");

            // conditionPercent 150 becomes condition 1.5, so values above 100 are kept here.
            Assert.Contains("metalplate at (-5.50, 1.50) [Item, StructurePlacementTag] item metalplate condition 1.5", objects);
            // attachToBlock: the first solid block below the cleared marker cell.
            Assert.Contains("workbench at (-5.50, 0.50) [SpriteRenderer, BoxCollider2D, BuildingEntity, StructurePlacementTag] building workbench health 250 on block (506, 511) background", objects);
            // ammoAmount 5 fills the magazine to 5 of its 15 rounds.
            Assert.Contains("rounds 5/15", Lines(objects, "smallmagazine").Single());
            Assert.Contains("visual plushiefrog sound frogsqueak", Lines(objects, "plushie").Single());
            Assert.Single(Lines(objects, "corpse3"));
            // Both corpses are expected once each, under the names that their Visual and
            // corpseSprite properties give them.
            Assert.Single(Lines(objects, "corpse8"));
            // lightDirection left shows up as a rotation of 90, and the RGB channels 0, 0, 255 as
            // colour #0000FF.
            Assert.Contains("rotation 90; building lifepodlight health 100 on block (511, 512); light intensity 0.6 colour #0000FF", Lines(objects, "lifepodlight").Single());
            Assert.EndsWith("light intensity 1 colour #FFFFFF; sprite wallholes_medium 68x69", Lines(objects, "wallholes").Single());
            Assert.Contains("liquid 3", Lines(objects, "geyser").Single());
            // The two liquid rows differ only in the case of 'water' and are expected as one water
            // entry of 1000 ml, not two of 600.
            Assert.Contains("liquids water 1000ml", Lines(objects, "waterbottle").Single());
            var foodbox = Lines(objects, "foodbox").Single();
            // Of the loot rows, 'blueprint' drops as is, 'Category:medical' resolves to either
            // bandage or medkit, and 'nothing' adds no drop; the foodcrate id prints as foodbox.
            Assert.Matches("drops blueprint, (bandage|medkit); sprite foodbox$", foodbox);
            Assert.Contains("blown True; sprite coldpuffopen", Lines(objects, "coldpuff").Single());
            Assert.Contains("broke True; sprite pussackbroken", Lines(objects, "pussack").Single());
            Assert.Contains("moves 1.5..11.5", Lines(objects, "trader").Single());

            // The geyser spouts its liquid into the block above it.
            game.Host.Step(150);
            // The last character of the radius-0 printout is the block above the geyser, which
            // must hold liquid after 150 steps.
            Assert.Equal('&', game.Run("world 1.5 1.5 0").Trim().Last());
        }
        [Fact]
        public void J5_CrystalPropertiesTheirColourTheCrystalPatchesAndTheHoverText()
        {
            if (Isolated.Run()) return;
            // Cell 6 is the 'C' of row 1 (5 + 1) and cell 8 is the '0' (5 + 3), so each crystal
            // gets its own properties.
            using var game = StartWith(("geode.ms2.json", V2("Geode", "'C':'crystalsmall'", "'.....','.C.0.','EEEEE'", "]," +
                "'objectsByCell':{'8':{'id':'crystalsmall'}}," +
                "'customPropertiesByCell':{'6':{'object':{'crystalProperties':'fire, EMP,Fire,quake','crystalColorR':'255','crystalColorG':'128','crystalColorB':'0'}}," +
                "'8':{'object':{'crystalProperties':'emp','crystalColorR':'256','crystalColorG':'0','crystalColorB':'0'}}}")));
            var objects = Spawn(game, "Geode");

            // Repeats are dropped and unknown names logged; the light starts dark (the Awake patch).
            Assert.Contains("effects Fire, EMP colour #FF8000; light intensity 0 colour #FF8000", Lines(objects, "crystalsmall").Single(l => l.Contains("(-0.50, 0.50)")));
            Assert.Contains("Unknown crystal property 'quake'.", game.Output);
            // A channel outside 0..255 leaves the crystal's own colour.
            Assert.Matches(@"effects EMP colour #(FF00FF|00FFFF);", Lines(objects, "crystalsmall").Single(l => l.Contains("(1.50, 0.50)")));
            // Sorting by x puts the crystal at x -0.5 first and the one at 1.5 second.
            var crystals = Object.FindObjectsOfType<CrystalBehaviour>().OrderBy(c => c.transform.position.x).ToArray();
            // The first crystal has a second SpriteRenderer whose material has _DistortStrength
            // 0.03, checked to four decimal places; the second crystal keeps a single renderer.
            Assert.Equal(0.03f, crystals[0].GetComponentsInChildren<SpriteRenderer>().Single(r => r != crystals[0].sprite).material.GetFloat("_DistortStrength"), 4);
            Assert.Single(crystals[1].GetComponentsInChildren<SpriteRenderer>());

            // Hovering shows the properties (within 10 units of the player) for that call only.
            game.Run("mouse 906 594");
            game.Host.Step(2);
            // The tooltip adds the properties after the description, yet the build's own
            // description stays unchanged, as the next line checks.
            Assert.Contains("[Tooltip] Small Crystal: A small glowing crystal. It has two properties.\n\nProperties: Fire, EMP\n", game.Output);
            Assert.Equal("A small glowing crystal. It has two properties.", crystals[0].build.description);
            // After moving 20 units away, beyond the 10-unit reach, only output written from here
            // on is compared, and the tooltip then lacks the properties.
            game.Run("tp 20 0");
            int from = game.Output.Length;
            game.Host.Step(2);
            Assert.Equal("[Tooltip] Small Crystal: A small glowing crystal. It has two properties.\n", game.Output.Substring(from));
        }

        [Fact]
        public void ConditionIsClampedAndContainersAreEmptiedThenFilledWithinTheirWeightLimits()
        {
            if (Isolated.Run()) return;
            // Cells 0 and 2 are the '*' cells and each take a bandage from the sequential list;
            // cells 4, 6 and 8 are the '0' cells holding the box, medkit and toolbox.
            using var game = StartWith(("crates.ms2.json", V2("Crates", "'*':'bandage,bandage'", "'*.*.0.0.0'", "]," +
                "'objectsByCell':{'4':{'id':'box'},'6':{'id':'medkit'},'8':{'id':'toolbox'}}," +
                "'customPropertiesByCell':{'0':{'item':{'conditionPercent':'300'}},'2':{'item':{'conditionPercent':'-5'}}," +
                "'4':{'object':{'containerFillRows':'[{`chancePercent`:100,`conditionPercent`:100,`itemId`:`metalplate`}," +
                "{`chancePercent`:100,`conditionPercent`:100,`itemId`:`metalplate`},{`chancePercent`:100,`conditionPercent`:50,`itemId`:`metalplate`}," +
                "{`chancePercent`:100,`conditionPercent`:500,`itemId`:`bandage`},{`chancePercent`:0,`conditionPercent`:100,`itemId`:`scrap`}]'}}," +
                "'6':{'object':{'containerFillRows':'[{`chancePercent`:100,`conditionPercent`:1,`itemId`:`metalplate`}," +
                "{`chancePercent`:100,`conditionPercent`:100,`itemId`:`scrap`},{`chancePercent`:100,`conditionPercent`:0,`itemId`:`bandage`}]'}}}")));
            var objects = Spawn(game, "Crates");

            // conditionPercent 300 is clamped to 200, giving condition 2.
            Assert.Contains("bandage at (-3.50, 0.50) [Item, StructurePlacementTag] item bandage condition 2", objects);
            Assert.Contains("bandage at (-1.50, 0.50) [Item, StructurePlacementTag] item bandage condition 1", objects);
            // A third plate would pass the box's 10; a scrap is over the medkit's 0.5 per item; a plate's weight follows its condition.
            Assert.EndsWith("holds metalplate 1, metalplate 1, bandage 2 (8.2/10)", Lines(objects, "box").Single());
            Assert.EndsWith("holds metalplate 0.01, bandage 1 (0.34/2)", Lines(objects, "medkit").Single());
            // Every plain container loses what it came with, with or without fill rows.
            Assert.EndsWith("holds nothing (0/8)", Lines(objects, "toolbox").Single());
        }

        /// <summary>
        /// Builds an ItemAssignmentDef with one entry per (id, percent, condition) tuple, for the
        /// ParseStringGrid tests below.
        /// </summary>
        private static ItemAssignmentDef Assign(string mode, int maxDrops, params (string Id, float Percent, float Condition)[] entries) =>
            new ItemAssignmentDef
            {
                Mode = mode,
                MaxDrops = maxDrops,
                Entries = entries.Select(e => new ItemAssignmentEntryDef { Value = e.Id, Percent = e.Percent, ConditionPercent = e.Condition }).ToList()
            };

        [Fact]
        public void ItemAssignmentsRollEachEntryOnItsOwnAndFallBackToTheSequentialItems()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();
            // The grid '****' has four cells, keyed 0 to 3 by column.
            var assignments = new Dictionary<int, ItemAssignmentDef>
            {
                [0] = Assign("single", 1, ("bandage", 50, 100), ("scrap", 100, 250)),
                [1] = Assign("list", 2, ("bandage", 100, 100), ("scrap", 100, 100), ("flashlight", 100, 100)),
                [2] = Assign("list", 3, ("bandage", 0, 100)),
                [3] = Assign("single", 1, ("bandage", 0, 100))
            };
            // Only cell 1 has its own conditionPercent, which must override the entries' 100.
            var cellProperties = new Dictionary<int, Dictionary<string, string>> { [1] = new() { ["conditionPercent"] = "30" } };
            int firstPassed = 0;
            var listed = new List<string>();
            for (int seed = 0; seed < 400; seed++)
            {
                CustomStructure structure;
                // Each seed is pushed for this one parse, and the using block disposes the
                // override right after it, so the 400 parses roll differently but repeatably.
                using (SeededRandom.PushOverride(seed))
                    structure = StructureHelper.ParseStringGrid(new[] { "****" }, WorldGenerationPatcher.GlobalBlockMap, itemAssignmentsByCell: assignments,
                        itemCustomPropertiesByCell: cellProperties, sequentialItems: "aquapple,popfruit");
                // Entities are grouped by GridX because a list cell can hold several entities.
                var cells = structure.Entities.ToLookup(e => e.GridX);

                // Single: the first entry that passed; an entry's condition is clamped to 200.
                var single = cells[0].Single();
                // Bandage passes its 50 percent roll about half the time; otherwise scrap, which
                // always passes, is taken.
                if (single.ItemID == "bandage") firstPassed++;
                else Assert.Equal(("scrap", "200"), (single.ItemID, single.CustomProperties["conditionPercent"]));
                // List: maxDrops different entries, the cell's own conditionPercent over the entries'.
                Assert.Equal(2, cells[1].Select(e => e.ItemID).Distinct().Count());
                Assert.All(cells[1], e => Assert.Equal("30", e.CustomProperties["conditionPercent"]));
                listed.AddRange(cells[1].Select(e => e.ItemID));
                // A list where nothing passed stays empty and leaves the sequential items to the next cell.
                Assert.Empty(cells[2]);
                // Cell 2 used none of the sequential items, so cell 3 still gets the first one,
                // aquapple, without a condition property.
                Assert.Equal("aquapple", cells[3].Single().ItemID);
                Assert.False(cells[3].Single().CustomProperties.ContainsKey("conditionPercent"));
            }
            // 400 seeds at 50 percent give about 200 bandages, checked within 160 to 240.
            Assert.InRange(firstPassed, 160, 240);
            // Two of three entries per seed give each id about 400 * 2 / 3 ≈ 267 picks, checked
            // within 220 to 310.
            Assert.All(new[] { "bandage", "scrap", "flashlight" }, id => Assert.InRange(listed.Count(l => l == id), 220, 310));
        }

        [Fact]
        public void LootMarkersRollTheirChanceThenMinToMaxItemsFromTheWeightedPool()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();
            // '$' always fires and gives 2 to 4 items, '!' fires half the time with Max below Min,
            // and '?' names a pool that does not exist.
            var rules = new Dictionary<char, LootRuleDef>
            {
                ['$'] = new LootRuleDef { Marker = '$', PoolID = "mix", Chance = 1f, Min = 2, Max = 4 },
                ['!'] = new LootRuleDef { Marker = '!', PoolID = "mix", Chance = 0.5f, Min = 3, Max = 1 },
                ['?'] = new LootRuleDef { Marker = '?', PoolID = "none", Chance = 1f }
            };
            // Weights 3, 1 and 0 give aquapple three quarters of the picks, popfruit one quarter
            // and scrap none.
            var pools = new Dictionary<string, List<LootPoolEntryDef>>
            {
                ["mix"] = new() { new LootPoolEntryDef { ItemID = "aquapple", Weight = 3 }, new LootPoolEntryDef { ItemID = "popfruit", Weight = 1 },
                    new LootPoolEntryDef { ItemID = "scrap", Weight = 0 } }
            };
            var counts = new List<int>();
            var items = new List<string>();
            int rolled = 0;
            for (int seed = 0; seed < 400; seed++)
            {
                CustomStructure structure;
                using (SeededRandom.PushOverride(seed))
                    structure = StructureHelper.ParseStringGrid(new[] { "$!?" }, WorldGenerationPatcher.GlobalBlockMap, lootRulesByMarker: rules, lootPools: pools);
                // Grouped by X, since the three markers sit at x 0, 1 and 2 of the one-row grid.
                var cells = structure.Entities.ToLookup(e => e.X);
                counts.Add(cells[0f].Count());
                // Max below Min gives Min.
                Assert.Contains(cells[1f].Count(), new[] { 0, 3 });
                if (cells[1f].Any()) rolled++;
                Assert.Empty(cells[2f]);
                items.AddRange(structure.Entities.Select(e => e.ItemID));
            }
            Assert.Equal(new[] { 2, 3, 4 }, counts.Distinct().OrderBy(c => c));
            Assert.InRange(rolled, 160, 240);
            Assert.DoesNotContain("scrap", items);
            // With weights 3 to 1, aquapple should make up 0.75 of all items from both markers,
            // checked within 0.68 to 0.82.
            Assert.InRange(items.Count(i => i == "aquapple") / (float)items.Count, 0.68f, 0.82f);
        }

        [Fact]
        public void J19_DumpContainerCapsPrintsTheContainerPrefabsAndTheMissingOnes()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            // The command prints one entry per container prefab it finds and marks each missing
            // id, then a summary of 5 found and 12 missing.
            var output = game.Run("dumpcontainercaps");
            Assert.Contains("{ id: \"box\", maxWeight: 10, maxWeightPerItem: 5 }", output);
            Assert.Contains("{ id: \"medkit\", maxWeight: 2, maxWeightPerItem: 0.5 }", output);
            Assert.Contains("{ id: \"trashbag\", missing: true }", output);
            Assert.EndsWith("dumpcontainercaps complete. found=5, missing=12\n", output);
        }
    }
}
