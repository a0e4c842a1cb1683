/*
 * Multiplayer tests through KrokMp. A game in this process plays client or host against either a
 * Peer in another process (wrapped by Remote) or a FakeHost speaking newline-delimited JSON over
 * loopback TCP. Helpers step both sides' frames with short sleeps so socket traffic can move,
 * until a condition holds. Public static queries such as Locations, DoorOpen and Networked run in
 * this process directly, or in a peer through Peer.Query, which looks them up by name. Every test
 * ends by calling MultiplayerApi.StandInStop in a finally block, so a failure does not leave the
 * session running for the next test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Custom_Structures;
using CUCoreLib.Networking;
using Game;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// SpawnCounts starts at 3, and the tests wait for exactly three Hut placements in a new
        /// layer.
        /// </summary>
        private const string Hut = @"StructureDefinitions[""Hut""] = new StructureDef {
  SpawnCounts = new int[] { 3, 1 }, AvoidOverlap = true,
  Shape = new string[] { ""EEEEE"", ""E...E"", ""EEEEE"" }
};";
        /// <summary>The client's own structure of the same name, which the host's replaces.</summary>
        private const string OtherHut = @"StructureDefinitions[""Hut""] = new StructureDef {
  SpawnCounts = new int[] { 1, 1 },
  Shape = new string[] { ""FFF"", ""FFF"" }
};";

        /// <summary>
        /// Hut's shape. Seeing it on the client proves the host's definition replaced OtherHut's
        /// "FFF" rows.
        /// </summary>
        private static readonly string[] HutRows = { "EEEEE", "E...E", "EEEEE" };

        /// <summary>A game started with KrokMp, in this process.</summary>
        private static TestGame StartGame(params (string File, string Text)[] files)
        {
            var game = new TestGame();
            // Files are added before Start, so they are loaded when the game starts.
            foreach (var (file, text) in files) game.AddStructureFile(file, text);
            game.Host.Start(withKrokMp: true);
            return game;
        }

        /// <summary>Another game started with KrokMp, in a process of its own.</summary>
        private static Remote StartPeer(params (string File, string Text)[] files)
        {
            // Isolated.StartRemote builds a Peer in its own process. Its structure files must be
            // added before Start, as for a local game.
            var peer = new Remote(Isolated.StartRemote(typeof(Peer)));
            foreach (var (file, text) in files) peer.Peer.AddStructureFile(file, text);
            peer.Peer.Start();
            return peer;
        }

        /// <summary>Runs frames of both games (with a moment for the connection) until the condition holds.</summary>
        private static bool Until(TestGame game, Remote peer, Func<bool> condition, int frames = 2000)
        {
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                game.Host.Step();
                // Each pass steps one frame on each side and sleeps a moment for the connection;
                // the condition is checked once more after the last frame.
                peer.Step(1);
                Thread.Sleep(1);
            }
            return condition();
        }

        // Queries, run in the game's own process (a peer runs them through Query).

        /// <summary>The positions where a structure was placed in this layer, "x,y;x,y".</summary>
        public static string Locations(string id) =>
            WorldGenerationPatcher.StructureLocations.TryGetValue(id, out var list)
                ? string.Join(";", list.Select(p => p.x.ToString(CultureInfo.InvariantCulture) + "," + p.y.ToString(CultureInfo.InvariantCulture)))
                : "";

        /// <summary>
        /// The reverse of Locations; an empty string gives an empty list.
        /// </summary>
        private static List<Vector2> ParseLocations(string text) =>
            text.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(','))
                .Select(p => new Vector2(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture)))
                .ToList();

        [Fact]
        public void J36_ClientsPlaceTheHostsLayerWithTheHostsDefinitionsAndALateJoinerRecoversIt()
        {
            if (Isolated.Run()) return;
            var host = StartPeer(("hut.txt", Hut));
            using var client = StartGame(("hut.txt", OtherHut));
            Remote late = null;
            try
            {
                // The host opens a session and returns its port; the client joins before the run
                // starts, so it follows the host into seed 7.
                int port = host.HostSession();
                Session.Join(port);
                host.Run("startrun 7");

                // The client follows the host into its layer, waits for the host's placements and places them.
                Assert.True(Until(client, host, () => WorldGeneration.world != null && WorldGeneration.world.seed == 7 && ParseLocations(Locations("Hut")).Count == 3));
                client.Host.Step(5);
                var placed = ParseLocations(host.Query("Locations", "Hut"));
                Assert.Equal(3, placed.Count);
                Assert.Equal(placed, ParseLocations(Locations("Hut")));
                // The client's Hut now has the host's rows, not its own.
                Assert.Equal(HutRows, WorldGenerationPatcher.StructureDefinitions["Hut"].Shape);
                Assert.All(placed, position => Assert.True(TestGame.HasShapeAt(position, HutRows)));
                // The same console query at the first placement must print alike on both games, so
                // their tiles match there.
                Assert.Equal(host.Run($"world {placed[0].x} {placed[0].y} 12"), client.Run($"world {placed[0].x} {placed[0].y} 12"));

                // A game joining after the layer was made gets it straight from the host's answer.
                late = StartPeer(("hut.txt", OtherHut));
                late.Join(port);
                // Only host and late joiner are stepped here, for up to 1000 frames, until the
                // late one holds three placements.
                for (int i = 0; i < 1000 && ParseLocations(late.Query("Locations", "Hut")).Count < 3; i++)
                {
                    host.Step(1);
                    late.Step(1);
                    Thread.Sleep(1);
                }
                Assert.Equal(placed, ParseLocations(late.Query("Locations", "Hut")));

                // Descending, the host's next layer comes the same way.
                host.Run("descend");
                // biomeDepth 1 is the next layer after descend; its placements must again equal
                // the host's.
                Assert.True(Until(client, host, () => WorldGeneration.world != null && WorldGeneration.world.biomeDepth == 1 && Locations("Hut") != ""));
                client.Host.Step(5);
                Assert.Equal(ParseLocations(host.Query("Locations", "Hut")), ParseLocations(Locations("Hut")));
                Assert.DoesNotContain("sent no structures", client.Output);
            }
            finally
            {
                late?.Dispose();
                host.Dispose();
                MultiplayerApi.StandInStop();
            }
        }

        [Fact]
        public void AHostWithCustomStructuresOffSendsItsClientsAnEmptyLayer()
        {
            if (Isolated.Run()) return;
            var host = StartPeer(("hut.txt", Hut));
            using var client = StartGame(("hut.txt", Hut));
            try
            {
                // The host turns custom structures off before the run, so its layer payload
                // carries no placements.
                host.Run("togglemorestructures false");
                Session.Join(host.HostSession());
                host.Run("startrun 7");

                Assert.True(Until(client, host, () => WorldGeneration.world != null && WorldGeneration.world.seed == 7));
                // A further 100 frames of both games let any host message arrive before the client
                // runs alone.
                Until(client, host, () => false, 100);
                // Longer than the client's 90 s wait for the host's placements.
                client.Host.Step(5500);
                // The client has its own Hut too, yet places none, and logs neither the timeout
                // nor the missing-structures message.
                Assert.Equal("", Locations("Hut"));
                Assert.DoesNotContain("did not arrive in time", client.Output);
                Assert.DoesNotContain("The host sent no structures", client.Output);
            }
            finally
            {
                host.Dispose();
                MultiplayerApi.StandInStop();
            }
        }

        /// <summary>
        /// Channel names FakeHost uses to pick out the client's layer request and to send it layer
        /// payloads.
        /// </summary>
        private const string WorldgenRequest = "morestructures.worldgen.request";
        private const string WorldgenResponse = "morestructures.worldgen.response";

        /// <summary>Runs frames of the game (with a moment for the connection) until the condition holds.</summary>
        private static bool Settle(TestGame game, Func<bool> condition, int frames = 1000) =>
            game.Host.StepUntil(() =>
            {
                Thread.Sleep(1);
                return condition();
            }, frames);

        /// <summary>
        /// Counts non-overlapping occurrences from the characters their removal takes away: "aXbX"
        /// with "X" gives (4 - 2) / 1 = 2. part must not be empty, or the division is by zero.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        /// <summary>A host's layer payload: its version, layer token, placements (id, x, y) and the definitions (id, rows) it carries.</summary>
        private static JObject SyncPayload(string token, (string Id, float X, float Y)[] placements, params (string Id, string[] Rows)[] definitions) =>
            new JObject
            {
                ["Version"] = 3,
                ["WorldToken"] = token,
                ["Placements"] = new JArray(placements.Select(p => new JObject { ["StructureId"] = p.Id, ["X"] = p.X, ["Y"] = p.Y, ["Seed"] = 5 })),
                ["Definitions"] = new JArray(definitions.Select(d => new JObject { ["Id"] = d.Id, ["Shape"] = new JArray(d.Rows) }))
            };

        /// <summary>Joins the test's own host with the game, which the host brings into layer 1 of run 7.</summary>
        private static void JoinLayerOne(TestGame client, FakeHost host)
        {
            // The reply is matched to the client's request on the run channel by its id; seed 7 at
            // depth 0 puts the client in the layer whose request token is "0:0".
            Session.Join(host.Port);
            host.Reply(host.Take(client, Session.RunChannel), new JObject { ["seed"] = 7, ["depth"] = 0, ["traveled"] = 0, ["debug"] = false });
        }

        [Fact]
        public void J36_AClientTheHostDoesNotAnswerPlacesNoneThenItsLateJoinPollRecoversTheLayer()
        {
            if (Isolated.Run()) return;
            using var host = new FakeHost();
            using var client = StartGame(("hut.txt", OtherHut));
            try
            {
                JoinLayerOne(client, host);
                // The client asks for the layer's structures as soon as it enters it.
                Assert.Equal("0:0", (string)host.Take(client, WorldgenRequest)["payload"]["worldToken"]);

                // No answer within 6 s: the client goes on without structures, and none of its own.
                client.Host.Step(6 * 60 + 5);
                Assert.Contains("The host sent no structures for this layer", client.Output);
                Assert.Equal("", Locations("Hut"));

                // The late-join poll asks again; the host's answer is placed then.
                var poll = host.Take(client, WorldgenRequest);
                host.Reply(poll, new JObject { ["ready"] = true, ["payload"] = SyncPayload("0:0", new[] { ("Hut", 10.5f, 20.5f) }, ("Hut", HutRows)) });
                Assert.True(Settle(client, () => Locations("Hut") != ""));
                client.Host.Step(5);
                Assert.Contains("recovering 1 host placements", client.Output);
                Assert.Equal("10.5,20.5", Locations("Hut"));
                Assert.True(TestGame.HasShapeAt(new Vector2(10.5f, 20.5f), HutRows));
            }
            finally
            {
                MultiplayerApi.StandInStop();
            }
        }

        [Fact]
        public void J36_AClientTakesOnlyAWholePayloadForItsLayerOnceAndShowsTheHostsProgressMeanwhile()
        {
            if (Isolated.Run()) return;
            using var host = new FakeHost();
            using var client = StartGame(("hut.txt", OtherHut), ("tower.txt", @"StructureDefinitions[""Tower""] = new StructureDef {
  SpawnCounts = new int[] { 0 }, Shape = new string[] { ""G"", ""G"" } };"));
            try
            {
                JoinLayerOne(client, host);
                host.Reply(host.Take(client, WorldgenRequest), new JObject
                {
                    ["ready"] = false,
                    ["progress"] = new JObject { ["name"] = "Hut", ["done"] = 1.5, ["total"] = 3 }
                });
                // done 1.5 is shown as the whole number 1 in the progress line.
                Assert.True(Settle(client, () => client.Output.Contains("Waiting for the host: Hut (1/3)")));

                var wrongVersion = SyncPayload("0:0", new[] { ("Hut", 10.5f, 20.5f) }, ("Hut", HutRows));
                wrongVersion["Version"] = 2;
                // Each is refused alone: an old version, another layer's token, two definitions
                // whose ids differ only in case, and a placement whose definition the payload
                // lacks.
                var rejected = new[]
                {
                    wrongVersion,
                    SyncPayload("1:0", new[] { ("Hut", 10.5f, 20.5f) }, ("Hut", HutRows)),
                    SyncPayload("0:0", new[] { ("Hut", 10.5f, 20.5f) }, ("Hut", HutRows), ("hut", HutRows)),
                    // A placement must find its definition in the payload, not among the client's own.
                    SyncPayload("0:0", new[] { ("Tower", 10.5f, 20.5f) }, ("Hut", HutRows)),
                };
                for (int i = 0; i < rejected.Length; i++)
                {
                    host.Broadcast(WorldgenResponse, rejected[i]);
                    // Each refused payload must add exactly one warning, so after payload i the
                    // count is i + 1.
                    Assert.True(Settle(client, () => Count(client.Output, "received an invalid structure sync payload") == i + 1));
                }
                // Refused payloads leave the client's own Hut rows and place nothing.
                Assert.Equal(new[] { "FFF", "FFF" }, WorldGenerationPatcher.StructureDefinitions["Hut"].Shape);
                Assert.Equal("", Locations("Hut") + Locations("Tower"));

                // The host has answered, so the client keeps waiting past 6 s instead of going on without it.
                client.Host.Step(7 * 60);
                Assert.DoesNotContain("sent no structures", client.Output);

                host.Broadcast(WorldgenResponse, SyncPayload("0:0", new[] { ("Hut", 10.5f, 20.5f) }, ("Hut", HutRows)));
                Assert.True(Settle(client, () => Locations("Hut") != ""));
                Assert.Equal(HutRows, WorldGenerationPatcher.StructureDefinitions["Hut"].Shape);
                // A second whole payload for the same layer is ignored: the first placement stays
                // and no new one is added.
                host.Broadcast(WorldgenResponse, SyncPayload("0:0", new[] { ("Hut", -30.5f, 20.5f) }, ("Hut", HutRows)));
                Settle(client, () => false, 30);
                Assert.Equal("10.5,20.5", Locations("Hut"));
            }
            finally
            {
                MultiplayerApi.StandInStop();
            }
        }

        [Fact]
        public void J37_AClientsConsoleSpawnNeedsTheHostsCheatRulesAndIsPlacedOnBoth()
        {
            if (Isolated.Run()) return;
            var host = StartPeer(("hut.txt", Hut));
            using var client = StartGame(("hut.txt", OtherHut), ("shed.txt", @"StructureDefinitions[""Shed""] = new StructureDef {
  SpawnCounts = new int[] { 0 }, Shape = new string[] { ""KKK"", ""K.K"" } };"));
            try
            {
                Session.Join(host.HostSession());
                host.Run("startrun 7");
                Assert.True(Until(client, host, () => ParseLocations(Locations("Hut")).Count == 3));
                // The alerts list is held by reference, so later alerts show up in it.
                var alerts = PlayerCamera.main.alerts;
                client.Run("tp 20.5 10.5");

                // The client reports its request at once; the host's refusal arrives later as an
                // alert.
                Assert.Contains("Requested host spawn for 'Hut' at (20.50, 10.50) (player)", client.Run("structure Hut player"));
                Assert.True(Until(client, host, () => alerts.Count == 1));
                // sv_cheats alone still refuses; both refusals carry the same text, and the host
                // keeps its three placements.
                host.Run("sv_cheats 1");
                client.Run("structure Hut player");
                Assert.True(Until(client, host, () => alerts.Count == 2));
                Assert.Equal(new[] { "Host has sv_cheats or client commands disabled." }, alerts.Distinct());
                Assert.Equal(3, ParseLocations(host.Query("Locations", "Hut")).Count);

                host.Run("sv_allowclientcheats 1");
                // The lower-case name still finds Hut. The host places it at the client's
                // position, and it shows on both as a fourth placement.
                client.Run("structure hut player");
                Assert.True(Until(client, host, () => alerts.Count == 3 && ParseLocations(Locations("Hut")).Count == 4));
                client.Host.Step(5);
                Assert.Equal("Host spawned 'Hut'.", alerts[2]);
                Assert.Contains(new Vector2(20.5f, 10.5f), ParseLocations(host.Query("Locations", "Hut")));
                Assert.Contains(new Vector2(20.5f, 10.5f), ParseLocations(Locations("Hut")));
                Assert.True(TestGame.HasShapeAt(new Vector2(20.5f, 10.5f), HutRows));

                // A structure the host lacks comes with the client's definition.
                client.Run("tp -20.5 10.5");
                client.Run("structure Shed player");
                Assert.True(Until(client, host, () => alerts.Count == 4 && Locations("Shed") != ""));
                client.Host.Step(5);
                Assert.Equal("Host spawned 'Shed'.", alerts[3]);
                Assert.Equal("-20.5,10.5", host.Query("Locations", "Shed"));
                Assert.True(TestGame.HasShapeAt(new Vector2(-20.5f, 10.5f), new[] { "KKK", "K.K" }));
            }
            finally
            {
                host.Dispose();
                MultiplayerApi.StandInStop();
            }
        }

        /// <summary>A pod button and a reinforced door, both on signal "go", in a row at y 0.5 from x -0.5.</summary>
        private const string Panel = "{\"metadata\":{\"schemaVersion\":4,\"name\":\"Panel\",\"spawnCounts\":[0]}," +
            "\"layers\":[{\"id\":\"fg\",\"kind\":\"fg\",\"rows\":[\"00\"]}]," +
            "\"objectsByCell\":{\"0\":{\"id\":\"lifepodbutton\"},\"1\":{\"id\":\"reinforceddoor\"}}," +
            "\"customPropertiesByCell\":{\"0\":{\"object\":{\"id\":\"go\"}},\"1\":{\"object\":{\"id\":\"go\"}}}}";

        /// <summary>Whether the reinforced door is open (its collider off): 1 or 0, - when there is none.</summary>
        public static string DoorOpen(string unused)
        {
            // SingleOrDefault throws when there is more than one door. An enabled collider means
            // closed, "0"; the unused argument is there because Query passes one string.
            var door = UnityEngine.Object.FindObjectsOfType<BuildingEntity>().SingleOrDefault(b => b.id == "reinforceddoor");
            return door == null ? "-" : door.GetComponent<BoxCollider2D>().enabled ? "0" : "1";
        }

        [Fact]
        public void J38_AClientsUseAndSignalActOnTheHostWhichRelaysTheActionResults()
        {
            if (Isolated.Run()) return;
            var host = StartPeer(("panel.ms2.json", Panel));
            using var client = StartGame(("panel.ms2.json", Panel));
            try
            {
                Session.Join(host.HostSession());
                host.Run("startrun 5");
                Assert.True(Until(client, host, () => WorldGeneration.world != null && WorldGeneration.world.worldExists));
                host.Run("structure Panel middle");
                Assert.True(Until(client, host, () => Locations("Panel") != ""));
                // The client keeps the button; the door is the host's, which KrokMp replicates to the client.
                Assert.Equal("-", DoorOpen(""));
                NewCoolerObjectPacketWriteReadSystem.LoadObjectResource("reinforceddoor", new Vector3(0.5f, 0.5f));
                Assert.Equal("0", DoorOpen(""));

                // The button used on the client is pressed on the host, which opens its door and sends the result.
                client.Run("use -0.5 0.5");
                Assert.True(Until(client, host, () => DoorOpen("") == "1"));
                Assert.Equal("1", host.Query("DoorOpen", ""));

                // A signal sent on the client goes the same way.
                client.Run("triggersignal go");
                Assert.True(Until(client, host, () => DoorOpen("") == "0"));
                Assert.Equal("0", host.Query("DoorOpen", ""));
                // The signal is the host's second action, so its relayed result carries seq=2.
                Assert.Contains("received action 'toggledoor' id=go at (0.5, 0.5) seq=2 applied=True", client.Output);
            }
            finally
            {
                host.Dispose();
                MultiplayerApi.StandInStop();
            }
        }

        [Fact]
        public void J38_AClientAppliesEachActionResultOnceInSequenceAndOnlyListedActions()
        {
            if (Isolated.Run()) return;
            using var host = new FakeHost();
            using var client = StartGame(("panel.ms2.json", Panel));
            try
            {
                // Placed before joining; the host's run is the same one, so the client stays in it.
                client.Run("startrun 7");
                client.Host.Step(2);
                client.Run("structure Panel middle");
                client.Host.Step(3);
                JoinLayerOne(client, host);
                Assert.Equal("0", DoorOpen(""));

                JObject Result(string action, float x, bool state, int sequence) =>
                    new JObject { ["id"] = "go", ["action"] = action, ["x"] = x, ["y"] = 0.5f, ["state"] = state, ["sequence"] = sequence };
                void Send(JObject result, string logged)
                {
                    host.Broadcast("morestructures.signal.actions", result);
                    Assert.True(Settle(client, () => client.Output.Contains(logged)));
                }

                Send(Result("toggledoor", 0.5f, true, 1), "seq=1 applied=True");
                Assert.Equal("1", DoorOpen(""));
                // A repeated or older sequence for the same door is dropped.
                host.Broadcast("morestructures.signal.actions", Result("toggledoor", 0.5f, false, 1));
                Send(Result("toggledoor", 0.5f, false, 3), "seq=3 applied=True");
                Assert.Equal(1, Count(client.Output, "seq=1 applied"));
                Assert.Equal("0", DoorOpen(""));
                // Sequence 2 comes after 3 for the same door and is dropped: no "seq=2" ever
                // appears.
                host.Broadcast("morestructures.signal.actions", Result("toggledoor", 0.5f, true, 2));
                // An action that is not listed, or a state that is not a boolean, is refused.
                var stringState = Result("toggledoor", 0.5f, true, 4);
                stringState["state"] = "true";
                host.Broadcast("morestructures.signal.actions", Result("explode", 0.5f, true, 4));
                host.Broadcast("morestructures.signal.actions", stringState);
                // An unlisted action and a string state each add one invalid-payload warning, and
                // neither touches the door.
                Assert.True(Settle(client, () => Count(client.Output, "received an invalid signal action relay payload") == 2));
                Assert.Equal("0", DoorOpen(""));
                Assert.DoesNotContain("seq=2", client.Output);

                // A result with nothing to apply it to leaves its sequence open: the same one is taken again.
                Send(Result("toggledoor", 40.5f, true, 1), "at (40.5, 0.5) seq=1 applied=False");
                host.Broadcast("morestructures.signal.actions", Result("toggledoor", 40.5f, true, 1));
                Assert.True(Settle(client, () => Count(client.Output, "at (40.5, 0.5) seq=1 applied=False") == 2));
            }
            finally
            {
                MultiplayerApi.StandInStop();
            }
        }

        /// <summary>What the KrokMp stand-in makes of the items, buildings and notes within 4 units of the middle: "id registered|ignored|unregistered".</summary>
        public static string Networked(string unused) =>
            string.Join(";", UnityEngine.StandIn.Engine.AllGameObjects()
                .Where(g => g.transform.parent == null && ((Vector2)g.transform.position).magnitude < 4f
                            && (g.GetComponent<Item>() != null || g.GetComponent<BuildingEntity>() != null || g.GetComponent<SurvivorNote>() != null))
                .Select(g => g.name.Replace("(Clone)", "") + " " + (NetObjectRegistry.IsNetworkRegistered(g) ? "registered"
                    : NetObjectRegistry.ObjectCanBeIgnoredForNetwork(g) ? "ignored" : "unregistered"))
                .OrderBy(text => text, StringComparer.Ordinal));

        [Fact]
        public void J39_HostObjectsAreNetworkedClientCrystalsStayLocalAndAReplicaBesideOneIsRemoved()
        {
            if (Isolated.Run()) return;
            // Written with single quotes for readability and turned into JSON by Replace.
            // customIds map the row letters to object ids.
            const string cache = "{'metadata':{'schemaVersion':4,'name':'Cache','spawnCounts':[0],'customIds':{'S':'scrap','W':'workbench','C':'crystalsmall','N':'lorenote'}}," +
                                 "'layers':[{'id':'fg','kind':'fg','rows':['.........','.S.W.C.N.','EEEEEEEEE']}]}";
            var host = StartPeer(("cache.ms2.json", cache.Replace('\'', '"')));
            using var client = StartGame(("cache.ms2.json", cache.Replace('\'', '"')));
            try
            {
                Session.Join(host.HostSession());
                host.Run("startrun 7");
                Assert.True(Until(client, host, () => WorldGeneration.world != null && WorldGeneration.world.worldExists));
                host.Run("structure Cache middle");
                Assert.True(Until(client, host, () => Locations("Cache") != ""));
                client.Host.Step(3);

                // The host networks scrap, workbench and crystal, and the note can be ignored.
                Assert.Equal("LoreNote ignored;crystalsmall registered;scrap registered;workbench registered", host.Query("Networked", ""));
                // The client keeps only its crystal of the structure's objects, and keeps it to itself.
                var crystal = UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>().Single();
                Assert.NotNull(crystal.GetComponent<MoreStructuresLocalObjectMarker>());
                Assert.True(NetObjectRegistry.ObjectCanBeIgnoredForNetwork(crystal.gameObject));
                Assert.Equal("LoreNote ignored;crystalsmall ignored", Networked(""));

                // The host's crystal arrives as KrokMp's replica: beside the client's own it goes, elsewhere it stays.
                var beside = NewCoolerObjectPacketWriteReadSystem.LoadObjectResource("crystalsmall", crystal.transform.position + new Vector3(0.6f, 0.8f));
                var apart = NewCoolerObjectPacketWriteReadSystem.LoadObjectResource("crystalsmall", new Vector3(30f, 30f));
                client.Host.Step(2);
                // Unity's == null also reports destroyed objects, so the nearby replica is gone
                // while the distant one and the client's crystal remain.
                Assert.True(beside == null);
                Assert.False(apart == null);
                Assert.False(crystal == null);

                NewCoolerObjectPacketWriteReadSystem.LoadObjectResource("lifepodbuttonheat", Vector3.zero);
                NewCoolerObjectPacketWriteReadSystem.LoadObjectResource("lifepodbuttonhot", Vector3.zero);
                // One id loads and the other logs a missing resource; the test checks the output
                // for both.
                Assert.DoesNotContain("Resource does not exist: lifepodbuttonheat", client.Output);
                Assert.Contains("Resource does not exist: lifepodbuttonhot", client.Output);
            }
            finally
            {
                host.Dispose();
                MultiplayerApi.StandInStop();
            }
        }

        [Fact]
        public void J40_TheHostsLobbyIsMarkedAndTheServerBrowserBadgesMarkedRowsLayerTitle()
        {
            if (Isolated.Run()) return;
            using var game = StartGame();
            try
            {
                // Port 0 lets the session pick a free port, used below for this server's name.
                int port = Session.Host(0);
                game.Run("startrun 3");
                game.Host.Step(2);
                var lobby = KSteam.CURRENT_LOBBY.lobby_steamID;
                Assert.Equal("1", Steamworks.SteamMatchmaking.GetLobbyData(lobby, "CUSTOM_STRUCTURES_MOD_PRESENT"));

                // Another server's lobby without the key, and one without it under this server's own name.
                foreach (var (name, layer) in new[] { ("Elsewhere", "2"), ("Server " + port, "3") })
                {
                    var other = Steamworks.SteamMatchmaking.CreateLobby();
                    Steamworks.SteamMatchmaking.SetLobbyData(other, "name", name);
                    Steamworks.SteamMatchmaking.SetLobbyData(other, "layer", layer);
                }
                game.Run("serverbrowser");
                string drawn = game.Run("wait 2");
                Assert.Equal($"[GUI] Server {port}\n[GUI] Layer 1+\n[GUI] Elsewhere\n[GUI] Layer 2\n[GUI] Server {port}\n[GUI] Layer 3+\n", drawn.Replace("\r", ""));
                // A row without a Steam lobby is drawn without the badge.
                UIServerBrowser.CurFilteredServerList.Add(new NetPublicServerInfo { name = "Direct", layer = 4 });
                Assert.EndsWith("[GUI] Elsewhere\n[GUI] Layer 2\n[GUI] Server " + port + "\n[GUI] Layer 3+\n[GUI] Direct\n[GUI] Layer 4\n", game.Run("wait 2").Replace("\r", ""));
            }
            finally
            {
                MultiplayerApi.StandInStop();
            }
        }
    }

    /// <summary>The test's own host: it speaks the bridge's wire format (a line of JSON a message) on 127.0.0.1.</summary>
    public sealed class FakeHost : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port, read back in the constructor.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled by the reader thread and drained by Take on the test thread, so it must be a
        /// concurrent queue.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<JObject> _received = new System.Collections.Concurrent.ConcurrentQueue<JObject>();
        /// <summary>
        /// Set on the first accepted connection only; a later connection is never accepted. Reply
        /// and Broadcast need it, so a Take must come first.
        /// </summary>
        private TcpClient _client;
        private StreamWriter _writer;

        public FakeHost()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public int Port { get; }

        /// <summary>Runs the game's frames until a message on the channel arrives from it, and returns that.</summary>
        public JObject Take(TestGame game, string channel)
        {
            JObject taken = null;
            game.Host.StepUntil(() =>
            {
                Thread.Sleep(1);
                // The client connects while game frames run, so the connection is accepted lazily
                // inside the stepping.
                if (_client == null && _listener.Pending()) Accept();
                // Messages on other channels are dequeued and dropped, not kept for a later Take.
                while (taken == null && _received.TryDequeue(out var message))
                    if ((string)message["channel"] == channel) taken = message;
                return taken != null;
            }, 1000);
            // Gives up after 1000 frames by throwing.
            return taken ?? throw new TimeoutException("Nothing came on " + channel + ".");
        }

        /// <summary>
        /// The request's id lets the client pair the reply with its request.
        /// </summary>
        public void Reply(JObject request, JToken payload) => Write(new JObject { ["type"] = "reply", ["id"] = request["id"], ["payload"] = payload });

        public void Broadcast(string channel, JObject payload) => Write(new JObject { ["type"] = "broadcast", ["channel"] = channel, ["payload"] = payload });

        private void Write(JObject message)
        {
            // One compact JSON object per line, as the reader on the other side splits by line.
            _writer.Write(message.ToString(Newtonsoft.Json.Formatting.None) + "\n");
            _writer.Flush();
        }

        private void Accept()
        {
            _client = _listener.AcceptTcpClient();
            // UTF-8 without a byte order mark, so no BOM precedes the first JSON line.
            _writer = new StreamWriter(_client.GetStream(), new UTF8Encoding(false));
            var reader = new StreamReader(_client.GetStream(), new UTF8Encoding(false));
            // A background thread does not keep the process alive; closing the socket ends
            // ReadLine with an IOException or ObjectDisposedException, which end the loop quietly.
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) _received.Enqueue(JObject.Parse(line));
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _client?.Close();
            _listener.Stop();
        }
    }

    /// <summary>A peer in another process, seen from this one (its members take and give plain values only).</summary>
    public sealed class Remote : IDisposable
    {
        /// <summary>
        /// dynamic because the object lives in another process; only plain values cross, as the
        /// wrappers below return.
        /// </summary>
        public readonly dynamic Peer;

        public Remote(object peer) => Peer = peer;

        public string Output => Peer.Output;

        public int HostSession() => Peer.HostSession();

        public void Join(int port) => Peer.Join(port);

        public string Run(string line) => Peer.Run(line);

        public void Step(int frames) => Peer.Step(frames);

        public string Query(string name, string argument) => Peer.Query(name, argument);

        public void Dispose() => Peer.Dispose();
    }

    /// <summary>
    /// A game in a process of its own beside the test's game: it is driven through plain values, and
    /// its output goes to its own writer while it runs.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly TestGame _game;
        private readonly TextWriter _writer;

        public Peer()
        {
            // The TestGame constructor is left to set Console.Out. That writer is kept as this
            // game's own, and the previous one restored, so the process's console is unchanged
            // between calls.
            var previous = Console.Out;
            _game = new TestGame();
            _writer = Console.Out;
            Console.SetOut(previous);
        }

        public string Output => _game.Output;

        public void AddStructureFile(string name, string text) => _game.AddStructureFile(name, text);

        public void Start() => In(() => _game.Host.Start(withKrokMp: true));

        public int HostSession() => In(() => Session.Host(0));

        public void Join(int port) => In(() => Session.Join(port));

        public string Run(string line) => In(() => _game.Run(line));

        public void Step(int frames) => In(() => _game.Host.Step(frames));

        /// <summary>Runs one of MultiplayerTests' public static queries in this game.</summary>
        public string Query(string name, string argument) =>
            In(() => (string)typeof(MultiplayerTests).GetMethod(name).Invoke(null, new object[] { argument }));

        public void Dispose()
        {
            // The session stops under this game's writer before the game is disposed, and
            // Console.Out is restored around disposal.
            In(MultiplayerApi.StandInStop);
            var previous = Console.Out;
            _game.Dispose();
            Console.SetOut(previous);
        }

        private void In(Action action) => In(() => { action(); return 0; });

        /// <summary>
        /// Console.Out points at this game's writer only while the call runs, and finally restores
        /// it even when the call throws.
        /// </summary>
        private T In<T>(Func<T> call)
        {
            var previous = Console.Out;
            Console.SetOut(_writer);
            try
            {
                return call();
            }
            finally
            {
                Console.SetOut(previous);
            }
        }
    }
}
