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
        private static string Json(string text) => text.Replace('\'', '"');

        /// <summary>A V2 structure of one row of object cells (a null id leaves the cell as it is), each with its properties.</summary>
        private static string Row(string name, params (string Id, string Props)[] cells)
        {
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
            foreach (var (file, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game.Host.StructuresFolder, file)));
                game.AddStructureFile(file, text);
            }
            game.Host.Start();
            game.Run("startrun 5");
            game.Host.Step(2);
            Assert.Contains($"Spawned '{structure}'", game.Run($"structure {structure} middle"));
            game.Host.Step(3);
            return game;
        }

        /// <summary>The component at world x (a row of cells lies at y 0.5).</summary>
        private static T At<T>(float x) where T : Component =>
            Object.FindObjectsOfType<T>(true).Single(c => Mathf.Abs(c.transform.position.x - x) < 0.01f);

        private static object Private(object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        private static bool Lit(Component c) => c.GetComponentInChildren<Light2D>(true).enabled;

        /// <summary>Which structure lights are on, left to right.</summary>
        private static string Lights() =>
            string.Concat(Object.FindObjectsOfType<StructureLight>().OrderBy(l => l.transform.position.x).Select(l => l.GetComponent<Light2D>().enabled ? '1' : '0'));

        /// <summary>Where the shuttles are, by their home position left to right.</summary>
        private static Vector2[] Shuttles() =>
            Object.FindObjectsOfType<ShuttleMovement>().OrderBy(s => s.Origin.x).Select(s => (Vector2)s.transform.position).ToArray();

        private static int Count(string itemId) => Object.FindObjectsOfType<Item>().Count(i => i.id == itemId);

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
            game.Host.Step(30);
            Assert.Equal(new Vector2(-1.5f, 0.5f), TurretScript.shotsFired.Last().pos);
            // The shuttles move to their offsets; the structure light is toggled off.
            game.Host.Step(120);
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
            Assert.Equal(new[] { new Vector2(0.5f, 3.5f), new Vector2(1.5f, 0.5f) }, Shuttles());
            Assert.Equal("1", Lights());
        }

        [Fact]
        public void J22_TheTerminalScrapEaterHeldItemAndHoveredBackgroundObjectEmitTheirSignalsAndActivateOnceHolds()
        {
            if (Isolated.Run()) return;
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
            Assert.Equal("0011", Lights());
            Assert.Equal(2, At<BioTerminalScript>(-3.5f).timesUsed);

            // The held item emits when clicked with and when used from the inventory.
            Assert.Contains("Holding flashlight.", game.Run("hold flashlight"));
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
            Assert.Contains("[Tooltip] Cell Door: Rusty.\n\n<color=#FFFFFF><sprite index=20>Open\n", game.Output.Substring(from));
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
            game.Run("point 2.5 0.5");
            game.Host.Step(2);
            Assert.Equal(2, Private(PlayerCamera.main, "cursor"));
        }

        [Fact]
        public void J18_TriggerSignalReachesEveryListenerOfTheIdWhereverItIs()
        {
            if (Isolated.Run()) return;
            using var game = Start("Lamps", ("lamps.ms2.json", Row("Lamps", ("structurelight", "'id':'x'"), ("structurelight", "'id':' X '"), ("structurelight", "'id':'y'"))));
            game.Run("tp 60 0");
            game.Run("structure Lamps player");
            game.Host.Step(3);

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
            using var game = Start("Range", ("range.ms2.json", Row("Range",
                ("lifepodbutton", "'id':'r','range (tiles)':'2'"), ("structurelight", "'id':'r'"), ("structurelight", "'id':'r'"), ("structurelight", "'id':'r'"),
                ("lifepodbutton", "'id':'q'"), ("bioterminal", "'id':'q'"), ("structurelight", "'id':'q'"))));
            game.Run("tp 30 0");
            game.Run("structure Range player");
            game.Run("tp 0 0");
            game.Host.Step(3);

            // Two tiles reach the lights 1 and 2 tiles away, not the one 3 away.
            game.Run("use -2.5 0.5");
            game.Host.Step(2);
            Assert.Equal("0011" + "1111", Lights());
            // Without a range, the button reaches as far as its structure is wide (7), so not the copy 30 away.
            game.Run("use 1.5 0.5");
            game.Host.Step(2);
            Assert.Equal("0010" + "1111", Lights());
            // The terminal's signal has no bound.
            game.Run("use 2.5 0.5");
            game.Host.Step(2);
            Assert.Equal("0011" + "1110", Lights());
        }
    }
}
