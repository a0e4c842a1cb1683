/*
 * Spawns small structures built from JSON rows of object cells and checks how signal ids link
 * emitters to listeners. The emitters are pod buttons, terminals, held items, background objects,
 * zones and idtrigger gates; the listeners are doors, lights, shuttles, turrets, mines and spawns.
 * Row writes the structure text, and Start gives it and any extra files to a TestGame before the
 * host starts, then spawns it. The lookups here find components by world x, read private fields by
 * reflection, and sum up lights and shuttles as ordered strings and arrays. Other facts write
 * registry files and mask images into the Structures folder to check background objects and their
 * colliders, and also how pumps choose their pipes.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Custom_Structures;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace CustomStructures.Tests
{
    public class SignalTests
    {
        /// <summary>
        /// Lets JSON be written with single quotes inside C# strings; every apostrophe becomes a
        /// double quote, so no value written this way can contain one.
        /// </summary>
        private static string Json(string text) => text.Replace('\'', '"');

        /// <summary>A V2 structure of one row of object cells (a null id leaves the cell as it is), each with its properties.</summary>
        private static string Row(string name, params (string Id, string Props)[] cells)
        {
            // Indexes come from the full list, so an empty cell keeps its place. For example,
            // Row("A", ("x", "'id':'q'"), (null, ""), ("y", "")) gives the layer row "0.0",
            // objects under keys 0 and 2, and properties {'id':'q'} and {} for them.
            var used = cells.Select((c, i) => (c, i)).Where(x => x.c.Id != null).ToList();
            return Json("{'metadata':{'schemaVersion':4,'name':'" + name + "','spawnCounts':[0]}," +
                "'layers':[{'id':'fg','kind':'fg','rows':['" + new string(cells.Select(c => c.Id == null ? '.' : '0').ToArray()) + "']}]," +
                "'objectsByCell':{" + string.Join(",", used.Select(x => "'" + x.i + "':{'id':'" + x.c.Id + "'}")) + "}," +
                "'customPropertiesByCell':{" + string.Join(",", used.Select(x => "'" + x.i + "':{'object':{" + x.c.Props + "}}")) + "}}");
        }

        /// <summary>Starts a run with the files (in the Structures folder) and places the structure in the middle of the layer.</summary>
        private static TestGame Start(string structure, params (string File, string Text)[] files)
        {
            var game = new TestGame();
            // The files are written before Host.Start, ahead of the run that spawns from them; the
            // caller owns the returned game and disposes of it.
            foreach (var (file, text) in files) game.AddStructureFile(file, text);
            game.Host.Start();
            game.Run("startrun 5");
            game.Host.Step(2);
            // The spawn reply must name the structure, so a row that fails stops the fact here and
            // not at a later lookup. In these rows cell i of an n-cell row lands at x = i − ⌊n/2⌋
            // + 0.5, so 12 cells run from −5.5 to 5.5 and 7 cells from −2.5 to 3.5.
            Assert.Contains($"Spawned '{structure}'", game.Run($"structure {structure} middle"));
            game.Host.Step(10);
            return game;
        }

        /// <summary>The component at world x (a row of cells lies at y 0.5).</summary>
        private static T At<T>(float x) where T : Component =>
            Object.FindObjectsOfType<T>(true).Single(c => Mathf.Abs(c.transform.position.x - x) < 0.01f);

        /// <summary>
        /// GetField returns null when there is no such private instance field, and GetValue then
        /// throws a NullReferenceException, so a renamed field fails the fact.
        /// </summary>
        private static object Private(object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Looks at the first Light2D on the object or below it, inactive ones included.
        /// </summary>
        private static bool Lit(Component c) => c.GetComponentInChildren<Light2D>(true).enabled;

        /// <summary>Which structure lights are on, left to right.</summary>
        private static string Lights() =>
            string.Concat(Object.FindObjectsOfType<StructureLight>().OrderBy(l => l.transform.position.x).Select(l => l.GetComponent<Light2D>().enabled ? '1' : '0'));

        /// <summary>Where the shuttles are, by their home position left to right.</summary>
        private static Vector2[] Shuttles() =>
            Object.FindObjectsOfType<ShuttleMovement>().OrderBy(s => s.Origin.x).Select(s => (Vector2)s.transform.position).ToArray();

        /// <summary>
        /// Only active Item components whose id matches exactly are counted.
        /// </summary>
        private static int Count(string itemId) => Object.FindObjectsOfType<Item>().Count(i => i.id == itemId);

        /// <summary>
        /// Pixels are set at index y * width + x, so row y = 0 is the bottom row of the texture;
        /// pixels not listed keep the new texture's contents.
        /// </summary>
        private static byte[] Png(int width, int height, params (int X, int Y, Color32 Colour)[] pixels)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            var data = texture.GetPixels32();
            foreach (var (x, y, colour) in pixels) data[y * width + x] = colour;
            texture.SetPixels32(data);
            return texture.EncodeToPNG();
        }

        [Fact]
        public void J22_UsingAPodButtonMakesEveryKindOfListenerAct()
        {
            if (Isolated.Run()) return;
            // Twelve cells, all with the id 'go': the button at −5.5, door −4.5, lamp −3.5, shower
            // −2.5, turret −1.5, gunmine −0.5, shuttles 0.5 and 1.5, light 2.5, two empty cells,
            // and the landmine at 5.5. The registry file defines the shuttledoor object.
            using var game = Start("Panel",
                ("BackgroundObjects/background-objects.json", Json("{'objects':[{'id':'shuttledoor','spritePath':'celldoor.png','pixelsPerUnit':8}]}")),
                ("panel.ms2.json", Row("Panel", ("lifepodbutton", "'id':'go'"), ("reinforceddoor", "'id':'go'"), ("lifepodlight", "'id':'go'"),
                    ("lifepodshower", "'id':'go'"), ("turret", "'id':'go'"), ("gunmine", "'id':'go'"),
                    ("shuttledoor", "'id':'go','speed':'2','offsetY':'3'"), ("shuttledoor", "'id':'go','offsetX':'-1','retrigger':'true'"),
                    ("structurelight", "'id':'go'"), (null, ""), (null, ""), ("landmine", "'id':'go'"))));
            var door = At<BuildingEntity>(-4.5f);
            var lamp = At<BuildingEntity>(-3.5f);
            var shower = At<LifepodShower>(-2.5f);
            var gunmine = At<GunmineScript>(-0.5f);
            Assert.Equal("reinforceddoor", door.id);
            Assert.True(Lit(lamp));

            Assert.Contains("Using (-5.50, 0.50).", game.Run("use -5.5 0.5"));
            game.Host.Step(2);
            // The door opens into the background, the lamp and its mask go dark, the shower runs.
            Assert.True(door.isBackground);
            Assert.False(door.GetComponent<BoxCollider2D>().enabled);
            // Sorting order −999 and grey are the open door's look; the second use below expects 0
            // and white back.
            Assert.Equal((-999, (Color32)Color.gray), (door.GetComponent<SpriteRenderer>().sortingOrder, (Color32)door.GetComponent<SpriteRenderer>().color));
            Assert.False(Lit(lamp));
            Assert.False(lamp.transform.Find("LightMask").GetComponent<SpriteRenderer>().enabled);
            Assert.True(shower.showering);
            // The gunmine fires upward at once and reloads; the landmine goes off; the turret beeps, then shoots.
            Assert.Equal(new Vector2(-0.5f, 0.75f), TurretScript.shotsFired[0].pos);
            Assert.Equal(Vector2.up, TurretScript.shotsFired[0].dir);
            Assert.True(gunmine.GetComponent<ParticleSystem>().isPlaying);
            Assert.InRange(gunmine.cooldown, 5.9f, 6f);
            Assert.False((bool)Private(gunmine, "didReload"));
            Assert.Empty(Object.FindObjectsOfType<MineScript>());
            // Thirty steps later the last shot comes from the turret's cell at −1.5, so the turret
            // fires only after its beep.
            game.Host.Step(30);
            Assert.Equal(new Vector2(-1.5f, 0.5f), TurretScript.shotsFired.Last().pos);
            // The shuttles move to their offsets; the structure light is toggled off.
            game.Host.Step(120);
            // The first shuttle's home (0.5, 0.5) plus offsetY 3 gives (0.5, 3.5); the second's
            // home (1.5, 0.5) plus offsetX −1 gives (0.5, 0.5).
            Assert.Equal(new[] { new Vector2(0.5f, 3.5f), new Vector2(0.5f, 0.5f) }, Shuttles());
            Assert.Equal("0", Lights());

            // Again: the door closes as it was, the lamp is lit, the shuttle with retrigger comes back, the one
            // without stays; the shower acts only once.
            game.Host.Step(200);
            Assert.False(shower.showering);
            game.Run("use -5.5 0.5");
            game.Host.Step(120);
            Assert.True(door.GetComponent<BoxCollider2D>().enabled);
            Assert.Equal((0, (Color32)Color.white), (door.GetComponent<SpriteRenderer>().sortingOrder, (Color32)door.GetComponent<SpriteRenderer>().color));
            Assert.True(Lit(lamp));
            Assert.False(shower.showering);
            // Only the shuttle with retrigger goes back to its home at 1.5; the first stays at its
            // offset.
            Assert.Equal(new[] { new Vector2(0.5f, 3.5f), new Vector2(1.5f, 0.5f) }, Shuttles());
            Assert.Equal("1", Lights());
        }

        [Fact]
        public void J22_TheTerminalScrapEaterHeldItemAndHoveredBackgroundObjectEmitTheirSignalsAndActivateOnceHolds()
        {
            if (Isolated.Run()) return;
            // Eight cells, each emitter followed by a light with its id: terminal t, scrap eater
            // s, flashlight f and cell door c. Lights therefore reads t, s, f, c in that order.
            using var game = Start("Desk", ("desk.ms2.json", Row("Desk",
                ("bioterminal", "'id':'t','activateOnce':'true'"), ("structurelight", "'id':'t'"),
                ("scrapeater", "'id':'s'"), ("structurelight", "'id':'s'"),
                ("flashlight", "'id':'f'"), ("structurelight", "'id':'f'"),
                ("celldoor", "'id':'c','tooltipName':'Cell Door','tooltipDesc':'Rusty.','toggleString':'Open','activateOnce':'true'"),
                ("structurelight", "'id':'c'"))));
            Assert.Equal("1111", Lights());

            // The terminal emits once only; the scrap eater every time.
            game.Run("use -3.5 0.5");
            game.Host.Step(2);
            game.Run("use -3.5 0.5");
            game.Host.Step(2);
            game.Run("use -1.5 0.5");
            game.Host.Step(2);
            // Two terminal uses toggle light t once and the single scrap eater use toggles light
            // s, yet timesUsed still counts both terminal uses.
            Assert.Equal("0011", Lights());
            Assert.Equal(2, At<BioTerminalScript>(-3.5f).timesUsed);

            // The held item emits when clicked with and when used from the inventory.
            Assert.Contains("Holding flashlight.", game.Run("hold flashlight"));
            // Each use of the held flashlight toggles light f, the third place, off and then on
            // again; the inventory use takes effect with no frame stepped.
            game.Run("useitem");
            game.Host.Step(2);
            Assert.Equal("0001", Lights());
            game.Run("useitem inventory");
            Assert.Equal("0011", Lights());

            // Hovering the background object shows its tooltip with the use prompt, its sprite on the hover square
            // and the use cursor (once the hover has seen that such objects exist); using it emits, once.
            game.Host.Step(300);
            int from = game.Output.Length;
            game.Run("point 2.5 0.5");
            game.Host.Step(2);
            // Only output written since from is searched, so an earlier tooltip cannot satisfy
            // this check; the prompt line shows the cell's toggleString, Open.
            Assert.Contains("[Tooltip] Cell Door: Rusty.\n\n<color=#FFFFFF><sprite index=20>Open\n", game.Output.Substring(from));
            // The private cursor reads 4 while use is offered and 2 once it is not, as after the
            // one allowed use and out of reach below.
            Assert.Equal(4, Private(PlayerCamera.main, "cursor"));
            Assert.Equal("bgobj_sprite_celldoor", PlayerCamera.main.hoverSquare.sprite.name);
            from = game.Output.Length;
            game.Run("use 2.5 0.5");
            game.Host.Step(5);
            Assert.Equal("0010", Lights());
            // Used up: no prompt, the plain cursor, and no further use.
            Assert.EndsWith("[Tooltip] Cell Door: Rusty.\n", game.Output.Substring(from));
            Assert.Equal(2, Private(PlayerCamera.main, "cursor"));
            game.Run("use 2.5 0.5");
            game.Host.Step(2);
            Assert.Equal("0010", Lights());

            // Out of reach (10 units) it is not offered.
            game.Run("tp 14 0.5");
            // From x = 14 the cell door at 2.5 is 11.5 units away, past the 10-unit reach, so the
            // cursor stays plain.
            game.Run("point 2.5 0.5");
            game.Host.Step(2);
            Assert.Equal(2, Private(PlayerCamera.main, "cursor"));
        }

        [Fact]
        public void J18_TriggerSignalReachesEveryListenerOfTheIdWhereverItIs()
        {
            if (Isolated.Run()) return;
            // Three lights with the ids 'x', ' X ' and 'y', and a second copy placed at the player
            // near x = 60, so Lights covers six, the middle copy first.
            using var game = Start("Lamps", ("lamps.ms2.json", Row("Lamps", ("structurelight", "'id':'x'"), ("structurelight", "'id':' X '"), ("structurelight", "'id':'y'"))));
            game.Run("tp 60 0");
            game.Run("structure Lamps player");
            game.Host.Step(10);

            // 'X' reaches 'x' and ' X ' in both copies, so ids are matched trimmed and without
            // case; that turns the first two lights of each copy off and gives "001001".
            Assert.Contains("Signal 'X' dispatched to 4 listener(s).", game.Run("triggersignal X"));
            Assert.Equal("001001", Lights());
            Assert.Contains("Signal 'y' dispatched to 2 listener(s).", game.Run("triggersignal y"));
            Assert.Contains("Signal 'nothing' dispatched to 0 listener(s).", game.Run("triggersignal nothing"));
            Assert.Equal("000000", Lights());
        }

        [Fact]
        public void APodButtonReachesAnInclusiveBoxOfItsRangeInTilesOrElseOfItsStructureAndOtherUsesReachAll()
        {
            if (Isolated.Run()) return;
            // Seven cells: button r with range 2 at −2.5, lights r one, two and three tiles to its
            // right, button q at 1.5, terminal q at 2.5, and light q at 3.5. A second copy sits
            // near x = 30, and its lights read after the first four.
            using var game = Start("Range", ("range.ms2.json", Row("Range",
                ("lifepodbutton", "'id':'r','range (tiles)':'2'"), ("structurelight", "'id':'r'"), ("structurelight", "'id':'r'"), ("structurelight", "'id':'r'"),
                ("lifepodbutton", "'id':'q'"), ("bioterminal", "'id':'q'"), ("structurelight", "'id':'q'"))));
            game.Run("tp 30 0");
            game.Run("structure Range player");
            game.Run("tp 0 0");
            game.Host.Step(10);

            // Two tiles reach the lights 1 and 2 tiles away, not the one 3 away.
            game.Run("use -2.5 0.5");
            game.Host.Step(2);
            // Range 2 reaches −1.5 and −0.5, one and two tiles away, so the edge of the box
            // counts; 0.5, three tiles away, stays lit.
            Assert.Equal("0011" + "1111", Lights());
            // Without a range, the button reaches as far as its structure is wide (7), so not the copy 30 away.
            game.Run("use 1.5 0.5");
            game.Host.Step(2);
            Assert.Equal("0010" + "1111", Lights());
            // The terminal's signal has no bound.
            game.Run("use 2.5 0.5");
            game.Host.Step(2);
            // The terminal toggles light q in both copies: the first copy's q, which button q
            // turned off, comes back on, and the far copy's goes off.
            Assert.Equal("0011" + "1110", Lights());
        }

        private static (string, string) Trigger(string props) => ("idtrigger", props);

        [Fact]
        public void J23_GatesFollowTheirTruthTablesAndAToggleEmitsOnEveryOtherInput()
        {
            if (Isolated.Run()) return;
            // Six idtrigger gates, each followed by the light it feeds. The start states make each
            // light equal its gate's output while a and b are both low: and 0, or 0, nand 1, xor
            // 0, not 1.
            using var game = Start("Logic", ("logic.ms2.json", Row("Logic",
                Trigger("'triggerType':'and','inputA':'a','inputB':'b','output':'o1'"), ("structurelight", "'id':'o1','startState':'off'"),
                Trigger("'triggerType':'OR','inputA':'a','inputB':'b','output':'o2'"), ("structurelight", "'id':'o2','startState':'off'"),
                Trigger("'triggerType':'nand','inputA':'a','inputB':'b','output':'o3'"), ("structurelight", "'id':'o3'"),
                Trigger("'triggerType':'xor','inputA':'a','inputB':'b','output':'o4'"), ("structurelight", "'id':'o4','startState':'off'"),
                Trigger("'triggerType':'not','inputA':'a','inputB':'b','output':'o5'"), ("structurelight", "'id':'o5'"),
                Trigger("'triggerType':'toggle','inputA':'t','output':'o6'"), ("structurelight", "'id':'o6','startState':'off'"))));

            // Each light shows its gate's output (and, or, nand, xor, not) for a and b.
            Assert.Equal("00101" + "0", Lights());
            // Each signal flips its input. After a (a=1, b=0) the lights read and 0, or 1, nand 1,
            // xor 1, not 0, giving 01110; (1, 1) gives 11000 and (0, 1) gives 01111. The not gate
            // reads only inputA.
            game.Run("triggersignal a");
            Assert.Equal("01110" + "0", Lights());
            game.Run("triggersignal b");
            Assert.Equal("11000" + "0", Lights());
            game.Run("triggersignal a");
            Assert.Equal("01111" + "0", Lights());

            // Every signal flips its level; the toggle emits when its input goes high.
            game.Run("triggersignal t");
            Assert.EndsWith("1", Lights());
            game.Run("triggersignal t");
            Assert.EndsWith("1", Lights());
            game.Run("triggersignal t");
            Assert.EndsWith("0", Lights());
        }

        [Fact]
        public void J23_RepeatDelayRandomSpawnAndMoveTriggers()
        {
            if (Isolated.Run()) return;
            // Repeat at −3.5, its scrap spawn −2.5, delay −1.5, bandage spawn −0.5, random 0.5,
            // aquapple and popfruit spawns 1.5 and 2.5, move 3.5, and the workbench at 4.5, cell
            // 8, which the move's targets names.
            using var game = Start("Machine", ("machine.ms2.json", Row("Machine",
                Trigger("'triggerType':'repeat','input':'rp','output':'ro','interval':'0.5','count':'3'"), Trigger("'triggerType':'spawn','input':'ro','entity':'scrap'"),
                Trigger("'triggerType':'delay','input':'dl','output':'do','delay':'2'"), Trigger("'triggerType':'spawn','input':'do','entity':'bandage','count':'2','offsetY':'3'"),
                Trigger("'triggerType':'random','input':'rn','outputs':'x, y'"), Trigger("'triggerType':'spawn','input':'x','entity':'aquapple'"), Trigger("'triggerType':'spawn','input':'y','entity':'popfruit'"),
                Trigger("'triggerType':'move','input':'mv','targets':'8','direction':'down','distance':'2','speed':'4'"), ("workbench", ""))));

            // Repeat: at once, then every interval, count times in all.
            game.Run("triggersignal rp");
            // The steps run at 60 a second: one scrap at once, the second by step 45 (the interval
            // ends at 30), the third by 75 (at 60), and no fourth.
            Assert.Equal(1, Count("scrap"));
            game.Host.Step(45);
            Assert.Equal(2, Count("scrap"));
            game.Host.Step(30);
            Assert.Equal(3, Count("scrap"));
            game.Host.Step(60);
            Assert.Equal(3, Count("scrap"));
            // An input while it runs stops it.
            game.Run("triggersignal rp");
            game.Host.Step(10);
            game.Run("triggersignal rp");
            game.Host.Step(90);
            Assert.Equal(4, Count("scrap"));

            // Delay: the output comes after the delay; the spawn makes its count at its offset.
            game.Run("triggersignal dl");
            // The 2 s delay is 120 steps, so nothing has come at 115 and both bandages are there
            // by 125, at the spawn cell (−0.5, 0.5) moved up by offsetY 3.
            game.Host.Step(115);
            Assert.Equal(0, Count("bandage"));
            game.Host.Step(10);
            Assert.Equal(2, Count("bandage"));
            Assert.All(Object.FindObjectsOfType<Item>().Where(i => i.id == "bandage"), i => Assert.Equal(new Vector2(-0.5f, 3.5f), (Vector2)i.transform.position));

            // Random: one of its outputs for each input.
            for (int i = 0; i < 20; i++) game.Run("triggersignal rn");
            // Each signal yields exactly one fruit, so 'x, y' is read as two outputs despite the
            // space; the checks expect both outputs to come up in 20 draws.
            Assert.Equal(20, Count("aquapple") + Count("popfruit"));
            Assert.NotEqual(0, Count("aquapple"));
            Assert.NotEqual(0, Count("popfruit"));

            // Move: the target building goes to its offset and back.
            var bench = At<BuildingEntity>(4.5f);
            game.Run("triggersignal mv");
            // Two units down at speed 4 take half a second, 30 steps, so 40 steps are enough; the
            // next signal brings the bench back up to (4.5, 0.5).
            game.Host.Step(40);
            Assert.Equal(new Vector2(4.5f, -1.5f), (Vector2)bench.transform.position);
            game.Run("triggersignal mv");
            game.Host.Step(40);
            Assert.Equal(new Vector2(4.5f, 0.5f), (Vector2)bench.transform.position);
        }

        [Fact]
        public void J24_ZonesEmitOnEntryAndWithLeaveOnLeavingAndWithOnceOnlyOnce()
        {
            if (Isolated.Run()) return;
            // Zone z1 at −3.5, z2 with leave at −1.5, and z3 with once at 3.5, each next to a
            // spawn trigger for its own item.
            using var game = Start("Zones", ("zones.ms2.json", Row("Zones",
                ("activationzone", "'output':'z1'"), Trigger("'triggerType':'spawn','input':'z1','entity':'scrap'"),
                ("activationzone", "'output':'z2','options':'leave'"), Trigger("'triggerType':'spawn','input':'z2','entity':'bandage'"),
                (null, ""), (null, ""), (null, ""),
                ("activationzone", "'output':'z3','options':'once'"), Trigger("'triggerType':'spawn','input':'z3','entity':'aquapple'"))));
            int[] Visit(float x)
            {
                // Enters the zone at x, counts while inside, then moves out to (0, 10) so the next
                // visit enters afresh; an emission on leaving therefore shows only in the next
                // visit's counts.
                game.Run($"tp {x} 0.5");
                game.Host.Step(2);
                int[] inside = { Count("scrap"), Count("bandage"), Count("aquapple") };
                game.Run("tp 0 10");
                game.Host.Step(2);
                return inside;
            }

            Assert.Equal(new[] { 0, 0, 0 }, new[] { Count("scrap"), Count("bandage"), Count("aquapple") });
            Assert.Equal(new[] { 1, 0, 0 }, Visit(-3.5f));
            Assert.Equal(new[] { 2, 0, 0 }, Visit(-3.5f));
            Assert.Equal(new[] { 2, 1, 0 }, Visit(-1.5f));
            // Entering z2 gives bandage 1; leaving gives 2 and the second entry 3. Leaving again
            // gives the 4 seen at the first z3 visit, which adds one aquapple, and the second
            // visit adds none.
            Assert.Equal(new[] { 2, 3, 0 }, Visit(-1.5f));
            Assert.Equal(new[] { 2, 4, 1 }, Visit(3.5f));
            Assert.Equal(new[] { 2, 4, 1 }, Visit(3.5f));
        }

        [Fact]
        public void J25_StructureLightsTakeTheirSettingsFlickerAndToggleAfterTheirDelay()
        {
            if (Isolated.Run()) return;
            using var game = Start("Lit", ("lit.ms2.json", Row("Lit",
                ("structurelight", "'id':'l1','lightType':'spot','direction':'90','outerRadius':'6','innerRadius':'9','outerAngle':'400','innerAngle':'20'," +
                    "'color':'#FF8000','falloff':'2','intensity':'2','flicker':'on','flickerAmount':'0.5','flickerSpeed':'8'"),
                ("structurelight", "'id':'l2','lightType':'freeform','width':'4','height':'2','falloffSize':'0.5','startState':'off','delay':'1'"),
                ("structurelight", ""))));
            var spot = At<Light2D>(-0.5f);
            var free = At<Light2D>(0.5f);
            var plain = At<Light2D>(1.5f);

            // Direction 90 gives a z rotation of 270, and the spot stays a Point light, with its
            // angles set.
            Assert.Equal((Light2D.LightType.Point, 270f, 6f, 6f, 360f, 20f), (spot.lightType, spot.transform.eulerAngles.z, spot.pointLightOuterRadius, spot.pointLightInnerRadius, spot.pointLightOuterAngle, spot.pointLightInnerAngle));
            Assert.Equal(((Color32)new Color32(255, 128, 0, 255), 1f), ((Color32)spot.color, spot.falloffIntensity));
            // Sixty frames of flicker: with intensity 2 and flickerAmount 0.5, every value lies
            // between about 1 and 2, and more than ten distinct values show it moves.
            var seen = Enumerable.Range(0, 60).Select(_ => { game.Host.Step(); return spot.intensity; }).ToList();
            Assert.All(seen, i => Assert.InRange(i, 0.99f, 2f));
            Assert.True(seen.Distinct().Count() > 10);

            Assert.Equal((Light2D.LightType.Freeform, 0.5f, false), (free.lightType, free.shapeLightFalloffSize, free.enabled));
            // Width 4 and height 2 give a rectangle centred on the light, with corners at ±2, ±1.
            Assert.Equal(new[] { new Vector3(-2f, -1f), new Vector3(2f, -1f), new Vector3(2f, 1f), new Vector3(-2f, 1f) }, free.shapePath);
            Assert.Equal((Light2D.LightType.Point, 5f, 0f, 360f, 1f, 0.5f, true), (plain.lightType, plain.pointLightOuterRadius, plain.pointLightInnerRadius, plain.pointLightOuterAngle, plain.intensity, plain.falloffIntensity, plain.enabled));

            // A signal toggles at once without a delay, and after it with one; two within the delay cancel out.
            game.Run("triggersignal l1");
            Assert.False(spot.enabled);
            game.Run("triggersignal l2");
            // With delay 1 the toggle lands between step 55 and step 65, one second in.
            game.Host.Step(55);
            Assert.False(free.enabled);
            game.Host.Step(10);
            Assert.True(free.enabled);
            // The next two signals come 30 steps apart, within one delay, and cancel, so the light
            // is still on 90 steps later.
            game.Run("triggersignal l2");
            game.Host.Step(30);
            game.Run("triggersignal l2");
            game.Host.Step(90);
            Assert.True(free.enabled);
        }

        [Fact]
        public void J26_BackgroundObjectsGetTheirSpriteMaskCollidersAndUseAndThePodButtonBreaksAtZeroHealth()
        {
            if (Isolated.Run()) return;
            Color32 white = new Color32(255, 255, 255, 255);
            // In the 8×4 mask, row 0 is solid from x 0 to 5 and row 1 at x 0 and 1, forming an L.
            var mask = new[] { (0, 0, white), (1, 0, white), (2, 0, white), (3, 0, white), (4, 0, white), (5, 0, white), (0, 1, white), (1, 1, white),
                // A lone pixel (under minRegionArea), a near-black one and a faint one.
                (7, 3, white), (4, 3, new Color32(20, 20, 20, 255)), (5, 3, new Color32(255, 255, 255, 30)) };
            using var game = new TestGame();
            string folder = Path.Combine(game.Host.StructuresFolder, "BackgroundObjects");
            Directory.CreateDirectory(Path.Combine(folder, "props"));
            File.WriteAllBytes(Path.Combine(folder, "props", "crate.png"), Png(8, 4));
            // The images and registry are written by hand before the host starts, so the mask sits
            // next to the sprite under props.
            File.WriteAllBytes(Path.Combine(folder, "props", "crate_mask.png"), Png(8, 4, mask));
            File.WriteAllBytes(Path.Combine(folder, "table.png"), Png(24, 16));
            // collisionMaskPath has no extension, while the file on disk is crate_mask.png.
            File.WriteAllText(Path.Combine(folder, "background-objects.json"), Json("{'objects':[{'id':'Crate','spritePath':'props/crate.png','pivot':{'x':0.5,'y':0}," +
                "'pixelsPerUnit':16,'sortingOrder':5,'collisionMaskPath':'props/crate_mask','collider':{'minRegionArea':2,'mergePasses':1}," +
                "'trigger':{'id':'crate','activateOnce':true}}]}"));
            // Pod button −2.5, landmine −1.5, mattress −0.5, table 0.5, an empty cell, crate 2.5,
            // and at 3.5 the light with the crate trigger's id.
            game.AddStructureFile("yard.ms2.json", Row("Yard", ("podbutton", "'id':'boom'"), ("landmine", "'id':'boom'"), ("mattress", ""), ("table", ""),
                (null, ""), ("crate", "'tooltipName':'Crate'"), ("structurelight", "'id':'crate'")));
            game.Host.Start();
            game.Run("startrun 5");
            game.Host.Step(2);
            game.Run("structure Yard middle");
            game.Host.Step(10);

            // A built-in object gets the placeholder embedded for it; a file in BackgroundObjects wins over it.
            var mattress = At<SpriteRenderer>(-0.5f);
            Assert.Equal(("bgobj_mattress", 8, 8f), (mattress.name, mattress.sprite.texture.width, mattress.sprite.pixelsPerUnit));
            Assert.Null(mattress.GetComponent<Collider2D>());
            Assert.Equal(24, At<SpriteRenderer>(0.5f).sprite.texture.width);

            // The registry object: its sprite, order and pivot; the interaction box, then one box per solid region of the mask.
            var crate = At<SpriteRenderer>(2.5f);
            // The pivot (0.5, 0) of an 8×4 sprite is pixel (4, 0).
            Assert.Equal((8, 4, new Vector2(4f, 0f), 5), (crate.sprite.texture.width, crate.sprite.texture.height, crate.sprite.pivot, crate.sortingOrder));
            Assert.Equal(LayerMask.NameToLayer("Descriptor"), crate.gameObject.layer);
            // At 16 pixels a unit, row 0 (6 px centred at x 3) gives 0.375 × 0.0625 at ((3 −
            // 4)/16, 0.5/16); row 1 gives 0.125 at (−0.1875, 0.09375). The lone pixel is below
            // minRegionArea 2. The dark and faint pixels, together area 2, make no box, so they
            // are not solid.
            var boxes = crate.GetComponents<BoxCollider2D>().Select(b => (b.size, b.offset)).ToArray();
            Assert.Equal(new[] { (Vector2.one, Vector2.zero), (new Vector2(0.375f, 0.0625f), new Vector2(-0.0625f, 0.03125f)),
                (new Vector2(0.125f, 0.0625f), new Vector2(-0.1875f, 0.09375f)) }, boxes);

            // Its trigger: used once, it emits once.
            game.Host.Step(300);
            game.Run("use 2.5 0.5");
            game.Host.Step(5);
            game.Run("use 2.5 0.5");
            game.Host.Step(5);
            // The crate's trigger has activateOnce, so two uses toggle its light only once.
            Assert.Equal("0", Lights());

            // The pod button is a building that cannot be hit; the landmine it sets off breaks it.
            var button = At<BuildingEntity>(-2.5f);
            Assert.Equal(("lifepodbuttonheat", true), (button.id, button.cantHit));
            game.Run("use -2.5 0.5");
            game.Host.Step(5);
            // Unity's null equality again: the button has been destroyed.
            Assert.True(button == null);
        }

        [Fact]
        public void TheRegistryFileSkipsEntriesWithoutIdOrSpriteKeepsTheLastOfAnIdAndFillsDefaults()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            string file = Path.Combine(game.Host.StructuresFolder, "BackgroundObjects", "background-objects.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // ' Lamp ' becomes 'lamp'. The C# text a\\\\b.png is a\\b.png as JSON, read as a\b.png
            // and stored as a/b.png. pixelsPerUnit 0 falls back to 16, pivot x 2 is held to 1, and
            // the missing y reads 0. Entries without a sprite or an id are dropped. 'post' and
            // 'POST' share an id, and the later one wins.
            File.WriteAllText(file, Json("[{'id':' Lamp ','spritePath':'a\\\\b.png','pixelsPerUnit':0,'pivot':{'x':2}},{'id':'nosprite'},{'spritePath':'x.png'}," +
                "{'id':'post','spritePath':'p1.png','trigger':{'id':'t'}},{'id':'POST','spritePath':'p2.png','pixelsPerUnit':-3,'sortingLayer':' Front ','trigger':{'id':'t2','addUsable':false}}]"));
            game.Host.Start();

            Assert.True(BackgroundObjectRegistry.TryGet("lamp", out var lamp));
            Assert.Equal(("lamp", "a/b.png", 16f, 1f, 0f), (lamp.Id, lamp.SpritePath, lamp.PixelsPerUnit, lamp.PivotX, lamp.PivotY));
            Assert.False(BackgroundObjectRegistry.TryGet("nosprite", out _));
            // Lookup also trims and ignores case; built-in objects such as celldoor are there
            // without a file entry.
            Assert.True(BackgroundObjectRegistry.TryGet(" Post", out var post));
            // The pivot y is 0.5 when no pivot is given, −3 falls back to 16 like 0, and the
            // sorting layer is trimmed.
            Assert.Equal(("p2.png", 16f, "Front", 0.5f, "t2", false), (post.SpritePath, post.PixelsPerUnit, post.SortingLayer, post.PivotY, post.Trigger.Id, post.Trigger.AddUsable));
            Assert.True(BackgroundObjectRegistry.TryGet("celldoor", out _));

            // Without addUsable the trigger offers use; a file that does not parse leaves the built-in objects only.
            File.WriteAllText(file, Json("{'objects':[{'id':'post','spritePath':'p.png','trigger':{'id':'t'}}]}"));
            game.Run("reloadstructures");
            // The {'objects': [...]} form is read as well as a bare array, and a trigger without
            // addUsable reads true.
            Assert.True(BackgroundObjectRegistry.TryGet("post", out post) && post.Trigger.AddUsable);
            File.WriteAllText(file, "{ not json");
            game.Run("reloadstructures");
            Assert.False(BackgroundObjectRegistry.TryGet("post", out _));
            Assert.True(BackgroundObjectRegistry.TryGet("tutorialdoorframe", out _));
        }

        [Fact]
        public void J27_APumpOutputsToTheNearestOutsidePipeAndAStructurePumpSkipsTheVanillaAwake()
        {
            if (Isolated.Run()) return;
            // Pipes at −2.5 and 3.5 with the pump at −0.5; the pump's output is the block of the
            // nearer pipe, 2 units away against 4.
            using var game = Start("Pumps", ("pumps.ms2.json", Row("Pumps", ("pipeoutside", ""), (null, ""), ("lifepodpump", ""), (null, ""), (null, ""), (null, ""), ("pipeoutside", ""))));
            var world = WorldGeneration.world;
            var placed = At<LifepodPump>(-0.5f);
            Assert.Equal(world.WorldToBlockPos(new Vector2(-2.5f, 0.5f)), placed.pumpOut);
            // pumpIn stays at zero, so the Awake that sets it for the game's own pumps did not run
            // for the structure pump.
            Assert.Equal(Vector2Int.zero, placed.pumpIn);

            // One of the game's own pumps takes its input in Awake and its output from the nearest pipe.
            var vanilla = Utils.Create("lifepodpump", new Vector2(2.5f, 0.5f), 0f).GetComponent<LifepodPump>();
            // pumpIn is set right after Create, before any step, to the block under the pump;
            // pumpOut appears only after a step, at the pipe 1 unit away.
            Assert.Equal(world.WorldToBlockPos(new Vector2(2.5f, -0.5f)), vanilla.pumpIn);
            game.Host.Step();
            Assert.Equal(world.WorldToBlockPos(new Vector2(3.5f, 0.5f)), vanilla.pumpOut);
        }
    }
}
